/*
 * Every test first calls Lobby.LoadPlugin through a shared base class that also sets each setting
 * to a fixed value. One full load cycle is then checked: the file under BepInEx/config holds every
 * section and default, an edit to it is read on the next load, that load logs its line, and
 * Harmony patches exactly the listed game methods under the plug-in's Guid.
 */
using System;
using System.IO;
using System.Linq;
using Example;
using HarmonyLib;
using Schizo;
using UnityEngine;
using Xunit;

// Harmony's patches and the plug-in's state are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// Every test starts with the plug-in loaded and its settings at their defaults.
/// </summary>
public abstract class PluginTest
{
    /// <summary>
    /// xUnit builds a new test class instance for every test, so this runs before each one; the
    /// settings are static and would otherwise carry one test's edits into the next.
    /// </summary>
    protected PluginTest()
    {
        Lobby.LoadPlugin();
        Plugin.PhantomCount.Value = 5;
        Plugin.RerollEachRound.Value = false;
        Plugin.TellAfflictedPlayer.Value = false;
        Plugin.MonsterHallucinations.Value = true;
        Plugin.MonsterIntervalMin.Value = 45f;
        Plugin.MonsterIntervalMax.Value = 120f;
        Plugin.MaxMonstersAtOnce.Value = 1;
    }
}

public class LoadTests : PluginTest
{
    [Fact]
    public void LoadWritesTheSettingsReadsTheirEditsAndPatchesEveryClass()
    {
        string path = "BepInEx/config/" + Plugin.Guid + ".cfg";
        string written = File.ReadAllText(path);
        foreach (string line in new[] { "[Hallucinations]", "PhantomItemCount = 5", "[Affliction]", "RerollEachRound = False",
            "TellAfflictedPlayer = False", "[Monsters]", "Enabled = True", "MinSecondsBetween = 45", "MaxSecondsBetween = 120", "MaxAtOnce = 1" })
        {
            Assert.Contains(line, written);
        }

        // The next load: the game starts again with the edited file.
        File.WriteAllText(path, written.Replace("PhantomItemCount = 5", "PhantomItemCount = 3"));
        TextWriter console = Console.Out;
        var log = new StringWriter();
        try
        {
            // Removes the earlier load's patches, so the list checked below holds only what this
            // load patches.
            new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
            Console.SetOut(log);
            // The stub's AddComponent sends Awake at once, so the load runs here while the console
            // goes into log.
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        }
        finally
        {
            // Restored even when the load throws, so later tests write to the real console and
            // load the file with its count of 5.
            Console.SetOut(console);
            File.WriteAllText(path, written);
        }
        Assert.Equal(3, Plugin.PhantomCount.Value);
        Assert.Contains("[Info   :Schizo] Schizo 1.1.0 loaded.", log.ToString());
        // Keeps the methods whose patches list the plug-in's Guid among their owners, names them
        // Type.Method and sorts them, so the check does not depend on Harmony's order.
        var patched = Harmony.GetAllPatchedMethods().Where(method => Harmony.GetPatchInfo(method).Owners.Contains(Plugin.Guid))
            .Select(method => method.DeclaringType.Name + "." + method.Name).OrderBy(name => name);
        Assert.Equal(new[]
        {
            "GrabbableObject.ItemInteractLeftRightOnClient", "GrabbableObject.Start", "GrabbableObject.UseItemOnClient",
            "HoarderBugAI.RefreshGrabbableObjectsInMapList", "PlayerControllerB.BeginGrabObject", "PlayerControllerB.DiscardHeldObject",
            "PlayerControllerB.DropAllHeldItems", "PlayerControllerB.FirstEmptyItemSlot", "PlayerControllerB.Update",
            "RoundManager.DespawnPropsAtEndOfRound", "StartOfRound.OnDestroy", "StartOfRound.OnShipLandedMiscEvents",
            "StartOfRound.ShipLeave", "StartOfRound.Start",
        }, patched);
    }
}
