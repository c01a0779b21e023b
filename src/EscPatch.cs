using HarmonyLib;
using UnityEngine;

namespace QuanoNia
{
    // The game opens its pause menu on Esc. Esc pressed with the summary open
    // closes the summary and leaves the pause menu out of it.
    [HarmonyPatch(typeof(Menu), "Update")]
    internal static class EscPatch
    {
        /// <summary>
        /// Returning false skips Menu.Update for this frame, so the same Esc press does not open
        /// the pause menu.
        /// </summary>
        private static bool Prefix()
        {
            if (DeathUi.PanelOpen && Input.GetKeyDown(KeyCode.Escape))
            {
                DeathUi.ClosePanel();
                return false;
            }
            return true;
        }
    }
}
