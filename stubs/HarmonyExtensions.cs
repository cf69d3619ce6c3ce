// Stand-in for the one member of BepInEx's Harmony that Lib.Harmony (the real Harmony, from NuGet) lacks.
using System;

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
