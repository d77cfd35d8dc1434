// Stand-in for HarmonyX's Harmony.PatchAll(Type) overload; the rest of HarmonyLib is the served Lib.Harmony.
namespace HarmonyLib;

public static class HarmonyXExtensions
{
    public static void PatchAll(this Harmony harmony, System.Type type) => harmony.CreateClassProcessor(type).Patch();
}
