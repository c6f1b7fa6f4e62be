/*
 * Harmony postfixes rewrite game results while PartyUI.MenuOpen is set. Both TakeInput checks then
 * report false, so the game takes no player input. After the camera sets mouse capture, the cursor
 * is unlocked and shown.
 */
using HarmonyLib;
using UnityEngine;

namespace PartyPlus
{
    /// <summary>
    /// While the party menu is open, stop game input and let the mouse move freely.
    /// </summary>
    [HarmonyPatch]
    internal static class InputBlockPatches
    {
        [HarmonyPatch(typeof(PlayerController), "TakeInput")]
        [HarmonyPostfix]
        private static void PlayerControllerTakeInput(ref bool __result)
        {
            if (PartyUI.MenuOpen) __result = false;
        }

        [HarmonyPatch(typeof(Player), "TakeInput")]
        [HarmonyPostfix]
        private static void PlayerTakeInput(ref bool __result)
        {
            if (PartyUI.MenuOpen) __result = false;
        }

        [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
        [HarmonyPostfix]
        private static void MouseCapture()
        {
            // As a postfix this runs after the game's own capture code, so these cursor settings
            // win while the menu is open.
            if (!PartyUI.MenuOpen) return;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
    }
}
