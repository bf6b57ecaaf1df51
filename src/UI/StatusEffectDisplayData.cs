/*
 * A value struct, copied on assignment, holding a status effect's name, text, fallback symbol,
 * icon and two colours.
 */
using UnityEngine;

namespace VikingLib.UI
{
    public struct StatusEffectDisplayData
    {
        public string EffectName;
        public string DisplayText;
        public string FallbackSymbol;
        public Sprite Icon;
        public Color AccentColor;
        public Color BackgroundColor;
    }
}
