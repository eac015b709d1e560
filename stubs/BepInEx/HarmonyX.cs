// Stand-in for what the HarmonyX that BepInEx ships adds to Harmony: UnpatchSelf.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
