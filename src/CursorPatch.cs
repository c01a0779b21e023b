using HarmonyLib;
using UnityEngine;

namespace QuanoNia;

/// <summary>
/// After vanilla has updated the mouse capture, show and unlock the cursor while the death screen
/// wants it. Does nothing the rest of the time.
/// </summary>
[HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateMouseCapture))]
static class CursorPatch
{
    static void Postfix()
    {
        // Runs after vanilla has set the capture, so this unlock wins for the frame.
        if (DeathUi.WantsCursor) { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
    }
}
