/*
 * Stand-in for UnpatchSelf, a call of the host's own Harmony fork that Lib.Harmony lacks.
 */
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>
        /// Removes every patch made under this Harmony instance's id, and no other.
        /// </summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
