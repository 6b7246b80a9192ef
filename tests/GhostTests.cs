/*
 * Checks the drop preview with the mod loaded. The preview clone takes the art mesh but keeps its
 * own material, leases are capped, and clones without materials are skipped. Extra material slots
 * return on reset, and a fit failure is logged once. The fixture runs once for the class: it
 * starts the plug-in before the mod assembly is loaded, records whether it logged idle, then loads
 * the mod from the path in the ModPath metadata. Each test then gets its own Host.
 */
using System;
using System.Linq;
using System.Reflection;
using HawChow.DropItemEverywhere;
using UnityEngine;
using Xunit;

namespace WuwaResourcePacks.Tests
{
    // Starts the plug-in once without the mod, then loads the mod, as no other test does.
    public sealed class ModFixture
    {
        /// <summary>
        /// True when the plug-in logged idle while the mod was not yet loaded.
        /// </summary>
        internal readonly bool Idle;

        public ModFixture()
        {
            using (Host host = new Host()) Idle = host.Logged("PACK_GHOST idle");
            Assembly.LoadFrom(typeof(ModFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "ModPath").Value);
        }
    }

    // The drop preview and its leases.
    public class GhostTests : IClassFixture<ModFixture>, IDisposable
    {
        readonly ModFixture mod;
        readonly Host host = new Host();

        public GhostTests(ModFixture mod) => this.mod = mod;

        public void Dispose() => host.Dispose();

        static MeshRenderer Clone(GameObject ghost) => ghost.GetComponentsInChildren<MeshRenderer>()[0];

        static string MeshName(GameObject ghost) => Clone(ghost).GetComponent<MeshFilter>().sharedMesh.name;

        [Fact]
        public void DropPreview_IsIdleWithoutTheModThenGetsTheArtKeepingItsTint()
        {
            Assert.True(mod.Idle);
            Assert.True(host.Logged("PACK_GHOST hook="));
            GameObject ghost = Game.Items.Spawn("preview:g_medipack_thirdperson");
            // The clone's mesh becomes the art, while its material stays the preview's ghost
            // material.
            Assert.Equal("Wuwa/Medical/g_medipack_thirdperson", MeshName(ghost));
            Assert.Equal("DropPreview/Ghost", Clone(ghost).sharedMaterial.name);

            // Unloading puts the clone's stock mesh back.
            Assert.True(host.Plugin.Unload());
            Assert.Equal("g_medipack_thirdperson", MeshName(ghost));
        }

        [Fact]
        public void TheThirtyThirdLease_ReleasesTheOldest()
        {
            // Thirty-three previews share 32 leases, so the oldest is released back to its stock
            // mesh while the rest keep the art.
            GameObject[] ghosts = Enumerable.Range(0, 33).Select(_ => Game.Items.Spawn("preview:g_ammopack_thirdperson")).ToArray();
            Assert.Equal("g_ammopack_thirdperson", MeshName(ghosts[0]));
            Assert.Equal("Wuwa/Ammo/g_ammopack_thirdperson", MeshName(ghosts[1]));
            Assert.Equal("Wuwa/Ammo/g_ammopack_thirdperson", MeshName(ghosts[32]));
        }

        [Fact]
        public void AClone_WithoutMaterialsIsSkippedAndExtraSlotsAreRestored()
        {
            GameObject bare = new GameObject("bare");
            bare.AddComponent<MeshFilter>().sharedMesh = Host.StockMesh("g_DisinfectonPack_LOD1");
            bare.AddComponent<MeshRenderer>();
            DropPreview.ApplyGhostLook(bare);
            Assert.Equal("g_DisinfectonPack_LOD1", MeshName(bare));
            // A renderer with no materials keeps its stock mesh, and the skip is logged with its
            // kind.
            Assert.True(host.Logged("PACK_GHOST skip kind=Disinfection"));

            GameObject held = Game.Items.Spawn("held:g_DisinfectonPack_LOD1");
            MeshRenderer stock = Host.Stock(held);
            stock.sharedMaterials = new[] { stock.sharedMaterial, stock.sharedMaterial };
            GameObject ghost = DropPreview.Show(held.transform);
            // The clone carries one art slot although the held stock has two; GhostCompat.Reset
            // restores both.
            Assert.Single(Clone(ghost).sharedMaterials);
            GhostCompat.Reset();
            Assert.Equal(2, Clone(ghost).sharedMaterials.Length);
        }

        [Fact]
        public void AFailure_IsLoggedOnceUntilReset()
        {
            for (int round = 0; round < 2; round++)
            {
                using Host started = round == 0 ? host : new Host();
                PackArt art = started.Plugin.Art(PackKind.Tool);
                Mesh other = Host.StockMesh("other");
                // Thirty-two fits, with growths 1.000 to 1.031, on another mesh fill the Tool
                // art's fit cache, so the preview's own fit cannot be added.
                for (int i = 0; i < 32; i++) art.Fitted(other, PackFit.Measure(other.bounds, art.Mesh.bounds, Vector3.up, Vector3.forward, null, 1f + i * 0.001f));
                Game.Items.Spawn("preview:AmmoPack_Tool_Lod1");
                Game.Items.Spawn("preview:AmmoPack_Tool_Lod1");
                // Two failing previews produce a single log line.
                Assert.Single(started.Log, l => l.StartsWith("PACK_GHOST skipped, original ghost kept: Fit cache is full"));
            }
        }
    }
}
