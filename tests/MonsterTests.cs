/*
 * Drives an afflicted host through landed rounds with the stub's frame loop and checks the monster
 * hallucinations. The checks cover where they appear, what they are built from, how they walk,
 * scare and vanish, and when a failed spawn is retried. They also cover how many may exist at
 * once, and which settings, places and round events keep them away or remove them.
 */
using System.Linq;
using Example;
using Schizo;
using UnityEngine;
using Xunit;

namespace Tests;

public class MonsterTests : PluginTest
{
    /// <summary>
    /// The only spawn positions the tests accept; every appearance is checked against them.
    /// </summary>
    private static readonly Vector3[] hiddenNodes = { new Vector3(0f, 0f, 20f), new Vector3(5f, 0f, 30f) };

    // The host is afflicted at seed 3; it lands and walks in with hallucinations due every 5 s.
    private static Lobby Inside(int seed = 3)
    {
        Plugin.MonsterIntervalMin.Value = 1f;
        Plugin.MonsterIntervalMax.Value = 5f;
        Lobby lobby = Lobby.Create(seed: seed);
        lobby.Round.OnShipLandedMiscEvents();
        lobby.Local.isInsideFactory = true;
        return lobby;
    }

    [Fact]
    public void HallucinationAppearsHiddenWalksUpScaresAndVanishes()
    {
        Lobby lobby = Inside();
        // 49 frames of 0.1 s reach 4.9 s with no hallucination yet, and then the first must come
        // within 0.3 s more.
        Frames.Run(49);
        Assert.Empty(lobby.Monsters);
        Assert.True(Lobby.RunUntil(() => lobby.Monsters.Length > 0, 0.3f));
        GameObject monster = Assert.Single(lobby.Monsters);
        Assert.Equal("Hallucination (Hoarding bug)", monster.name);
        Assert.Contains(monster.transform.position, hiddenNodes);
        Assert.Equal(new[] { "PhantomMonster", "ScanNodeProperties" }, monster.GetComponentsInChildren<MonoBehaviour>().Select(b => b.GetType().Name));
        Assert.Equal(-1, monster.GetComponentInChildren<ScanNodeProperties>().creatureScanID);
        Assert.Equal(new[] { "ScanNode" }, monster.GetComponentsInChildren<Collider>().Select(c => c.name));
        Assert.True(monster.GetComponent<Rigidbody>().isKinematic);
        var animator = monster.GetComponent<Animator>();
        Assert.False(animator.fireEvents || animator.applyRootMotion);

        Frames.Run(5);
        Assert.True(animator.GetBool("Walking"));
        Assert.InRange(animator.GetFloat("Speed"), 0.9f, 2f);
        Assert.True(Lobby.RunUntil(() => lobby.Local.fearLevel == 1f, 15f));
        Assert.Equal(new[] { ScreenShakeType.Small }, lobby.Hud.shakes);
        Assert.False(monster.GetComponent<Renderer>().enabled);
        Assert.NotEmpty(monster.GetComponent<AudioSource>().played);
        Assert.All(monster.GetComponent<AudioSource>().played, clip => Assert.StartsWith("Hoarding bug", clip.name));
        // Destroyed objects compare equal to null in the stub, so these checks put the vanishing
        // between 2.9 and 3.1 s after the RunUntil above returned.
        Frames.Run(29);
        Assert.True(monster != null);
        Frames.Run(2);
        Assert.True(monster == null);
    }

    [Fact]
    public void OnlyHiddenNodesInRangeAreUsedAndLeavingEndsTheHallucination()
    {
        Lobby lobby = Inside();
        // There are eight spawns in a row, each within 6 s (the 5 s maximum interval plus a
        // margin) and each on an accepted node. Leaving the factory removes each one within a
        // single frame.
        for (int spawn = 0; spawn < 8; spawn++)
        {
            Assert.True(Lobby.RunUntil(() => lobby.Monsters.Length > 0, 6f));
            Assert.Contains(lobby.Monsters[0].transform.position, hiddenNodes);
            lobby.Local.isInsideFactory = false;
            Frames.Run();
            Assert.Empty(lobby.Monsters);
            lobby.Local.isInsideFactory = true;
        }
    }

    [Fact]
    public void FailedSpawnRetriesAfterFiveSeconds()
    {
        Lobby lobby = Inside();
        GameObject wall = UnityEngine.Object.FindObjectsOfType<Collider>().First(c => c.name == "Wall").gameObject;
        // While the collider named Wall is inactive no hallucination appears for 6 s; once it is
        // back, one must come within 5 s.
        wall.SetActive(false);
        Frames.Run(60);
        Assert.Empty(lobby.Monsters);
        wall.SetActive(true);
        Assert.True(Lobby.RunUntil(() => lobby.Monsters.Length > 0, 5f));
    }

    [Fact]
    public void SpringKindFromAnyLevelFreezesWhileSeenAndNoMoreThanMaxAtOnceAppear()
    {
        Lobby lobby = Inside();
        // With no hoarding bug entries on this moon, the one that appears is the Coil head kind.
        lobby.Moon.Enemies.RemoveAll(entry => entry.enemyType.enemyName == "Hoarding bug");
        Assert.True(Lobby.RunUntil(() => lobby.Monsters.Length > 0, 6f));
        float appeared = Time.time;
        GameObject monster = Assert.Single(lobby.Monsters);
        Assert.Equal("Hallucination (Coil head)", monster.name);
        // Ten more seconds bring no second one, since MaxAtOnce is 1, and its animator speed stays
        // 0.
        Frames.Run(100);
        Assert.Single(lobby.Monsters);
        Assert.Equal(0f, monster.GetComponent<Animator>().speed);
        // Unreached, it goes by itself.
        Assert.True(Lobby.RunUntil(() => monster == null, 40f));
        // It is gone 25 to 45.2 s after appearing, and the player's fear was never raised.
        Assert.InRange(Time.time - appeared, 25f, 45.2f);
        Assert.Equal(0f, lobby.Local.fearLevel);

        Lobby.LookAt(lobby.Local, new Vector3(0f, 1.6f, -10f));
        Assert.True(Lobby.RunUntil(() => lobby.Local.fearLevel == 1f, 15f));
    }

    [Fact]
    public void NoHallucinationWhenDisabledOutsideDeadInTheShipOrNotAfflicted()
    {
        foreach (var prevent in new System.Action<Lobby>[]
        {
            lobby => Plugin.MonsterHallucinations.Value = false,
            lobby => lobby.Local.isInsideFactory = false,
            lobby => lobby.Local.isPlayerDead = true,
            lobby => lobby.Round.inShipPhase = true,
        })
        {
            Lobby lobby = Inside();
            prevent(lobby);
            Frames.Run(100);
            Assert.Empty(lobby.Monsters);
            // The first action turns the setting off and Inside does not reset it, so it is set
            // back here for the later cases.
            Plugin.MonsterHallucinations.Value = true;
        }
        // Seed 2 is the not-afflicted case: ten seconds pass with no hallucination.
        Lobby other = Inside(seed: 2);
        Frames.Run(100);
        Assert.Empty(other.Monsters);
    }

    [Fact]
    public void ShipLeavingAndLobbyEndDestroyHallucinations()
    {
        Lobby lobby = Inside();
        // 60 frames make 6 s, past the 5 s maximum interval, so one exists before each ending
        // event.
        Frames.Run(60);
        Assert.NotEmpty(lobby.Monsters);
        lobby.Round.ShipLeave();
        Frames.Run();
        Assert.Empty(lobby.Monsters);
        lobby.Round.OnShipLandedMiscEvents();
        Frames.Run(60);
        Assert.NotEmpty(lobby.Monsters);
        // The stub carries out Destroy at the end of the next frame, so one Run is needed before
        // the check.
        UnityEngine.Object.Destroy(lobby.Round.gameObject);
        Frames.Run();
        Assert.Empty(lobby.Monsters);
    }
}
