using HarmonyLib;
using UnityEngine;

namespace SirenHeadMultiplayer;

[HarmonyPatch(typeof(SirenHeadHandler), nameof(SirenHeadHandler.jumpscare_player))]
internal static class JumpscarePatch
{
    private static bool Prefix(SirenHeadHandler __instance)
    {
        // Returning false skips the original jumpscare; with no plugin instance the scare always
        // runs as normal.
        return Plugin.Instance == null || !Plugin.Instance.ShouldRedirectJumpscare(__instance);
    }
}

[HarmonyPatch(typeof(InteractableHandler), nameof(InteractableHandler.interact))]
internal static class InteractionPatch
{
    /// <summary>
    /// A postfix reports only after the original interaction has run.
    /// </summary>
    private static void Postfix(InteractableHandler __instance)
    {
        if (Plugin.Instance != null)
        {
            Plugin.Instance.OnLocalInteraction(__instance);
        }
    }
}

internal sealed class FaceCamera : MonoBehaviour
{
    private void LateUpdate()
    {
        if (Camera.main != null)
        {
            // The look direction points from the camera to the label, so the label's forward faces
            // away and its text reads unmirrored.
            transform.rotation = Quaternion.LookRotation(transform.position - Camera.main.transform.position);
        }
    }
}
