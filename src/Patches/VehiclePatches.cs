/*
 * Ship and cart handling is scaled by the stats of the character controlling the vehicle. For
 * ships, the helmsman is the player whose id the ship controls report. Each ship prefix saves the
 * original private field values in __state and writes scaled values for the duration of the game
 * method. The postfix then writes the saved values back. Carts use the same save, scale and
 * restore pattern on the item weight mass factor, keyed on the character attached to the cart.
 */
using HarmonyLib;
using UnityEngine;
using VikingLib.Configuration;
using VikingLib.Stats;

namespace VikingLib.Patches;

/// <summary>Adjusts ship sail and rudder speed based on the helmsman's ship speed stats.</summary>
public static class ShipSpeedPatch
{
    internal static Player GetHelmsman(Ship ship)
    {
        if (!ModConfig.ModEnabled.Value || !ModConfig.EnableCharacterStats.Value)
            return null;
        if (ship == null || ship.m_shipControlls == null)
            return null;

        // The code treats a user id of 0 as no helmsman and returns null, which leaves both
        // multipliers at 1.
        long user = ship.m_shipControlls.GetUser();
        if (user == 0)
            return null;
        return Player.GetPlayer(user);
    }

    internal static float GetSailSpeed(Ship ship)
    {
        Player helmsman = GetHelmsman(ship);
        if (helmsman == null)
            return 1f;

        float multiplier = CharacterStatManager.GetStat(helmsman, CharacterStatType.ShipSailSpeed);
        // Values within 0.001 of 1 return exactly 1 so callers can skip the write. Otherwise a
        // 0.01 floor applies: stat 1.2 returns 1.2, and stat -3 returns 0.01.
        return Mathf.Abs(multiplier - 1f) > 0.001f ? Mathf.Max(0.01f, multiplier) : 1f;
    }

    internal static float GetRudderSpeed(Ship ship)
    {
        Player helmsman = GetHelmsman(ship);
        if (helmsman == null)
            return 1f;

        float multiplier = CharacterStatManager.GetStat(helmsman, CharacterStatType.ShipRudderSpeed);
        return Mathf.Abs(multiplier - 1f) > 0.001f ? Mathf.Max(0.01f, multiplier) : 1f;
    }

    /// <summary>
    /// FieldRef accessors return private Ship fields by reference, so the patches can both read and
    /// assign them.
    /// </summary>
    private static readonly AccessTools.FieldRef<Ship, float> SailForceFactorRef =
        AccessTools.FieldRefAccess<Ship, float>("m_sailForceFactor");

    private static readonly AccessTools.FieldRef<Ship, float> BackwardForceRef =
        AccessTools.FieldRefAccess<Ship, float>("m_backwardForce");

    private static readonly AccessTools.FieldRef<Ship, float> RudderSpeedRef =
        AccessTools.FieldRefAccess<Ship, float>("m_rudderSpeed");

    [HarmonyPatch(typeof(Ship), "CustomFixedUpdate")]
    public static class FixedUpdatePatch
    {
        [HarmonyPrefix]
        public static void Prefix(Ship __instance, out (float sailForceFactor, float backwardForce) __state)
        {
            // Both originals are saved before any change, so the postfix restores them even when
            // only one of them was scaled.
            __state = (SailForceFactorRef.Invoke(__instance), BackwardForceRef.Invoke(__instance));

            float sailMultiplier = GetSailSpeed(__instance);
            float rudderMultiplier = GetRudderSpeed(__instance);

            if (Mathf.Abs(sailMultiplier - 1f) > 0.001f)
                SailForceFactorRef.Invoke(__instance) = __state.sailForceFactor * sailMultiplier;

            // The rudder stat scales m_backwardForce here, while ApplyControllsPatch scales
            // m_rudderSpeed with the same stat.
            if (Mathf.Abs(rudderMultiplier - 1f) > 0.001f)
                BackwardForceRef.Invoke(__instance) = __state.backwardForce * rudderMultiplier;
        }

        [HarmonyPostfix]
        public static void Postfix(Ship __instance, (float sailForceFactor, float backwardForce) __state)
        {
            // Restoring on every call means the scaled values never become the base for the next
            // call, so multipliers do not compound.
            SailForceFactorRef.Invoke(__instance) = __state.sailForceFactor;
            BackwardForceRef.Invoke(__instance) = __state.backwardForce;
        }
    }

    [HarmonyPatch(typeof(Ship), "ApplyControlls")]
    public static class ApplyControllsPatch
    {
        [HarmonyPrefix]
        public static void Prefix(Ship __instance, out float __state)
        {
            __state = RudderSpeedRef.Invoke(__instance);
            float rudderMultiplier = GetRudderSpeed(__instance);
            if (Mathf.Abs(rudderMultiplier - 1f) > 0.001f)
                RudderSpeedRef.Invoke(__instance) = __state * rudderMultiplier;
        }

        [HarmonyPostfix]
        public static void Postfix(Ship __instance, float __state)
        {
            RudderSpeedRef.Invoke(__instance) = __state;
        }
    }
}

/// <summary>Divides the item-weight mass factor of a <see cref="Vagon"/> by one plus the attached character's cart weight efficiency stat.</summary>
[HarmonyPatch(typeof(Vagon), "UpdateMass")]
public static class CartWeightPatch
{
    private static readonly AccessTools.FieldRef<Vagon, GameObject> AttachedObjectRef =
        AccessTools.FieldRefAccess<Vagon, GameObject>("m_attachedObject");

    [HarmonyPrefix]
    public static void Prefix(Vagon __instance, out float __state)
    {
        __state = __instance.m_itemWeightMassFactor;
        if (!ModConfig.ModEnabled.Value || !ModConfig.EnableCharacterStats.Value)
            return;
        // Any Character component on the attached object is used, not only players.
        GameObject pulling = AttachedObjectRef.Invoke(__instance);
        if (pulling == null)
            return;
        Character character = pulling.GetComponent<Character>();
        if (character == null)
            return;

        float efficiency = CharacterStatManager.GetStat(character, CharacterStatType.CartWeightEfficiency);
        // Example: efficiency 0.25 turns a factor of 1 into 0.8, while efficiency at or below
        // 0.001 leaves the factor unchanged.
        if (efficiency > 0.001f)
            __instance.m_itemWeightMassFactor = __state / Mathf.Max(0.01f, 1f + efficiency);
    }

    [HarmonyPostfix]
    public static void Postfix(Vagon __instance, float __state)
    {
        // Writing the saved factor back keeps the divided value from being divided again on the
        // next UpdateMass.
        __instance.m_itemWeightMassFactor = __state;
    }
}
