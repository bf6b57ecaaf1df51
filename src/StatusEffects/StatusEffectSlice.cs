using UnityEngine;

namespace VikingLib.StatusEffects
{
    /// <summary>
    /// One application inside a multi-slice status effect: a value (damage pool, barrier or
    /// intensity) with its own lifetime and tick timer.
    /// </summary>
    public class StatusEffectSlice
    {
        /// <summary>Creates a slice; a duration of 0 lasts until the effect is removed, a tick interval of 0 never ticks.</summary>
        public StatusEffectSlice(float value, float duration, float tickInterval, Character? source, object? customData)
        {
            Value = InitialValue = value;
            TotalDuration = DurationRemaining = duration;
            TickInterval = tickInterval;
            TimeUntilNextTick = tickInterval;
            Source = source;
            CustomData = customData;
        }

        /// <summary>Current magnitude: damage left in the pool, barrier left, or intensity.</summary>
        public float Value { get; set; }

        /// <summary>Value at creation; a refresh restores it.</summary>
        public float InitialValue { get; }

        /// <summary>Full lifetime in seconds (0 = indefinite).</summary>
        public float TotalDuration { get; set; }

        /// <summary>Lifetime left in seconds.</summary>
        public float DurationRemaining { get; set; }

        /// <summary>Seconds between ticks (0 = no ticking).</summary>
        public float TickInterval { get; }

        /// <summary>Countdown to the next tick.</summary>
        public float TimeUntilNextTick { get; set; }

        /// <summary>Character that applied the slice; tick damage is credited to it.</summary>
        public Character? Source { get; }

        /// <summary>Caller data carried with the slice.</summary>
        public object? CustomData { get; }

        public bool HasDuration => TotalDuration > 0f;

        public bool IsExpired => HasDuration && DurationRemaining <= 0f;

        /// <summary>
        /// Advances the timers by dt. A tick drains its share of the pool into tickDamage: the pool
        /// is spread evenly over the ticks left in the lifetime, and the tick at expiry takes the
        /// rest, so the whole value is dealt over the duration. Returns true on a tick or expiry.
        /// </summary>
        public bool Tick(float dt, out bool tickApplied, out float tickDamage)
        {
            tickApplied = false;
            tickDamage = 0f;

            if (HasDuration)
            {
                DurationRemaining -= dt;
            }

            if (TickInterval > 0f && Value > 0f)
            {
                TimeUntilNextTick -= dt;
                if (TimeUntilNextTick <= 0f || IsExpired)
                {
                    TimeUntilNextTick += TickInterval;
                    // For example 50 over 10 s at 2 s ticks: the first tick at 8 s left takes
                    // 2 / 10 of the pool, 10; a slice without duration deals it all at once.
                    float share = HasDuration && !IsExpired ? TickInterval / (DurationRemaining + TickInterval) : 1f;
                    tickDamage = Value * share;
                    Value -= tickDamage;
                    tickApplied = true;
                }
            }

            return tickApplied || IsExpired;
        }

        /// <summary>Takes up to amount from the value (barrier absorption) and returns what it took.</summary>
        public float Deduct(float amount)
        {
            float taken = Mathf.Min(Value, amount);
            Value -= taken;
            return taken;
        }
    }
}
