/*
 * Runs each plug-in job end to end. A Host loads the plug-in and drives frames until the art is
 * in. Items are then spawned as the game builds them, and frames run over them. The tests read the
 * resulting renderers, meshes, materials and log lines. They cover first-person seating and
 * upkeep, config-driven spin, fitted copies for held and lying items, and restoring the stock on
 * destroy and on unload.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace WuwaResourcePacks.Tests
{
    // One test a job, each through Plugin.Load() and the host's frames, on items built as the game
    // builds them.
    public class JobTests
    {
        [Fact]
        public void Load_RegistersBindsHooksAndStartsTheDriver()
        {
            using Host host = new Host();
            Assert.Same(host.Plugin, Plugin.Instance);
            // Once loaded, PackVisual can be added to a plain object, and exactly one driver
            // exists.
            Assert.NotNull(new GameObject("probe").AddComponent<PackVisual>());
            Assert.Single(Object.FindObjectsOfType<PackDriver>());
            // Tool rotation is off until the config turns it on.
            Assert.False(host.Plugin.Rotation.Spins(PackKind.Tool));
            Assert.True(host.Logged("PACK_GHOST "));
        }

        [Fact]
        public void ArtOfEveryKindLoads()
        {
            using Host host = new Host();
            // Every kind from Ammo to Disinfection loads 24 vertices, a 0.4 x 0.3 x 0.2 box and a
            // texture 4 pixels wide.
            for (PackKind kind = PackKind.Ammo; kind <= PackKind.Disinfection; kind++)
            {
                PackArt art = host.Plugin.Art(kind);
                Assert.Equal(24, art.Mesh.vertexCount);
                Assert.Equal(new Vector3(0.4f, 0.3f, 0.2f), art.Mesh.bounds.size);
                Assert.Equal(4, ((Texture2D)art.Materials(null, false)[0].mainTexture).width);
            }
        }

        [Fact]
        public void FirstPerson_SeatsTheArtOnThePalmsHidesTheStockAndReusesTheFit()
        {
            using Host host = new Host();
            GameObject item = Host.Item("hand:g_ammopack");
            MeshRenderer stock = Host.Stock(item), art = Host.Art(item);
            // The stock is hidden through forceRenderingOff, not disabled, while the art renders
            // with its own material copy.
            Assert.True(stock.forceRenderingOff);
            Assert.True(art.enabled);
            Assert.NotSame(stock.sharedMaterial, art.sharedMaterial);
            Assert.Equal("Wuwa/Ammo/0", art.sharedMaterial.mainTexture.name);
            // The art's lowest point sits at the palms' height, the stock's bottom.
            float low = art.GetComponent<MeshFilter>().sharedMesh.vertices.Min(v => stock.transform.InverseTransformPoint(art.transform.TransformPoint(v)).y);
            Assert.Equal(-0.1f, low, 3);
            // The first spawn solves the seat with both palms (L+R); a second identical spawn
            // reads slot 0 from the memo.
            Assert.Contains(host.Log, l => l.StartsWith("PACK_SKIN kind=Ammo mode=FirstPerson") && l.Contains("path=solve") && l.Contains("/L+R"));

            Host.Item("hand:g_ammopack");
            Assert.Contains(host.Log, l => l.StartsWith("PACK_FIT_REUSE kind=Ammo mode=FirstPerson slot=0 path=memo"));
        }

        [Fact]
        public void FirstPersonUpkeep_FollowsTheStockRendererItsBlockAndTheGameFlag()
        {
            using Host host = new Host();
            GameObject item = Host.Item("hand:g_medipack");
            MeshRenderer stock = Host.Stock(item), art = Host.Art(item);
            // The art copy starts with the stock's gear flag at 1 and the keyword on.
            Assert.Equal(1f, art.sharedMaterial.GetFloat(FpGear.Enable));
            Assert.True(art.sharedMaterial.IsKeywordEnabled(FpGear.Keyword));

            stock.sharedMaterial.SetFloat(FpGear.Enable, 0f);
            stock.sharedMaterial.DisableKeyword(FpGear.Keyword);
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            block.SetColor("_Color", Color.red);
            stock.SetPropertyBlock(block);
            // One frame carries the stock's new flag, its keyword and its property block colour
            // over to the art.
            Host.Frames(1);
            Assert.Equal(0f, art.sharedMaterial.GetFloat(FpGear.Enable));
            Assert.False(art.sharedMaterial.IsKeywordEnabled(FpGear.Keyword));
            MaterialPropertyBlock mirrored = new MaterialPropertyBlock();
            art.GetPropertyBlock(mirrored);
            Assert.Equal(Color.red, mirrored.GetColor("_Color"));

            // Disabling the stock renderer disables the art on the next frame.
            stock.enabled = false;
            Host.Frames(1);
            Assert.False(art.enabled);
        }

        [Fact]
        public void Spin_TurnsTheHeldArtAndSnapsBack()
        {
            using Host host = new Host();
            GameObject item = Host.Item("hand:g_ammopack_tool");
            Transform pivot = Host.Art(item).transform.parent;
            Quaternion rest = pivot.localRotation;
            host.Plugin.Config.Bind("Rotation", "Tool", false).Value = true;
            // Thirty frames of 1/60 s make half a second, and the pivot has turned 60 degrees
            // about up from rest, so 120 degrees a second.
            Host.Frames(30);
            Assert.Equal(rest * Quaternion.AngleAxis(60f, Vector3.up), pivot.localRotation);

            // Turning the option off snaps the pivot back to rest within one frame.
            host.Plugin.Config.Bind("Rotation", "Tool", false).Value = false;
            Host.Frames(1);
            Assert.Equal(rest, pivot.localRotation);
        }

        // The fitted copy fills the stock's tightest axis to 97% times the growth.
        [Theory]
        [InlineData("held:g_medipack_thirdperson", "ThirdPerson", 1.08f)]
        [InlineData("ground:g_DisinfectonPack_LOD1", "World", 1.225f)]
        public void HeldAndLyingItems_GetAFittedCopyWithTheirGrowth(string spawn, string mode, float growth)
        {
            using Host host = new Host();
            GameObject item = Host.Item(spawn);
            MeshRenderer stock = Host.Stock(item);
            Mesh fitted = stock.GetComponent<MeshFilter>().sharedMesh;
            Vector3 size = new Vector3(0.3f, 0.2f, 0.12f);
            // Dividing each fitted axis by the stock's gives the fullest ratio: 0.97 x 1.08 =
            // 1.0476 when held in third person, and 0.97 x 1.225 = 1.18825 when lying in the
            // world.
            Assert.Equal(0.97f * growth, Enumerable.Range(0, 3).Max(i => fitted.bounds.size[i] / size[i]), 3);
            // Both modes put on the art's Standard material with render queue 2450.
            Assert.Equal(2450, stock.sharedMaterial.renderQueue);
            Assert.Equal("Standard", stock.sharedMaterial.shader.name);
            Assert.Contains(host.Log, l => l.StartsWith("PACK_SKIN") && l.Contains("mode=" + mode + " "));
        }

        [Fact]
        public void DestroyingAReskinnedItem_PutsItsStockBack()
        {
            using Host host = new Host();
            GameObject item = Host.Item("held:g_ammopack_thirdperson");
            MeshRenderer stock = Host.Stock(item);
            // Destroying the item restores its stock mesh and material names at once.
            Object.Destroy(item);
            Assert.Equal("g_ammopack_thirdperson", stock.GetComponent<MeshFilter>().sharedMesh.name);
            Assert.Equal("g_ammopack_thirdperson_mat", stock.sharedMaterial.name);
        }

        [Fact]
        public void Unload_PutsEveryStockBackAndFreesTheArt()
        {
            // Not in a using block, so Unload can be called here. The later Dispose skips Unload
            // because Instance is already null.
            Host host = new Host();
            GameObject hand = Host.Item("hand:g_DisinfectonPack"), ground = Host.Item("ground:AmmoPack_Tool_Lod1");
            Mesh art = host.Plugin.Art(PackKind.Tool).Mesh;
            Assert.True(host.Plugin.Unload());
            Assert.False(Host.Stock(hand).forceRenderingOff);
            Assert.Null(Host.Art(hand));
            Assert.Equal("AmmoPack_Tool_Lod1", Host.Stock(ground).GetComponent<MeshFilter>().sharedMesh.name);
            Assert.Equal("AmmoPack_Tool_Lod1_mat", Host.Stock(ground).sharedMaterial.name);
            // After unload the art mesh is destroyed, Art returns null, and the pose, surface and
            // gear counters are all zero.
            Assert.True(art == null);
            Assert.Null(host.Plugin.Art(PackKind.Tool));
            Assert.Equal(0, PackPose.Solves + PackSurface.Cached + FpGear.Frames);
            Assert.Null(Plugin.Instance);
            host.Dispose();
        }
    }
}
