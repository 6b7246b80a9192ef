/*
 * Each test builds a Host, spawns game items, advances frames and compares the stock renderer with
 * the PackVisual art renderer. Destroying the PackVisual component triggers the restore, after
 * which the stock state, mesh and material are checked. The last test plants a degenerate mesh so
 * the apply fails.
 */
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace WuwaResourcePacks.Tests
{
    // PackVisual's upkeep and restore rules, and the driver's handling of a failed apply.
    public class VisualTests
    {
        [Fact]
        public void Tick_LetsGoOfAStockShownElsewhereAndStaysHiddenWhenSomethingElseHidIt()
        {
            using Host host = new Host();
            GameObject shown = Host.Item("hand:g_ammopack");
            // The stock starts visible, so after one frame the art hides it, and removal must set
            // it visible again.
            Host.Stock(shown).forceRenderingOff = false;
            Host.Frames(1);
            Assert.True(Host.Stock(shown).forceRenderingOff);
            Assert.True(Host.Art(shown).enabled);
            Object.Destroy(shown.GetComponent<PackVisual>());
            Assert.False(Host.Stock(shown).forceRenderingOff);

            GameObject hidden = Game.Items.Spawn("hand:g_ammopack");
            // Here something other than PackVisual hid the stock first, so the art stays disabled
            // and removal must leave the stock hidden.
            Host.Stock(hidden).forceRenderingOff = true;
            Host.Frames(2);
            Assert.False(Host.Art(hidden).enabled);
            Object.Destroy(hidden.GetComponent<PackVisual>());
            Assert.True(Host.Stock(hidden).forceRenderingOff);
        }

        [Fact]
        public void Tick_MirrorsAndClearsTheStockPropertyBlock()
        {
            using Host host = new Host();
            GameObject item = Host.Item("hand:g_medipack");
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            // Any property on the stock block is enough to check mirroring; clearing the stock
            // block must also clear the art's block on the next frame.
            block.SetFloat("_Glow", 2f);
            Host.Stock(item).SetPropertyBlock(block);
            Host.Frames(1);
            Assert.True(Host.Art(item).HasPropertyBlock());
            Host.Stock(item).SetPropertyBlock(null);
            Host.Frames(1);
            Assert.False(Host.Art(item).HasPropertyBlock());
        }

        [Fact]
        public void Restore_LeavesAMeshReplacedSinceAndReapplyingAnotherModeRestoresFirst()
        {
            using Host host = new Host();
            GameObject item = Host.Item("held:g_medipack_thirdperson");
            MeshFilter filter = Host.Stock(item).GetComponent<MeshFilter>();
            Vector3 held = filter.sharedMesh.bounds.size;
            // World mode on a held item swaps in a taller mesh, which the bounds check detects;
            // removal must bring back the held mesh and material by name.
            Assert.True(PackVisual.Apply(host.Plugin, item.transform, PackKind.Medical, ItemMode.World));
            Assert.True(filter.sharedMesh.bounds.size.y > held.y);
            Object.Destroy(item.GetComponent<PackVisual>());
            Assert.Equal("g_medipack_thirdperson", filter.sharedMesh.name);
            Assert.Equal("g_medipack_thirdperson_mat", Host.Stock(item).sharedMaterial.name);

            GameObject other = Host.Item("held:g_medipack_thirdperson");
            Mesh replaced = Host.StockMesh("g_medipack_thirdperson_new");
            // A mesh set on the stock after the apply counts as someone else's change, so the
            // restore keeps it.
            Host.Stock(other).GetComponent<MeshFilter>().sharedMesh = replaced;
            Object.Destroy(other.GetComponent<PackVisual>());
            Assert.Same(replaced, Host.Stock(other).GetComponent<MeshFilter>().sharedMesh);
        }

        [Fact]
        public void AFailedApply_RestoresTheAppliedSlotsAndIsLoggedOnce()
        {
            using Host host = new Host();
            GameObject item = Game.Items.Spawn("ground:g_ammopack_thirdperson");
            GameObject flat = new GameObject("flat");
            flat.transform.SetParent(item.transform, false);
            // Three zero vertices give zero-size bounds, which the apply rejects as invalid stock
            // bounds.
            Mesh point = new Mesh { name = "g_ammopack_thirdperson", vertices = new Vector3[3] };
            point.SetTriangles(new[] { 0, 1, 2 }, 0);
            flat.AddComponent<MeshFilter>().sharedMesh = point;
            flat.AddComponent<MeshRenderer>().sharedMaterial = Host.Stock(item).sharedMaterial;
            Host.Frames(3);
            // Over three frames the failure must be logged only once, not retried every frame.
            Assert.Single(host.Log, l => l.Contains("failed, kept stock: Invalid stock bounds"));
            Assert.Equal("g_ammopack_thirdperson", Host.Stock(item).GetComponent<MeshFilter>().sharedMesh.name);
            Assert.Equal("g_ammopack_thirdperson_mat", Host.Stock(item).sharedMaterial.name);
            // Unity overloads == so that a destroyed component compares equal to null.
            Assert.True(item.GetComponent<PackVisual>() == null);
        }
    }
}
