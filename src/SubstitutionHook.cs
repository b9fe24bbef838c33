/*
 * Runs after the three-argument PlayerVisuals3D.UpdateSubstitute overload and passes the updated
 * player to the plugin instance, logging any exception as a warning instead of letting it escape
 * into the patched method.
 */
using HarmonyLib;
using BepInEx.Logging;
using FM.Match;

namespace HeadHunter2;

/// <summary>
/// Postfix on PlayerVisuals3D.UpdateSubstitute: hands the updated player
/// over to the plugin behaviour.
/// </summary>
[HarmonyPatch(typeof(PlayerVisuals3D), nameof(PlayerVisuals3D.UpdateSubstitute),
    new System.Type[] { typeof(bool), typeof(bool), typeof(int) })]
internal static class SubstitutionHook
{
    [HarmonyPostfix]
    private static void Postfix(PlayerVisuals3D __instance)
    {
        try
        {
            var behaviour = Plugin.Instance;
            // Skips quietly when the plugin instance is not set yet or no player object was
            // passed.
            if (behaviour == null || __instance == null) return;
            behaviour.OnPlayerSubstituted(__instance);
        }
        catch (System.Exception ex) { Plugin.Log.LogWarning($"[hh2] SubstitutionHook: {ex.GetType().Name} {ex.Message}"); }
    }
}
