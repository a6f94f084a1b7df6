// A stand-in for the host game's classes (global namespace and GameNetcodeStuff), not the game: the
// fields that the plug-in reads and plain bodies for the methods that it patches or calls. The methods
// that the plug-in patches are never inlined, so their patches always run.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

public enum ScreenShakeType
{
    Small,
}

public class Item : ScriptableObject
{
    public bool isScrap;
    public GameObject spawnPrefab;
    public int minValue;
    public int maxValue;
    public float weight = 1f;
    public bool twoHanded;
    public bool twoHandedAnimation;
    public bool disallowUtilitySlot;
    public float grabAnimationTime;
    public AudioClip grabSFX;
}

public class SpawnableItemWithRarity
{
    public Item spawnableItem;
    public int rarity;
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
}

public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
}

public class SelectableLevel : ScriptableObject
{
    public bool spawnEnemiesAndScrap = true;
    public List<SpawnableItemWithRarity> spawnableScrap = new List<SpawnableItemWithRarity>();
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
}

public class RandomScrapSpawn : MonoBehaviour
{
    public bool spawnUsed;
    public float itemSpawnRange;
}

public class ScanNodeProperties : MonoBehaviour
{
    public int creatureScanID;
}

public class EnemyAI : NetworkBehaviour
{
    public AudioClip[] creatureSounds;
}

public class SpringManAI : EnemyAI
{
}

public class HoarderBugAI : EnemyAI
{
    public static List<GameObject> grabbableObjectsInMap = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void RefreshGrabbableObjectsInMapList()
    {
        grabbableObjectsInMap.Clear();
        foreach (GrabbableObject item in FindObjectsOfType<GrabbableObject>())
        {
            grabbableObjectsInMap.Add(item.gameObject);
        }
    }
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public int scrapValue;
    public bool isInFactory;
    public bool grabbableToEnemies = true;
    public bool hasBeenHeld;
    public bool isHeld;
    public bool isPocketed;
    public bool hasHitGround;
    public Transform parentObject;
    public PlayerControllerB playerHeldBy;

    /// <summary>
    /// Stand-in only: how often the item was used or turned.
    /// </summary>
    public int timesUsed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() => HoarderBugAI.grabbableObjectsInMap.Add(gameObject);

    // A held item follows the hand that holds it.
    private void Update()
    {
        if (parentObject != null)
        {
            transform.position = parentObject.position;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItemOnClient() => timesUsed++;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ItemInteractLeftRightOnClient(bool right) => timesUsed++;

    public void EnablePhysics(bool enable)
    {
        foreach (Collider collider in GetComponentsInChildren<Collider>(true))
        {
            collider.enabled = enable;
        }
    }

    public void SetScrapValue(int setValueTo) => scrapValue = setValueTo;

    // The floor is at height 0.
    public Vector3 GetItemFloorPosition(Vector3 startPosition)
    {
        // The game's own method casts a ray down from the start point to find the floor; this stub
        // only sets the height to 0.
        Vector3 floor = startPosition == Vector3.zero ? transform.position : startPosition;
        floor.y = 0f;
        return floor;
    }

    public void SetControlTipsForItem()
    {
    }
}

public class PhysicsProp : GrabbableObject
{
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public PlayerControllerB[] allPlayerScripts;
    public bool inShipPhase = true;
    public bool shipHasLanded;
    public int collidersAndRoomMaskAndDefault;
    public SelectableLevel currentLevel;
    public SelectableLevel[] levels;
    public int randomMapSeed;
    public Transform propsContainer;
    public AudioClip[] playerGrabSFX;

    private void Awake() => Instance = this;

    /// <summary>
    /// Start and OnDestroy are empty here, whereas the game's StartOfRound sets up and tears down
    /// the session in them; any behaviour here comes from the patches alone.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnShipLandedMiscEvents()
    {
        shipHasLanded = true;
        inShipPhase = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLeave() => shipHasLanded = false;

    public void SendChangedWeightEvent()
    {
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }

    public GameObject[] insideAINodes;
    public float scrapValueMultiplier = 1f;

    private void Awake() => Instance = this;

    /// <summary>
    /// Every GrabbableObject is destroyed, held or not, whereas the game's own method spares items
    /// that are in the ship.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DespawnPropsAtEndOfRound()
    {
        foreach (GrabbableObject item in FindObjectsOfType<GrabbableObject>())
        {
            Destroy(item.gameObject);
        }
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }

    public PlayerControllerB localPlayerController;

    private void Awake() => Instance = this;
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }

    public Image[] itemSlotIcons;
    public Image holdingTwoHandedItem;

    /// <summary>
    /// Stand-in only: the tips' headers and the camera shakes shown.
    /// </summary>
    public readonly List<string> tips = new List<string>();
    public readonly List<ScreenShakeType> shakes = new List<ScreenShakeType>();

    private void Awake() => Instance = this;

    public void DisplayTip(string headerText, string bodyText, bool isWarning, bool useSave, string prefsKey) => tips.Add(headerText);

    public void ShakeCamera(ScreenShakeType shakeType) => shakes.Add(shakeType);

    public void ClearControlTips()
    {
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong actualClientId;
        public bool isPlayerControlled = true;
        public bool isPlayerDead;
        public bool isInsideFactory;
        public Camera gameplayCamera;
        public float grabDistance = 5f;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject ItemOnlySlot;
        public int currentItemSlot;
        public GrabbableObject currentlyHeldObjectServer;
        public bool isHoldingObject;
        public bool twoHanded;
        public bool twoHandedAnimation;
        public bool isGrabbingObjectAnimation;
        public bool inSpecialInteractAnimation;
        public bool activatingItem;
        public bool queueDiscardObject;
        public float sinkingValue;
        public float carryWeight = 1f;
        public float grabObjectAnimationTime;
        public float fearLevel;
        public Animator playerBodyAnimator;
        public Image cursorIcon;
        public TextMeshProUGUI cursorTip;
        public AudioSource itemAudio;
        public Transform localItemHolder;

        /// <summary>
        /// Stand-in only: the slots SwitchToSlotServerRpc sent.
        /// </summary>
        public readonly List<int> slotSwitchesSent = new List<int>();

        // Props on layer 6, the facility's walls on layer 8.
        private int interactableObjectsMask = (1 << 6) | (1 << 8);
        private bool throwingObject = false;

        /// <summary>
        /// Empty, unlike the player's per-frame update in the game.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
        }

        /// <summary>
        /// Grabs at once on the hit. The game's own BeginGrabObject instead asks the server and
        /// finishes the grab in a coroutine over the animation time. The carry-weight rule below
        /// matches it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeginGrabObject()
        {
            var ray = new Ray(gameplayCamera.transform.position, gameplayCamera.transform.forward);
            if (!Physics.Raycast(ray, out RaycastHit hit, grabDistance, interactableObjectsMask) || throwingObject)
            {
                return;
            }
            GrabbableObject item = hit.collider.GetComponent<GrabbableObject>();
            int slot = item != null && !item.isHeld ? FirstEmptyItemSlot(item) : -1;
            if (slot == -1)
            {
                return;
            }
            if (slot == 50)
            {
                ItemOnlySlot = item;
            }
            else
            {
                SwitchToItemSlot(slot, item);
            }
            item.isHeld = true;
            item.playerHeldBy = this;
            item.parentObject = localItemHolder;
            item.EnablePhysics(false);
            carryWeight = Mathf.Clamp(carryWeight + (item.itemProperties.weight - 1f), 1f, 10f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DiscardHeldObject()
        {
            if (currentlyHeldObjectServer != null)
            {
                Drop(currentlyHeldObjectServer);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DropAllHeldItems()
        {
            foreach (GrabbableObject item in ItemSlots)
            {
                if (item != null)
                {
                    Drop(item);
                }
            }
        }

        private void Drop(GrabbableObject item)
        {
            Vector3 floor = StartOfRound.Instance.propsContainer.InverseTransformPoint(item.GetItemFloorPosition(default));
            SetObjectAsNoLongerHeld(false, false, floor, item, 0);
        }

        // The current slot when empty, else the first empty one, else -1.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int FirstEmptyItemSlot(GrabbableObject attemptingGrab)
        {
            if (ItemSlots[currentItemSlot] == null)
            {
                return currentItemSlot;
            }
            return System.Array.FindIndex(ItemSlots, item => item == null);
        }

        private void SwitchToItemSlot(int slot, GrabbableObject fillSlotWithItem)
        {
            currentItemSlot = slot;
            if (fillSlotWithItem != null)
            {
                ItemSlots[slot] = fillSlotWithItem;
                HUDManager.Instance.itemSlotIcons[slot].enabled = true;
            }
            currentlyHeldObjectServer = ItemSlots[slot];
            isHoldingObject = currentlyHeldObjectServer != null;
        }

        private void SwitchToSlotServerRpc(int slot) => slotSwitchesSent.Add(slot);

        private void SetSpecialGrabAnimationBool(bool setTrue, GrabbableObject currentItem)
        {
        }

        // targetFloorPosition is local to the props container.
        public void SetObjectAsNoLongerHeld(bool droppedInElevator, bool droppedInShipRoom, Vector3 targetFloorPosition, GrabbableObject dropObject, int floorYRot)
        {
            dropObject.transform.position = StartOfRound.Instance.propsContainer.position + targetFloorPosition;
            dropObject.isHeld = false;
            dropObject.parentObject = null;
            dropObject.playerHeldBy = null;
            dropObject.EnablePhysics(true);
            int slot = System.Array.IndexOf(ItemSlots, dropObject);
            if (slot >= 0)
            {
                ItemSlots[slot] = null;
            }
            if (currentlyHeldObjectServer == dropObject)
            {
                currentlyHeldObjectServer = null;
                isHoldingObject = false;
            }
            carryWeight = Mathf.Clamp(carryWeight - (dropObject.itemProperties.weight - 1f), 1f, 10f);
        }

        public void JumpToFearLevel(float targetFearLevel) => fearLevel = targetFearLevel;
    }
}
