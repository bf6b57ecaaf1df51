/*
 * After the compendium's text list is rebuilt, appends one entry per creature dossier unlocked for
 * the local player, titled with a prefix plus the localized display name. It does nothing when
 * either config toggle is off, when the dialog's list cannot be read, or when there is no local
 * player; a dossier that throws is logged and skipped so the rest still appear.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using VikingLib.Configuration;
using VikingLib.Stats;

namespace VikingLib.UI.Dossiers
{
    /// <summary>
    /// Harmony patch for TextsDialog.UpdateTextsList to inject unlocked creature dossier
    /// tabs directly into the native Compendium/Reading Desk UI.
    /// </summary>
    [HarmonyPatch(typeof(TextsDialog), "UpdateTextsList")]
    public static class CompendiumDossierPatch
    {
        /// <summary>
        /// As a postfix it runs after the native list is built, so dossier entries come after the
        /// native ones.
        /// </summary>
        [HarmonyPostfix]
        public static void PostfixUpdateTextsList(TextsDialog __instance)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.DossiersInCompendiumEnabled.Value)
            {
                return;
            }

            List<TextsDialog.TextInfo>? texts = CharacterStatsHelper.GetTexts(__instance);
            if (texts == null)
            {
                return;
            }

            Player? localPlayer = Player.m_localPlayer;
            if (localPlayer == null)
            {
                return;
            }

            // Append unlocked prefab-bound dossiers using the fully localized display name:
            foreach (CreatureDossier dossier in DossierRegistry.GetUnlockedCreatureDossiers(localPlayer))
            {
                try
                {
                    string title = "[Dossier] " + Localization.instance.Localize(dossier.DisplayName);
                    // No character instance is passed, so content comes from a custom provider or
                    // from the creature's scene prefab.
                    string contentText = dossier.GetContent();
                    texts.Add(new TextsDialog.TextInfo(title, contentText));
                }
                catch (Exception ex)
                {
                    VikingLibPlugin.Log?.LogWarning($"Failed to build creature dossier '{dossier.PrefabName}': {ex.Message}");
                }
            }
        }
    }
}
