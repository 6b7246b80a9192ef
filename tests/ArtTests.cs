/*
 * Tests the packaged art object directly, without starting the plug-in. The tests load a package
 * through its step enumerator and build fitted mesh copies against a stock mesh. They also
 * remember and recall fits per item mode, hand out first-person and world materials, and copy the
 * gear flag from stock materials onto art materials. The Slot helper builds stock and art material
 * sets by hand, so the gear sync can be checked without spawning an item.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace WuwaResourcePacks.Tests
{
    // The packaged art's fitted meshes, memo and materials, and the first-person gear copy.
    public class ArtTests : IDisposable
    {
        public ArtTests()
        {
            HostLoop.Clear();
            // FpGear keeps state between syncs, since a sync skips stock that has not changed, so
            // it is reset here; otherwise one test's last-seen values could hide changes in the
            // next.
            FpGear.Reset();
        }

        public void Dispose() => HostLoop.Clear();

        /// <summary>
        /// No grip point is passed, so only the two bounds and the growth decide the fit.
        /// </summary>
        static PackFit Fit(PackArt art, Mesh stock, float growth) => PackFit.Measure(stock.bounds, art.Mesh.bounds, Vector3.up, Vector3.forward, null, growth);

        [Fact]
        public void Prepare_RefusesAMissingPackage()
        {
            bool published = false;
            // Prepare and the first MoveNext share one lambda, because the kind check may run on
            // either; either way, a kind outside the defined ones must throw before the callback
            // runs.
            Assert.Throws<InvalidDataException>(() => { using var steps = PackArt.Prepare((PackKind)9, _ => published = true); steps.MoveNext(); });
            Assert.False(published);
        }

        [Fact]
        public void Fitted_ReusesByStockNameAndFitRebuildsDestroyedEntriesAndThrowsWhenFull()
        {
            PackArt art = Host.Load(PackKind.Tool);
            Mesh stock = Host.StockMesh("AmmoPack_Tool_Lod1");
            PackFit fit = Fit(art, stock, 1f);
            Mesh fitted = art.Fitted(stock, fit);
            Assert.Equal(fit.Center, fitted.bounds.center);
            Assert.False(fitted.isReadable);
            // A mesh fetched again by the same stock name, with the same fit, returns the cached
            // instance. A different growth builds a new entry.
            Assert.Same(fitted, art.Fitted(Host.StockMesh("AmmoPack_Tool_Lod1"), fit));
            Assert.NotSame(fitted, art.Fitted(stock, Fit(art, stock, 1.1f)));
            // A destroyed entry is not handed back; the next request builds a replacement.
            Object.Destroy(fitted);
            Mesh rebuilt = art.Fitted(stock, fit);
            Assert.True(rebuilt != null && !ReferenceEquals(rebuilt, fitted));

            // Growth 1 (rebuilt) and 1.1 are two entries, and i from 2 to 31 adds thirty more
            // (1.002 to 1.031), so 32 are held when the 1.2 fit is refused.
            for (int i = 2; i < 32; i++) art.Fitted(stock, Fit(art, stock, 1f + i * 0.001f));
            Assert.Throws<InvalidOperationException>(() => art.Fitted(stock, Fit(art, stock, 1.2f)));
        }

        [Fact]
        public void RememberAndRecall_ArePerModeAndForgetDestroyedMeshes()
        {
            PackArt art = Host.Load(PackKind.Tool);
            Mesh stock = Host.StockMesh("AmmoPack_Tool_Lod1");
            PackFit fit = Fit(art, stock, 1.225f);
            Mesh fitted = art.Fitted(stock, fit);
            art.Remember(ItemMode.World, stock, fitted, fit);
            Assert.True(art.Recall(ItemMode.World, "AmmoPack_Tool_Lod1", out Mesh mesh, out PackFit recalled));
            Assert.Same(fitted, mesh);
            Assert.Equal(fit.Scale, recalled.Scale);
            // Memos are per mode, so the World entry is not visible from Ghost.
            Assert.False(art.Recall(ItemMode.Ghost, "AmmoPack_Tool_Lod1", out _, out _));
            // Recall checks that the remembered mesh is still alive and misses once it is
            // destroyed.
            Object.Destroy(fitted);
            Assert.False(art.Recall(ItemMode.World, "AmmoPack_Tool_Lod1", out _, out _));
        }

        [Fact]
        public void Materials_CopyTheStockForFirstPersonAndShareOneWorldSetUntilDispose()
        {
            PackArt art = Host.Load(PackKind.Tool);
            Material stock = Host.Stock(Game.Items.Spawn("hand:g_ammopack_tool")).sharedMaterial;
            Material[] first = art.Materials(stock, true), second = art.Materials(stock, true);
            // Each first-person call makes fresh copies, so two calls never share a material.
            Assert.NotSame(first[0], second[0]);
            Assert.Same(stock.shader, first[0].shader);
            Assert.Equal(1f, first[0].GetFloat(FpGear.Enable));
            Assert.Equal("Wuwa/Tool/0", first[0].mainTexture.name);
            Assert.Equal(Color.white, first[0].color);
            // A null stock, or a stock whose shader declares only _Color, yields null instead of
            // copies.
            Assert.Null(art.Materials(null, true));
            Assert.Null(art.Materials(new Material(Shader.Create("Game/Plain", "_Color")), true));

            // The world set is one shared array, whatever stock is passed, null included.
            Material[] world = art.Materials(null, false);
            Assert.Same(world, art.Materials(stock, false));
            Assert.Equal(2450, world[0].renderQueue);
            Assert.True(world[0].IsKeywordEnabled("_ALPHATEST_ON"));

            Mesh fitted = art.Fitted(Host.StockMesh("x"), Fit(art, Host.StockMesh("x"), 1f));
            // Dispose frees what the art owns: the world materials, their texture, the fitted
            // meshes and the art mesh. The first-person copies outlive it.
            art.Dispose();
            Assert.True(world[0] == null && fitted == null && art.Mesh == null && world[0].mainTexture == null);
            Assert.True(first[0] != null);
        }

        /// <summary>
        /// Each stock material gets the gear flag from its entry in stock, with the keyword on when
        /// the value is above 0. The art gets the given number of game-shader materials.
        /// </summary>
        static PackVisual.Slot Slot(Shader shader, float[] stock, int art)
        {
            MeshRenderer renderer = new GameObject("stock").AddComponent<MeshRenderer>();
            Material[] mats = new Material[stock.Length];
            for (int i = 0; i < stock.Length; i++)
            {
                mats[i] = new Material(shader);
                mats[i].SetFloat(FpGear.Enable, stock[i]);
                if (stock[i] > 0f) mats[i].EnableKeyword(FpGear.Keyword);
            }
            renderer.sharedMaterials = mats;
            PackVisual.Slot slot = new PackVisual.Slot { Stock = renderer, Materials = new Material[art] };
            for (int i = 0; i < art; i++) slot.Materials[i] = new Material(Game.Items.GameShader);
            return slot;
        }

        [Fact]
        public void FpGear_SkipsStockWithoutSupportAndUnchangedFrames()
        {
            PackVisual.Slot bare = Slot(Shader.Find("Standard"), new[] { 1f }, 1);
            // A Standard stock counts as no support, so Supports stays 0 and nothing is copied,
            // even though its value is 1.
            FpGear.Sync(bare, null, PackKind.Ammo);
            Assert.Equal(0, bare.Supports);
            Assert.False(bare.Materials[0].IsKeywordEnabled(FpGear.Keyword));

            PackVisual.Slot slot = Slot(Game.Items.GameShader, new[] { 1f }, 1);
            FpGear.Sync(slot, null, PackKind.Ammo);
            Assert.Equal(1f, slot.Materials[0].GetFloat(FpGear.Enable));
            // The stock has not changed since the last sync, so the hand-set 5 survives the next
            // sync.
            slot.Materials[0].SetFloat(FpGear.Enable, 5f);
            FpGear.Sync(slot, null, PackKind.Ammo);
            Assert.Equal(5f, slot.Materials[0].GetFloat(FpGear.Enable));
            slot.Stock.sharedMaterial.SetFloat(FpGear.Enable, 0f);
            FpGear.Sync(slot, null, PackKind.Ammo);
            Assert.Equal(0f, slot.Materials[0].GetFloat(FpGear.Enable));
            // Only the stock's float changed and its keyword is still on, so the art keeps the
            // keyword.
            Assert.True(slot.Materials[0].IsKeywordEnabled(FpGear.Keyword));
        }

        [Fact]
        public void FpGear_PairsSlotsByIndexOnlyWhenTheCountsMatch()
        {
            PackVisual.Slot matched = Slot(Game.Items.GameShader, new[] { 1f, 0f }, 2);
            // Two stock and two art slots pair by index: slot 0 gets 1 and the keyword, slot 1
            // gets 0 and none.
            FpGear.Sync(matched, null, PackKind.Ammo);
            Assert.Equal(new[] { 1f, 0f }, Array.ConvertAll(matched.Materials, m => m.GetFloat(FpGear.Enable)));
            Assert.Equal(new[] { true, false }, Array.ConvertAll(matched.Materials, m => m.IsKeywordEnabled(FpGear.Keyword)));

            PackVisual.Slot unmatched = Slot(Game.Items.GameShader, new[] { 1f, 0f }, 3);
            // Three art slots against two stock slots get no index pairing; every art slot takes
            // 1.
            FpGear.Sync(unmatched, null, PackKind.Ammo);
            Assert.Equal(new[] { 1f, 1f, 1f }, Array.ConvertAll(unmatched.Materials, m => m.GetFloat(FpGear.Enable)));
        }
    }
}
