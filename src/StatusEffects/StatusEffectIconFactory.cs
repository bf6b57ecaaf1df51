using System;
using System.Collections.Generic;
using UnityEngine;

namespace VikingLib.StatusEffects
{
    /// <summary>
    /// Icons for status effects. No art ships with the library, so each icon is a blank
    /// placeholder sprite, made once per name and reused.
    /// </summary>
    public static class StatusEffectIconFactory
    {
        private const int IconSize = 32;

        private static readonly Dictionary<string, Sprite> _icons = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Fallback icon for a definition that has none.</summary>
        public static Sprite GetIconForDefinition(string definitionName) => GetIcon(definitionName);

        public static Sprite GetBleedIcon() => GetIcon(CanonicalStatusEffects.BleedId);
        public static Sprite GetVulnerableIcon() => GetIcon(CanonicalStatusEffects.VulnerableId);
        public static Sprite GetCrippleIcon() => GetIcon(CanonicalStatusEffects.CrippleId);
        public static Sprite GetEmpoweredStrikeIcon() => GetIcon(CanonicalStatusEffects.EmpoweredStrikeId);
        public static Sprite GetBerserkIcon() => GetIcon(CanonicalStatusEffects.BerserkId);
        public static Sprite GetFortifiedIcon() => GetIcon(CanonicalStatusEffects.FortifiedId);
        public static Sprite GetWardIcon() => GetIcon(CanonicalStatusEffects.WardId);
        public static Sprite GetWoundedIcon() => GetIcon(CanonicalStatusEffects.WoundedId);

        private static Sprite GetIcon(string name)
        {
            // A destroyed sprite compares equal to null and is made again.
            if (_icons.TryGetValue(name, out var cached) && cached != null)
            {
                return cached;
            }

            var tex = new Texture2D(IconSize, IconSize, TextureFormat.RGBA32, false);
            var sprite = Sprite.Create(tex, new Rect(0, 0, IconSize, IconSize), new Vector2(0.5f, 0.5f));
            sprite.name = name + "_Icon";
            _icons[name] = sprite;
            return sprite;
        }
    }
}
