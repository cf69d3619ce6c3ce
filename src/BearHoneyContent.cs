/*
 * Holds a per-object pending counter and two Harmony patches on game methods. One makes the
 * logbook refuse to select the plugin's honey affliction item. The other hands the honey
 * equipment's use to BearHoneyPlugin.Activate instead of the game's own handler.
 */
using BepInEx;
using HarmonyLib;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace BearHoney
{
    public sealed class HoneyTracker : MonoBehaviour
    {
        public int pendingCount;
    }

    [HarmonyPatch(typeof(RoR2.UI.LogBook.LogBookController), "CanSelectItemEntry")]
    internal static class LogBookFilterPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ItemDef itemDef, ref bool __result)
        {
            // The postfix can only turn an allowed entry into a refused one. It leaves the result
            // alone when it is already false or when either definition is missing.
            if (!__result || !itemDef || !BearHoneyPlugin.HoneyAffliction) return;
            if (itemDef == BearHoneyPlugin.HoneyAffliction) __result = false;
        }
    }

    [HarmonyPatch(typeof(EquipmentSlot), "PerformEquipmentAction")]
    internal static class PerformEquipmentActionPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(EquipmentSlot __instance, EquipmentDef equipmentDef, ref bool __result)
        {
            // Returning true lets the original method run for every other equipment.
            if (!equipmentDef || !BearHoneyPlugin.HoneyEquipment || equipmentDef != BearHoneyPlugin.HoneyEquipment) return true;
            __result = BearHoneyPlugin.Activate(__instance);
            // Returning false skips the original, so Activate's return value becomes the call's
            // result.
            return false;
        }
    }
}
