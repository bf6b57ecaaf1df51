/*
 * Harmony postfix on TextsDialog.UpdateTextsList that, after the original method runs, appends a
 * "[Dossier]" entry for each unlocked creature dossier to the dialog's text list. It does nothing
 * when either config switch is off, the list can't be read, or there is no local player.
 */
using System;
using HarmonyLib;
using VikingLib.Configuration;
using VikingLib.Stats;

namespace VikingLib.UI.Dossiers;

/// <summary>
/// Monkey-patch for Valheim's TextsDialog (The Compendium / Knowledge Center).
/// Dynamically injects unlocked creature dossier tablets into the native player
/// knowledge reading interface.
/// </summary>
[HarmonyPatch]
public static class CompendiumDossierPatch
{
	[HarmonyPatch(typeof(TextsDialog), "UpdateTextsList")]
	[HarmonyPostfix]
	public static void PostfixUpdateTextsList(TextsDialog __instance)
	{
		if (!ModConfig.ModEnabled.Value || !ModConfig.DossiersInCompendiumEnabled.Value)
		{
			return;
		}

		var currentTexts = CharacterStatsHelper.GetTexts(__instance);
		if (currentTexts == null)
		{
			return;
		}

		var player = Player.m_localPlayer;
		if (player == null)
		{
			return;
		}

		foreach (var dossier in DossierRegistry.GetUnlockedCreatureDossiers(player))
		{
			try
			{
				var tabletTitle = "[Dossier] " + Localization.instance.Localize(dossier.DisplayName);
				var tabletContent = dossier.GetContent();

				currentTexts.Add(new TextsDialog.TextInfo(tabletTitle, tabletContent));
			}
			catch (Exception ex)
			{
				// A failing dossier is logged and skipped, so one bad entry does not stop the rest
				// from being added.
				VikingLibPlugin.Log?.LogWarning("Failed to build creature dossier '" + dossier.PrefabName + "': " + ex.Message);
			}
		}
	}
}
