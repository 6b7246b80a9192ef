/*
 * Mirrors the stock renderer's first-person state onto pack art materials. Sync handles one slot
 * per call: it reads the stock shared material and copies its enable float and keyword to each
 * material in slot.Materials. The slot caches the source instance id, whether the state is
 * supported, the stock slot count, and the last float and keyword seen, so most calls end after a
 * cheap comparison. The cache is refreshed when the stock material instance changes and on every
 * RecheckEvery-th counted call. Frames, Reads and Writes are counters shared by every slot and
 * cleared by Reset.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace WuwaResourcePacks
{
    // copies the game's first-person rendering property and keyword from the
    // stock renderer's materials onto the pack materials of a slot.
    internal static class FpGear
    {
        internal const string Supports = "_SupportsFPSRendering";
        internal const string Enable = "_EnableFPSRendering";
        internal const string Keyword = "ENABLE_FPS_RENDERING";

        private static readonly int SupportsId = Shader.PropertyToID(Supports);
        private static readonly int EnableId = Shader.PropertyToID(Enable);
        private const int RecheckEvery = 300;

        /// <summary>
        /// These counters are shared by every slot, and Frames also drives the periodic recheck, so
        /// Reset shifts its timing.
        /// </summary>
        internal static int Frames, Reads, Writes;

        internal static void Sync(PackVisual.Slot slot, Plugin plugin, PackKind kind)
        {
            if (slot == null)
            {
                return;
            }
            MeshRenderer stock = slot.Stock;
            if (stock == null || slot.Materials == null || slot.Materials.Length == 0)
            {
                return;
            }

            // This is counted only once the slot has a stock renderer and art materials, so calls
            // that leave early do not advance the recheck.
            Frames++;
            Material mat = stock.sharedMaterial;
            Reads++;
            if (mat == null)
            {
                return;
            }

            int id = mat.GetInstanceID();
            // A new instance id means the stock material was swapped; otherwise every 300th
            // counted call rereads the cache anyway, e.g. at Frames 300 and 600.
            bool replaced = id != slot.SourceId || Frames % RecheckEvery == 0;
            float enable;
            bool keyword;
            if (replaced)
            {
                // support and the param slot only change with the material
                // itself, so they are cached until it is replaced.
                slot.SourceId = id;
                slot.Source = mat;
                slot.Supports = mat.HasProperty(SupportsId) ? 1 : 0;
                slot.HasEnable = mat.HasProperty(EnableId);
                slot.StockSlots = SlotCount(stock);
                // NaN and false mark the state as unsynced. The replaced branch does not compare,
                // so after a refresh the copy loop runs whenever the state is supported.
                slot.Enable = float.NaN;
                slot.Keyword = false;

                if (slot.Supports == 0)
                {
                    plugin?.Once($"fpgear/{kind}/none/{id}", $"PACK_FPGEAR kind={kind} stock={mat.name} instance={id} supports=0 stock_slots={slot.StockSlots} " +
                        "note=this stock material cannot receive the game's first-person gear state");
                    // An unsupported material is logged once per kind and instance and is skipped
                    // until the next refresh.
                    return;
                }
                enable = slot.HasEnable ? mat.GetFloat(EnableId) : float.NaN;
                keyword = mat.IsKeywordEnabled(Keyword);
            }
            else
            {
                if (slot.Supports == 0)
                {
                    return;
                }
                enable = slot.HasEnable ? mat.GetFloat(EnableId) : float.NaN;
                keyword = mat.IsKeywordEnabled(Keyword);
                // Same treats two NaNs as equal, so a material without the float does not force a
                // copy on every call.
                if (Same(enable, slot.Enable) && keyword == slot.Keyword)
                {
                    return;
                }
            }

            Il2CppReferenceArray<Material> stockNow = slot.StockSlots > 0 ? stock.sharedMaterials : null;
            int wrote = 0;
            int matchedStock = 0;
            for (int i = 0; i < slot.Materials.Length; i++)
            {
                Material item = slot.Materials[i];
                if (item == null)
                {
                    continue;
                }

                // Art slots map one to one onto stock slots only when the counts match; otherwise
                // every art material reads stock slot 0, e.g. 3 stock slots and 2 art materials
                // both use slot 0.
                int stockIndex = slot.StockSlots == slot.Materials.Length ? i : 0;
                Material source = mat;
                if (stockNow != null && stockNow.Length > 0)
                {
                    // The slot count is cached, so the live array may be shorter; an out-of-range
                    // index falls back to slot 0, and a null entry falls back to the main
                    // material.
                    Material slotMat = stockNow[stockIndex < stockNow.Length ? stockIndex : 0];
                    if (slotMat != null)
                    {
                        source = slotMat;
                    }
                }
                if (slot.StockSlots == slot.Materials.Length)
                {
                    matchedStock++;
                }

                // A source slot without the float falls back to the main material's value; when
                // that has none either (NaN), the art's float is left as it is.
                float wantEnable = source.HasProperty(EnableId) ? source.GetFloat(EnableId) : enable;
                bool wantKeyword = source.IsKeywordEnabled(Keyword);
                // A value is written only to art materials that have the float, and only when it
                // differs, so wrote counts real changes.
                if (item.HasProperty(EnableId) && !float.IsNaN(wantEnable) && !Same(item.GetFloat(EnableId), wantEnable))
                {
                    item.SetFloat(EnableId, wantEnable);
                    wrote++;
                }
                if (item.IsKeywordEnabled(Keyword) != wantKeyword)
                {
                    if (wantKeyword)
                    {
                        item.EnableKeyword(Keyword);
                    }
                    else
                    {
                        item.DisableKeyword(Keyword);
                    }
                    wrote++;
                }
            }

            // The state is stored only after the loop, so the next call compares against what was
            // just copied.
            slot.Enable = enable;
            slot.Keyword = keyword;
            slot.Writes += wrote;
            Writes += wrote;
            string value = float.IsFinite(enable) ? enable.ToString("F0") : "na";
            // The key includes the state and both slot counts, so each distinct combination is
            // logged once.
            plugin?.Once($"fpgear/{kind}/{id}/{enable}/{keyword}/{slot.StockSlots}/{slot.Materials.Length}", $"PACK_FPGEAR kind={kind} stock={mat.name} instance={id} replaced={(replaced ? 1 : 0)} " +
                $"supports={(slot.Supports == 1 ? 1 : 0)} enable={value} " +
                $"keyword={(keyword ? 1 : 0)} stock_slots={slot.StockSlots} art_slots={slot.Materials.Length} " +
                $"matched={matchedStock} synced={wrote} writes_total={slot.Writes}");
        }

        private static int SlotCount(MeshRenderer renderer)
        {
            Il2CppReferenceArray<Material> mats = renderer.sharedMaterials;
            return mats != null ? mats.Length : 0;
        }

        private static bool Same(float a, float b)
        {
            return a == b || (float.IsNaN(a) && float.IsNaN(b));
        }

        internal static void Reset()
        {
            // Slot caches are left as they are; only the shared counters go back to zero.
            Frames = Reads = Writes = 0;
        }
    }
}
