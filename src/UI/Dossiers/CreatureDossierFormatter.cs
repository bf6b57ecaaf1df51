/*
 * Turns a creature's Character component and the stagger, cleave and defense lookup tables into
 * Unity rich-text strings. Format builds the full dossier: vitals, poise, cleave, armor, a
 * resistance matrix, humanoid default items and drops. FormatBestiaryCombatSummary builds a
 * shorter poise, cleave and armor block. When Format gets no Character, it looks the prefab up in
 * ZNetScene by name. GetSafeMaxHealth supplies a health figure when the raw health field is
 * unusable.
 */
using System.Text;
using UnityEngine;
using VikingLib.Combat;
using VikingLib.Combat.Cleave;
using VikingLib.Combat.Defense;
using VikingLib.Combat.Stagger;
using VikingLib.Configuration;

namespace VikingLib.UI.Dossiers;

/// <summary>
/// Formats creature prefab data into beautiful Rich Text for Dossiers and Bestiary overlays.
/// </summary>
public static class CreatureDossierFormatter
{
	/// <summary>
	/// Builds full Rich Text Dossier content for creature tablets.
	/// </summary>
	public static string Format(Character? character, string prefabName, string displayName, string biome, string description)
	{
		// Try to find character instance if not provided
		if (character == null && ZNetScene.instance != null)
		{
			// The fallback uses the prefab's own Character component, so the figures come from
			// prefab fields rather than from a live instance.
			var prefab = ZNetScene.instance.GetPrefab(prefabName);
			if (prefab != null)
			{
				character = prefab.GetComponent<Character>();
			}
		}

		var sb = new StringBuilder();

		// 1. Heading & Subtitle
		var localizedName = !string.IsNullOrEmpty(displayName) 
			? Localization.instance.Localize(displayName) 
			: prefabName;
		
		sb.AppendLine($"<size=125%><color=#FFCC00><b>CREATURE DOSSIER: {localizedName.ToUpperInvariant()}</b></color></size>");
		
		string factionText = character != null ? character.GetFaction().ToString() : "Unknown";
		sb.AppendLine($"<color=#A0A0A0>[ Biome: {biome} | Faction: {factionText} ]</color>\n");
		
		if (!string.IsNullOrEmpty(description))
		{
			sb.AppendLine($"<i>\"{Localization.instance.Localize(description)}\"</i>\n");
		}

		// Every section below needs a Character as its data source, so without one the dossier
		// ends after the heading, biome line and description.
		if (character == null)
		{
			sb.AppendLine("<color=red>Combat telemetry unavailable: creature prefab not loaded in memory.</color>");
			return sb.ToString();
		}

		// 2. Vitals & Scaling
		sb.AppendLine("<color=orange><b>[ VITALS & LEVEL SCALING ]</b></color>");
		
		// The 0-star line reads the unlevelled health field; live max health on an owned
		// starred instance already includes its level.
		float baseHealth = character.m_health > 0.001f ? character.m_health : GetSafeMaxHealth(character);
		sb.AppendLine($"• <b>Base Health (0-Star)</b>: <color=yellow>{baseHealth:F0} HP</color>");
		// Star scaling is shown as a fixed multiple of base health: a 200 HP creature reads 200,
		// 400 and 600 HP for 0, 1 and 2 stars.
		sb.AppendLine($"• <b>Veteran Health (1-Star)</b>: <color=yellow>{baseHealth * 2.0f:F0} HP</color>");
		sb.AppendLine($"• <b>Elite Health (2-Star)</b>: <color=yellow>{baseHealth * 3.0f:F0} HP</color>");
		sb.AppendLine();

		// 3. Poise & Stagger
		sb.AppendLine("<color=orange><b>[ POISE & STAGGER DYNAMICS ]</b></color>");
		
		float poiseThreshold = CreatureStaggerTable.GetThreshold(character);
		var profile = CreatureStaggerTable.GetProfile(character);
		// Falls back to 5 seconds when the config entry is null, then scales by the profile's
		// DurationMultiplier; for example, 5 s × 1.5 gives 7.5 s.
		float baseStaggerDuration = ModConfig.StaggerDurationSeconds?.Value ?? 5f;
		float poiseDuration = baseStaggerDuration * (profile?.DurationMultiplier ?? 1f);

		// A threshold of zero or below counts as immune, and the percent, duration and
		// vulnerability lines are skipped.
		if (poiseThreshold <= 0f)
		{
			sb.AppendLine("• <b>Stagger Poise</b>: <color=red>IMMUNE (Cannot be poise-broken)</color>");
		}
		else
		{
			// The percent divides the threshold by base health floored at 1 to avoid a zero
			// divisor, so 50 pts on 200 HP shows 25%.
			sb.AppendLine($"• <b>Poise Stagger Threshold</b>: <color=yellow>{poiseThreshold:F0} pts</color> ({poiseThreshold / Mathf.Max(1f, baseHealth) * 100f:F0}% HP)");
			sb.AppendLine($"• <b>Poise Stun Duration</b>: <color=yellow>{poiseDuration:F1}s</color> immobilize window");
			sb.AppendLine($"• <b>Stagger Vulnerability</b>: <color=#FFE082>2.0x Damage Taken while staggered</color>");
		}
		
		float cleavePower = CreatureCleaveTable.GetCleave(character);
		// The cleave value is stored as a fraction, so 0.75 displays as 75%.
		sb.AppendLine($"• <b>Cleave Power</b>: <color=yellow>{cleavePower * 100f:F0}%</color> multi-target blade efficiency");
		sb.AppendLine();

		// 4. Defenses & Resistances
		sb.AppendLine("<color=orange><b>[ DEFENSE & MITIGATION ]</b></color>");
		
		var defense = EntityDefenseRegistry.GetDefense(character);
		// Bleed eligibility is looked up by prefab name, not read from the Character.
		bool bleedable = !EntityDefenseRegistry.IsBloodless(prefabName);

		sb.AppendLine($"• <b>Physical Armor</b>: <color=yellow>{defense.PhysicalArmor:F0} pts</color> (Blunt, Slash, Pierce)");
		// The magic armor line appears only when it is positive, while physical armor always
		// prints.
		if (defense.MagicArmor > 0f)
		{
			sb.AppendLine($"• <b>Elemental / Magic Armor</b>: <color=yellow>{defense.MagicArmor:F0} pts</color>");
		}
		sb.AppendLine($"• <b>Vulnerable to Bleed</b>: {(bleedable ? "<color=green>YES</color>" : "<color=red>NO (Bloodless / Inorganic)</color>")}");
		sb.AppendLine();

		// 5. Resistance / Vulnerability Matrix
		sb.AppendLine("<color=orange><b>[ DAMAGE RESISTANCE MATRIX ]</b></color>");
		AppendResistanceMatrix(sb, character, defense);
		sb.AppendLine();

		// 6. Attack & Loadout Details (if Humanoid)
		if (character is Humanoid humanoid && humanoid.m_defaultItems != null && humanoid.m_defaultItems.Length > 0)
		{
			sb.AppendLine("<color=orange><b>[ COMBAT ARSENAL & ABILITIES ]</b></color>");
			foreach (var itemPrefab in humanoid.m_defaultItems)
			{
				if (itemPrefab == null) continue;
				var itemDropComp = itemPrefab.GetComponent<ItemDrop>();
				// Items without an ItemDrop or shared data are skipped silently, and the name
				// falls back to the prefab name when the shared name is empty.
				if (itemDropComp != null && itemDropComp.m_itemData != null && itemDropComp.m_itemData.m_shared != null)
				{
					var shared = itemDropComp.m_itemData.m_shared;
					var itemName = !string.IsNullOrEmpty(shared.m_name) ? shared.m_name : itemPrefab.name;
					var locItemName = Localization.instance != null ? Localization.instance.Localize(itemName) : itemName;
					
					float totalDmg = shared.m_damages.GetTotalDamage();
					sb.AppendLine($"• <b>{locItemName}</b>: ~{totalDmg:F0} Base Power");
				}
			}
			sb.AppendLine();
		}

		// 7. Drops & Loot table
		var characterDrop = character.GetComponent<CharacterDrop>();
		// The drops section appears only when the prefab has a CharacterDrop with at least one
		// entry.
		if (characterDrop != null && characterDrop.m_drops != null && characterDrop.m_drops.Count > 0)
		{
			sb.AppendLine("<color=orange><b>[ HARVEST & DROPS ]</b></color>");
			foreach (var drop in characterDrop.m_drops)
			{
				if (drop == null || drop.m_prefab == null) continue;
				var itemDropComp = drop.m_prefab.GetComponent<ItemDrop>();
				string dropName = itemDropComp != null && itemDropComp.m_itemData != null && itemDropComp.m_itemData.m_shared != null && !string.IsNullOrEmpty(itemDropComp.m_itemData.m_shared.m_name)
					? (Localization.instance != null ? Localization.instance.Localize(itemDropComp.m_itemData.m_shared.m_name) : itemDropComp.m_itemData.m_shared.m_name)
					: drop.m_prefab.name;
				
				int min = drop.m_amountMin;
				int max = drop.m_amountMax;
				// Equal bounds print once, such as "2"; otherwise they print as a range, such as
				// "1-3".
				string amountStr = min == max ? $"{min}" : $"{min}-{max}";
				// The chance is rounded up, so 0.333 shows 34%.
				int chancePercent = Mathf.CeilToInt(drop.m_chance * 100f);
				sb.AppendLine($"• <b>{dropName}</b>: {amountStr} ({chancePercent}% chance)");
			}
		}

		return sb.ToString();
	}

	/// <summary>
	/// Builds a short brief combat summary string for creature Bestiary card overlays.
	/// </summary>
	public static string FormatBestiaryCombatSummary(Character character)
	{
		if (character == null) return string.Empty;
		
		var sb = new StringBuilder();
		sb.AppendLine("<color=#FFCC00><b>[ VIKINGLIB COMBAT DOSSIER ]</b></color>");
		
		// Strips the "(Clone)" suffix from the instance name so the bloodless lookup receives a
		// prefab name.
		string prefab = character.gameObject.name.Replace("(Clone)", "").Trim();
		
		// Poise / Stagger
		float poiseThreshold = CreatureStaggerTable.GetThreshold(character);
		var profile = CreatureStaggerTable.GetProfile(character);
		float baseStaggerDuration = ModConfig.StaggerDurationSeconds?.Value ?? 5f;
		float poiseDuration = baseStaggerDuration * (profile?.DurationMultiplier ?? 1f);

		if (poiseThreshold <= 0f)
		{
			sb.AppendLine("<b>Poise / Stagger</b>: <color=red>Immune to Stagger</color>");
		}
		else
		{
			// Unlike Format, the summary bases the percentage on GetSafeMaxHealth, which gives
			// live max health for an owned instance, floored at 1.
			float maxHp = Mathf.Max(1f, GetSafeMaxHealth(character));
			sb.AppendLine($"<b>Poise Stagger</b>: <color=yellow>{poiseThreshold:F0} pts</color> ({poiseThreshold / maxHp * 100f:F0}% HP, {poiseDuration:F1}s stun)");
		}

		// Cleave
		float cleavePower = CreatureCleaveTable.GetCleave(character);
		sb.AppendLine($"<b>Cleave Power</b>: <color=yellow>{cleavePower * 100f:F0}%</color>");

		// Defenses
		var defense = EntityDefenseRegistry.GetDefense(character);
		bool bleedable = !EntityDefenseRegistry.IsBloodless(prefab);
		sb.AppendLine($"<b>Physical Armor</b>: <color=yellow>{defense.PhysicalArmor:F0}</color> | <b>Bleedable</b>: {(bleedable ? "<color=green>Yes</color>" : "<color=red>No</color>")}");

		return sb.ToString();
	}

	/// <summary>
	/// Sorts eight damage types into four buckets by their defense multiplier, with a 0.001
	/// tolerance. A value at or below 0.001 is an immunity, below 0.999 a resistance, and above
	/// 1.001 a vulnerability; anything else is neutral. For example, 0.5 on Slash lists as "Slash
	/// (0.50x)" under Resistances. Each bucket prints on its own line, or as None when empty.
	/// </summary>
	private static void AppendResistanceMatrix(StringBuilder sb, Character character, EntityDefenseData defense)
	{
		var vulnerabilities = new System.Collections.Generic.List<string>();
		var resistances = new System.Collections.Generic.List<string>();
		var immunities = new System.Collections.Generic.List<string>();
		var neutrals = new System.Collections.Generic.List<string>();

		DamageType[] checkTypes = new DamageType[]
		{
			DamageType.Blunt, DamageType.Slash, DamageType.Pierce,
			DamageType.Fire, DamageType.Frost, DamageType.Lightning,
			DamageType.Poison, DamageType.Spirit
		};

		foreach (var type in checkTypes)
		{
			float mult = defense.GetResistanceForType(type);
			string name = type.ToString();

			if (mult <= 0.001f)
			{
				immunities.Add(name);
			}
			else if (mult < 0.999f)
			{
				resistances.Add($"{name} ({mult:F2}x)");
			}
			else if (mult > 1.001f)
			{
				vulnerabilities.Add($"{name} ({mult:F2}x)");
			}
			else
			{
				neutrals.Add(name);
			}
		}

		sb.AppendLine($"• <color=#FF6666><b>Vulnerabilities</b></color>: {(vulnerabilities.Count > 0 ? string.Join(", ", vulnerabilities) : "None")}");
		sb.AppendLine($"• <color=#66CCFF><b>Resistances</b></color>: {(resistances.Count > 0 ? string.Join(", ", resistances) : "None")}");
		sb.AppendLine($"• <color=#CCCCCC><b>Immunities</b></color>: {(immunities.Count > 0 ? string.Join(", ", immunities) : "None")}");
		sb.AppendLine($"• <color=#A0A0A0><b>Neutral Damage</b></color>: {(neutrals.Count > 0 ? string.Join(", ", neutrals) : "None")}");
	}

	/// <summary>
	/// Uses GetMaxHealth only for an owned instance and swallows any exception it throws. Otherwise
	/// it returns the raw m_health field when positive, and 100 as a last resort, which includes a
	/// null character.
	/// </summary>
	private static float GetSafeMaxHealth(Character character)
	{
		if (character == null) return 100f;
		try
		{
			// If character has valid GetMaxHealth
			if (character.IsOwner())
			{
				return character.GetMaxHealth();
			}
		}
		catch
		{
			// ignore
		}

		// Fallback to base health
		if (character.m_health > 0.001f)
		{
			return character.m_health;
		}
		return 100f;
	}
}
