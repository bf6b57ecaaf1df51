// Stand-in for Auga's ComplexTooltip (Auga.dll, namespace AugaUnity): the tooltip of a hovered inventory slot or eaten food, built from text boxes, letting plugins rewrite stat rows and add boxes.
using System;
using System.Collections.Generic;
using Auga;
using HarmonyLib;
using UnityEngine;

namespace AugaUnity
{
    public class ComplexTooltip : MonoBehaviour
    {
        private static readonly string[] DamageLabels =
        {
            "$inventory_blunt", "$inventory_slash", "$inventory_pierce", "$inventory_chop", "$inventory_pickaxe",
            "$inventory_fire", "$inventory_frost", "$inventory_lightning", "$inventory_poison", "$inventory_spirit"
        };

        private ItemDrop.ItemData? _item;
        private int _quality;
        private int _variant;
        private string? _originalTooltip;

        public void SetItem(ItemDrop.ItemData item, int quality = -1, int variant = -1)
        {
            if (item == _item)
                return;
            Build(item, quality, variant, item.m_shared.m_foodBurnTime);
            foreach (var listener in API.ItemTooltipCreatedListeners)
                listener(gameObject, item);
        }

        // An eaten food shows the time it has left.
        public void SetFood(Player.Food food)
        {
            Build(food.m_item, -1, -1, food.m_time);
            foreach (var listener in API.FoodTooltipCreatedListeners)
                listener(gameObject, food);
        }

        private void Build(ItemDrop.ItemData item, int quality, int variant, float foodTime)
        {
            _item = item;
            _quality = quality < 0 ? item.m_quality : quality;
            _variant = variant;
            _originalTooltip = item.m_shared.m_description;

            API.ComplexTooltip_ClearTextBoxes(gameObject);
            API.TooltipTextBox_AddLine(API.ComplexTooltip_AddCenteredTextBox(gameObject), item.m_shared.m_name, isHeader: true);
            API.TooltipTextBox_AddLine(API.ComplexTooltip_AddCenteredTextBox(gameObject), _originalTooltip, isHeader: false);
            API.ComplexTooltip_AddDivider(gameObject);
            var stats = API.ComplexTooltip_AddTwoColumnTextBox(gameObject);
            foreach (var (label, value) in StatRows(item, _quality, foodTime))
            {
                var row = Tuple.Create(label, value);
                foreach (var preprocessor in API.ItemStatPreprocessors)
                    row = preprocessor(item, row.Item1, row.Item2);
                API.TooltipTextBox_AddLine(stats, row.Item1, row.Item2, isHeader: true);
            }
        }

        private static IEnumerable<(string, string)> StatRows(ItemDrop.ItemData item, int quality, float foodTime)
        {
            var shared = item.m_shared;
            if (shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f)
            {
                yield return ("$item_food_health", $"{shared.m_food:0}");
                yield return ("$item_food_stamina", $"{shared.m_foodStamina:0}");
                yield return ("$item_food_eitr", $"{shared.m_foodEitr:0}");
                yield return ("$item_food_duration", TimeSpan.FromSeconds(foodTime).ToString("m\\:ss"));
            }

            var d = item.GetDamage(quality, item.m_worldLevel);
            float[] damages = { d.m_blunt, d.m_slash, d.m_pierce, d.m_chop, d.m_pickaxe, d.m_fire, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit };
            for (int i = 0; i < damages.Length; i++)
            {
                if (damages[i] > 0f)
                    yield return (DamageLabels[i], $"{damages[i]:0}");
            }

            if (item.GetBaseBlockPower(quality) > 0f)
            {
                float skillFactor = Player.m_localPlayer != null ? Player.m_localPlayer.GetSkillFactor(Skills.SkillType.Blocking) : 0f;
                yield return ("$item_blockarmor", $"{item.GetBlockPower(quality, skillFactor):0}");
            }
        }
    }

    // As Auga does in play: an inventory slot shows Auga's tooltip with the slot's item, and a food
    // on Auga's food bar shows it with that food.
    [HarmonyPatch(typeof(UITooltip), nameof(UITooltip.OnHoverStart))]
    internal static class UITooltip_OnHoverStart_Patch
    {
        private static void Prefix(UITooltip __instance)
        {
            if (__instance.GetComponentInParent<InventoryGrid>() != null)
                __instance.m_tooltipPrefab = AugaPlugin.TooltipPrefab;
        }

        private static void Postfix(UITooltip __instance)
        {
            var shown = AccessTools.Field(typeof(UITooltip), "m_tooltip").GetValue(null) as GameObject;
            var tooltip = shown != null ? shown.GetComponent<ComplexTooltip>() : null;
            if (tooltip == null)
                return;
            int slot = __instance.transform.GetSiblingIndex();
            var grid = __instance.GetComponentInParent<InventoryGrid>();
            if (grid != null)
                tooltip.SetItem(grid.GetInventory().GetAllItems()[slot]);
            else if (__instance.GetComponentInParent<FoodBar>() != null)
                tooltip.SetFood(Player.m_localPlayer.GetFoods()[slot]);
        }
    }
}
