/*
 * Hooks a preview method of another loaded mod, found by reflection, with a Harmony postfix that
 * swaps pickup meshes on the preview clone for this plugin's fitted art. Each swap is recorded as
 * a lease that holds the original mesh and materials. Leases live in one static list: they are
 * pruned when their filter is destroyed, trimmed oldest-first beyond 32, and undone by Release.
 * Install must succeed before any reskin happens, and Reset undoes every live lease. An exception
 * during a reskin stops that preview's pass and is logged only the first time until Reset.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace WuwaResourcePacks
{
    // reskins the drop preview of the third party DropItemEverywhere mod with
    // this plugin's pickup art. every change is leased and undone on release.
    internal static class GhostCompat
    {
        internal const string ModId = "HawChow.DropItemEverywhere";
        const string PreviewType = "HawChow.DropItemEverywhere.DropPreview";
        const BindingFlags Flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// This is set by the first caught exception and cleared by Reset, so failures are logged
        /// once per reset.
        /// </summary>
        static bool failed;

        /// <summary>
        /// This is true only after Patch returned without throwing.
        /// </summary>
        internal static bool Installed { get; private set; }

        internal static void Install(Harmony hooks, Plugin plugin)
        {
            Type preview = Resolve();
            if (preview == null)
            {
                plugin.Once("ghost/absent", "PACK_GHOST idle: DropItemEverywhere is not loaded");
                return;
            }
            // The lookup accepts static methods, public or not, that take exactly one GameObject
            // parameter; the return-type check then rejects any match that does not return void.
            MethodInfo look = preview.GetMethod("ApplyGhostLook", Flags, null, new[] { typeof(GameObject) }, null);
            if (look == null || look.ReturnType != typeof(void) || look.GetParameters()[0].ParameterType != typeof(GameObject))
            {
                plugin.Once("ghost/noanchor", "PACK_GHOST idle: DropPreview.ApplyGhostLook(GameObject) is not the expected signature", true);
                return;
            }
            try
            {
                // A postfix runs after the preview method has applied its own look, so the reskin
                // works on the finished clone.
                hooks.Patch(look, postfix: new HarmonyMethod(typeof(GhostCompat), nameof(AfterLook)));
                Installed = true;
                plugin.Once("ghost/hook", "PACK_GHOST hook=DropPreview.ApplyGhostLook(GameObject) postfix");
            }
            catch (Exception e)
            {
                plugin.Once("ghost/hook/fail", "PACK_GHOST hook failed: " + e.Message, true);
            }
        }

        static Type Resolve()
        {
            try
            {
                // The assembly-qualified name is tried first, with the mod id as the assembly
                // name; if that lookup throws, the error is ignored and the scan below runs.
                Type exact = Type.GetType(PreviewType + ", " + ModId, false);
                if (exact != null)
                {
                    return exact;
                }
            }
            catch
            {
            }
            // The fallback scans every loaded assembly, skips any that throw, and returns the
            // first match.
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    Type type = assembly.GetType(PreviewType, false);
                    if (type != null)
                    {
                        return type;
                    }
                }
                catch
                {
                }
            }
            return null;
        }

        internal static void Reset()
        {
            // Every lease is restored before the list is cleared, so no clone keeps a swapped mesh
            // past a reset.
            foreach (Lease left in live)
            {
                Release(left);
            }
            live.Clear();
            failed = false;
        }

        /// <summary>
        /// This caps the number of live leases; Trim releases the oldest ones beyond it.
        /// </summary>
        const int MaxLeases = 32;

        /// <summary>
        /// Harmony passes the patched method's first argument as __0, so this is the preview
        /// clone's root.
        /// </summary>
        static void AfterLook(GameObject __0)
        {
            Plugin plugin = Plugin.Instance;
            if (plugin == null || __0 == null)
            {
                return;
            }
            try
            {
                Reskin(plugin, __0);
            }
            catch (Exception e)
            {
                Fail(e);
            }
        }

        static void Reskin(Plugin plugin, GameObject root)
        {
            // Leases of destroyed previews are dropped before new ones are appended, so Trim
            // counts only live ones.
            Prune();
            int done = 0;
            // Passing true includes inactive children, so hidden parts are swapped too.
            foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter == null)
                {
                    continue;
                }
                Mesh visual = filter.sharedMesh;
                MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                if (visual == null || renderer == null)
                {
                    continue;
                }
                // Names are trimmed before matching. A mesh built by Fitted carries a joined name
                // that matches no case, so a filter already holding fitted art is passed over.
                if (!PickupKind(visual.name, out PackKind kind))
                {
                    continue;
                }
                PackArt art = plugin.Art(kind);
                if (art == null)
                {
                    continue;
                }
                Mesh apply;
                PackFit recalled;
                // A mesh remembered for ghost mode wins; otherwise Fitted builds or reuses one,
                // which is then remembered, and it throws once its cache is full, which AfterLook
                // catches.
                if (!art.Recall(ItemMode.Ghost, visual.name, out apply, out recalled))
                {
                    recalled = PackVisual.FitFor(kind, visual.bounds, art.Mesh.bounds, root.transform, filter.transform, null, false, null, null, default, true);
                    apply = art.Fitted(visual, recalled);
                    art.Remember(ItemMode.Ghost, visual, apply, recalled);
                }

                Il2CppReferenceArray<Material> shown = renderer.sharedMaterials;
                if (shown == null || shown.Length == 0 || shown[0] == null)
                {
                    plugin.Once($"ghost/{kind}/bare", $"PACK_GHOST skip kind={kind}: the clone has no tinted material to keep", true);
                    continue;
                }
                // The lease keeps the original mesh and a copy of the material array, both taken
                // before anything changes; Release puts them back.
                Lease lease = new Lease
                {
                    Filter = filter,
                    Renderer = renderer,
                    Stock = visual,
                    Tinted = new Material[shown.Length],
                };
                shown.CopyTo(lease.Tinted, 0);

                filter.sharedMesh = apply;
                int need = apply.subMeshCount;
                // the art may have a different submesh count than the clone's
                // material slots; extra slots repeat the last tinted material.
                if (need != shown.Length)
                {
                    // For example, art with 3 submeshes on a clone with 1 material gives [m0, m0,
                    // m0], and art with 1 submesh on a clone with 2 materials gives [m0].
                    Material[] mats = new Material[need];
                    for (int i = 0; i < need; i++)
                    {
                        mats[i] = shown[Math.Min(i, shown.Length - 1)];
                    }
                    renderer.sharedMaterials = mats;
                    // Filled records that the material array was replaced, so Release restores
                    // materials only in that case.
                    lease.Filled = true;
                }
                live.Add(lease);
                done++;
                plugin.Once($"ghost/{kind}", $"PACK_GHOST kind={kind} node={renderer.name} stock={visual.name} mesh={apply.name} slots={need} tinted={shown.Length}");
            }
            if (done > 0)
            {
                // Trim runs only when this call added leases.
                Trim();
            }
        }

        internal static bool PickupKind(string name, out PackKind kind)
        {
            switch ((name ?? "").Trim())
            {
                case "g_ammopack_thirdperson":
                    kind = PackKind.Ammo;
                    return true;
                case "g_medipack_thirdperson":
                    kind = PackKind.Medical;
                    return true;
                case "AmmoPack_Tool_Lod1":
                    kind = PackKind.Tool;
                    return true;
                case "g_DisinfectonPack_LOD1":
                    kind = PackKind.Disinfection;
                    return true;
                default:
                    kind = default;
                    return false;
            }
        }

        // a destroyed preview makes equality with the lease meaningless, so
        // it is dropped before it can be mistaken for a live owner.
        static void Prune()
        {
            // The loop walks backward so RemoveAt does not skip the next entry; a filter Unity has
            // destroyed compares equal to null.
            for (int i = live.Count - 1; i >= 0; i--)
            {
                if (live[i].Filter == null)
                {
                    live.RemoveAt(i);
                }
            }
        }

        static void Trim()
        {
            while (live.Count > MaxLeases)
            {
                // Index 0 is the oldest lease because Reskin appends; it is removed from the list
                // before it is undone.
                Lease old = live[0];
                live.RemoveAt(0);
                Release(old);
            }
        }

        static void Release(Lease lease)
        {
            MeshFilter filter = lease.Filter;
            // The mesh is put back only if the filter still exists and holds a different mesh;
            // materials are restored only if they were replaced.
            if (filter != null && filter.sharedMesh != lease.Stock)
            {
                filter.sharedMesh = lease.Stock;
            }
            MeshRenderer renderer = lease.Renderer;
            if (lease.Filled && renderer != null && lease.Tinted != null)
            {
                renderer.sharedMaterials = lease.Tinted;
            }
        }

        static void Fail(Exception e)
        {
            if (failed)
            {
                return;
            }
            failed = true;
            // Later exceptions stay silent until Reset clears failed.
            Plugin.Instance?.Once("ghost/fail", "PACK_GHOST skipped, original ghost kept: " + e.Message, true);
        }

        /// <summary>
        /// A lease records one swap on one clone node.
        /// </summary>
        sealed class Lease
        {
            internal MeshFilter Filter;
            internal MeshRenderer Renderer;
            internal Mesh Stock;
            internal Material[] Tinted;
            internal bool Filled;
        }

        /// <summary>
        /// This list is shared by every preview and kept in order of creation.
        /// </summary>
        static readonly List<Lease> live = new List<Lease>();
    }
}
