/*
 * Replaces stock pack meshes under a root transform with a resource pack's art, either by
 * parenting a separately drawn copy under each stock node in first person or by baking a fitted
 * mesh into the stock filter in other modes. Apply finds matching mesh filters, gets a fit for
 * each through FitFor, installs the visuals and attaches or reuses a PackVisual that owns the slot
 * list. In first person the component stays enabled, and Tick keeps the stock renderer hidden,
 * mirrors its property block and spins the pivot; other modes disable it. Restore undoes every
 * slot on reapply, on failure and on destroy, then clears slots.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Il2CppInterop.Runtime.Attributes;
using UnityEngine;

namespace WuwaResourcePacks;

// Drives one instance's slots. First person is updated every LateUpdate.
public sealed class PackVisual : MonoBehaviour
{
    /// <summary>
    /// Supplies rotation settings and tracking; Tick does nothing while it is null.
    /// </summary>
    private Plugin owner;
    private ItemMode mode;
    private PackKind kind;
    /// <summary>
    /// Null means nothing is installed; Restore sets it back to null, so a second Restore is a
    /// no-op.
    /// </summary>
    internal List<Slot> slots;
    /// <summary>
    /// Whether spin was on last tick, so one more rotation write returns the pivot to rest after
    /// spinning stops.
    /// </summary>
    private bool spinning;
    /// <summary>
    /// Spin angle in degrees, kept in [0, 360).
    /// </summary>
    private float angle;

    /// <summary>
    /// Pointer constructor Il2CppInterop needs to wrap a native instance of this injected
    /// component.
    /// </summary>
    public PackVisual(IntPtr pointer) : base(pointer) { }

    /// <summary>
    /// Returns false when root is null, the bundle has no art or no mesh matches, leaving root
    /// untouched; returns true when the same kind and mode are already installed or the install
    /// succeeds.
    /// </summary>
    [HideFromIl2Cpp]
    internal static bool Apply(Plugin plugin, Transform root, PackKind kind, ItemMode mode)
    {
        if (root == null) return false;
        PackArt art = plugin.Art(kind);
        if (art == null) return false;            // bundle has nothing for this kind
        PackVisual existing = root.GetComponent<PackVisual>();
        if (existing != null && existing.slots != null)
        {
            // A repeat call with the same pair keeps the current install; any other pair is torn
            // down and rebuilt on the same component.
            if (existing.kind == kind && existing.mode == mode) return true;
            existing.Restore();
        }
        // First person draws the art on its own child of the stock node; other
        // modes bake a fitted copy into the stock mesh filter.
        bool fp = mode == ItemMode.FirstPerson;
        Transform grip = null;
        // World mode skips the grip search, so grip stays null and the fit gets no hand target.
        if (mode != ItemMode.World)
        {
            foreach (Transform node in root.GetComponentsInChildren<Transform>(true))
            {
                // Takes the first match in GetComponentsInChildren order, which includes the root
                // and inactive nodes.
                if (node.name.EndsWith("_GripAlign", StringComparison.OrdinalIgnoreCase)) { grip = node; break; }
            }
        }
        List<Slot> list = new List<Slot>(2);
        // Inactive children are included, so LOD meshes that Matches accepts are swapped even
        // while hidden.
        foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>(true))
        {
            Mesh mesh = filter.sharedMesh;
            MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
            if (mesh == null || renderer == null) continue;
            if (!Matches(kind, mesh.name)) continue;
            list.Add(new Slot { Filter = filter, Stock = renderer, Original = mesh });
        }
        if (list.Count == 0) return false;
        // An existing component has already been restored above, so it is reused rather than
        // stacked.
        if (existing == null) existing = root.gameObject.AddComponent<PackVisual>();
        existing.owner = plugin;
        existing.kind = kind;
        existing.mode = mode;
        existing.slots = list;
        existing.angle = 0f;
        existing.spinning = false;
        try
        {
            foreach (Slot slot in list)
            {
                Stopwatch timer = Stopwatch.StartNew();
                Transform mount = slot.Stock.transform;

                // The last argument is true for first person and world, false for third person; it
                // only picks the growth factor on the non-first-person path, so world gets pickup
                // growth and third person rest growth.
                PackFit fit = FitFor(kind, slot.Original.bounds, art.Mesh.bounds, root, mount, grip, fp,
                             out int path, slot.Original, art.Mesh, Matrix4x4.identity, mode != ItemMode.ThirdPerson);
                timer.Stop();
                // The negated comparison also rejects NaN, since NaN > 0 is false; zero, negative
                // and infinite scales fail too.
                if (!(fit.Scale > 0f) || !float.IsFinite(fit.Scale)) throw new InvalidOperationException("Invalid stock bounds");
                slot.Materials = art.Materials(slot.Stock.sharedMaterial, fp)
                                 ?? throw new InvalidOperationException("Pack shader unavailable");
                if (fp)
                {
                    // The child sits at fit.Center with fit.Rotation and a uniform fit.Scale; Rest
                    // keeps that rotation as the base Tick spins from.
                    GameObject child = slot.Child = new GameObject("WuwaPack.Item");
                    // Held visuals must match the stock mesh's render layer.
                    child.layer = slot.Stock.gameObject.layer;
                    Transform pivot = slot.Pivot = child.transform;
                    pivot.SetParent(mount, false);
                    pivot.localPosition = fit.Center;
                    pivot.localRotation = slot.Rest = fit.Rotation;
                    pivot.localScale = Vector3.one * fit.Scale;

                    GameObject meshHost = new GameObject("WuwaPack.Mesh") { layer = child.layer };
                    meshHost.transform.SetParent(pivot, false);
                    // Offsets the mesh so the art's bounds center lands on the pivot origin,
                    // making scale and spin act around the art's center.
                    meshHost.transform.localPosition = -art.Mesh.bounds.center;
                    meshHost.AddComponent<MeshFilter>().sharedMesh = art.Mesh;
                    MeshRenderer renderer = slot.Renderer = meshHost.AddComponent<MeshRenderer>();
                    renderer.sharedMaterials = slot.Materials;
                    renderer.shadowCastingMode = slot.Stock.shadowCastingMode;
                    renderer.receiveShadows = slot.Stock.receiveShadows;
                    slot.Block = new MaterialPropertyBlock();

                    // Hide the stock mesh while this copy draws; remember whether it
                    // was already hidden so Restore leaves it as it was.
                    slot.SavedOff = slot.Stock.forceRenderingOff;
                    // A stock mesh that was already hidden is not held, and the copy is drawn
                    // disabled below.
                    slot.Held = !slot.SavedOff;
                    if (slot.Held) slot.Stock.forceRenderingOff = true;
                    // Runs before the renderer is enabled, with the slot fully built.
                    FpGear.Sync(slot, plugin, kind);
                    renderer.enabled = slot.Stock.enabled && slot.Stock.gameObject.activeInHierarchy && !slot.SavedOff;
                }
                else
                {
                    // Saved so Restore can put the stock materials back.
                    slot.StockMaterials = slot.Stock.sharedMaterials;
                    slot.Fitted = art.Fitted(slot.Original, fit);
                    art.Remember(mode, slot.Original, slot.Fitted, fit);

                    slot.Stock.sharedMaterials = slot.Materials;
                    // Swapped last; Restore only reverts while the filter still holds this fitted
                    // mesh, so a mesh set by something else later is left alone.
                    slot.Filter.sharedMesh = slot.Fitted;
                }
                // A negative Authored value is logged as unknown.
                string fmt = fit.Authored < 0f ? "unknown" : fit.Authored.ToString("F3");
                string grips = grip == null ? "-" : fp ? Hands(grip) : grip.name;
                // The key joins kind, mode, stock mesh name and slot index, for example
                // Ammo/FirstPerson/g_ammopack#0.
                plugin.Once(kind + "/" + mode + "/" + slot.Original.name + "#" + list.IndexOf(slot),
                    "PACK_SKIN kind=" + kind + " mode=" + mode + " node=" + slot.Stock.name
                    + " slot=" + list.IndexOf(slot)
                    + " path=" + PathName(path) + " ms=" + timer.Elapsed.TotalMilliseconds.ToString("F3")
                    + " stock=" + slot.Original.bounds.size + " art=" + art.Mesh.bounds.size
                    + " scale=" + fit.Scale.ToString("F3") + " overflow=" + fit.Overflow.ToString("F3")
                    + " surface=" + fit.GripSurface.ToString("F3") + " near=" + fit.Near.ToString("F3")
                    + " other=" + fit.Other.ToString("F3") + " rest=" + fit.Rest.ToString("F3")
                    + " authored=" + fmt + " stock_near=" + fit.StockNear.ToString("F3")
                    + " camera=" + fit.Camera.ToString("F3") + " hand=" + fit.Hand
                    + " adjust=" + fit.Adjust + " shift=" + fit.Shift.magnitude.ToString("F3")
                    + " center=" + fit.Center + " grip=" + grips, false);
                string seen = kind + "/" + mode + "/" + slot.Original.name + "#" + list.IndexOf(slot);
                // When FitSeen returns 1 for the same key, the PackPose and PackSurface counters
                // are logged alongside it.
                if (plugin.FitSeen(seen) == 1)
                {
                    plugin.Once("reuse/" + seen,
                        "PACK_FIT_REUSE kind=" + kind + " mode=" + mode + " slot=" + list.IndexOf(slot)
                        + " path=" + PathName(path)
                        + " baked_hits=" + PackPose.BakedHits
                        + " memo_hits=" + PackPose.MemoHits + " solves=" + PackPose.Solves
                        + " surface_queries=" + PackSurface.Queries + " surface_reads=" + PackSurface.Reads
                        + " surface_builds=" + PackSurface.Builds, false);
                }
            }
            // Only first person needs per-frame work; disabling the component stops LateUpdate for
            // baked modes.
            existing.enabled = fp;
            plugin.Track(existing);
            return true;
        }
        catch
        {
            // slots is already assigned, so Restore walks every slot; ones not yet set up have no
            // Child or Fitted and are skipped. The component is destroyed even when it was reused,
            // then the error is rethrown.
            existing.Restore();
            UnityEngine.Object.Destroy(existing);
            throw;
        }
    }

    // Other modes are measured directly; first person looks for a baked or
    // remembered fit by key before solving and remembering a new one.
    internal static PackFit FitFor(PackKind kind, Bounds stock, Bounds art, Transform root, Transform node,
                                   Transform grip, bool fp, Mesh stockMesh = null, Mesh artMesh = null,
                                   Matrix4x4 stockToNode = default, bool pickup = true)
    {
        // Same as the overload below with the path code discarded.
        return FitFor(kind, stock, art, root, node, grip, fp, out _, stockMesh, artMesh, stockToNode, pickup);
    }

    internal static PackFit FitFor(PackKind kind, Bounds stock, Bounds art, Transform root, Transform node, Transform grip,
                                   bool fp, out int path, Mesh stockMesh = null, Mesh artMesh = null,
                                   Matrix4x4 stockToNode = default, bool pickup = true)
    {
        // The target is only set in first person; other modes pass 0.
        PackPose.Inputs inputs = InputsFor(stock, art, root, node, grip, stockMesh, artMesh,
                                           fp ? PackFit.FirstPersonTarget(kind) : 0f, fp);
        if (!fp)
        {
            // Path codes are 0 baked, 1 memo, 2 solve, 3 world; PathName prints anything outside 0
            // to 2 as world.
            path = 3;
            return PackFit.Measure(stock, art, inputs.Up, inputs.Facing, HandTarget(grip, node), GrowthFor(pickup));
        }
        // Baked and memo lookups both need the key and the alt value it returns.
        ulong key = PackPose.Key(in inputs, out uint alt);
        if (PackPose.TryBaked(key, alt, out PackFit baked)) { path = 0; return baked; }
        if (PackPose.TryMemo(key, alt, out PackFit memo)) { path = 1; return memo; }
        PackFit solved = SolveFor(in inputs, stockMesh, artMesh, stockToNode);
        // Stored so later calls with the same inputs take the memo path instead of solving again.
        PackPose.Remember(key, alt, solved);
        path = 2;
        return solved;
    }

    /// <summary>
    /// Directions and palm points are snapped to four decimals so small transform noise yields the
    /// same PackPose key; the grip point is not snapped. First person uses the negated root forward
    /// as facing.
    /// </summary>
    internal static PackPose.Inputs InputsFor(Bounds stock, Bounds art, Transform root, Transform node,
                                              Transform grip, Mesh stockMesh, Mesh artMesh, float target, bool fp) => new PackPose.Inputs
    {
        StockName = stockMesh != null ? stockMesh.name : null,
        StockVertices = stockMesh != null ? stockMesh.vertexCount : 0,
        Stock = stock,
        ArtVertices = artMesh != null ? artMesh.vertexCount : 0,
        Art = art,
        Host = HostScale(node),
        Up = Snap(node.InverseTransformDirection(root.up)),
        Facing = Snap(node.InverseTransformDirection(fp ? -root.forward : root.forward)),
        Left = Palm(grip, "LeftHand", node),
        Right = Palm(grip, "RightHand", node),
        Grip = grip == null ? null : node.InverseTransformPoint(grip.position),
        Target = target,
    };

    internal static PackFit SolveFor(in PackPose.Inputs inputs, Mesh stockMesh, Mesh artMesh,
                                     Matrix4x4 stockToNode) => PackFit.MeasureFirstPerson(
        inputs.Stock, inputs.Art, inputs.Up, inputs.Facing, inputs.Left, inputs.Right,
        artMesh, stockMesh, stockToNode, inputs.Target, inputs.Host, inputs.Grip);

    // Pickups grow the art by 1.225x, rest poses by 1.08x.
    private static float GrowthFor(bool pickup) => pickup
        ? PackFit.PickupGrowth
        : PackFit.WorldGrowth;

    /// <summary>
    /// A missing node counts as unit scale.
    /// </summary>
    private static Vector3 HostScale(Transform node) => node == null ? Vector3.one : node.lossyScale;

    /// <summary>
    /// MathF.Round with digits rounds midpoints to even; for example 0.99996 becomes 1.0 and
    /// -0.00004 becomes 0.
    /// </summary>
    private static Vector3 Snap(Vector3 v) => new Vector3(MathF.Round(v.x, 4), MathF.Round(v.y, 4), MathF.Round(v.z, 4));

    private static string PathName(int path) => path == 2 ? "solve" : path == 1 ? "memo" : path == 0 ? "baked" : "world";

    /// <summary>
    /// Finds a direct grip child by exact name and returns its position in the mesh node's space,
    /// or null when the grip or child is missing.
    /// </summary>
    private static Vector3? Palm(Transform grip, string name, Transform mesh)
    {
        if (grip == null) return null;
        Transform hand = grip.Find(name);
        return hand == null ? null : Snap(mesh.InverseTransformPoint(hand.position));
    }

    // The grip's own point on the pack: the palms' middle when both hands come,
    // else whichever is there, else the grip itself.
    private static Vector3? HandTarget(Transform grip, Transform mesh)
    {
        if (grip == null) return null;
        Transform left = grip.Find("LeftHand");
        Transform right = grip.Find("RightHand");
        // With both hands at world (0,1,0) and (0.2,1,0) the target is (0.1,1,0) before the move
        // into the node's local space.
        if (left == null && right == null) return Snap(mesh.InverseTransformPoint(grip.position));
        Vector3 target = (left != null && right != null) ? (left.position + right.position) * 0.5f
                       : left != null ? left.position : right.position;
        return Snap(mesh.InverseTransformPoint(target));
    }

    private static string Hands(Transform grip)
    {
        if (grip == null) return "-";
        bool left = grip.Find("LeftHand") != null;
        bool right = grip.Find("RightHand") != null;
        // For example a grip named Pack_GripAlign with both hands logs as Pack_GripAlign/L+R.
        return grip.name + (left && right ? "/L+R" : left ? "/L" : right ? "/R" : "");
    }

    internal static bool Matches(PackKind kind, string name)
    {
        // Only surrounding whitespace is ignored; the names compare exactly and case-sensitively.
        name = name.Trim();
        return kind switch
        {
            PackKind.Ammo => name == "g_ammopack" || name == "g_ammopack_thirdperson",
            PackKind.Medical => name == "g_medipack" || name == "g_medipack_thirdperson",
            PackKind.Tool => name == "g_ammopack_tool" || name == "AmmoPack_Tool_Lod1",
            PackKind.Disinfection => name == "g_DisinfectonPack" || name == "g_DisinfectonPack_LOD1",
            _ => false,
        };
    }

    private void LateUpdate() => Tick();

    internal void Tick()
    {
        // Does nothing before an install or after Restore.
        if (owner == null || slots == null) return;
        bool spin = owner.Rotation.Spins(kind);
        // Turns 120 degrees per second; at 60 fps that is 2 degrees a frame, wrapping past 360.
        if (spin) angle = (angle + 120f * Time.deltaTime) % 360f;
        else angle = 0f;
        foreach (Slot slot in slots)
        {
            // Baked-mode slots have no copy renderer and are skipped.
            if (slot.Stock == null || slot.Renderer == null) continue;
            // Keep the stock mesh hidden while our copy draws; if someone else
            // turned it back on, let go of our hold.
            bool off = slot.Stock.forceRenderingOff;
            // Dropping the hold also clears SavedOff, so Restore will later leave the stock mesh
            // visible.
            if (slot.Held && !off) { slot.SavedOff = false; slot.Held = false; } // someone re-enabled it: let go
            // hiddenElsewhere means something else hid the stock mesh, not this hold. The copy then
            // stays hidden as well.
            bool hiddenElsewhere = off && !slot.Held;
            // The hold is taken again in the same tick after being dropped, and is taken for the
            // first time once a mesh hidden at install turns visible.
            if (!hiddenElsewhere && !off) { slot.Stock.forceRenderingOff = true; slot.Held = true; }
            slot.Renderer.enabled = slot.Stock.enabled && slot.Stock.gameObject.activeInHierarchy && !hiddenElsewhere;
            // Mirror the stock mesh's per-instance property block. Un-drawn slots skip.
            if (slot.Renderer.enabled)
            {
                if (slot.Stock.HasPropertyBlock())
                {
                    slot.Stock.GetPropertyBlock(slot.Block);
                    // An empty copied block is passed as null so the copy draws with no overrides.
                    slot.Renderer.SetPropertyBlock(slot.Block.isEmpty ? null : slot.Block);
                    slot.Cleared = false;
                }
                else if (!slot.Cleared)
                {
                    slot.Renderer.SetPropertyBlock(null);
                    slot.Cleared = true;
                }
            }
            if (mode == ItemMode.FirstPerson) FpGear.Sync(slot, owner, kind);
            // Also writes once more on the tick spin turns off, with angle 0, putting the pivot
            // back to Rest; the spin turns about the pivot's local up.
            if (spin || spinning) slot.Pivot.localRotation = slot.Rest * Quaternion.AngleAxis(angle, Vector3.up);
        }
        spinning = spin;
    }

    /// <summary>
    /// Destroying the component puts the stock meshes back.
    /// </summary>
    private void OnDestroy() => Restore();

    /// <summary>
    /// First-person slots hide the copy, return the stock flag to its saved value, destroy the
    /// copy's materials and child; baked slots revert mesh and materials only while the filter
    /// still shows the fitted mesh. Ends by clearing slots and telling the owner to forget this
    /// component.
    /// </summary>
    [HideFromIl2Cpp]
    internal void Restore()
    {
        if (slots == null) return;
        foreach (Slot slot in slots)
        {
            if (slot.Child != null)
            {
                if (slot.Renderer != null) slot.Renderer.enabled = false;
                if (slot.Stock != null && slot.Held) { slot.Stock.forceRenderingOff = slot.SavedOff; slot.Held = false; }
                PackArt.DestroyMaterials(slot.Materials);
                UnityEngine.Object.Destroy(slot.Child);
                continue;
            }
            if (slot.Fitted != null && slot.Filter != null && slot.Filter.sharedMesh == slot.Fitted)
            {
                slot.Filter.sharedMesh = slot.Original;
                if (slot.Stock != null) slot.Stock.sharedMaterials = slot.StockMaterials;
            }
        }
        slots = null;
        owner?.Forget(this);
    }

    /// <summary>
    /// Per matched mesh filter: the stock objects, the swapped mesh and materials, and the
    /// first-person copy's state.
    /// </summary>
    internal sealed class Slot
    {
        internal MeshFilter Filter;
        internal MeshRenderer Stock;
        internal Mesh Original, Fitted;
        internal Material[] StockMaterials, Materials;
        internal GameObject Child; // first person: the art's own object under the stock node
        internal MeshRenderer Renderer;
        internal Transform Pivot;
        /// <summary>
        /// Fit rotation that each spin angle is applied on top of.
        /// </summary>
        internal Quaternion Rest;
        /// <summary>
        /// SavedOff is the stock forceRenderingOff value before the hold; Held is true while this
        /// component keeps the stock hidden.
        /// </summary>
        internal bool SavedOff, Held;
        internal MaterialPropertyBlock Block;
        /// <summary>
        /// True once a null block has been written, until the stock has a block again.
        /// </summary>
        internal bool Cleared;
        internal Material Source;
        internal int SourceId;
        internal int StockSlots;
        internal bool Keyword;
        internal int Writes;
        internal bool HasEnable;
        internal float Enable = -1f;
        internal int Supports = -1;
    }
}
