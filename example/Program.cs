/*
 * Plays one scripted round against a lobby hosted here and prints each step. It loads the plug-in
 * and shows its settings file, then creates the lobby as client 0 with seed 3 and delivers a
 * client's slot mask. The round lands the ship, grabs and drops phantoms, and waits inside until a
 * monster appears and reaches the player. It ends by walking out, leaving and ending the lobby.
 * ShowSent prints only the outbox messages added since its last call, with shown holding the count
 * already printed. The local functions Grab, ShowSlots and ShowSent share me, lobby and shown.
 */
using System;
using System.IO;
using System.Linq;
using Example;
using GameNetcodeStuff;
using Schizo;
using UnityEngine;

// The host's part: the mod loader loads the plug-in, then the host game plays one round of a lobby
// hosted here with two other clients, and each step prints what the plug-in did.
Lobby.LoadPlugin();
Console.WriteLine("Settings file " + Path.GetFullPath("BepInEx/config/" + Plugin.Guid + ".cfg") + ":");
// Throws FileNotFoundException if loading the plug-in wrote no settings file at that path.
Console.WriteLine(File.ReadAllText("BepInEx/config/" + Plugin.Guid + ".cfg"));

// Seed 3 makes the host's pick fall on the host itself, so this machine sees the phantoms.
Lobby lobby = Lobby.Create(localClientId: 0, seed: 3);
PlayerControllerB me = lobby.Local;
int shown = 0;
Console.WriteLine("== Lobby started as the host, clients 0 (this machine), 1 and 2");
// The payload is the 4 bytes of the int 6, bits 1 and 2 set; what is printed is the value Deliver
// returns.
Console.WriteLine("A client's slot mask arrives: Schizo.Slots from client 2, mask 6; handled: "
    + lobby.Network.CustomMessagingManager.Deliver("Schizo.Slots", 2, BitConverter.GetBytes(6)));
ShowSent();

Console.WriteLine("== The ship lands");
lobby.Round.OnShipLandedMiscEvents();
ShowSent();
Console.WriteLine("Phantoms on this machine:");
foreach (GrabbableObject phantom in lobby.Phantoms)
{
    Console.WriteLine("  " + phantom.name + " worth " + phantom.scrapValue + " at " + phantom.transform.position);
}

Console.WriteLine("== Walking into the facility, the player walks to the nearest phantom and grabs it");
me.isInsideFactory = true;
// First throws if this machine has no phantom.
Grab(lobby.Phantoms.OrderBy(p => Vector3.Distance(p.transform.position, me.transform.position)).First());

Console.WriteLine("== The player drops it");
// Kept before dropping, since SetObjectAsNoLongerHeld clears currentlyHeldObjectServer.
GrabbableObject dropped = me.currentlyHeldObjectServer;
me.DiscardHeldObject();
Console.WriteLine(dropped.name + " lies on the floor at " + dropped.transform.position + ", held: " + dropped.isHeld);
ShowSlots();
ShowSent();

Console.WriteLine("== The player walks to another and grabs it");
// Skip(1) takes the second-nearest unheld phantom, so at least two must remain.
Grab(lobby.Phantoms.Where(p => !p.isHeld).OrderBy(p => Vector3.Distance(p.transform.position, me.transform.position)).Skip(1).First());

Console.WriteLine("== Time passes inside");
float start = Time.time;
Lobby.RunUntil(() => lobby.Monsters.Length > 0, 200f);
// If no monster appeared within 200 s, First throws here.
GameObject monster = lobby.Monsters.First();
Console.WriteLine($"After {Time.time - start:F1} s: {monster.name} appeared at {monster.transform.position}, "
    + $"{Vector3.Distance(monster.transform.position, me.transform.position):F1} m away behind the wall");
Lobby.RunUntil(() => me.fearLevel > 0f, 30f);
Console.WriteLine($"It reached the player at {monster.transform.position}: fear level {me.fearLevel}, camera shakes: "
    + string.Join(", ", lobby.Hud.shakes) + ", sounds played: " + string.Join(", ", monster.GetComponent<AudioSource>().played.Select(c => c.name)));
Frames.Run(31);
Console.WriteLine("3 s later hallucinations left: " + lobby.Monsters.Length);

Console.WriteLine("== The player walks out of the facility");
me.isInsideFactory = false;
Frames.Run();
ShowSlots();
ShowSent();

Console.WriteLine("== The ship leaves");
lobby.Round.ShipLeave();
Console.WriteLine("Phantoms left: " + lobby.Phantoms.Length + ", real items left: " + UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Length);

Console.WriteLine("== The lobby ends");
UnityEngine.Object.Destroy(lobby.Round.gameObject);
// Unity destroys an object at the end of the frame, so this frame runs before the network shuts
// down.
Frames.Run();
lobby.Network.Shutdown();
Console.WriteLine("A slot mask after the end is handled: "
    + lobby.Network.CustomMessagingManager.Deliver("Schizo.Slots", 2, BitConverter.GetBytes(6)));

void Grab(GrabbableObject phantom)
{
    Lobby.Grab(me, phantom);
    Console.WriteLine("Grabbed " + phantom.name + "; slot switches sent to the server: " + string.Join(", ", me.slotSwitchesSent)
        + "; sounds: " + string.Join(", ", me.itemAudio.played.Select(c => c.name)));
    ShowSlots();
    ShowSent();
}

void ShowSlots()
{
    Console.WriteLine("Slots: [" + string.Join(", ", me.ItemSlots.Select(item => item == null ? "-" : item.name)) + "], current "
        + me.currentItemSlot + ", carry weight " + me.carryWeight.ToString("F2")
        + ", slot icons on: " + lobby.Hud.itemSlotIcons.Count(icon => icon.enabled));
}

void ShowSent()
{
    foreach (var (name, clientId, bytes) in lobby.Outbox.Skip(shown))
    {
        // The payload is read by its length. 8 bytes are a client id. 12 bytes are an owner id
        // followed by a mask at offset 8. Anything else is a mask at offset 0, which throws
        // ArgumentException when shorter than 4 bytes.
        string payload = bytes.Length == 8 ? "client " + BitConverter.ToUInt64(bytes, 0)
            : bytes.Length == 12 ? "owner " + BitConverter.ToUInt64(bytes, 0) + ", mask " + BitConverter.ToInt32(bytes, 8)
            : "mask " + BitConverter.ToInt32(bytes, 0);
        Console.WriteLine($"Sent {name} to client {clientId} ({bytes.Length} bytes): {payload}");
    }
    shown = lobby.Outbox.Count;
}
