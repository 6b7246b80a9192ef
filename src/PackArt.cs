/*
 * Holds one kind's base mesh and textures, which Prepare loads step by step from an embedded
 * resource and hands over through a callback only once everything is valid. Fitted makes
 * transformed copies of the base for a given stock mesh and fit, caching up to 32 of them.
 * Remember and Recall keep the last fitted mesh for each mode and stock name. Materials builds
 * material sets over the textures and caches only the world set. Dispose destroys the textures,
 * the world set, the cached copies and the base mesh; first-person material sets are not tracked
 * here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace WuwaResourcePacks
{
    // one compact mesh per kind: positions, normals, uv, indices and one
    // PNG per submesh, read from an embedded package.
    internal sealed class PackArt
    {
        internal Mesh Mesh { get; }

        // world materials, created once and shared by every drop of this kind.
        Material[] world;

        /// <summary>
        /// There is one texture per submesh, indexed like the submeshes, so material i shows image
        /// i.
        /// </summary>
        readonly Texture2D[] images;

        /// <summary>
        /// Entries are keyed by stock mesh name and fit, and are destroyed only by Dispose.
        /// </summary>
        readonly Dictionary<(string, PackFit), Mesh> fitted = new Dictionary<(string, PackFit), Mesh>();

        /// <summary>
        /// This holds the last fitted mesh and fit for each mode and stock name; a later Remember
        /// for the same pair overwrites it.
        /// </summary>
        readonly Dictionary<(ItemMode, string), (Mesh, PackFit)> recent = new Dictionary<(ItemMode, string), (Mesh, PackFit)>();

        PackArt(Mesh mesh, Texture2D[] textures)
        {
            Mesh = mesh;
            images = textures;
        }

        // fitted meshes are cached per stock mesh name and fit, so the
        // conform is paid once per stock mesh instead of once per drop.
        internal Mesh Fitted(Mesh stock, PackFit fit)
        {
            (string, PackFit) key = (stock.name, fit);
            // A cached mesh that Unity has destroyed counts as a miss and is rebuilt.
            if (fitted.TryGetValue(key, out Mesh hit) && hit != null)
            {
                return hit;
            }
            // Once there are 32 entries, no new fit is built; the throw comes before anything is
            // created, so the cache is unchanged.
            if (fitted.Count >= 32)
            {
                throw new InvalidOperationException("Fit cache is full; kept vanilla");
            }

            // The copy is transformed, never the shared base mesh.
            Mesh copy = UnityEngine.Object.Instantiate(Mesh);
            try
            {
            copy.name = Mesh.name + "/" + stock.name;
            // Each vertex is taken relative to the art's bounds center, rotated and scaled by the
            // fit, then moved to fit.Center. Normals get the rotation alone, since the scale is
            // uniform.
            Vector3 center = Mesh.bounds.center;
            Vector3[] pts = copy.vertices;
            Vector3[] normals = copy.normals;
            Matrix4x4 place = Matrix4x4.TRS(Vector3.zero, fit.Rotation, new Vector3(fit.Scale, fit.Scale, fit.Scale));
            Matrix4x4 turn = Matrix4x4.Rotate(fit.Rotation);
            for (int i = 0; i < pts.Length; i++)
            {
                Vector3 o = PackSurface.Point(place, new Vector3(pts[i].x - center.x, pts[i].y - center.y, pts[i].z - center.z));
                pts[i] = new Vector3(fit.Center.x + o.x, fit.Center.y + o.y, fit.Center.z + o.z);
                normals[i] = PackSurface.Point(turn, normals[i]);
            }
            copy.vertices = pts;
            copy.normals = normals;
            copy.RecalculateBounds();
            // Passing true drops the CPU-side data, so this fitted mesh cannot be read back
            // afterwards.
            copy.UploadMeshData(true);
            fitted[key] = copy;
            return copy;
            }
            catch
            {
                // A failed build destroys the half-made copy and rethrows without touching the
                // cache.
                UnityEngine.Object.Destroy(copy);
                throw;
            }
        }

        internal void Remember(ItemMode mode, Mesh stock, Mesh fitted, PackFit fit)
        {
            recent[(mode, stock.name)] = (fitted, fit);
        }

        internal bool Recall(ItemMode mode, string stock, out Mesh mesh, out PackFit fit)
        {
            // An entry whose mesh was destroyed reads as a miss.
            if (recent.TryGetValue((mode, stock), out (Mesh, PackFit) hit) && hit.Item1 != null)
            {
                mesh = hit.Item1;
                fit = hit.Item2;
                return true;
            }
            mesh = null;
            fit = default;
            return false;
        }

        // one material per image slot. first person copies the stock
        // material and swaps its texture; the world set uses the Standard
        // shader and is cached.
        internal Material[] Materials(Material source, bool firstPerson)
        {
            // The world set is built once and returned to every caller; each first-person call
            // builds a new set that this class does not keep.
            if (!firstPerson && world != null)
            {
                return world;
            }
            // First person reuses the stock material's shader. With a null source the shader is
            // null, so the method returns null before source is touched.
            Shader shader = firstPerson ? source != null ? source.shader : null : Shader.Find("Standard");
            if (shader == null || !shader.isSupported || firstPerson && !source.HasProperty("_MainTex"))
            {
                return null;
            }
            Material[] mats = new Material[images.Length];
            try
            {
                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i] = firstPerson ? new Material(source) : new Material(shader);
                    m.name = Mesh.name + "/" + (firstPerson ? "fp" : "world") + "/" + i;
                    m.mainTexture = images[i];
                    m.mainTextureOffset = Vector2.zero;
                    m.mainTextureScale = Vector2.one;
                    // Where the shader has them, tints go to white and detail maps, metal, gloss
                    // and emission are cleared, so only the pack image shows.
                    foreach (string p in new[] { "_Color", "_BaseColor", "_TintColor" })
                    {
                        if (m.HasProperty(p))
                        {
                            m.SetColor(p, Color.white);
                        }
                    }
                    foreach (string p in new[] { "_BumpMap", "_MetallicGlossMap", "_EmissiveMap", "_OcclusionMap" })
                    {
                        if (m.HasProperty(p))
                        {
                            m.SetTexture(p, null);
                        }
                    }
                    foreach (string p in new[] { "_Metallic", "_Glossiness", "_Smoothness", "_EnableEmissive" })
                    {
                        if (m.HasProperty(p))
                        {
                            m.SetFloat(p, 0f);
                        }
                    }
                    m.DisableKeyword("ENABLE_EMISSIVE");
                    m.DisableKeyword("_EMISSION");
                    m.DisableKeyword("_NORMALMAP");
                    if (m.HasProperty("_Cutoff"))
                    {
                        m.SetFloat("_Cutoff", 0.35f);
                    }
                    if (!firstPerson)
                    {
                        // alpha test, not blend: the surface still writes depth.
                        m.SetFloat("_Mode", 1f);
                        m.EnableKeyword("_ALPHATEST_ON");
                        m.SetOverrideTag("RenderType", "TransparentCutout");
                        // 2450 is Unity's AlphaTest queue and _Mode 1 is the Standard shader's
                        // cutout mode; DontUnloadUnusedAsset keeps the cached set from being
                        // unloaded while nothing uses it.
                        m.renderQueue = 2450;
                        m.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    }
                }
                if (!firstPerson)
                {
                    world = mats;
                }
                return mats;
            }
            catch
            {
                // Materials created before the failure are destroyed, and world stays unset, so
                // the next call builds the set again.
                DestroyMaterials(mats);
                throw;
            }
        }

        internal static void DestroyMaterials(Material[] mats)
        {
            // Null arrays and destroyed entries are skipped.
            if (mats == null)
            {
                return;
            }
            foreach (Material m in mats)
            {
                if (m != null)
                {
                    UnityEngine.Object.Destroy(m);
                }
            }
        }

        internal void Dispose()
        {
            DestroyMaterials(world);
            foreach (Texture2D img in images)
            {
                if (img != null)
                {
                    UnityEngine.Object.Destroy(img);
                }
            }
            Mesh[] conformed = new Mesh[fitted.Count];
            fitted.Values.CopyTo(conformed, 0);
            foreach (Mesh dead in conformed)
            {
                if (dead != null)
                {
                    UnityEngine.Object.Destroy(dead);
                }
            }
            fitted.Clear();
            // The meshes in recent are only forgotten here, not destroyed.
            recent.Clear();
            if (Mesh != null)
            {
                UnityEngine.Object.Destroy(Mesh);
            }
        }

        static float Number(BinaryReader r)
        {
            // This rejects NaN and infinities so no invalid position, normal or uv reaches the
            // mesh.
            float v = r.ReadSingle();
            if (!float.IsFinite(v))
            {
                throw new InvalidDataException("Non-finite WPK value");
            }
            return v;
        }

        /// <summary>
        /// This is an iterator: each yield returns a step name, so the caller can resume loading
        /// step by step. publish runs once, at the end, and only if every check passed.
        /// </summary>
        internal static IEnumerator<string> Prepare(PackKind kind, Action<PackArt> publish)
        {
            using Stream stream = typeof(PackArt).Assembly.GetManifestResourceStream($"art.{kind}.wpk") ?? throw new InvalidDataException($"Missing embedded model {kind}");
            using BinaryReader r = new BinaryReader(stream);
            // The first four bytes must match a fixed signature.
            if (r.ReadUInt32() != 827019351u)
            {
                throw new InvalidDataException("Bad WPK signature");
            }
            int vc = r.ReadInt32(), ic = r.ReadInt32(), sub = r.ReadInt32();
            // The counts are bounded before any allocation (3 to 65000 vertices, 3 to 240000
            // indices in total, 1 to 4 submeshes), so a corrupt header cannot request huge arrays.
            if (vc < 3 || vc > 65000 || ic < 3 || ic > 240000 || sub < 1 || sub > 4)
            {
                throw new InvalidDataException("Unsupported WPK mesh size");
            }
            // vertex data goes out in one step; each index set and each
            // texture decode is its own later step below.
            Vector3[] pos = new Vector3[vc], nrm = new Vector3[vc];
            Vector2[] uv = new Vector2[vc];
            // Each vertex is eight floats: position, normal and uv.
            for (int i = 0; i < vc; i++)
            {
                pos[i] = new Vector3(Number(r), Number(r), Number(r));
                nrm[i] = new Vector3(Number(r), Number(r), Number(r));
                uv[i] = new Vector2(Number(r), Number(r));
            }
            // Unity objects are created only inside the try, so the finally block can destroy them
            // if loading throws or the iterator is disposed early.
            Texture2D[] images = new Texture2D[sub];
            Mesh mesh = null;
            bool published = false;
            try
            {
                mesh = new Mesh { name = $"Wuwa/{kind}", hideFlags = HideFlags.DontUnloadUnusedAsset };
                mesh.vertices = pos;
                mesh.normals = nrm;
                mesh.uv = uv;
                mesh.subMeshCount = sub;
            yield return "vertices";

            for (int s = 0; s < sub; s++)
            {
                int n = r.ReadInt32(), bytes = r.ReadInt32();
                // Each section must hold a multiple of 3 indices, no more than remain of the
                // declared total, plus a texture whose size is within bounds and fits in the rest
                // of the stream; n * 4L is computed as a long so it cannot overflow.
                if (n < 3 || n > ic || n % 3 != 0 || bytes < 33 || bytes > 16000000 || stream.Length - stream.Position < n * 4L + bytes)
                {
                    throw new InvalidDataException("Bad WPK section");
                }
                // ic counts down and must reach exactly 0 after the last submesh.
                ic -= n;
                int[] idx = new int[n];
                for (int i = 0; i < n; i++)
                {
                    idx[i] = r.ReadInt32();
                    // The unsigned cast also rejects negative indices; for example, -1 becomes
                    // 4294967295.
                    if ((uint)idx[i] >= vc)
                    {
                        throw new InvalidDataException("Bad WPK vertex index");
                    }
                }
                // Bounds are not calculated here; one RecalculateBounds runs after all submeshes
                // are set.
                mesh.SetTriangles(idx, s, false, 0);

                yield return "indices";

                // one texture per step: each decode would stall the main
                // thread for whole frames if the loop still covered all of
                // them.
                byte[] png = r.ReadBytes(bytes);
                // The read must return every byte, and the data must start with the PNG signature
                // before it is decoded.
                if (png.Length != bytes || png[0] != 137 || png[1] != 80 || png[2] != 78 || png[3] != 71)
                {
                    throw new InvalidDataException("Bad WPK texture");
                }
                // LoadImage replaces the 2x2 size with the image's own, and passing true leaves
                // the texture unreadable on the CPU.
                images[s] = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = $"Wuwa/{kind}/{s}", wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontUnloadUnusedAsset };
                if (!ImageConversion.LoadImage(images[s], png, true))
                {
                    throw new InvalidDataException("PNG decode failed");
                }

                yield return "texture";
            }

                mesh.RecalculateBounds();
                // Leftover indices or trailing bytes mean the header and the sections disagree.
                if (ic != 0 || stream.Position != stream.Length)
                {
                    throw new InvalidDataException("Bad WPK length");
                }
                // Passing false keeps the base mesh readable, because Fitted copies it and reads
                // its vertices.
                mesh.UploadMeshData(false);
                publish(new PackArt(mesh, images));
                published = true;
            }
            finally
            {
                // This runs on a throw and also when the iterator is disposed early; nothing is
                // freed after publish, since the PackArt then owns it.
                if (!published)
                {
                    if (mesh != null)
                    {
                        UnityEngine.Object.Destroy(mesh);
                    }
                    foreach (Texture2D img in images)
                    {
                        if (img != null)
                        {
                            UnityEngine.Object.Destroy(img);
                        }
                    }
                }
            }
        }
    }
}
