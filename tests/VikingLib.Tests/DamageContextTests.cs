/*
 * Runs one slash value through DamageContext.MitigateWithArmor under a chosen armor model and
 * checks the damage left. Mitigate puts the model into the shared config and restores the saved
 * one in finally, so later Plugin-collection tests see the saved model.
 */
using VikingLib.Combat;
using VikingLib.Configuration;
using Xunit;

namespace VikingLib.Tests;

[Collection("Plugin")]
public class DamageContextTests
{
    static float Mitigate(ArmorMitigationModel model, float damage, float armor)
    {
        PluginHost.Start();
        var saved = ModConfig.ArmorModel.Value;
        ModConfig.ArmorModel.Value = model;
        try
        {
            var ctx = new DamageContext(new HitData(), null!, (Character)null!);
            ctx.SetDamage(DamageType.Slash, damage);
            ctx.MitigateWithArmor(DamageType.Slash, armor);
            return ctx.GetDamage(DamageType.Slash);
        }
        finally { ModConfig.ArmorModel.Value = saved; }
    }

    [Fact]
    public void Piecewise_armor_reduces_damage_below_twice_the_armor_quadratically()
    {
        // 40 is below 2 × 30, so the quadratic branch applies: 40² / (4 × 30) ≈ 13.333.
        Assert.Equal(40f * 40f / (4f * 30f), Mitigate(ArmorMitigationModel.VanillaPiecewise, 40f, 30f), 3);
    }
}
