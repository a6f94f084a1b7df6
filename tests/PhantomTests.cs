/*
 * Covers the client-side life of phantom scrap. Once the server's Assign names the local client,
 * phantoms spawn at free scrap points or inside AI nodes. They can be grabbed and dropped only on
 * this machine, and the slots they occupy are reported to the server as a bit mask. They are
 * destroyed when the player leaves the facility, dies, drops everything, or the round ends.
 * Afflict sets up client 1 inside the facility, and LastMaskSent reads the latest mask so tests
 * can check what the other players were told.
 */
using System;
using System.IO;
using System.Linq;
using Example;
using GameNetcodeStuff;
using Schizo;
using UnityEngine;
using Xunit;

namespace Tests;

public class PhantomTests : PluginTest
{
    private Lobby lobby;
    private PlayerControllerB me;

    // As client 1, told by the server that it is afflicted, standing in the facility.
    private void Afflict()
    {
        lobby = Lobby.Create(localClientId: 1);
        Assign();
        me = lobby.Local;
        me.isInsideFactory = true;
    }

    private void Assign() => lobby.Network.CustomMessagingManager.Deliver("Schizo.Assign", 0, BitConverter.GetBytes(1UL));

    private int LastMaskSent()
    {
        // A client's mask message is only a four-byte int and must go to the server, client 0; the
        // relay from the host is what adds the sender id.
        var message = lobby.Outbox.Last(m => m.name == "Schizo.Slots");
        Assert.Equal(0UL, message.clientId);
        return BitConverter.ToInt32(message.bytes, 0);
    }

    /// <summary>
    /// Phantoms rest half a unit above the point they spawned from, so subtracting that offset
    /// recovers the point.
    /// </summary>
    private static Vector3 Floor(GrabbableObject item) => item.transform.position - Vector3.up * 0.5f;

    [Fact]
    public void AfflictionSpawnsPlainScrapAtFreePointsOncePerSeed()
    {
        Afflict();
        GrabbableObject[] phantoms = lobby.Phantoms;
        Assert.Equal(5, phantoms.Length);
        var spawnPoints = UnityEngine.Object.FindObjectsOfType<RandomScrapSpawn>().Select(s => s.transform.position);
        // Excludes the spawn points this scene leaves unusable, then admits inside AI nodes as
        // fallback positions.
        var usable = spawnPoints.Where(p => p.z < 9f && p.x != 0.5f).Concat(lobby.Manager.insideAINodes.Select(n => n.transform.position));
        foreach (GrabbableObject phantom in phantoms)
        {
            Assert.Contains(phantom.itemProperties.name, new[] { "Bottles", "Cog" });
            Assert.Contains(Floor(phantom), usable);
            Assert.Same(lobby.Round.propsContainer, phantom.transform.parent);
            Assert.True(phantom.scrapValue >= 1);
        }
        // A second Assign for the same seed must not respawn anything; the array must hold the
        // very same objects.
        Assign();
        Assert.Equal(phantoms, lobby.Phantoms);
    }

    [Fact]
    public void PickIsWeightedByRarityValuesHaveAFloorAndSpawnPointsComeFirst()
    {
        // Four phantoms exactly fill the free spawn points, so their positions are fully
        // determined.
        Plugin.PhantomCount.Value = 4;
        Afflict();
        // Four free points: the used one and the one beside a real item are skipped.
        Assert.Equal(new[] { new Vector3(-4f, 0f, 5f), new Vector3(-4f, 0f, 8f), new Vector3(4f, 0f, 5f), new Vector3(4f, 0f, 8f) },
            lobby.Phantoms.Select(Floor).OrderBy(p => p.x).ThenBy(p => p.z));
        var phantoms = lobby.Phantoms.ToList();
        // Each round end clears the phantoms and a fresh Assign respawns them, giving 4 + 30 × 4 =
        // 124 samples for the type ratio.
        for (int round = 0; round < 30; round++)
        {
            lobby.Round.ShipLeave();
            Assign();
            phantoms.AddRange(lobby.Phantoms);
        }
        double bottles = phantoms.Count(p => p.itemProperties.name == "Bottles") / (double)phantoms.Count;
        // Bottles must dominate without being the only type picked; every Cog is raised to the
        // floor value of 1, while Bottles stay within 16 to 31.
        Assert.InRange(bottles, 0.6, 0.9);
        Assert.All(phantoms.Where(p => p.itemProperties.name == "Cog"), p => Assert.Equal(1, p.scrapValue));
        Assert.All(phantoms.Where(p => p.itemProperties.name == "Bottles"), p => Assert.InRange(p.scrapValue, 16, 31));
    }

    [Fact]
    public void NothingUsableWarnsAndAMoonWithoutScrapGetsNone()
    {
        // Console output is redirected so plugin warnings can be counted, and it is restored in
        // finally so that a failing assertion cannot leave it redirected.
        TextWriter console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try
        {
            // Both setups give no phantoms, and together they must log the no-usable-scrap warning
            // exactly twice.
            Plugin.PhantomCount.Value = 0;
            Afflict();
            Assert.Empty(lobby.Phantoms);
            Plugin.PhantomCount.Value = 5;
            lobby = Lobby.Create(localClientId: 1);
            lobby.Moon.spawnableScrap.RemoveAll(entry => entry.spawnableItem.name != "Clock");
            Assign();
            Assert.Empty(lobby.Phantoms);
        }
        finally
        {
            Console.SetOut(console);
        }
        Assert.Equal(2, log.ToString().Split('\n').Count(line => line.Contains("[Warning:Schizo] No usable scrap types")));
        lobby = Lobby.Create(localClientId: 1);
        // A moon that spawns no scrap gets no phantoms; this case runs after the warning count is
        // taken.
        lobby.Moon.spawnEnemiesAndScrap = false;
        Assign();
        Assert.Empty(lobby.Phantoms);
    }

    [Fact]
    public void PhantomsStayOutOfTheHoardersListAndCannotBeUsed()
    {
        Afflict();
        Frames.Run();
        // After a frame the hoarder list holds only the real item and the flashlight, and a
        // refresh must not add phantoms back.
        Assert.Equal(new[] { lobby.RealItem.gameObject, lobby.Flashlight.gameObject }, HoarderBugAI.grabbableObjectsInMap);
        HoarderBugAI.RefreshGrabbableObjectsInMapList();
        Assert.Equal(new[] { lobby.RealItem.gameObject, lobby.Flashlight.gameObject }, HoarderBugAI.grabbableObjectsInMap);

        GrabbableObject phantom = lobby.Phantoms[0];
        Lobby.Grab(me, phantom);
        // Using or interacting with the held phantom leaves its timesUsed at 0, while the same two
        // calls on the real item count twice.
        phantom.UseItemOnClient();
        phantom.ItemInteractLeftRightOnClient(true);
        lobby.RealItem.UseItemOnClient();
        lobby.RealItem.ItemInteractLeftRightOnClient(false);
        Assert.Equal((0, 2), (phantom.timesUsed, lobby.RealItem.timesUsed));
    }

    [Fact]
    public void GrabPutsAPhantomInTheFirstFreeSlotOnThisMachineOnly()
    {
        Afflict();
        GrabbableObject[] phantoms = lobby.Phantoms;
        Lobby.Grab(me, phantoms[0]);
        Assert.Same(phantoms[0], me.ItemSlots[0]);
        Assert.True(phantoms[0].isHeld);
        Assert.Same(me.localItemHolder, phantoms[0].parentObject);
        Assert.Equal(phantoms[0].itemProperties.weight, me.carryWeight, 3);
        Assert.Equal(new[] { "grab" }, me.itemAudio.played.Select(clip => clip.name));
        // The first grab stays in slot 0, which is already selected, so no slot switch is sent;
        // mask 1 marks slot 0.
        Assert.Empty(me.slotSwitchesSent);
        Assert.Equal(1, LastMaskSent());

        Lobby.Grab(me, phantoms[1]);
        Assert.Same(phantoms[1], me.ItemSlots[1]);
        // The second grab switches to slot 1 and reports that switch; the mask becomes 3, covering
        // slots 0 and 1.
        Assert.Equal(new[] { 1 }, me.slotSwitchesSent);
        Assert.Equal(3, LastMaskSent());

        int sent = lobby.Outbox.Count;
        Lobby.Grab(me, lobby.RealItem);
        Assert.Same(lobby.RealItem, me.ItemSlots[2]);
        // A real item takes the next free slot, 2, and adds no message to the outbox.
        Assert.Equal(sent, lobby.Outbox.Count);
    }

    [Fact]
    public void GrabIsRefusedWhenTheGameWouldRefuseIt()
    {
        Afflict();
        GrabbableObject phantom = lobby.Phantoms[0];
        // Each condition is turned on only around the grab and then reset, so the four refusals
        // are tested one at a time; carry weight staying at 1 shows nothing was taken.
        foreach (Action<bool> state in new Action<bool>[]
        {
            on => me.twoHanded = on,
            on => me.sinkingValue = on ? 0.8f : 0f,
            on => me.inSpecialInteractAnimation = on,
            on => me.ItemSlots = on ? Enumerable.Repeat(lobby.RealItem, 4).ToArray() : new GrabbableObject[4],
        })
        {
            state(true);
            Lobby.Grab(me, phantom);
            state(false);
            Assert.False(phantom.isHeld);
            Assert.Equal(1f, me.carryWeight);
        }
    }

    [Fact]
    public void DropPutsThePhantomOnTheFloorHereAndWaitsForTheGrabAnimation()
    {
        Afflict();
        GrabbableObject phantom = lobby.Phantoms[0];
        Lobby.Grab(me, phantom);
        me.DiscardHeldObject();
        Assert.Null(me.ItemSlots[0]);
        Assert.False(phantom.isHeld);
        // A dropped phantom lands at floor height, its icon is hidden, and the mask drops back to
        // 0.
        Assert.Equal(0f, phantom.transform.position.y);
        Assert.Equal(1f, me.carryWeight);
        Assert.False(lobby.Hud.itemSlotIcons[0].enabled);
        Assert.Equal(0, LastMaskSent());

        // During a grab of the dropped phantom, a discard two frames in does not drop it yet; it
        // drops only after three more frames.
        Lobby.LookAt(me, phantom.transform.position);
        me.BeginGrabObject();
        Frames.Run(2);
        me.DiscardHeldObject();
        Assert.Same(phantom, me.ItemSlots[0]);
        Frames.Run(3);
        Assert.Null(me.ItemSlots[0]);
        Assert.False(phantom.isHeld);
    }

    [Fact]
    public void PhantomsVanishFromTheBagOutsideWhenDeadAndOnDropAll()
    {
        // Each way out runs on a fresh Afflict. The bool says whether the real item in slot 1
        // survives, which it does in every case except DropAllHeldItems.
        foreach (var (leave, realItemStays) in new (Action<PlayerControllerB>, bool)[]
        {
            (player => player.isInsideFactory = false, true),
            (player => player.isPlayerDead = true, true),
            (player => player.DropAllHeldItems(), false),
        })
        {
            Afflict();
            GrabbableObject[] phantoms = lobby.Phantoms;
            Lobby.Grab(me, phantoms[0]);
            Lobby.Grab(me, lobby.RealItem);
            Lobby.Grab(me, phantoms[1]);
            leave(me);
            Frames.Run();
            Assert.Equal(0, LastMaskSent());
            // Destroyed Unity objects compare equal to null; two of the five phantoms are gone,
            // leaving 3.
            Assert.True(phantoms[0] == null && phantoms[1] == null);
            Assert.Equal(3, lobby.Phantoms.Length);
            Assert.Equal(new[] { null, realItemStays ? lobby.RealItem : null, null, null }, me.ItemSlots);
            Assert.False(lobby.Hud.itemSlotIcons[0].enabled || lobby.Hud.itemSlotIcons[2].enabled);
            Assert.Null(me.currentlyHeldObjectServer);
            // Carry weight falls back to the real item's weight, or to the base of 1 when nothing
            // is held.
            Assert.Equal(realItemStays ? lobby.RealItem.itemProperties.weight : 1f, me.carryWeight, 3);
        }
    }

    [Fact]
    public void RoundEndDestroysEveryPhantomClearsMasksAndTheNextLandingSpawnsAgain()
    {
        // Under seed 3 the host is the pick, so it spawns phantoms and also stores client 2's mask
        // 1 for slot 0.
        Lobby host = Lobby.Create(seed: 3);
        host.Network.CustomMessagingManager.Deliver("Schizo.Slots", 2, BitConverter.GetBytes(1));
        host.Round.OnShipLandedMiscEvents();
        host.Local.isInsideFactory = true;
        GrabbableObject inBag = host.Phantoms[0];
        Lobby.Grab(host.Local, inBag);
        // Leaving the ship destroys even the held phantom and clears stored masks, so player 2's
        // grab lands in slot 0 again.
        host.Round.ShipLeave();
        Assert.Empty(host.Phantoms);
        Assert.True(inBag == null);
        Lobby.Grab(host.Players[2], host.RealItem);
        Assert.Same(host.RealItem, host.Players[2].ItemSlots[0]);

        host.Round.OnShipLandedMiscEvents();
        Assert.Equal(5, host.Phantoms.Length);
        // Despawning props at round end also removes phantoms, and the following landing spawns a
        // full set again.
        host.Manager.DespawnPropsAtEndOfRound();
        Assert.Empty(host.Phantoms);
        host.Round.OnShipLandedMiscEvents();
        Assert.Equal(5, host.Phantoms.Length);
    }
}
