/*
 * Caches fit results under a hash of every fit input. Key folds the inputs into a 64-bit and a
 * 32-bit hash. TryBaked looks in a fixed table of precomputed fits, TryMemo in a dictionary of
 * earlier solves, and Remember stores a fresh solve; a hit needs both hashes to match. Path
 * records which of the three last ran (0 baked, 1 memo, 2 solved), and the counters tally them
 * until Reset.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WuwaResourcePacks
{
    // The same asset, grip palms, host scale and target take the same inputs and produce the same
    // answer, so the inputs are a cache key: a table of baked results, and a bounded memo for the rest.
    internal static class PackPose
    {
        internal static int Path;
        /// <summary>
        /// The hashing order is fixed, so reordering these calls changes every key and makes the
        /// baked table miss. A fixed leading value starts both hashes.
        /// </summary>
        internal static ulong Key(in Inputs i, out uint alt)
        {
            var h = new Fnv { A = 0xcbf29ce484222325UL, B = 0x811c9dc5u };
            h.Add(1);
            h.Add(i.StockName); h.Add(i.StockVertices); h.Add(i.Stock);
            h.Add(i.ArtVertices); h.Add(i.Art);
            h.Add(i.Host); h.Add(i.Up); h.Add(i.Facing); h.Add(i.Left); h.Add(i.Right);
            h.Add(i.Grip); h.Add(i.Target);
            alt = h.B;
            return h.A;
        }
        struct Fnv
        {
            internal ulong A; internal uint B;
            /// <summary>
            /// Two FNV-1a style hashes over whole ints rather than bytes: 64-bit in A and 32-bit in
            /// B, with unchecked wrap-around.
            /// </summary>
            internal void Add(int v) { unchecked { A = (A ^ (uint)v) * 0x100000001b3UL; B = (B ^ (uint)v) * 16777619u; } }
            /// <summary>
            /// Floats are rounded to steps of 1e-5 before hashing, so values closer than that
            /// usually share a key; e.g. 0.1234549 and 0.123451 both give 12345.
            /// </summary>
            internal void Add(float v) { Add(Mathf.RoundToInt(v * 100000f)); }
            internal void Add(Vector3 v) { Add(v.x); Add(v.y); Add(v.z); }
            internal void Add(Bounds b) { Add(b.center); Add(b.size); }
            /// <summary>
            /// Strings add their length first and null adds -1, so a missing string starts with a
            /// different value from any present one.
            /// </summary>
            internal void Add(string s) { Add(s == null ? -1 : s.Length); if (s != null) for (int k = 0; k < s.Length; k++) Add(s[k]); }
            /// <summary>
            /// A presence flag keeps a missing vector apart from a zero one.
            /// </summary>
            internal void Add(Vector3? v) { Add(v.HasValue ? 1 : 0); if (v.HasValue) Add(v.Value); }
        }
        internal readonly struct Bake
        {
            internal readonly ulong Key; internal readonly uint Alt; internal readonly PackFit Fit;
            internal Bake(ulong key, uint alt, PackFit fit) { Key = key; Alt = alt; Fit = fit; }
        }

        /// <summary>
        /// Once Limit entries are stored, Remember stores and overwrites nothing more until Reset;
        /// there is no eviction.
        /// </summary>
        const int Limit = 32;
        static readonly Dictionary<ulong, Memo> memo = new Dictionary<ulong, Memo>(Limit);
        /// <summary>
        /// Precomputed fits whose fields follow the PackFit constructor order.
        /// </summary>
        static readonly Bake[] baked = new Bake[]
        {
            new Bake(1387129546749211872UL, 2411665536u, new PackFit(
                new Vector3(0.0603f, 0.12858418f, -0.12095f), new Quaternion(0f, 0.7071068f, 0.7071068f, 0f), 0.4049999f, 0.5367701f, 0.007843423f, 0.007843423f, 0.035415985f, 0.007843423f, 0.127964f, 4.656613E-10f, 0f, 0.18654458f, 0, 0, new Vector3(0f, 0f, 0f))),
            new Bake(12842275550721625380UL, 2781843524u, new PackFit(
                new Vector3(-0.0495f, 0.14199999f, 0.20869994f), new Quaternion(0f, 0.7071068f, 0.7071068f, 0f), 0.40499982f, 0.5367696f, 0.026094686f, 0.026094686f, 0.09340533f, 0.026094686f, 0.07350781f, 4.656614E-10f, 0f, 0.25723517f, 0, 2, new Vector3(0f, 0f, 0f))),
            new Bake(992208471863941997UL, 199167469u, new PackFit(
                new Vector3(-0.14692861f, 0.19901806f, -0.07003288f), new Quaternion(0f, 0.7071068f, 0.7071068f, 0f), 0.3899999f, 0.93013775f, 0.026537664f, 0.026537664f, 0.24569657f, 0.026537664f, 0.117787756f, 0f, 0f, 0.25710076f, 0, 2, new Vector3(0f, 0f, 0f))),
            new Bake(12530715450931326917UL, 3174385733u, new PackFit(
                new Vector3(-0.1652f, 0.101f, 0.20619996f), new Quaternion(0f, 0.7071068f, 0.7071068f, 0f), 0.3899998f, 0.9301373f, 0.027664395f, 0.027664395f, 0.23092873f, 0.027664395f, 0.06769011f, -0.059999987f, 0f, 0.28286126f, 0, 6, new Vector3(0f, 0f, 0f))),
            new Bake(14392500218496206029UL, 3653002253u, new PackFit(
                new Vector3(0.16715631f, 0.16084999f, 0.44814998f), new Quaternion(0f, 0f, -0.7071068f, 0.7071068f), 1.0805125f, 1.2407732f, 0.013760376f, 0.013760376f, 0.086634725f, 0.013760376f, 0.084924355f, 0f, 0f, 0.24865653f, 0, 0, new Vector3(0f, 0f, 0f))),
            new Bake(7866698581188643906UL, 517613826u, new PackFit(
                new Vector3(0.01345f, 0.09025f, 0.026943862f), new Quaternion(0f, 0.7071068f, 0.7071068f, 0f), 0.39582574f, 0.84761965f, 0.014421902f, 0.014421902f, 0.07318724f, 0.014421902f, 0.06986626f, 0.010111605f, 0.010111605f, 0.17412029f, 0, 0, new Vector3(0f, 0f, 0f))),
        };
        internal static int Baked { get { return baked.Length; } }
        internal static int Memoised { get { return memo.Count; } }
        internal static int BakedHits { get; private set; }
        internal static int MemoHits { get; private set; }
        internal static int Solves { get; private set; }

        /// <summary>
        /// Linear scan; a hit sets Path to 0.
        /// </summary>
        internal static bool TryBaked(ulong key, uint alt, out PackFit fit)
        {
            for (int i = 0; i < baked.Length; i++)
                if (baked[i].Key == key && baked[i].Alt == alt)
                { fit = baked[i].Fit; BakedHits++; Path = 0; return true; }
            fit = default(PackFit); return false;
        }
        internal static bool TryMemo(ulong key, uint alt, out PackFit fit)
        {
            Memo m;
            if (memo.TryGetValue(key, out m) && m.Alt == alt)
            { fit = m.Fit; MemoHits++; Path = 1; return true; }
            fit = default(PackFit); return false;
        }
        internal static void Remember(ulong key, uint alt, PackFit fit)
        {
            // Every call counts as a solve and sets Path to 2, even when the memo is full.
            Solves++; Path = 2;
            if (memo.Count < Limit) memo[key] = new Memo { Alt = alt, Fit = fit };
        }
        internal static void Reset()
        {
            // Clears the memo and the counters; the baked table is kept.
            memo.Clear(); BakedHits = MemoHits = Solves = 0; Path = 2;
        }
        struct Memo { internal uint Alt; internal PackFit Fit; }
        /// <summary>
        /// Everything that Key hashes; a change to any field gives a different key.
        /// </summary>
        internal struct Inputs
        {
            internal string StockName; internal int StockVertices; internal Bounds Stock;
            internal int ArtVertices; internal Bounds Art;
            internal Vector3 Host, Up, Facing;
            internal Vector3? Left, Right, Grip;
            internal float Target;
        }
    }
}
