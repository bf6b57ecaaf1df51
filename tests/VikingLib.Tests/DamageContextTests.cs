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
    public void Armor_mitigation_follows_the_model_in_force()
    {
        PluginHost.Start();
        float k = ModConfig.ArmorScaleConstant.Value;
        // Linear EHP: damage / (1 + armor / K).
        Assert.Equal(60f / (1f + 30f / k), Mitigate(ArmorMitigationModel.LinearEHP, 60f, 30f), 3);
        // Piecewise: below twice the armor the reduction is quadratic, above it armor is subtracted.
        Assert.Equal(40f * 40f / (4f * 30f), Mitigate(ArmorMitigationModel.VanillaPiecewise, 40f, 30f), 3);
        Assert.Equal(100f - 30f, Mitigate(ArmorMitigationModel.VanillaPiecewise, 100f, 30f), 3);
    }
}
