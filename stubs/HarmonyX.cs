// Stand-in for the one HarmonyX call that Lib.Harmony lacks: CreateAndPatchAll(Assembly, string).
// The patching itself is Lib.Harmony's.
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        extension(Harmony)
        {
            public static Harmony CreateAndPatchAll(Assembly assembly, string harmonyInstanceId)
            {
                Harmony harmony = new Harmony(harmonyInstanceId);
                harmony.PatchAll(assembly);
                return harmony;
            }
        }
    }
}
