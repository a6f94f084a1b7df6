/*
 * Checks the custom-message layer between host and clients. On each landing the host picks one
 * living player and sends that player's id under Schizo.Assign. Clients accept the id only from
 * the server. Each client's slot mask, sent under Schizo.Slots, is relayed by the host to the
 * others, who keep those slots free when that player grabs. Each test builds a fresh Lobby, drives
 * it through round events, and inspects the recorded Outbox, Phantoms and item slots.
 */
using System;
using System.Linq;
using Example;
using GameNetcodeStuff;
using Schizo;
using UnityEngine;
using Xunit;

namespace Tests;

public class NetworkTests : PluginTest
{
    private const string Assign = "Schizo.Assign";
    private const string Slots = "Schizo.Slots";

    /// <summary>
    /// Reads the first eight bytes of every Assign message, in send order, as a client id, so one
    /// landing that messages clients 1 and 2 yields two ids.
    /// </summary>
    private static ulong[] Assigned(Lobby lobby) =>
        lobby.Outbox.Where(m => m.name == Assign).Select(m => BitConverter.ToUInt64(m.bytes, 0)).ToArray();

    [Fact]
    public void LobbyStartRegistersBothHandlersOnEachSessionAndItsEndUnregistersThem()
    {
        // Building a first lobby shows that each session gets its own messaging manager, so the
        // handlers must be registered per session.
        var first = Lobby.Create().Network.CustomMessagingManager;
        Lobby lobby = Lobby.Create(seed: 3);
        var messages = lobby.Network.CustomMessagingManager;
        Assert.NotSame(first, messages);
        // Deliver returns true only while a handler for that name is registered; under seed 3 the
        // host is the pick, so landing fills Phantoms.
        Assert.True(messages.Deliver(Slots, 2, BitConverter.GetBytes(6)));
        lobby.Round.OnShipLandedMiscEvents();
        Assert.NotEmpty(lobby.Phantoms);

        // Destroying the round object ends the session; after a frame the phantoms are gone and
        // both handlers refuse delivery.
        UnityEngine.Object.Destroy(lobby.Round.gameObject);
        Frames.Run();
        Assert.Empty(lobby.Phantoms);
        Assert.False(messages.Deliver(Slots, 2, BitConverter.GetBytes(6)));
        Assert.False(messages.Deliver(Assign, 0, BitConverter.GetBytes(0UL)));
    }

    [Fact]
    public void HostPicksOneLivingPlayerTellsTheOthersAndKeepsThePick()
    {
        Lobby lobby = Lobby.Create(seed: 2);
        lobby.Round.OnShipLandedMiscEvents();
        // The host messages every other client, here 1 and 2 in that order, each with an
        // eight-byte id.
        Assert.Equal(new ulong[] { 1, 2 }, lobby.Outbox.Select(m => m.clientId));
        Assert.All(lobby.Outbox, m => Assert.Equal(8, m.bytes.Length));
        ulong picked = Assigned(lobby)[0];
        Assert.Equal(new[] { picked, picked }, Assigned(lobby));
        // Seed 2 picks client 2, so the host sees no phantoms.
        Assert.Equal(2UL, picked);
        Assert.Empty(lobby.Phantoms);

        // A later landing must resend the same id, so every Assign across both landings matches
        // the first pick.
        lobby.Round.ShipLeave();
        lobby.Round.OnShipLandedMiscEvents();
        Assert.All(Assigned(lobby), id => Assert.Equal(picked, id));
    }

    [Fact]
    public void PickIsRerolledOrReplacedAndNeedsALivingPlayerAndTheServer()
    {
        Plugin.RerollEachRound.Value = true;
        Lobby lobby = Lobby.Create();
        // Ten landings with reroll on must produce at least two distinct ids.
        for (int landing = 0; landing < 10; landing++)
        {
            lobby.Round.OnShipLandedMiscEvents();
        }
        Assert.True(Assigned(lobby).Distinct().Count() > 1);

        Plugin.RerollEachRound.Value = false;
        lobby = Lobby.Create(seed: 2);
        lobby.Round.OnShipLandedMiscEvents();
        // Seed 2 picked client 2; once it is no longer player-controlled, the next landing must
        // pick someone else.
        lobby.Players[2].isPlayerControlled = false;
        lobby.Round.OnShipLandedMiscEvents();
        Assert.NotEqual(2UL, Assigned(lobby).Last());

        lobby = Lobby.Create();
        // With nobody alive the host sends nothing, and a non-host, client 1, never picks at all.
        Array.ForEach(lobby.Players, player => player.isPlayerDead = true);
        lobby.Round.OnShipLandedMiscEvents();
        Assert.Empty(lobby.Outbox);

        lobby = Lobby.Create(localClientId: 1);
        lobby.Round.OnShipLandedMiscEvents();
        Assert.Empty(lobby.Outbox);
    }

    [Fact]
    public void ClientTakesOnlyTheServersFullAssignment()
    {
        Plugin.TellAfflictedPlayer.Value = true;
        Lobby lobby = Lobby.Create(localClientId: 1);
        var messages = lobby.Network.CustomMessagingManager;
        // Each of these is rejected: one comes from client 2 rather than the server, one has a
        // four-byte payload, and one names a client other than this one.
        messages.Deliver(Assign, 2, BitConverter.GetBytes(1UL));
        messages.Deliver(Assign, 0, BitConverter.GetBytes(1));
        messages.Deliver(Assign, 0, BitConverter.GetBytes(2UL));
        Assert.Empty(lobby.Phantoms);
        Assert.Empty(lobby.Hud.tips);

        // Only a full eight-byte id naming this client and sent by the server spawns phantoms, and
        // with TellAfflictedPlayer on it also shows the tip.
        messages.Deliver(Assign, 0, BitConverter.GetBytes(1UL));
        Assert.Equal(5, lobby.Phantoms.Length);
        Assert.Equal(new[] { "Something is wrong" }, lobby.Hud.tips);
    }

    private static GrabbableObject Another(Lobby lobby, Vector3 position) =>
        UnityEngine.Object.Instantiate(lobby.RealItem.itemProperties.spawnPrefab, position, Quaternion.Euler(0f, 0f, 0f)).GetComponent<GrabbableObject>();

    [Fact]
    public void HostRelaysAClientsMaskAndThatPlayersGrabsSkipTheMarkedSlots()
    {
        Lobby lobby = Lobby.Create();
        // Client 2 sends mask 6, binary 110, which marks slots 1 and 2. The host relays it only to
        // client 1, as the eight-byte sender id followed by the four-byte mask.
        lobby.Network.CustomMessagingManager.Deliver(Slots, 2, BitConverter.GetBytes(6));
        var relay = Assert.Single(lobby.Outbox);
        Assert.Equal((Slots, 1UL), (relay.name, relay.clientId));
        Assert.Equal(2UL, BitConverter.ToUInt64(relay.bytes, 0));
        Assert.Equal(6, BitConverter.ToInt32(relay.bytes, 8));

        PlayerControllerB player = lobby.Players[2];
        player.currentItemSlot = 3;
        // Slot 3 is filled first. With the current slot at 1, the next grab skips marked slots 1
        // and 2 and lands in slot 0. A third item is then refused, since only marked slots remain,
        // and the flashlight goes to ItemOnlySlot.
        Lobby.Grab(player, Another(lobby, new Vector3(4f, 0f, 2f)));
        Assert.NotNull(player.ItemSlots[3]);
        player.currentItemSlot = 1;
        Lobby.Grab(player, lobby.RealItem);
        Assert.Same(lobby.RealItem, player.ItemSlots[0]);
        GrabbableObject refused = Another(lobby, new Vector3(5f, 0f, 2f));
        Lobby.Grab(player, refused);
        Assert.False(refused.isHeld);
        Lobby.Grab(player, lobby.Flashlight);
        Assert.Same(lobby.Flashlight, player.ItemOnlySlot);
        Assert.Null(player.ItemSlots[1]);
        Assert.Null(player.ItemSlots[2]);
    }

    [Fact]
    public void ClientKeepsOnlyTheServersRelayAndNeverRestrictsItsOwnSlots()
    {
        Lobby lobby = Lobby.Create(localClientId: 1);
        var messages = lobby.Network.CustomMessagingManager;
        // The server's relay marks slot 0 for client 2. Client 2's direct message with mask 15 is
        // ignored, and a relay naming client 1 does not restrict the local player.
        byte[] relay = BitConverter.GetBytes(2UL).Concat(BitConverter.GetBytes(1)).ToArray();
        messages.Deliver(Slots, 0, relay);
        messages.Deliver(Slots, 2, BitConverter.GetBytes(2UL).Concat(BitConverter.GetBytes(15)).ToArray());
        messages.Deliver(Slots, 0, BitConverter.GetBytes(1UL).Concat(BitConverter.GetBytes(1)).ToArray());
        Lobby.Grab(lobby.Players[2], lobby.RealItem);
        // Slot 0 is marked for player 2, so the item lands in slot 1.
        Assert.Same(lobby.RealItem, lobby.Players[2].ItemSlots[1]);

        Lobby.Grab(lobby.Local, Another(lobby, new Vector3(2f, 0f, 2f)));
        Assert.NotNull(lobby.Local.ItemSlots[0]);
    }
}
