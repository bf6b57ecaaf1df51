using System;
using UnityEngine;

namespace VikingLib.Combat
{
    /// <summary>
    /// Utility to identify environmental destructibles (like felled tree logs) in DamageContext targets.
    /// </summary>
    public static class EnvironmentalTargetHelper
    {
        /// <summary>
        /// Checks if an IDestructible is a felled tree log.
        /// </summary>
        public static bool IsFelledTree(IDestructible target)
        {
            // A null target is never treated as a log, so callers can pass an unbound target
            // without checking it first.
            if (target == null) return false;

            // 1. Check for native vanilla TreeLog component or inherited destructible
            if (target is TreeLog)
                return true;

            if (target is UnityEngine.Component comp)
            {
                // A hit on a child collider still counts when a TreeLog sits on any parent object.
                if (comp.GetComponentInParent<TreeLog>() != null)
                    return true;

                // 2. Check if it's a vanilla Destructible with type Tree AND named with "log"
                if (comp is Destructible dest && dest.m_destructibleType == DestructibleType.Tree)
                {
                    string goName = dest.gameObject.name;
                    // The name match is case-insensitive and matches anywhere in the name, so
                    // "Log", "LOG" and "beech_log_half" all count, and so does any name that
                    // merely contains those letters.
                    if (goName.IndexOf("log", StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks if a GameObject represents a felled tree log.
        /// </summary>
        public static bool IsFelledTree(GameObject go)
        {
            if (go == null) return false;

            if (go.GetComponentInParent<TreeLog>() != null)
                return true;

            // The Destructible is looked up on the object or any parent. The name that is then
            // tested is the object carrying the Destructible, not the collider's own object.
            var dest = go.GetComponentInParent<Destructible>();
            if (dest != null && dest.m_destructibleType == DestructibleType.Tree)
            {
                if (dest.gameObject.name.IndexOf("log", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Checks if a Collider belongs to a felled tree log.
        /// </summary>
        public static bool IsFelledTree(Collider collider)
        {
            if (collider == null) return false;
            // Checks the collider's GameObject and its parents, by the same rules as the
            // GameObject overload.
            return IsFelledTree(collider.gameObject);
        }

        /// <summary>
        /// Checks if the hit target in a DamageContext is a felled tree log.
        /// </summary>
        public static bool IsFelledTree(DamageContext ctx)
        {
            // A bound destructible that is not a log does not end the check. The hit collider is
            // still tried after it.
            if (ctx == null) return false;

            // Prefer the native destructible target if bound
            if (ctx.DestructibleTarget != null && IsFelledTree(ctx.DestructibleTarget))
                return true;

            // Otherwise check the hit collider
            if (ctx.Hit?.m_hitCollider != null && IsFelledTree(ctx.Hit.m_hitCollider))
                return true;

            return false;
        }
    }
}
