/*
 * Keeps every machine agreed on which client is afflicted, and shares each client's phantom
 * inventory slots as a bitmask, over Netcode named messages. OnLobbyStarted must run before
 * anything can be received, because it registers both handlers on the session's messaging manager.
 * OnLobbyEnded unregisters them and resets state. The host picks the afflicted client in
 * HostAssignForRound, sends the 8-byte id to each other client and applies it itself; clients
 * accept that message only from the server. Slot masks travel from client to host as 4 bytes, and
 * the host stores each one and relays it as a 12-byte owner-and-mask record to the remaining
 * clients, which store it too.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Schizo;

internal static class Affliction
{
    /// <summary>
    /// The player who will see the phantoms.  ulong.MaxValue = nobody.
    /// </summary>
    internal static ulong AfflictedClientId = NoPlayer;

    private const string AssignMessage = "Schizo.Assign";
    private const string SlotsMessage = "Schizo.Slots";

    /// <summary>
    /// LocalPlayerIsAfflicted and HostAssignForRound test for this value rather than for any real
    /// client id.
    /// </summary>
    private const ulong NoPlayer = ulong.MaxValue;

    // Which phantom slots each other client is using, as far as this machine knows.
    // The host records what clients send it and relays it to everyone else.
    private static readonly Dictionary<ulong, int> phantomSlotMasks = new Dictionary<ulong, int>();

    // CustomMessagingManager is recreated for every lobby session, so message
    // handlers have to be registered again each time, on a manager we've not
    // seen before.  This tracks which manager we've registered on.
    private static CustomMessagingManager registeredWith;

    internal static void OnLobbyStarted()
    {
        // State is reset even when the early return below skips registration, so a new lobby never
        // inherits the last one's choice or masks.
        AfflictedClientId = NoPlayer;
        phantomSlotMasks.Clear();

        NetworkManager network = NetworkManager.Singleton;
        if (network == null || network.CustomMessagingManager == null || network.CustomMessagingManager == registeredWith)
        {
            return;
        }

        registeredWith = network.CustomMessagingManager;
        registeredWith.RegisterNamedMessageHandler(AssignMessage, OnAssignReceived);
        registeredWith.RegisterNamedMessageHandler(SlotsMessage, OnSlotsReceived);
    }

    internal static void OnLobbyEnded()
    {
        if (registeredWith != null)
        {
            // Unregistering can throw during teardown; any exception is swallowed so the reset
            // below still happens.
            try
            {
                registeredWith.UnregisterNamedMessageHandler(AssignMessage);
                registeredWith.UnregisterNamedMessageHandler(SlotsMessage);
            }
            catch (Exception)
            {
                // The manager may already be gone.
            }
            // Forgetting the manager lets the next OnLobbyStarted register again, even if it gets
            // the same manager object back.
            registeredWith = null;
        }
        AfflictedClientId = NoPlayer;
        phantomSlotMasks.Clear();
    }

    internal static void OnRoundEnded()
    {
        // Only the masks are cleared; AfflictedClientId survives so HostAssignForRound can keep
        // the same player next round unless rerolling is on.
        phantomSlotMasks.Clear();
    }

    internal static bool LocalPlayerIsAfflicted
    {
        get
        {
            PlayerControllerB me = LocalPlayer;
            return me != null && AfflictedClientId != NoPlayer && me.actualClientId == AfflictedClientId;
        }
    }

    internal static PlayerControllerB LocalPlayer =>
        GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

    /// <summary>
    /// Host only: pick the afflicted player for this round and tell everyone.
    /// </summary>
    internal static void HostAssignForRound()
    {
        NetworkManager network = NetworkManager.Singleton;
        if (network == null || !network.IsServer)
        {
            return;
        }

        // A new pick happens when nobody is assigned, when the reroll setting is on, or when the
        // previous pick is no longer a controlled player; otherwise the old id is simply sent
        // again.
        if (AfflictedClientId == NoPlayer || Plugin.RerollEachRound.Value || FindPlayer(AfflictedClientId) == null)
        {
            var candidates = new List<PlayerControllerB>();
            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                // Only living, controlled players can be picked.
                if (player != null && player.isPlayerControlled && !player.isPlayerDead)
                {
                    candidates.Add(player);
                }
            }
            // With no candidates nothing changes and nothing is sent, so clients keep whatever
            // they were told before.
            if (candidates.Count == 0)
            {
                return;
            }
            // The integer upper bound of Range is exclusive, so with 3 candidates the index is 0,
            // 1 or 2.
            AfflictedClientId = candidates[UnityEngine.Random.Range(0, candidates.Count)].actualClientId;
        }

        byte[] payload = BitConverter.GetBytes(AfflictedClientId);
        foreach (ulong clientId in network.ConnectedClientsIds)
        {
            if (clientId != network.LocalClientId)
            {
                Send(AssignMessage, clientId, payload);
            }
        }
        // This runs even when the id is unchanged, so an afflicted host gets SpawnForRound called
        // each round just as a client would.
        ApplyAssignment(AfflictedClientId);
    }

    private static void OnAssignReceived(ulong senderClientId, FastBufferReader reader)
    {
        if (senderClientId != NetworkManager.ServerClientId)
        {
            return;
        }
        // A payload shorter than 8 bytes makes Read return null and the message is dropped.
        byte[] payload = Read(reader, 8);
        if (payload != null)
        {
            ApplyAssignment(BitConverter.ToUInt64(payload, 0));
        }
    }

    private static void ApplyAssignment(ulong clientId)
    {
        // Every machine records the id, but only the afflicted player's own machine gets past the
        // check below.
        AfflictedClientId = clientId;
        if (!LocalPlayerIsAfflicted)
        {
            return;
        }
        Phantoms.SpawnForRound();
        if (Plugin.TellAfflictedPlayer.Value && HUDManager.Instance != null)
        {
            HUDManager.Instance.DisplayTip(
                "Something is wrong",
                "Not everything you see in there is real.",
                true,
                false,
                "LC_Tip1");
        }
    }

    /// <summary>
    /// Tell the others which of our inventory slots currently hold phantoms.
    /// </summary>
    internal static void BroadcastLocalPhantomSlots(int mask)
    {
        NetworkManager network = NetworkManager.Singleton;
        if (network == null || !network.IsListening)
        {
            return;
        }

        // The host sends its own straight to the clients.
        if (network.IsServer)
        {
            // The host's own id is both owner and skip, and Relay also skips the local id, so
            // every connected client gets it; the host stores no entry for itself, since
            // PhantomSlotMaskOf returns 0 for the local player anyway.
            Relay(network, network.LocalClientId, mask, skip: network.LocalClientId);
        }
        else
        {
            // A client sends only the bare 4-byte mask; the host learns whose it is from the
            // sender id.
            Send(SlotsMessage, NetworkManager.ServerClientId, BitConverter.GetBytes(mask));
        }
    }

    private static void OnSlotsReceived(ulong senderClientId, FastBufferReader reader)
    {
        NetworkManager network = NetworkManager.Singleton;
        if (network == null)
        {
            return;
        }

        // The host expects a 4-byte mask from any client, while a client expects a 12-byte relayed
        // record and only from the server.
        if (network.IsServer)
        {
            byte[] payload = Read(reader, 4);
            if (payload == null)
            {
                return;
            }
            int mask = BitConverter.ToInt32(payload, 0);
            phantomSlotMasks[senderClientId] = mask;

            // Tell everyone else what this player's bag looks like.
            Relay(network, senderClientId, mask, skip: senderClientId);
        }
        else if (senderClientId == NetworkManager.ServerClientId)
        {
            byte[] payload = Read(reader, 12);
            if (payload != null)
            {
                // Bytes 0 to 7 are the owner's client id and 8 to 11 the mask; for example owner 3
                // with mask 5 (binary 101) marks slots 0 and 2 of client 3 as taken.
                phantomSlotMasks[BitConverter.ToUInt64(payload, 0)] = BitConverter.ToInt32(payload, 8);
            }
        }
    }

    private static void Relay(NetworkManager network, ulong owner, int mask, ulong skip)
    {
        byte[] payload = new byte[12];
        Buffer.BlockCopy(BitConverter.GetBytes(owner), 0, payload, 0, 8);
        Buffer.BlockCopy(BitConverter.GetBytes(mask), 0, payload, 8, 4);
        foreach (ulong clientId in network.ConnectedClientsIds)
        {
            if (clientId != network.LocalClientId && clientId != skip)
            {
                Send(SlotsMessage, clientId, payload);
            }
        }
    }

    internal static int PhantomSlotMaskOf(PlayerControllerB player)
    {
        if (player == LocalPlayer)
        {
            return 0;
        }
        int mask;
        return phantomSlotMasks.TryGetValue(player.actualClientId, out mask) ? mask : 0;
    }

    private static PlayerControllerB FindPlayer(ulong clientId)
    {
        foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
        {
            // Only controlled players match, so the id of a player who has left returns null,
            // which HostAssignForRound treats as needing a new pick.
            if (player != null && player.isPlayerControlled && player.actualClientId == clientId)
            {
                return player;
            }
        }
        return null;
    }

    private static void Send(string message, ulong clientId, byte[] payload)
    {
        // The writer is sized exactly to the payload and is disposed in finally even when sending
        // throws.
        var writer = new FastBufferWriter(payload.Length, Allocator.Temp);
        try
        {
            writer.WriteBytesSafe(payload);
            NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(message, clientId, writer);
        }
        finally
        {
            writer.Dispose();
        }
    }

    private static byte[] Read(FastBufferReader reader, int size)
    {
        // Checking the remaining length first makes a short message return null rather than
        // reading past its end.
        if (reader.Length - reader.Position < size)
        {
            return null;
        }
        var bytes = new byte[size];
        reader.ReadBytesSafe(ref bytes, size);
        return bytes;
    }
}
