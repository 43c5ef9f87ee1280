// Stand-in for the one member of BepInEx's own Harmony build that Lib.Harmony lacks: UnpatchSelf.
namespace HarmonyLib;

public static class HarmonyUnpatchSelf
{
    /// <summary>Removes every patch made under this instance's id.</summary>
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
