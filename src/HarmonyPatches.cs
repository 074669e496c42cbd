using System;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace QuestFreecam;

/// <summary>
/// Postfix with Priority.Last, so its zero comes after other postfixes and is the value callers
/// get.
/// </summary>
[HarmonyPatch(typeof(ControllerRig), nameof(ControllerRig.GetPrimaryAxis))]
internal static class PrimaryStickPatch
{
    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void HideAxis(ControllerRig __instance, ref Vector2 __result)
    {
        if (FreecamController.Instance?.BlocksStick(__instance) == true) __result = Vector2.zero;
    }
}

/// <summary>
/// Zeroes the turn input before the original method reads it.
/// </summary>
[HarmonyPatch(typeof(OpenControllerRig), nameof(OpenControllerRig.ProcessSecondaryThumbstick), new Type[] { typeof(Vector2), typeof(float) })]
internal static class SecondaryStickPatch
{
    [HarmonyPrefix, HarmonyPriority(Priority.Last)]
    private static void HideTurn(OpenControllerRig __instance, ref Vector2 __0)
    {
        if (FreecamController.Instance?.BlocksStick(__instance) == true) __0 = Vector2.zero;
    }
}

/// <summary>
/// Prefix, so the freecam releases while the rig's objects still exist.
/// </summary>
[HarmonyPatch(typeof(RigManager), nameof(RigManager.OnDestroy))]
internal static class RetiringRigPatch
{
    [HarmonyPrefix]
    private static void ReleaseBeforeDestroy(RigManager __instance) => FreecamController.Instance?.RetireIfLocal(__instance);
}

/// <summary>
/// Runs around the head update: the prefix records state and the postfix applies full-avatar
/// visibility.
/// </summary>
[HarmonyPatch(typeof(PlayerAvatarArt), nameof(PlayerAvatarArt.UpdateAvatarHead))]
internal static class AvatarArtPatch
{
    [HarmonyPrefix, HarmonyPriority(Priority.Last)]
    private static void CaptureHead(PlayerAvatarArt __instance) => FreecamController.Instance?.UpdateAvatarHead(__instance, before: true);
    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void ShowAvatar(PlayerAvatarArt __instance) => FreecamController.Instance?.UpdateAvatarHead(__instance, before: false);
}
