using Njord.Core;
using HarmonyLib;
using System.Collections;
using UnityEngine;

namespace Njord.Patches;

/// <summary>
/// Runs NjordAuthorityEngine.Initialize once <see cref="ZNet"/> exists.
/// </summary>
[HarmonyPatch(typeof(ZNet), "Awake")]
public static class Njord_ZNet_Awake_Init
{
    [HarmonyPostfix]
    public static void Postfix()
    {
        // Called again after player spawn; the engine is reached from both paths.
        NjordAuthorityEngine.Initialize();
    }
}

/// <summary>
/// Drops the per-peer authority record on the server when a client disconnects so the
/// tracking never references an orphaned <see cref="ZNetPeer"/>.
/// </summary>
[HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
public static class Njord_ZNet_Disconnect_Release
{
    [HarmonyPostfix]
    public static void Postfix(ZNetPeer peer)
    {
        if (peer == null)
        {
            return;
        }
        // Only the server keeps per-peer authority records, so clients skip the release.
        if (ZNet.instance == null || !ZNet.instance.IsServer())
        {
            return;
        }
        NjordAuthorityEngine.Server_OnPeerLeft(peer.m_uid);
    }
}

[HarmonyPatch(typeof(Player), "OnSpawned")]
public static class Njord_PlayerSpawned_Init
{
    [HarmonyPostfix]
    public static void Postfix(Player __instance)
    {
        // The coroutine runs on the player, so it stops if the player is destroyed before the
        // frames pass.
        __instance.StartCoroutine(DelayedNjordInit());
    }

    private static IEnumerator DelayedNjordInit()
    {
        // Wait four frames before initializing
        yield return null;
        yield return null;
        yield return null;
        yield return null;
        NjordAuthorityEngine.Initialize();
    }
}
