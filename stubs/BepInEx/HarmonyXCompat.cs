// Stands in for the HarmonyX (BepInEx's Harmony) API that Lib.Harmony lacks: CodeMatcher.MatchForward and Harmony.UnpatchSelf.
namespace HarmonyLib
{
    public static class HarmonyXCompat
    {
        public static CodeMatcher MatchForward(this CodeMatcher matcher, bool useEnd, params CodeMatch[] matches)
            => useEnd ? matcher.MatchEndForward(matches) : matcher.MatchStartForward(matches);

        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
