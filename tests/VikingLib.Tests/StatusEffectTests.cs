/*
 * Tests for the status-effect library: effects are built and registered through
 * StatusEffectBuilder, applied through StatusEffectRegistry, and then checked over simulated time
 * with Frames. The checks cover health loss, stack counts, stat totals and whether the effect is
 * still present. Each target is a fresh Character with regeneration removed and is tracked in a
 * list so Dispose can destroy it. The last test instead uses the shared player. It clears that
 * player's effects before and after, because its stat modifiers would otherwise leak into other
 * tests.
 */
using System.Linq;
using UnityEngine;
using VikingLib.Combat;
using VikingLib.Patches;
using VikingLib.Stats;
using VikingLib.StatusEffects;
using Xunit;
using static VikingLib.Tests.PluginHost;

namespace VikingLib.Tests;

[Collection("Plugin")]
public class StatusEffectTests : System.IDisposable
{
    /// <summary>
    /// Every target NewTarget creates is kept here, and only Dispose destroys them; the null check
    /// skips objects Unity has already destroyed.
    /// </summary>
    private readonly System.Collections.Generic.List<Character> _targets = new();

    public StatusEffectTests() => PluginHost.Start();

    // Targets stand at the origin, so they are removed before other tests swing there.
    public void Dispose() => _targets.ForEach(c => { if (c != null) Object.Destroy(c.gameObject); });

    private Character NewTarget()
    {
        // The target has no position set, so it stays at the origin, which is why Dispose must
        // remove it.
        var c = new GameObject("se_target").AddComponent<Character>();
        _targets.Add(c);
        c.m_health = 1000f;
        // No regeneration, so health shows the damage dealt.
        CharacterStatManager.AddMultiplier(c, CharacterStats.HealthRegen, 0f, "test");
        return c;
    }

    /// <summary>
    /// Returns the first VikingStatusEffect whose definition name matches, or null once the effect
    /// has expired or been removed, which the expiry asserts rely on.
    /// </summary>
    private static VikingStatusEffect? Active(Character c, string name) =>
        c.GetSEMan().GetStatusEffects().OfType<VikingStatusEffect>().FirstOrDefault(se => se.Definition.Name == name);

    /// <summary>
    /// Clears every effect from the shared player first, so a test starts with no effects left by
    /// earlier tests.
    /// </summary>
    private static Player LocalPlayer()
    {
        var p = PluginHost.Player;
        p.GetSEMan().RemoveAllStatusEffects(false);
        return p;
    }

    // --- Job: builder and registry ---

    [Fact]
    public void Built_effect_applies_with_stacks_and_duration_ticks_and_expires()
    {
        StatusEffectBuilder.Create("SE_TestVenom").WithDuration(10f).WithMaxStacks(3)
            .WithPeriodicDamage(DamageType.Poison, 2f, 1f).BuildAndRegister();
        var c = NewTarget();

        // The lowercase name still resolves to the registered SE_TestVenom, which the NotNull
        // check depends on; the 2 stacks and the 3.5 s given here override the built duration of
        // 10.
        var se = StatusEffectRegistry.Apply(c, "se_testvenom", 2, 3.5f);

        Assert.NotNull(se);
        Assert.Equal(2, se!.CurrentStacks);
        Assert.Equal(3.5f, se.m_ttl);
        // The asserts fit 2 stacks taking 2 damage per tick. By 1.5 s one tick has landed, leaving
        // 996. By 4 s three ticks have landed before the 3.5 s lifetime ends, leaving 988 and no
        // effect.
        Frames(1.5f, 0.1f);
        Assert.Equal(996f, c.GetHealth(), 2);
        Frames(2.5f, 0.1f);
        Assert.Null(Active(c, "SE_TestVenom"));
        Assert.Equal(988f, c.GetHealth(), 2);

        // A slice effect adds its modifier once, and a tick interval of 0 deals no ticks.
        StatusEffectBuilder.Create("SE_TestSliced").AsMultiSlice(defaultDuration: 10f)
            .WithSlicePeriodicDamage(DamageType.Poison, 3f, 0f, isFlat: true)
            .WithCustomModifier("vl_test_sliced", ModifierTier.Flat, 1f).BuildAndRegister();
        var d = NewTarget();
        d.GetSEMan().AddStatusEffect("SE_TestSliced".GetStableHashCode());
        Assert.Equal(3f, CharacterStatManager.GetStat(d, "vl_test_sliced"));
        Frames(1f, 0.1f);
        Assert.Equal(1000f, d.GetHealth());
    }

    [Fact]
    public void Reapplying_follows_the_stack_policy_and_remove_reports_whether_it_was_active()
    {
        StatusEffectBuilder.Create("SE_TestRage").WithDuration(5f).WithMaxStacks(2).BuildAndRegister();
        var c = NewTarget();

        // A duration of -1 takes the built 5 s. After 2 s the second Apply asks for 5 stacks,
        // which are capped at the maximum of 2 and refresh the time to a full 5 s on the same
        // single effect.
        StatusEffectRegistry.Apply(c, "SE_TestRage", 1, -1f);
        Frames(2f, 0.1f);
        var se = StatusEffectRegistry.Apply(c, "SE_TestRage", 5, -1f);

        Assert.Single(c.GetSEMan().GetStatusEffects());
        Assert.Equal(2, se!.CurrentStacks);
        Assert.Equal(5f, se.GetRemaningTime(), 2);
        // Remove returns true only when the effect was present, so a second call on the same
        // target returns false. Applying a name that was never registered returns null instead of
        // throwing.
        Assert.True(StatusEffectRegistry.Remove(c, "SE_TestRage"));
        Assert.False(StatusEffectRegistry.Remove(c, "SE_TestRage"));
        Assert.Null(StatusEffectRegistry.Apply(c, "SE_NotRegistered", 1, 1f));
    }

    // --- Job: canonical effects, bleed as a damage pool ---

    [Fact]
    public void Canonical_effects_exist_and_bleed_deals_its_pool_over_its_duration()
    {
        CanonicalStatusEffects.Init();
        foreach (var id in new[] { "SE_Bleed", "SE_Vulnerable", "SE_Cripple", "SE_EmpoweredStrike", "SE_Berserk", "SE_Fortified", "SE_Ward", "SE_Wounded" })
        {
            Assert.NotNull(StatusEffectRegistry.GetDefinition(id));
            Assert.NotNull(StatusEffectRegistry.GetStatusEffect(id));
        }
        var c = NewTarget();

        // A pool of 30 is spread over 10 s. The halfway check expects 12 already dealt, and after
        // 10.5 s all 30 has been dealt and the bleed is gone.
        StatusEffectRegistry.ApplySlice(c, "SE_Bleed", 30f, 10f);

        Assert.Equal(30f, Active(c, "SE_Bleed")!.TotalSliceValue, 3);
        Frames(5f, 0.1f);
        Assert.Equal(988f, c.GetHealth(), 1);
        Frames(5.5f, 0.1f);
        Assert.Equal(970f, c.GetHealth(), 2);
        Assert.Null(Active(c, "SE_Bleed"));

        // Berserk alone puts ArmorEfficiency at -0.3. A Fortified slice of 0.5 then lifts the
        // total to 0.2, so the two modifiers add.
        StatusEffectRegistry.Apply(c, "SE_Berserk", 1, -1f);
        Assert.Equal(-0.3f, CharacterStatManager.GetStat(c, CharacterStatType.ArmorEfficiency), 3);
        StatusEffectRegistry.ApplySlice(c, "SE_Fortified", 0.5f, 60f);
        Assert.Equal(0.2f, CharacterStatManager.GetStat(c, CharacterStatType.ArmorEfficiency), 3);
    }

    [Fact]
    public void Ward_barrier_absorbs_a_hit_before_health_and_breaks_when_drained()
    {
        CanonicalStatusEffects.Init();
        var c = NewTarget();
        // The 40-point ward takes the first 40 of the 100 blunt damage. The other 60 reaches
        // health (1000 to 940), and the drained ward removes itself.
        StatusEffectRegistry.ApplySlice(c, "SE_Ward", 40f, 30f);
        var hit = new HitData();
        hit.m_damage.m_blunt = 100f;

        c.Damage(hit);

        Assert.Equal(940f, c.GetHealth(), 2);
        Assert.Null(Active(c, "SE_Ward"));
    }

    [Fact]
    public void Charges_are_consumed_only_by_a_matching_trigger()
    {
        CanonicalStatusEffects.Init();
        var attacker = NewTarget();
        var c = NewTarget();
        // Both characters hold Fortified, but only the one that takes the hit loses it. The
        // attacker's copy stays because dealing damage does not consume it.
        StatusEffectRegistry.Apply(attacker, "SE_Fortified", 1, -1f);
        StatusEffectRegistry.Apply(c, "SE_Fortified", 1, -1f);
        var hit = new HitData();
        hit.m_damage.m_blunt = 10f;
        hit.SetAttacker(attacker);

        c.Damage(hit);

        Assert.NotNull(Active(attacker, "SE_Fortified"));
        Assert.Null(Active(c, "SE_Fortified"));
    }

    // --- Job: persistence across logout ---

    [Fact]
    public void Custom_effects_are_saved_with_the_player_and_restored_on_spawn()
    {
        var p = LocalPlayer();
        try
        {
            StatusEffectRegistry.Apply(p, "SE_Berserk", 1, -1f);
            StatusEffectRegistry.ApplySlice(p, "SE_Ward", 60f, 30f);
            // One second passes before saving, so the restored ward must report 29 of its 30 s
            // remaining, and Berserk 9 s left of what the asserts imply is a 10 s default.
            Frames(1f, 0.1f);

            var pkg = new ZPackage();
            // Save must write the effects under the persistence key in m_customData. Load followed
            // by OnSpawned must rebuild them after every effect was removed, which is the order a
            // real spawn uses.
            p.Save(pkg);
            Assert.True(p.m_customData.ContainsKey(StatusEffectPersistencePatch.CustomDataKey));
            p.GetSEMan().RemoveAllStatusEffects(false);
            p.Load(new ZPackage(pkg.GetArray()));
            p.OnSpawned(false);

            var ward = Active(p, "SE_Ward")!;
            Assert.Equal(60f, ward.TotalSliceValue, 2);
            Assert.Equal(29f, ward.Slices[0].DurationRemaining, 1);
            Assert.Equal(30f, ward.Slices[0].TotalDuration, 2);
            Assert.Equal(9f, Active(p, "SE_Berserk")!.GetRemaningTime(), 1);
        }
        finally
        {
            // Stop runs on removal, so the effects' stat modifiers leave the shared player.
            p.GetSEMan().RemoveAllStatusEffects(false);
        }
    }
}
