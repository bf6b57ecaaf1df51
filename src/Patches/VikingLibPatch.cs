/*
 * Extends vanilla hit data and the HUD health bar. HitDataSerializationPatch appends a tagged
 * trailer holding the hit's WeaponAttackInfo on serialization, reads it back into
 * WeaponAttackRegistry on deserialization and copies the entry when a hit is cloned.
 * HudHealthBarPatch turns off smoothing on both health bars once the HUD wakes. Before each health
 * update it reapplies that, colours the fast bar while regeneration is delayed and clears the slow
 * bar's delay when health is not falling; when the feature is disabled it restores slow-bar
 * smoothing and the default fast colour.
 */
using HarmonyLib;
using UnityEngine;
using VikingLib.Configuration;
using VikingLib.Combat.Attacks;

namespace VikingLib.Patches
{
    // ==========================================
    // Serialization & Transmission Patches
    // ==========================================
    [HarmonyPatch]
    public static class HitDataSerializationPatch
    {
        /// <summary>
        /// Written as the first int of the trailer so the reader can tell extended data apart from
        /// the plain sentinel 0 or from unrelated bytes.
        /// </summary>
        public const int VikingLibHitMagic = 0x564B4C42; // "VKLB"
        /// <summary>
        /// Written after the magic and handed to WeaponAttackInfo.Deserialize so it can read the
        /// matching layout.
        /// </summary>
        public const byte ProtocolVersion = 1;

        [HarmonyPatch(typeof(HitData), nameof(HitData.Serialize))]
        [HarmonyPostfix]
        public static void PostfixSerialize(HitData __instance, ref ZPackage pkg)
        {
            if (pkg == null) return;

            // Every serialized hit gains a trailer, either magic, version and attack info or a
            // lone int 0, which PostfixDeserialize must read back in the same order.
            if (WeaponAttackRegistry.TryGetHitAttack(__instance, out WeaponAttackInfo info))
            {
                pkg.Write(VikingLibHitMagic);
                pkg.Write(ProtocolVersion);
                info.Serialize(pkg);
            }
            else
            {
                // Sentinel value 0 indicates no extended VikingLib attack data
                pkg.Write(0);
            }
        }

        [HarmonyPatch(typeof(HitData), nameof(HitData.Deserialize))]
        [HarmonyPostfix]
        public static void PostfixDeserialize(HitData __instance, ref ZPackage pkg)
        {
            if (pkg == null) return;

            int startPos = pkg.GetPos();
            // Needs at least the 4 bytes of an int after the vanilla read; a shorter package is
            // left untouched, as when the sender wrote no trailer.
            if (startPos + 4 <= pkg.Size())
            {
                // A sentinel 0 stays consumed, matching the int written by PostfixSerialize; any
                // other non-magic value rewinds to startPos so the bytes remain for later readers.
                int magic = pkg.ReadInt();
                if (magic == VikingLibHitMagic)
                {
                    byte version = pkg.ReadByte();
                    // A null result registers nothing, but the magic and version bytes stay
                    // consumed.
                    var info = WeaponAttackInfo.Deserialize(pkg, version, __instance);
                    if (info != null)
                    {
                        WeaponAttackRegistry.RegisterHitAttack(__instance, info);
                    }
                }
                else if (magic != 0)
                {
                    // Rewind if this is not a sentinel and not our magic (backwards compatibility or other mods)
                    pkg.SetPos(startPos);
                }
            }
        }

        [HarmonyPatch(typeof(HitData), nameof(HitData.Clone))]
        [HarmonyPostfix]
        public static void PostfixClone(HitData __instance, HitData __result)
        {
            if (__instance != null && __result != null && WeaponAttackRegistry.TryGetHitAttack(__instance, out WeaponAttackInfo info))
            {
                // The copy is registered under the clone with info.Clone(), so source and clone
                // are keyed separately in the registry.
                WeaponAttackRegistry.RegisterHitAttack(__result, info.Clone());
            }
        }
    }


    // ==========================================
    // HUD Health Bar Responsiveness
    // ==========================================

    /// <summary>
    /// Customizes the health bars to support explorative class stat indicators:
    /// 1. Disables the healthBarSlow lag trail and fast bar smoothing so the health bar moves instantly.
    /// 2. Styles health bar fast fill color to a dark, blood red if the player is currently wounded.
    /// </summary>
    [HarmonyPatch]
    public static class HudHealthBarPatch
    {
        /// <summary>
        /// AccessTools field refs read and write GuiBar's non-public m_delayTimer and m_value
        /// fields by name.
        /// </summary>
        private static readonly AccessTools.FieldRef<GuiBar, float> s_delayTimerRef =
            AccessTools.FieldRefAccess<GuiBar, float>("m_delayTimer");
        private static readonly AccessTools.FieldRef<GuiBar, float> s_valueRef =
            AccessTools.FieldRefAccess<GuiBar, float>("m_value");

        private static readonly Color s_woundedHealthColor = new Color(0.55f, 0.15f, 0.15f, 1f);

        [HarmonyPatch(typeof(Hud), "Awake")]
        [HarmonyPostfix]
        public static void PostfixHudAwake(Hud __instance)
        {
            ApplySettings(__instance);
        }

        [HarmonyPatch(typeof(Hud), "UpdateHealth", typeof(Player))]
        [HarmonyPrefix]
        public static void PrefixUpdateHealth(Hud __instance, Player player)
        {
            if (__instance == null || player == null) return;

            // With the mod or stats off, each update turns slow-bar smoothing back on and resets
            // the fast bar's colour, then skips the custom behaviour.
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableCharacterStats.Value)
            {
                // Restore standard Valheim smooth behaviors if disabled
                if (__instance.m_healthBarSlow != null && !__instance.m_healthBarSlow.m_smoothFill)
                {
                    __instance.m_healthBarSlow.m_smoothFill = true;
                }
                if (__instance.m_healthBarFast != null)
                {
                    __instance.m_healthBarFast.ResetColor();
                }
                return;
            }

            // Runs on every update, but once smoothing is off its m_smoothFill checks find nothing
            // to change, so it only acts again if smoothing is turned back on.
            ApplySettings(__instance);

            if (__instance.m_healthBarFast != null)
            {
                // The player counts as wounded while more than 0.05 of regeneration delay remains;
                // at 0.04 the colour is reset.
                bool isWounded = PlayerStatsPatch.GetRemainingRegenDelay(player) > 0.05f;
                if (isWounded)
                {
                    __instance.m_healthBarFast.SetColor(s_woundedHealthColor);
                }
                else
                {
                    __instance.m_healthBarFast.ResetColor();
                }
            }

            // Prevent slow bar from trailing behind when healing
            if (__instance.m_healthBarSlow != null)
            {
                // The slow bar's stored value is compared with player.GetHealth(); when health is
                // equal or higher the delay timer is zeroed so the slow bar is not held back while
                // health rises.
                float currentValue = s_valueRef(__instance.m_healthBarSlow);
                float healthRatio = player.GetHealth();
                if (healthRatio >= currentValue)
                {
                    // player is healing, snap the ghost bar instantly
                    try
                    {
                        if (s_delayTimerRef(__instance.m_healthBarSlow) > 0f)
                        {
                            s_delayTimerRef(__instance.m_healthBarSlow) = 0f;
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Turns off smoothing on each bar only while it is still on, and zeroes the slow bar's
        /// delay timer when that bar is switched; exceptions from the field access are ignored.
        /// </summary>
        private static void ApplySettings(Hud hud)
        {
            if (hud == null) return;

            if (hud.m_healthBarSlow != null && hud.m_healthBarSlow.m_smoothFill)
            {
                hud.m_healthBarSlow.m_smoothFill = false;
                try
                {
                    s_delayTimerRef(hud.m_healthBarSlow) = 0f; // reset any active delay
                }
                catch { }
            }

            if (hud.m_healthBarFast != null && hud.m_healthBarFast.m_smoothFill)
            {
                hud.m_healthBarFast.m_smoothFill = false;
            }
        }
    }
}
