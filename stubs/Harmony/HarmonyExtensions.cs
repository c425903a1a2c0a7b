// Stand-in for the one member of BepInEx's own Harmony build that Lib.Harmony lacks:
// Harmony.UnpatchSelf, which removes only the patches that this instance owns.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
