using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace VikingLib.Combat.Stagger
{
    public static class StaggerManager
    {
        /// <summary>
        /// The animator tag hash is used to detect when the character is in the stagger state.
        /// </summary>
        private static readonly int s_animatorTagStagger = ZSyncAnimation.GetHash("stagger");

        // ZDO Custom Keys
        private static readonly int ZDO_PoiseRatio = "VL_PoiseRatio".GetStableHashCode();
        private static readonly int ZDO_StaggerDuration = "VL_StaggerDuration".GetStableHashCode();
        private static readonly int ZDO_StaggerEndTime = "VL_StaggerEndTime".GetStableHashCode();

        /// <summary>
        /// Globally hookable provider allowing external handlers to override or modify the
        /// shield poise multiplier during blocking/parrying events.
        /// Returns null to fall back to the standard configuration defaults of ModConfig.
        /// </summary>
        public static Func<ItemDrop.ItemData, bool, float?> ShieldPoiseMultiplierProvider { get; set; }

        /// <summary>
        /// Retrieves the dynamic shield poise damage multiplier.
        /// </summary>
        /// <param name="blocker">The shield ItemData being used.</param>
        /// <param name="isParry">True if the block was a parry.</param>
        /// <returns>Poise multiplier (e.g. 1.0 = normal poise damage, 0.5 = half poise damage).</returns>
        public static float GetShieldPoiseMultiplier(ItemDrop.ItemData blocker, bool isParry)
        {
            if (ShieldPoiseMultiplierProvider != null)
            {
                try
                {
                    float? dynamicValue = ShieldPoiseMultiplierProvider(blocker, isParry);
                    if (dynamicValue.HasValue)
                    {
                        // The provider's value is returned unclamped.
                        return dynamicValue.Value;
                    }
                }
                catch
                {
                    // Silently ignore subscriber crashes
                }
            }

            if (isParry)
            {
                return Configuration.ModConfig.ShieldParryPoiseMultiplier?.Value ?? 2.5f;
            }
            else
            {
                return Configuration.ModConfig.ShieldBlockPoiseRatio?.Value ?? 0.5f;
            }
        }

        private static void SyncPoiseToZDO(Character character, float ratio)
        {
            var nView = Stats.CharacterStatsHelper.GetNView(character);
            // Only the owner of the network object writes; other peers only read.
            if (nView != null && nView.IsValid() && nView.IsOwner())
            {
                var zdo = nView.GetZDO();
                if (zdo != null)
                {
                    float current = zdo.GetFloat(ZDO_PoiseRatio, 0f);
                    // Writes are skipped for changes of 0.005 or less to limit network traffic,
                    // but a reset to exactly 0 always goes through.
                    if (Mathf.Abs(current - ratio) > 0.005f || (ratio == 0f && current != 0f))
                    {
                        zdo.Set(ZDO_PoiseRatio, ratio);
                    }
                }
            }
        }

        private static void SyncStaggerTimerToZDO(Character character, float duration)
        {
            var nView = Stats.CharacterStatsHelper.GetNView(character);
            if (nView != null && nView.IsValid() && nView.IsOwner())
            {
                var zdo = nView.GetZDO();
                if (zdo != null)
                {
                    if (duration > 0f)
                    {
                        // Calculate absolute end time in milliseconds
                        double currentTimeSec = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
                        // The end is stored as absolute milliseconds. At time 100 s with a 2.5 s
                        // stagger, the stored end is 102500.
                        long endTimeMs = (long)((currentTimeSec + duration) * 1000.0);
                        
                        zdo.Set(ZDO_StaggerDuration, duration);
                        zdo.Set(ZDO_StaggerEndTime, endTimeMs);
                    }
                    else
                    {
                        zdo.Set(ZDO_StaggerDuration, 0f);
                        zdo.Set(ZDO_StaggerEndTime, 0L);
                    }
                }
            }
        }

        // Local ephemeral state tracker:
        // The weak key table will automatically sweep states when character is destroyed or unloaded, preventing memory leaks.
        private static readonly ConditionalWeakTable<Character, PoiseState> _states = new ConditionalWeakTable<Character, PoiseState>();

        private sealed class PoiseState
        {
            public float CurrentPoise = 0f;
            public float LastBluntHitTime = -100f;
            public float StaggerTimer = 0f;
            public bool IsArtificialStun = false;
            /// <summary>
            /// Defaults to 5 so that the fraction math never divides by zero before the first
            /// stagger.
            /// </summary>
            public float InitialStaggerDuration = 5f;
        }
        /// <summary>
        /// Applies a blunt poise damage hit.
        /// </summary>
        /// <param name="target">Target character taking the blunt impact.</param>
        /// <param name="amount">The poise damage amount to add.</param>
        /// <param name="forceDir">World coordinates of the direction vector for native player knockback.</param>
        /// <param name="attacker">The character dealing the poise damage (optional caster).</param>
        /// <returns>True if a stagger was triggered, false otherwise.</returns>
        public static bool AddPoiseDamage(Character target, float amount, Vector3 forceDir, Character attacker)
        {
            // Tiny or negative amounts are ignored and do not refresh the last-hit time.
            if (target == null || amount <= 0.001f)
                return false;

            var state = _states.GetOrCreateValue(target);

            // If already staggering, ignore new poise buildup to prevent immediate re-stagger
            if (target.IsStaggering() || state.StaggerTimer > 0f)
                return false;

            // The last-hit time refreshes on every hit, which restarts both the linger period and
            // the dropoff timer.
            state.CurrentPoise += amount;
            state.LastBluntHitTime = Time.time;

            // The threshold is recomputed on each hit, so changes to stats or max health take
            // effect right away.
            float threshold = GetEffectiveThreshold(target);

            if (state.CurrentPoise >= threshold)
            {
                // Poise resets before the stagger so that the synced bar shows empty during it.
                state.CurrentPoise = 0f;
                SyncPoiseToZDO(target, 0f);
                TriggerStagger(target, forceDir, attacker);
                return true;
            }
            else
            {
                // Sync partial build-up ratio to ZDO if owner (for native visual bar)
                SyncPoiseToZDO(target, Mathf.Clamp01(state.CurrentPoise / threshold));
                return false;
            }
        }

        /// <summary>
        /// Updates passive poise decay and manages custom artificial stun timers.
        /// </summary>
        /// <param name="character">The target character.</param>
        /// <param name="dt">Delta time in seconds.</param>
        public static void Update(Character character, float dt)
        {
            if (character == null || dt <= 0f) return;

            // Characters that have never been hit have no entry and cost nothing here.
            if (!_states.TryGetValue(character, out var state))
                return;

            // 1. Process active stagger timer
            if (state.StaggerTimer > 0f)
            {
                state.StaggerTimer -= dt;

                if (state.StaggerTimer <= 0f)
                {
                    state.StaggerTimer = 0f;
                    // Clears the shared end time so that remote IsStaggering checks stop at the
                    // same point.
                    SyncStaggerTimerToZDO(character, 0f);
                    
                    // Recover animation speed if it was frozen for artificial stagger
                    var zanim = Stats.CharacterStatsHelper.GetZAnim(character);
                    if (zanim != null)
                    {
                        // Speed is restored after both kinds of stagger, since a frozen artificial
                        // stun left it at 0.
                        zanim.SetSpeed(1.0f);
                    }

                    // If it was an artificial stun, clear it
                    if (state.IsArtificialStun)
                    {
                        state.IsArtificialStun = false;
                    }
                }
                else if (!state.IsArtificialStun)
                {
                    UpdateNativeStaggerAnimation(character, state);
                }

                // While actively staggering, we do not run regular poise decay or drop state.
                return;
            }

            // 2. Process passive decay if there is accumulated poise
            if (state.CurrentPoise > 0f)
            {
                float timeSinceHit = Time.time - state.LastBluntHitTime;
                float dropoff = Configuration.ModConfig.StaggerDropoffSeconds?.Value ?? 30f;

                // Once the dropoff time has passed since the last hit, the whole entry is removed,
                // not just zeroed.
                if (timeSinceHit >= dropoff)
                {
                    state.CurrentPoise = 0f;
                    SyncPoiseToZDO(character, 0f);
                    _states.Remove(character);
                    return;
                }

                // Rule: A brief period of absolute fixity occurs before linear decay begins.
                // Players maintain absolute fixity (perfectly stable bar).
                // Creatures remain fixed for 3 seconds before beginning passive decay.
                float fixedPeriod = character.IsPlayer() ? 0f : (Configuration.ModConfig.StaggerLingerSeconds?.Value ?? 3f);

                if (timeSinceHit >= fixedPeriod)
                {
                    float decayRate = Configuration.ModConfig.StaggerDecayRate?.Value ?? 0.15f;
                    // Decay depends on the frame rate: at rate 0.15 and dt 0.02, poise is
                    // multiplied by 0.997 each frame. The Max keeps a large dt from turning poise
                    // negative.
                    float decayMultiplier = Mathf.Max(0.0f, 1.0f - (decayRate * dt));
                    state.CurrentPoise *= decayMultiplier;

                    // Residual amounts below 0.1 are cleared so that entries don't linger forever.
                    if (state.CurrentPoise < 0.1f)
                    {
                        state.CurrentPoise = 0f;
                        SyncPoiseToZDO(character, 0f);
                        _states.Remove(character);
                    }
                    else
                    {
                        float threshold = GetEffectiveThreshold(character);
                        SyncPoiseToZDO(character, threshold > 0.001f ? Mathf.Clamp01(state.CurrentPoise / threshold) : 0f);
                    }
                }
            }
            else
            {
                // No poise and not staggering: perform final synchronization cleanup and free ConditionalWeakTable
                if (state.StaggerTimer <= 0f)
                {
                    SyncPoiseToZDO(character, 0f);
                    _states.Remove(character);
                }
            }
        }

        /// <summary>
        /// Gets the current poise accumulation ratio [0..1] relative to maximal threshold.
        /// </summary>
        public static float GetPoisePercentage(Character character)
        {
            if (character == null) return 0f;
            // A local entry is preferred; otherwise the value falls back to the owner's synced
            // ratio.
            if (_states.TryGetValue(character, out var state))
            {
                float threshold = GetEffectiveThreshold(character);
                if (threshold <= 0.001f) return 0f;
                return Mathf.Clamp01(state.CurrentPoise / threshold);
            }
            // Fallback: query ZDO if not locally tracked
            var nView = Stats.CharacterStatsHelper.GetNView(character);
            if (nView != null && nView.IsValid())
            {
                var zdo = nView.GetZDO();
                if (zdo != null)
                {
                    // The synced ratio is only as fresh as the owner's last write, which can lag
                    // by up to 0.005.
                    return zdo.GetFloat(ZDO_PoiseRatio, 0f);
                }
            }
            return 0f;
        }

        /// <summary>
        /// Gets the current raw poise accumulation value.
        /// </summary>
        public static float GetCurrentPoise(Character character)
        {
            if (character != null && _states.TryGetValue(character, out var state))
            {
                return state.CurrentPoise;
            }
            return 0f;
        }

        /// <summary>
        /// Checks whether a character is currently staggering (vanilla or custom api stagger).
        /// </summary>
        public static bool IsStaggering(Character character)
        {
            if (character == null) return false;
            if (_states.TryGetValue(character, out var state))
            {
                // A local entry decides on its own, without also checking the network keys.
                return state.StaggerTimer > 0f;
            }
            // Fallback: query ZDO keys directly
            var nView = Stats.CharacterStatsHelper.GetNView(character);
            if (nView != null && nView.IsValid())
            {
                var zdo = nView.GetZDO();
                if (zdo != null)
                {
                    long endTimeMs = zdo.GetLong(ZDO_StaggerEndTime, 0L);
                    if (endTimeMs > 0L)
                    {
                        double currentTimeSec = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
                        double currentTimeMs = currentTimeSec * 1000.0;
                        // The stagger counts as over once network time passes the stored end.
                        return endTimeMs > currentTimeMs;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Gets the current remaining fraction of the stagger duration [0..1] for synchronized visual indicators.
        /// </summary>
        public static float GetStaggerFraction(Character character)
        {
            if (character == null) return 0f;
            if (_states.TryGetValue(character, out var state))
            {
                // Values are clamped because the timer starts out equal to the initial duration.
                if (state.StaggerTimer > 0f && state.InitialStaggerDuration > 0.001f)
                {
                    return Mathf.Clamp01(state.StaggerTimer / state.InitialStaggerDuration);
                }
                return 0f;
            }
            // Fallback: query ZDO keys directly
            var nView = Stats.CharacterStatsHelper.GetNView(character);
            if (nView != null && nView.IsValid())
            {
                var zdo = nView.GetZDO();
                if (zdo != null)
                {
                    float duration = zdo.GetFloat(ZDO_StaggerDuration, 0f);
                    long endTimeMs = zdo.GetLong(ZDO_StaggerEndTime, 0L);
                    if (duration > 0.001f && endTimeMs > 0L)
                    {
                        double currentTimeSec = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
                        double remainingSec = endTimeMs / 1000.0 - currentTimeSec;
                        if (remainingSec > 0.0)
                        {
                            // With 1 s left of a 4 s stagger, this returns 0.25.
                            return Mathf.Clamp01((float)(remainingSec / (double)duration));
                        }
                    }
                }
            }
            return 0f;
        }

        /// <summary>
        /// Checks whether this character is under an artificial stun/stagger triggered by VikingLib.
        /// </summary>
        public static bool IsArtificiallyStunned(Character character)
        {
            // Both flags must be set: the artificial-stun flag can outlive a stagger until Update
            // clears it.
            return character != null && _states.TryGetValue(character, out var state) && state.IsArtificialStun && state.StaggerTimer > 0f;
        }

        /// <summary>
        /// Globally resets poise state for the specific character.
        /// </summary>
        public static void Reset(Character character)
        {
            if (character != null)
            {
                if (_states.TryGetValue(character, out var state))
                {
                    // Animation speed is reset only when a local entry existed, since only those
                    // could have frozen it.
                    var zanim = Stats.CharacterStatsHelper.GetZAnim(character);
                    if (zanim != null)
                    {
                        zanim.SetSpeed(1.0f);
                    }
                }
                // Network values are cleared after the local entry is removed; the owner check
                // inside the sync means non-owners leave them untouched.
                _states.Remove(character);
                SyncPoiseToZDO(character, 0f);
                SyncStaggerTimerToZDO(character, 0f);
            }
        }

        /// <summary>
        /// Resolves the dynamic threshold for a character relative to Boss status.
        /// </summary>
        public static float GetEffectiveThreshold(Character character)
        {
            float baseThreshold = CreatureStaggerTable.GetThreshold(character);
            
            // Global multipliers
            float statMultiplier = Stats.CharacterStatManager.GetStat(character, Stats.CharacterStatType.StaggerResistance);
            // A zero or missing stat is treated as neutral rather than as making the character
            // impossible to stagger.
            if (statMultiplier <= 0.001f) statMultiplier = 1f;

            float globalMultiplier = Configuration.ModConfig.StaggerThresholdMultiplier?.Value ?? 1f;

            // The result is floored at 1 so that ratio divisions always have a positive divisor.
            return Mathf.Max(1f, baseThreshold * statMultiplier * globalMultiplier);
        }

        // Private method to evaluate & apply stagger
        private static void TriggerStagger(Character target, Vector3 forceDir, Character attacker)
        {
            var profile = CreatureStaggerTable.GetProfile(target);
            var state = _states.GetOrCreateValue(target);

            // Determine stagger multiplier
            float durationMult = profile.DurationMultiplier;
            
            // Apply global duration multiplier
            float globalDurationMult = Configuration.ModConfig.StaggerDurationSeconds?.Value ?? 5.0f;
            // The duration setting is treated as seconds and scaled by the profile: 5 * 0.4 = 2 s,
            // with a floor of 0.1 s.
            float finalDuration = Mathf.Max(0.1f, globalDurationMult * durationMult);

            // The initial duration is saved together with the timer so that fractions and the
            // animation stretch have a reference.
            state.InitialStaggerDuration = finalDuration;
            state.StaggerTimer = finalDuration;
            SyncStaggerTimerToZDO(target, finalDuration);

            // Flash the stagger bar on the player HUD if the player is being staggered
            if (target.IsPlayer())
            {
                Hud.instance?.StaggerBarFlash();
            }

            // Replicate native stagger adrenaline granting if attacker is player
            if (attacker is Player playerAttacker)
            {
                // Both factors come from game fields; nothing is granted unless the product is
                // positive.
                float adrenalineAmount = playerAttacker.m_staggerEnemyAdrenaline * target.m_enemyAdrenalineMultiplier;
                if (adrenalineAmount > 0f)
                {
                    // Only the owner can change adrenaline directly; otherwise the request goes to
                    // the owner through an RPC.
                    if (attacker.IsOwner())
                    {
                        attacker.AddAdrenaline(adrenalineAmount);
                    }
                    else
                    {
                        var attackerNView = Stats.CharacterStatsHelper.GetNView(attacker);
                        if (attackerNView != null && attackerNView.IsValid())
                        {
                            attackerNView.InvokeRPC("RPC_AddAdrenaline", adrenalineAmount);
                        }
                    }
                }
            }

            // Determine native vs artificial stagger fallback
            if (profile.HasNativeAnimation && !target.IsBoss())
            {
                state.IsArtificialStun = false;
                target.Stagger(forceDir);
            }
            else
            {
                state.IsArtificialStun = true;
                var ai = target.GetBaseAI();
                if (ai != null)
                {
                    ai.StopMoving();
                }

                // Freeze active animation
                var zanim = Stats.CharacterStatsHelper.GetZAnim(target);
                if (zanim != null)
                {
                    // A speed of 0 freezes the current pose until Update restores it at the end of
                    // the timer.
                    zanim.SetSpeed(0.0f);
                }

                // Spawn critical hit effects
                if (target.m_critHitEffects != null)
                {
                    target.m_critHitEffects.Create(target.GetCenterPoint(), Quaternion.identity, target.transform, 1f, -1, default);
                }

                // Floating "STAGGERED" 3D text indicator above enemy
                DamageText.instance?.ShowText(DamageText.TextType.Bonus, target.GetTopPoint() + Vector3.up * 0.5f, "STAGGERED", false);
            }
        }

        private static void UpdateNativeStaggerAnimation(Character character, PoiseState state)
        {
            var zanim = Stats.CharacterStatsHelper.GetZAnim(character);
            var animator = Stats.CharacterStatsHelper.GetAnimator(character);
            if (zanim == null || animator == null) return;

            var animInfo = animator.GetCurrentAnimatorStateInfo(0);
            if (animInfo.tagHash == s_animatorTagStagger)
            {
                // Only the fractional part of the loop is kept, so repeated loops restart the
                // curve.
                float rawTime = animInfo.normalizedTime % 1f;
                float normalizedTime = Mathf.Clamp01(rawTime);
                float baseLength = animInfo.length > 0.05f ? animInfo.length : 1.25f;
                
                // A multiplier below 1 means the native clip is already longer than the stagger,
                // so no slowdown is applied.
                float durationMult = Mathf.Max(1.0f, state.InitialStaggerDuration / baseLength);

                // Bell curve starts at 0 and ends at 0 so animation speed is always exactly 1.0 at ON/OFF transitions!
                float bellCurve = Mathf.Sin(Mathf.PI * normalizedTime);
                // At mid-clip the curve peaks. With a multiplier of 3, speed = 1/(1+4) = 0.2,
                // which stretches the clip toward the target duration.
                float animSpeed = 1.0f / (1.0f + 2.0f * (durationMult - 1.0f) * bellCurve * bellCurve);

                // The floor of 0.05 keeps the animation from ever fully freezing on the native
                // path.
                zanim.SetSpeed(Mathf.Clamp(animSpeed, 0.05f, 1.0f));
            }
            else
            {
                // If the animator is NOT in the stagger state anymore (e.g., it's running Idle/Wander, or transitioning),
                // we MUST snap speed to 1.0f to prevent the character from getting STUCK frozen in that Idle loop!
                if (animator.speed < 0.99f)
                {
                    zanim.SetSpeed(1.0f);
                }
            }
        }
    }
}
