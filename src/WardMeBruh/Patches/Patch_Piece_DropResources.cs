using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using WardMeBruh.Configuration;
using WardMeBruh.Services;

namespace WardMeBruh.Patches
{
    /// <summary>
    /// Postfix on Piece.DropResources, so vanilla resources drop first and attuned runes are added
    /// on top for ward pieces only.
    /// </summary>
    [HarmonyPatch(typeof(Piece), nameof(Piece.DropResources))]
    internal static class Patch_Piece_DropResources
    {
        // Runs when a player destroys a Ward, which breaks its 'Piece' component and triggers resource dropping.
        [HarmonyPostfix]
        private static void Postfix(Piece __instance)
        {
            if (__instance == null) return;
            
            // Is this piece a Ward?
            PrivateArea area = __instance.GetComponent<PrivateArea>();
            if (area == null || area.m_nview == null || !area.m_nview.IsValid()) return;

            ZDO zdo = area.m_nview.GetZDO();
            
            // Are there any attuned runes to refund?
            List<string> refundItems = WardProgressionService.GetAttunementRefundItems(zdo);
            // Nothing to refund means the ZDO is left untouched, including the progression reset
            // below.
            if (refundItems.Count == 0) return;

            // Instantiate custom dropped items for the attuned runes
            for (int i = 0; i < refundItems.Count; i++)
            {
                var itemName = refundItems[i];
                // ObjectDB may be missing early in loading; PrefabManager then serves as a second
                // lookup by the same name.
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemName) : null;

                if (prefab == null && PrefabManager.Instance != null)
                {
                    // fallback to Prefab lookup if not found in ObjectDB yet
                    prefab = PrefabManager.Instance.GetPrefab(itemName);
                }

                // A name that resolves in neither registry is skipped silently, so that rune is
                // lost rather than throwing mid-loop.
                if (prefab != null)
                {
                    // Lifted 0.6 above the ward and jittered within 0.25 so several runes do not
                    // spawn stacked in one spot.
                    Vector3 dropPos = __instance.transform.position + Vector3.up * 0.6f + UnityEngine.Random.insideUnitSphere * 0.25f;
                    ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
                    if (itemDrop != null)
                    {
                        // Each entry drops exactly one item; a rune listed twice yields two drops.
                        ItemDrop.DropItem(itemDrop.m_itemData, 1, dropPos, UnityEngine.Random.rotation);
                    }
                    else
                    {
                        // Prefabs without an ItemDrop are still spawned as plain objects so the
                        // refund is not dropped.
                        GameObject.Instantiate(prefab, dropPos, UnityEngine.Random.rotation);
                    }
                }
            }
            
            // Clean up progression state so if rebuilt, it starts clean
            zdo.Set(WardZdoKeys.AttunedRunes, 0);
            // Both keys are zeroed only after the drops, so a rebuilt ward cannot refund the same
            // runes again.
            zdo.Set(WardZdoKeys.ProgressionLevel, 0);
        }
    }
}
