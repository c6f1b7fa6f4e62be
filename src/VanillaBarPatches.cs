using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PartyPlus
{
    /// <summary>
    /// Убирает ванильную полосу HP над тиммейтами: вместо неё PartyPlus рисует свою —
    /// с дистанцией и настраиваемым цветом. У мобов и чужих игроков полоса остаётся.
    /// Поведение ванильной полосы не трогаем: просто деактивируем её gameObject после каждого UpdateHuds.
    /// </summary>
    [HarmonyPatch]
    internal static class VanillaBarPatches
    {
        /// <summary>
        /// The dictionary and its entry fields are reached by reflection, and each FieldInfo is
        /// cached after the first successful lookup.
        /// </summary>
        private static FieldInfo _hudsField;    // Player -> huds (ключ Player, значение — запись с полем m_gui)
        private static FieldInfo _guiField;

        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(EnemyHud), "UpdateHuds");
        }

        /// <summary>
        /// When the method is missing, returning false makes Harmony skip this patch instead of
        /// failing PatchAll for the whole plugin.
        /// </summary>
        private static bool Prepare()
        {
            bool found = TargetMethod() != null;
            if (!found)
                Debug.LogWarning("[PartyPlus] EnemyHud.UpdateHuds не найден — стандартная полоса над тиммейтами не будет скрываться");
            return found;
        }

        private static void Postfix(EnemyHud __instance)
        {
            // Vanilla bars are hidden only while PartyPlus draws its own nameplates; otherwise
            // teammates would be left with no bar at all.
            if (!PartyPlusPlugin.HideVanillaBars.Value || !PartyPlusPlugin.NameplatesEnabled.Value) return;
            if (!PartyClient.InParty) return;

            if (_hudsField == null) _hudsField = AccessTools.Field(typeof(EnemyHud), "m_huds");
            var huds = _hudsField?.GetValue(__instance) as IDictionary;
            if (huds == null) return;

            // EnemyHud кэширует списки huds между кадрами, но строит новые записи (и новый gui) при появлении игрока —
            // поэтому деактивируем полосу каждый кадр, иначе ванильная заново появилась бы у только что показанного тиммейта
            foreach (DictionaryEntry e in huds)
            {
                if (!(e.Key is Player p) || !PartyClient.IsTeammate(p)) continue;
                var value = e.Value;
                if (value == null) continue;
                // The entry type is taken from the first teammate value, on the assumption that
                // every value in m_huds shares that type.
                if (_guiField == null) _guiField = AccessTools.Field(value.GetType(), "m_gui");
                var gui = _guiField?.GetValue(value) as GameObject;
                // Only the gui object is deactivated and EnemyHud's records are left in place, so
                // mobs and players outside the party keep their vanilla bars.
                if (gui != null && gui.activeSelf) gui.SetActive(false);
            }
        }
    }
}
