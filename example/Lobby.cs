/*
 * Builds a complete round of the host game from nothing, for the example and the tests to drive.
 * Create loads the plug-in once per process and clears static state that would otherwise carry
 * over from an earlier lobby. It then seeds Unity's random generator, starts the network as host
 * or client, and lets Build lay out prefabs, two levels, the HUD, the round manager, a walled
 * facility with AI nodes and scrap spawns, two real items and three players before one frame runs.
 * The private builders each make one object and return it so calls can nest. Afterwards the
 * Outbox, Phantoms and Monsters properties read what the plug-in has made, while LookAt, Grab and
 * RunUntil move a player and advance frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Schizo;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace Example;

/// <summary>
/// A scrap type whose grabbable has its own behaviour, so it is never copied as a phantom.
/// </summary>
public class NoisyProp : PhysicsProp
{
}

/// <summary>
/// The host's part: the mod loader loading the plug-in, and a small lobby of the host game built on the
/// stand-ins in stubs/. The example and the tests both play their rounds in it.
/// </summary>
public class Lobby
{
    /// <summary>
    /// Bit 6 of the player's interactable mask, so the grab ray can hit props on this layer.
    /// </summary>
    public const int PropLayer = 6;
    /// <summary>
    /// Bit 8 is in the player's interactable mask and also in the round's
    /// collidersAndRoomMaskAndDefault, so a wall on this layer stops a grab ray before it reaches
    /// anything behind it.
    /// </summary>
    public const int RoomLayer = 8;

    public NetworkManager Network;
    public StartOfRound Round;
    public RoundManager Manager;
    public HUDManager Hud;
    /// <summary>
    /// Indexed by client id: Players[n] has actualClientId n.
    /// </summary>
    public PlayerControllerB[] Players;
    public PlayerControllerB Local;
    public SelectableLevel Moon;
    public SelectableLevel OtherMoon;
    public GrabbableObject RealItem;
    public GrabbableObject Flashlight;

    /// <summary>
    /// Static, so it lasts across every lobby and test in one process; nothing resets it.
    /// </summary>
    private static bool pluginLoaded;

    /// <summary>
    /// As the mod loader does it: the plug-in is added to an object and wakes. Once per process.
    /// </summary>
    public static void LoadPlugin()
    {
        if (!pluginLoaded)
        {
            pluginLoaded = true;
            // Adding the component runs the plug-in's constructor, where BaseUnityPlugin reads the
            // BepInPlugin attribute and opens the settings file under BepInEx/config.
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        }
    }

    /// <summary>
    /// A new lobby of three players, clients 0, 1 and 2, played as localClientId, the host when 0. Its
    /// StartOfRound starts on the first frame.
    /// </summary>
    public static Lobby Create(ulong localClientId = 0, int seed = 1)
    {
        LoadPlugin();
        // Both are static and outlive a lobby. GrabbableObject.Start appends every started item to
        // the bug's list, so without this the list would still hold items from an earlier lobby.
        Frames.Clear();
        HoarderBugAI.grabbableObjectsInMap.Clear();
        // A given seed gives the same random choices on every run, so a test can count on one
        // outcome.
        UnityEngine.Random.InitState(seed);
        var lobby = new Lobby();
        lobby.Network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        // Only an id equal to NetworkManager.ServerClientId makes this machine the host; any other
        // id joins as that client.
        if (localClientId == NetworkManager.ServerClientId)
        {
            lobby.Network.StartHost(1, 2);
        }
        else
        {
            lobby.Network.StartClient(localClientId);
        }
        lobby.Build(localClientId, seed);
        Frames.Run();
        return lobby;
    }

    private void Build(ulong localClientId, int seed)
    {
        var prefabs = new GameObject("Prefabs");
        // The parent is inactive, so every template under it is inactive too. Unity runs no Awake
        // or Start on the templates, and FindObjectsOfType skips them in DespawnPropsAtEndOfRound,
        // RefreshGrabbableObjectsInMapList and the Phantoms and Monsters properties.
        prefabs.SetActive(false);
        Item bottles = Scrap(prefabs, "Bottles", 40, 80, 1.2f, typeof(PhysicsProp));
        Item cog = Scrap(prefabs, "Cog", 1, 4, 1.1f, typeof(PhysicsProp));
        Moon = Named("Moon", new SelectableLevel());
        Moon.spawnableScrap.Add(new SpawnableItemWithRarity { spawnableItem = bottles, rarity = 30 });
        Moon.spawnableScrap.Add(new SpawnableItemWithRarity { spawnableItem = cog, rarity = 10 });
        // The rarities sum to 90, with Mug at 0. Clock is the one scrap whose grabbable is
        // NoisyProp rather than PhysicsProp.
        Moon.spawnableScrap.Add(new SpawnableItemWithRarity { spawnableItem = Scrap(prefabs, "Clock", 20, 50, 1.3f, typeof(NoisyProp)), rarity = 50 });
        Moon.spawnableScrap.Add(new SpawnableItemWithRarity { spawnableItem = Scrap(prefabs, "Mug", 10, 30, 1.1f, typeof(PhysicsProp)), rarity = 0 });
        // Moon carries a hoarding bug and a plain EnemyAI, while the coil head exists only on
        // OtherMoon.
        Moon.Enemies.Add(Creature(prefabs, "Hoarding bug", typeof(HoarderBugAI)));
        Moon.Enemies.Add(Creature(prefabs, "Giant", typeof(EnemyAI)));
        OtherMoon = Named("Other moon", new SelectableLevel());
        OtherMoon.Enemies.Add(Creature(prefabs, "Coil head", typeof(SpringManAI)));

        Hud = new GameObject("HUD").AddComponent<HUDManager>();
        // Four icons, one for each of a player's four ItemSlots. All start off, and only
        // SwitchToItemSlot turns one on, when it fills that slot.
        Hud.itemSlotIcons = Enumerable.Range(0, 4).Select(_ => Hud.gameObject.AddComponent<Image>()).ToArray();
        Array.ForEach(Hud.itemSlotIcons, icon => icon.enabled = false);
        Hud.holdingTwoHandedItem = Hud.gameObject.AddComponent<Image>();
        Manager = new GameObject("RoundManager").AddComponent<RoundManager>();
        Manager.scrapValueMultiplier = 0.4f;
        // The facility: a wall 12 m ahead of the players hides what lies beyond it.
        Box("Wall", new Vector3(0f, 1f, 12f), new Vector3(40f, 6f, 1f), RoomLayer);
        // Of the five nodes, four lie past the wall at z 12: those at z 13, 20, 30 and 45, with
        // (3, 0, 13) just behind it. The fifth, (-20, 0, 0), is on the players' side at the wall's
        // end in x.
        Manager.insideAINodes = new[]
        {
            new Vector3(0f, 0f, 20f), new Vector3(5f, 0f, 30f), new Vector3(-20f, 0f, 0f),
            new Vector3(3f, 0f, 13f), new Vector3(0f, 0f, 45f),
        }.Select(position => Place(new GameObject("AINode"), position)).ToArray();
        foreach (Vector3 position in new[] { new Vector3(-4f, 0f, 5f), new Vector3(4f, 0f, 5f), new Vector3(-4f, 0f, 8f), new Vector3(4f, 0f, 8f), new Vector3(0.5f, 0f, 3f), new Vector3(0f, 0f, 9f) })
        {
            // Six points ahead of the players; only the one at z 9 starts with spawnUsed set. The
            // exact float comparison holds because each z is a literal.
            Place(new GameObject("ScrapSpawn"), position).AddComponent<RandomScrapSpawn>().spawnUsed = position.z == 9f;
        }

        var props = new GameObject("Props");
        // A bottles copy 3 m straight ahead of player 0, who stands at the origin; the flashlight
        // lies 2 m to its left.
        RealItem = Item(bottles.spawnPrefab, props, new Vector3(0f, 0f, 3f));
        Item flashlight = Scrap(prefabs, "Flashlight", 0, 0, 1f, typeof(PhysicsProp));
        // Built like scrap, with its collider, tag and layer, so it can be grabbed the same way,
        // but isScrap is false.
        flashlight.isScrap = false;
        Flashlight = Item(flashlight.spawnPrefab, props, new Vector3(-2f, 0f, 3f));

        Round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        // Bits 0 and 8, value 257: the default layer plus RoomLayer, without PropLayer.
        Round.collidersAndRoomMaskAndDefault = 1 | (1 << RoomLayer);
        Round.currentLevel = Moon;
        Round.levels = new[] { Moon, OtherMoon };
        Round.randomMapSeed = seed;
        Round.propsContainer = props.transform;
        Round.playerGrabSFX = new[] { new AudioClip { name = "grab" } };
        // Players stand 2 m apart on x. Players[localClientId] below throws
        // IndexOutOfRangeException for a local id above 2.
        Players = Enumerable.Range(0, 3).Select(id => Player((ulong)id, localClientId)).ToArray();
        Round.allPlayerScripts = Players;
        Local = Players[localClientId];
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().localPlayerController = Local;
    }

    private static T Named<T>(string name, T asset) where T : UnityEngine.Object
    {
        asset.name = name;
        return asset;
    }

    private static GameObject Place(GameObject gameObject, Vector3 position)
    {
        gameObject.transform.position = position;
        return gameObject;
    }

    private static Collider Box(string name, Vector3 position, Vector3 size, int layer)
    {
        var box = Place(new GameObject(name) { layer = layer }, position).AddComponent<Collider>();
        box.size = size;
        return box;
    }

    private static Item Scrap(GameObject prefabs, string name, int minValue, int maxValue, float weight, Type grabbable)
    {
        var item = Named(name, new Item { isScrap = true, minValue = minValue, maxValue = maxValue, weight = weight });
        // The PhysicsProp tag and PropLayer put every copy where the player's grab ray looks.
        item.spawnPrefab = new GameObject(name) { layer = PropLayer, tag = "PhysicsProp" };
        item.spawnPrefab.transform.SetParent(prefabs.transform, false);
        item.spawnPrefab.AddComponent<Collider>().size = new Vector3(0.5f, 0.5f, 0.5f);
        item.spawnPrefab.AddComponent<NetworkObject>();
        // The grabbable type arrives as a Type, so AddComponent<T> is built for it by reflection.
        // A component type that is not a GrabbableObject fails the cast with InvalidCastException.
        var component = (GrabbableObject)typeof(GameObject).GetMethod("AddComponent").MakeGenericMethod(grabbable).Invoke(item.spawnPrefab, null);
        // The prefab's grabbable points back at its Item, so every copy made from it carries the
        // same properties.
        component.itemProperties = item;
        return item;
    }

    private static GrabbableObject Item(GameObject prefab, GameObject props, Vector3 position)
    {
        // No rotation is applied. Passing true to SetParent keeps the copy at position after it
        // moves under Props.
        GameObject item = UnityEngine.Object.Instantiate(prefab, position, Quaternion.Euler(0f, 0f, 0f));
        item.transform.SetParent(props.transform, true);
        return item.GetComponent<GrabbableObject>();
    }

    private static SpawnableEnemyWithRarity Creature(GameObject prefabs, string name, Type ai)
    {
        var body = new GameObject(name);
        body.transform.SetParent(prefabs.transform, false);
        var script = (EnemyAI)typeof(GameObject).GetMethod("AddComponent").MakeGenericMethod(ai).Invoke(body, null);
        // Clip names follow the creature, as "<name> step" and "<name> cry", so played sounds can
        // be told apart by name.
        script.creatureSounds = new[] { new AudioClip { name = name + " step" }, new AudioClip { name = name + " cry" } };
        // The animator gets a Speed float and a Walking bool.
        body.AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController
        {
            parameters = new[]
            {
                new AnimatorControllerParameter { name = "Speed", type = AnimatorControllerParameterType.Float },
                new AnimatorControllerParameter { name = "Walking", type = AnimatorControllerParameterType.Bool },
            },
        };
        body.AddComponent<AudioSource>();
        body.AddComponent<Renderer>();
        body.AddComponent<Collider>();
        body.AddComponent<Rigidbody>();
        body.AddComponent<NetworkObject>();
        var scanNode = new GameObject("ScanNode");
        scanNode.transform.SetParent(body.transform, false);
        // The scan node is a child object with its own trigger collider, apart from the body's
        // collider.
        scanNode.AddComponent<ScanNodeProperties>().creatureScanID = 4;
        scanNode.AddComponent<Collider>().isTrigger = true;
        // The EnemyType, its enemyName and its prefab all share the creature's name.
        return new SpawnableEnemyWithRarity { enemyType = Named(name, new EnemyType { enemyName = name, enemyPrefab = body }) };
    }

    private static PlayerControllerB Player(ulong clientId, ulong localClientId)
    {
        // Bodies stand at x 0, 2 and 4 m; the camera below sits 1.6 m above the body.
        var body = Place(new GameObject("Player #" + clientId), new Vector3(clientId * 2f, 0f, 0f));
        var player = body.AddComponent<PlayerControllerB>();
        player.actualClientId = clientId;
        // Only the player whose id matches the local client is owner.
        player.IsOwner = clientId == localClientId;
        var camera = new GameObject("Camera");
        camera.transform.SetParent(body.transform, false);
        camera.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        player.gameplayCamera = camera.AddComponent<Camera>();
        // Held items are parented to the camera, and GrabbableObject.Update moves them to its
        // position each frame.
        player.localItemHolder = camera.transform;
        player.playerBodyAnimator = body.AddComponent<Animator>();
        player.itemAudio = body.AddComponent<AudioSource>();
        player.cursorIcon = body.AddComponent<Image>();
        player.cursorTip = body.AddComponent<TextMeshProUGUI>();
        return player;
    }

    /// <summary>
    /// Each entry is a message name, the client it was sent to and its payload.
    /// </summary>
    public List<(string name, ulong clientId, byte[] bytes)> Outbox => Network.CustomMessagingManager.Outbox;

    /// <summary>
    /// Phantoms and monsters are found by their PhantomItem or PhantomMonster component;
    /// FindObjectsOfType skips inactive objects.
    /// </summary>
    public GrabbableObject[] Phantoms => UnityEngine.Object.FindObjectsOfType<PhantomItem>().Select(p => p.GetComponent<GrabbableObject>()).ToArray();

    public GameObject[] Monsters => UnityEngine.Object.FindObjectsOfType<PhantomMonster>().Select(m => m.gameObject).ToArray();

    /// <summary>
    /// Turns the player's camera towards a point, as the player moving the mouse.
    /// </summary>
    public static void LookAt(PlayerControllerB player, Vector3 point)
    {
        // Yaw comes from the horizontal direction, with 0 facing +z. Pitch is the negated
        // elevation, since a positive x rotation tilts Unity's camera down. From Grab: camera (0,
        // 1.6, 1.5), item (0, 0, 3), so to = (0, -1.6, 1.5), yaw 0, pitch = -asin(-1.6 / 2.19) ≈
        // 46.9°, looking down. A point at the camera itself gives length 0 and NaN angles.
        Vector3 to = point - player.gameplayCamera.transform.position;
        float yaw = (float)(Math.Atan2(to.x, to.z) * 180 / Math.PI);
        float pitch = (float)(-Math.Asin(to.y / to.magnitude) * 180 / Math.PI);
        player.gameplayCamera.transform.localEulerAngles = new Vector3(pitch, yaw, 0f);
    }

    /// <summary>
    /// The player walks up to the item, turns to it and presses grab; then the frames of the grab animation run.
    /// </summary>
    public static void Grab(PlayerControllerB player, GrabbableObject item)
    {
        Vector3 position = item.transform.position;
        // The player stands on the floor 1.5 m short of the item on z, at the same x.
        player.transform.position = new Vector3(position.x, 0f, position.z - 1.5f);
        LookAt(player, item.transform.position);
        // From there the ray runs about 2.19 m to the item, inside the stub's grabDistance of 5.
        player.BeginGrabObject();
        Frames.Run(5);
    }

    /// <summary>
    /// Runs frames until the condition holds, at most seconds long; true when it held.
    /// </summary>
    public static bool RunUntil(Func<bool> condition, float seconds)
    {
        // Each frame counts as 0.1 s, so 200 seconds allows about 2000 frames. Summing 0.1 in
        // float is inexact, so the count can be off by one. With zero or negative seconds no frame
        // runs.
        for (float waited = 0f; waited < seconds; waited += 0.1f)
        {
            if (condition())
            {
                return true;
            }
            Frames.Run();
        }
        // One last check after the final frame, so a change made in that frame still counts.
        return condition();
    }
}
