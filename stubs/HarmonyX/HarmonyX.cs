// Stand-in for the one HarmonyX member that the add-on calls and Lib.Harmony lacks.
namespace HarmonyLib
{
    public static class HarmonyX
    {
        /// <summary>Removes every patch that this Harmony instance's id owns, and no other.</summary>
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
