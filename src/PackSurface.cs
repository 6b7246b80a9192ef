/*
 * Turns a Unity mesh into a cached array of transformed vertex positions plus its triangle index
 * list, then answers extent and closest-point queries against it. Raw, Oriented and From each
 * build a string key from the mesh instance id and the exact transform values. Each reuses a
 * cached entry whose point count still matches the mesh's vertexCount, or else reads the mesh,
 * validates it and transforms every vertex once. The cache and the Reads, Builds, Queries and
 * Overflows counters are static and shared by every caller, and Clear resets both. Queries use
 * only the stored points and never touch the mesh again.
 */
using System;
using System.Numerics;
using System.Collections.Generic;

namespace WuwaResourcePacks;

/// Triangles of a mesh already in IMPORT space, so any motion is a single affine matrix.
internal static class PackSurface
{
    /// Sized to real authored models. Anything beyond this is not the authored art, and
    /// refusing it also bounds the work done per query.
    private const int MaxVertices = 262144;
    /// <summary>
    /// Compared against the index array length, which holds three entries per triangle, so this
    /// admits at most 200000 triangles.
    /// </summary>
    private const int MaxTriangles = 600000;

    /// <summary>
    /// Points holds vertex positions already transformed; Triangles is the mesh's index array as
    /// read, three indices per triangle, each checked to fall inside Points.
    /// </summary>
    public sealed class Entry
    {
        internal UnityEngine.Vector3[] Points;
        internal int[] Triangles;
    }
    /// <summary>
    /// A prefix ("raw:", "art:", "map:") plus instance id and transform makes up each key, so one
    /// mesh under different transforms occupies separate entries.
    /// </summary>
    private static readonly Dictionary<string, Entry> cache = new();

    internal static Entry Raw(UnityEngine.Mesh mesh, out string why)
    {
        why = null;
        if (mesh == null) { why = "no mesh"; return null; }
        string key = "raw:" + mesh.GetInstanceID().ToString();
        // A hit whose point count differs from the mesh's current vertexCount is stale; removing
        // it frees a slot before the rebuild inserts again.
        if (cache.TryGetValue(key, out var hit) && hit.Points != null)
        {
            if (hit.Points.Length == mesh.vertexCount) return hit;
            cache.Remove(key);
        }
        // Identity rotation, unit scale and zero centre make Build copy the vertices unchanged.
        return Build(key, mesh, UnityEngine.Quaternion.identity, 1f, UnityEngine.Vector3.zero, out why);
    }

    /// Rotated and scaled about a centre, so the contact geometry follows the same motion
    /// as the visual mesh.
    internal static Entry Oriented(UnityEngine.Mesh mesh, UnityEngine.Quaternion rotation, float scale, UnityEngine.Vector3 centre, out string why)
    {
        why = null;
        if (mesh == null) { why = "no mesh"; return null; }
        // "R" formatting round-trips each float, so two transforms share an entry only when every
        // component formats identically; a rotation differing in the last bit gets its own entry.
        string key = "art:" + mesh.GetInstanceID().ToString() + ":" + rotation.x.ToString("R") + "," + rotation.y.ToString("R")
            + "," + rotation.z.ToString("R") + "," + rotation.w.ToString("R") + ":" + scale.ToString("R")
            + ":" + centre.x.ToString("R") + "," + centre.y.ToString("R") + "," + centre.z.ToString("R");
        if (cache.TryGetValue(key, out var hit) && hit.Points != null && hit.Points.Length == mesh.vertexCount) return hit;
        return Build(key, mesh, rotation, scale, centre, out why);
    }

    /// Mesh vertices carried into a node's space by a single matrix. A matrix without a
    /// homogeneous component is treated as identity.
    internal static Entry From(UnityEngine.Mesh mesh, UnityEngine.Matrix4x4 meshToNode, out string why)
    {
        why = null;
        if (mesh == null) { why = "no mesh"; return null; }
        // This runs before the key is built, so every such matrix shares the identity matrix's
        // key.
        if (meshToNode.m33 == 0f) meshToNode = UnityEngine.Matrix4x4.identity;
        string key = "map:" + mesh.GetInstanceID().ToString();
        // i % 4 is the row and i / 4 the column, so the key lists m00, m10, m20, m30, m01 and
        // onward, column by column.
        for (int i = 0; i < 16; i++) key += ":" + meshToNode[i % 4, i / 4].ToString("R");
        if (cache.TryGetValue(key, out var hit) && hit.Points != null && hit.Points.Length == mesh.vertexCount) return hit;
        UnityEngine.Vector3[] v; int[] t;
        try
        {
            // Any exception while reading becomes why set to the exception's type name, and
            // nothing is cached.
            if (!mesh.isReadable) { why = "mesh is not readable"; return null; }
            v = mesh.vertices; t = mesh.triangles; Reads++;
        }
        catch (Exception e) { why = e.GetType().Name; return null; }
        if (v == null || t == null || v.Length < 3 || t.Length < 3 || t.Length % 3 != 0) { why = "mesh has no triangles"; return null; }
        if (v.Length > MaxVertices || t.Length > MaxTriangles) { why = "mesh is not the authored art"; return null; }

        var p = new UnityEngine.Vector3[v.Length];
        for (int i = 0; i < v.Length; i++) p[i] = Point(meshToNode, v[i]);
        // Casting to uint turns a negative index into a huge value, so one comparison rejects both
        // negative and too-large indices.
        for (int i = 0; i < t.Length; i++) if ((uint)t[i] >= (uint)v.Length) { why = "triangle index out of range"; return null; }
        var built = new Entry { Points = p, Triangles = t };
        Builds++;
        // The entry is returned even when Insert declines to store it, so a full cache costs a
        // rebuild on every call but not a failure.
        Insert(cache, key, built);
        return built;
    }

    private static Entry Build(string key, UnityEngine.Mesh mesh, UnityEngine.Quaternion rotation, float scale, UnityEngine.Vector3 centre, out string why)
    {
        why = null;
        UnityEngine.Vector3[] v; int[] t;
        try
        {
            if (!mesh.isReadable) { why = "mesh is not readable"; return null; }
            v = mesh.vertices; t = mesh.triangles; Reads++;
        }
        catch (Exception e) { why = e.GetType().Name; return null; }
        if (v == null || t == null || v.Length < 3 || t.Length < 3 || t.Length % 3 != 0) { why = "mesh has no triangles"; return null; }
        if (v.Length > MaxVertices || t.Length > MaxTriangles) { why = "mesh is not the authored art"; return null; }

        var p = new UnityEngine.Vector3[v.Length];
        // The centre is removed before the mesh is rotated and scaled.
        var art = UnityEngine.Matrix4x4.TRS(UnityEngine.Vector3.zero, rotation, new UnityEngine.Vector3(scale, scale, scale));
        for (int i = 0; i < v.Length; i++)
            p[i] = Point(art, new UnityEngine.Vector3(v[i].x - centre.x, v[i].y - centre.y, v[i].z - centre.z));
        for (int i = 0; i < t.Length; i++) if ((uint)t[i] >= (uint)v.Length) { why = "triangle index out of range"; return null; }
        Builds++;
        var built = new Entry { Points = p, Triangles = t };
        Insert(cache, key, built);
        return built;
    }
    internal static int Reads, Builds, Queries, Overflows;

    /// Bounded to prevent unbounded growth; once full, new entries are not cached.
    private const int Limit = 8;
    private static void Insert(Dictionary<string, Entry> map, string key, Entry entry)
    {
        // The check comes before assignment, so once full even an existing key is not overwritten.
        if (map.Count >= Limit) { Overflows++; return; }
        map[key] = entry;
    }

    /// Low and High remain useful bounds for diagnostics; placement uses exact contact.
    internal static float Low(Entry e, UnityEngine.Vector3 u)
    { float m = float.PositiveInfinity; foreach (var p in e.Points) { float d = p.x * u.x + p.y * u.y + p.z * u.z; if (d < m) m = d; } return m; }

    /// <summary>
    /// Largest projection onto u, found as minus the smallest onto -u: points with x of 1 and 4 and
    /// u = (1,0,0) give Low(-u) = -4, so High = 4.
    /// </summary>
    internal static float High(Entry e, UnityEngine.Vector3 u) => -Low(e, Neg(u));
    private static UnityEngine.Vector3 Neg(UnityEngine.Vector3 v) => new UnityEngine.Vector3(-v.x, -v.y, -v.z);

    /// Closest point on a triangle mesh. For inside points, this is the nearest side of
    /// the enclosing surface.
    internal static bool Nearest(Entry e, UnityEngine.Vector3 point, out UnityEngine.Vector3 onSurface, out UnityEngine.Vector3 normal, out float distance)
    {
        // These are the values left in place when false is returned.
        onSurface = UnityEngine.Vector3.zero; normal = UnityEngine.Vector3.up; distance = float.PositiveInfinity;
        if (e?.Points == null) return false;
        var points = e.Points; var tri = e.Triangles; var q = Managed(point);
        var result = default(Vector3); var rawNormal = default(Vector3); float best = float.PositiveInfinity;
        Queries++;
        for (int i = 0; i < tri.Length; i += 3)
        {
            var a = Managed(points[tri[i]]); var b = Managed(points[tri[i + 1]]); var c = Managed(points[tri[i + 2]]);
            // Triangles whose cross product has squared length at most 1e-24 are skipped, so the
            // later normalisation never divides by zero.
            var raw = Vector3.Cross(b - a, c - a); if (raw.LengthSquared() <= 1e-24f) continue;
            var candidate = Closest(a, b, c, q); float d = (q - candidate).LengthSquared();
            // Strict less-than keeps the first triangle on ties, such as a point nearest a shared
            // edge.
            if (d < best) { best = d; result = candidate; rawNormal = raw; }
        }
        // best stays infinite when there are no triangles or all are degenerate.
        if (!float.IsFinite(best)) return false;
        // The normal is the winning triangle's face normal, oriented by its winding through (b -
        // a) x (c - a), not the direction from surface to point.
        onSurface = Unity(result); normal = Unity(rawNormal / MathF.Sqrt(rawNormal.LengthSquared()));
        distance = MathF.Sqrt(best); return true;
    }

    /// <summary>
    /// Only the upper three rows are applied and there is no divide by w.
    /// </summary>
    internal static UnityEngine.Vector3 Point(UnityEngine.Matrix4x4 m, UnityEngine.Vector3 p) =>
        new(m.m00 * p.x + m.m01 * p.y + m.m02 * p.z + m.m03, m.m10 * p.x + m.m11 * p.y + m.m12 * p.z + m.m13, m.m20 * p.x + m.m21 * p.y + m.m22 * p.z + m.m23);
    private static Vector3 Managed(UnityEngine.Vector3 v) => new(v.x, v.y, v.z);
    private static UnityEngine.Vector3 Unity(Vector3 v) => new(v.X, v.Y, v.Z);
    /// <summary>
    /// Tests the regions of vertices a, b and c, then edges ab, ac and bc, and otherwise projects
    /// inside; with a = (0,0,0), b = (1,0,0), c = (0,1,0) and p = (-1,-1,5), d1 = d2 = -1 so a is
    /// returned.
    /// </summary>
    private static Vector3 Closest(Vector3 a, Vector3 b, Vector3 c, Vector3 p)
    {
        var ab = b - a; var ac = c - a; var ap = p - a; float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
        if (d1 <= 0 && d2 <= 0) return a;
        var bp = p - b; float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
        if (d3 >= 0 && d4 <= d3) return b;
        // Inside the ab edge region, d1 / (d1 - d3) is the parameter of p's projection along ab.
        float vc = d1 * d4 - d3 * d2; if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
        var cp = p - c; float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
        if (d6 >= 0 && d5 <= d6) return c;
        float vb = d5 * d2 - d1 * d6; if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
        float va = d3 * d6 - d5 * d4; if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return b + (c - b) * ((d4 - d3) / (d4 - d3 + d5 - d6));
        // Interior case: vb and vc divided by their sum with va are the barycentric weights of b
        // and c.
        float inv = 1 / (va + vb + vc); return a + ab * (vb * inv) + ac * (vc * inv);
    }
    /// <summary>
    /// Empties the cache and zeroes all four counters.
    /// </summary>
    internal static void Clear() { cache.Clear(); Reads = Queries = Overflows = Builds = 0; }
    internal static int Cached => cache.Count;
    internal static bool Readable { get; private set; } = true;
}
