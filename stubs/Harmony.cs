// Stand-in for the loader's fork of Harmony: its PatchAll(Type), which the served Lib.Harmony lacks.
// The patching itself is the real Lib.Harmony's.
using System;

namespace HarmonyLib {
    public static class HarmonyPatchAllType {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
