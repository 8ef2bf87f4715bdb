// Stand-in for the one member of the plugin loader's own Harmony build that Lib.Harmony 2.4.3 lacks:
// PatchAll(Type), which patches a single annotated class. It hands on to the real Harmony.
using System;

namespace HarmonyLib
{
    public static class HarmonyPatchAllExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }
    }
}
