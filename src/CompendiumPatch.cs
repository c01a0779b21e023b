/*
 * After the compendium rebuilds its text list, a postfix reads the private m_texts list by
 * reflection and inserts the stored death report, unless the config toggle is off or the field was
 * not found.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace QuanoNia;

/// <summary>
/// Adds the death report as the second entry of the compendium's text list.
/// </summary>
[HarmonyPatch(typeof(TextsDialog), nameof(TextsDialog.UpdateTextsList))]
static class CompendiumPatch
{
    static readonly FieldInfo Texts = AccessTools.Field(typeof(TextsDialog), "m_texts");

    static void Postfix(TextsDialog __instance)
    {
        try
        {
            if (!Plugin.Compendium.Value || Texts == null) return;
            if (Texts.GetValue(__instance) is not System.Collections.Generic.List<TextsDialog.TextInfo> list) return;
            // Min(1, Count) places the report second, or first when the list is empty.
            list.Insert(Mathf.Min(1, list.Count), new TextsDialog.TextInfo(Text.G("compTitle"), Store.Report()));
        }
        catch (System.Exception e) { Plugin.LogOnce("Compendium", e); }
    }
}
