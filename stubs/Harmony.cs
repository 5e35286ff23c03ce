// Stand-in for Harmony.CreateAndPatchAll, a member of a Harmony build that NuGet does not serve:
// it hands on to the served Lib.Harmony.
using System;

namespace HarmonyLib;

public static class HarmonyExtensions
{
  extension(Harmony)
  {
    // Patches every [HarmonyPatch] method of the type.
    public static Harmony CreateAndPatchAll(Type type)
    {
      var harmony = new Harmony(type.FullName);
      harmony.CreateClassProcessor(type).Patch();
      return harmony;
    }
  }
}
