/*
 * Creates fake scrap that exists only on this client and lets the local player pick it up and put
 * it down without the normal networked grab. SpawnForRound builds a rarity-weighted pool of plain
 * PhysicsProp scrap from the current level and picks positions for it. Each prefab is instantiated
 * under the props container, tagged with PhantomItem and recorded in the shared spawned list.
 * PhantomUnderCursor finds a tagged item by raycast, BeginGrab and GrabRoutine replay the grab
 * presentation, and Drop or VanishFromInventory undo it. Those paths hand the mask of
 * phantom-holding slots to Affliction.BroadcastLocalPhantomSlots, and DestroyAll or OnRoundEnded
 * empty the list.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace Schizo
{
    // Marks scrap that only exists for the afflicted player.
    internal class PhantomItem : MonoBehaviour
    {
    }

    internal static class Phantoms
    {
        // Cached reflection handles, only resolved once.
        private static readonly FieldInfo interactableObjectsMask = AccessTools.Field(typeof(PlayerControllerB), "interactableObjectsMask");
        /// <summary>
        /// Private flag on the player that Drop clears by reflection after putting a phantom down.
        /// </summary>
        private static readonly FieldInfo throwingObject = AccessTools.Field(typeof(PlayerControllerB), "throwingObject");

        /// <summary>
        /// Called with the item being grabbed, and its result is used as a slot index; BeginGrab
        /// treats -1 and 50 as no usable slot.
        /// </summary>
        private static readonly MethodInfo firstEmptyItemSlot = AccessTools.Method(typeof(PlayerControllerB), "FirstEmptyItemSlot");
        private static readonly MethodInfo switchToItemSlot = AccessTools.Method(typeof(PlayerControllerB), "SwitchToItemSlot");
        /// <summary>
        /// Invoked only when the grab ends in a different slot from the one selected before it.
        /// </summary>
        private static readonly MethodInfo switchToSlotServerRpc = AccessTools.Method(typeof(PlayerControllerB), "SwitchToSlotServerRpc");
        private static readonly MethodInfo setSpecialGrabAnimationBool = AccessTools.Method(typeof(PlayerControllerB), "SetSpecialGrabAnimationBool");

        /// <summary>
        /// Every phantom this client has instantiated and not yet destroyed; AnyExist reads its
        /// count, and VanishFromInventory and DestroyAll remove entries as they destroy them.
        /// </summary>
        private static readonly List<GrabbableObject> spawned = new List<GrabbableObject>();
        /// <summary>
        /// Map seed the current phantoms belong to; int.MinValue is the value OnRoundEnded resets
        /// it to.
        /// </summary>
        private static int spawnedForSeed = int.MinValue;

        internal static bool IsPhantom(GrabbableObject item)
        {
            // Unity's overloaded == treats destroyed objects as null, so a destroyed item counts
            // as not a phantom.
            return item != null && item.GetComponent<PhantomItem>() != null;
        }

        internal static bool AnyExist { get { return spawned.Count > 0; } }

        // Spawns the phantoms locally, once per map seed.
        internal static void SpawnForRound()
        {
            StartOfRound start = StartOfRound.Instance;
            // Levels that do not spawn enemies and scrap get no phantoms.
            if (start == null || RoundManager.Instance == null || start.currentLevel == null || !start.currentLevel.spawnEnemiesAndScrap)
            {
                return;
            }
            // Repeated calls for the same seed keep the existing phantoms instead of spawning a
            // second set.
            if (spawnedForSeed == start.randomMapSeed)
            {
                return;
            }
            // Previous phantoms, including any in the local player's slots, are cleared before the
            // new seed is recorded.
            DestroyAll();
            spawnedForSeed = start.randomMapSeed;

            List<SpawnableItemWithRarity> pool = new List<SpawnableItemWithRarity>();
            int totalRarity = 0;
            // Only entries with positive rarity and an exact PhysicsProp prefab are kept;
            // totalRarity is their sum, which PickWeighted rolls against.
            foreach (SpawnableItemWithRarity entry in start.currentLevel.spawnableScrap)
            {
                if (entry != null && entry.rarity > 0 && IsPlainScrap(entry.spawnableItem))
                {
                    pool.Add(entry);
                    totalRarity += entry.rarity;
                }
            }

            // Can return fewer positions than requested; one phantom is spawned per returned
            // position.
            List<Vector3> positions = PickSpawnPositions(Plugin.PhantomCount.Value);
            if (pool.Count == 0 || positions.Count == 0)
            {
                Plugin.Log.LogWarning("No usable scrap types or spawn points on this moon, so no phantoms this round.");
                return;
            }

            foreach (Vector3 position in positions)
            {
                Item chosen = PickWeighted(pool, totalRarity);
                GameObject instance = Object.Instantiate(
                    chosen.spawnPrefab,
                    position,
                    Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));

                NetworkObject networkObject = instance.GetComponent<NetworkObject>();
                if (networkObject != null)
                {
                    // So it can be parented to the props container without tripping the
                    // "transform can only be changed by the owner" exception.
                    networkObject.AutoObjectParentSync = false;
                }
                // The second argument keeps the world position while reparenting.
                instance.transform.SetParent(start.propsContainer, true);
                // This component is what IsPhantom looks for.
                instance.AddComponent<PhantomItem>();

                GrabbableObject grabbable = instance.GetComponent<GrabbableObject>();
                grabbable.isInFactory = true;
                grabbable.grabbableToEnemies = false;
                grabbable.hasBeenHeld = true;
                // The roll is scaled by the level's multiplier, truncated toward zero and held at
                // 1 or more; a roll of 12 at multiplier 0.4 gives 4.8, stored as 4, and a roll of
                // 2 gives 0.8, stored as 1.
                float rawValue = Random.Range(chosen.minValue, chosen.maxValue)
                    * RoundManager.Instance.scrapValueMultiplier;
                grabbable.SetScrapValue(Mathf.Max(1, (int)rawValue));
                spawned.Add(grabbable);
            }
        }

        /// <summary>
        /// Compares the exact type, so prefabs whose GrabbableObject is a subclass of PhysicsProp
        /// are rejected along with non-scrap and prefab-less items.
        /// </summary>
        private static bool IsPlainScrap(Item item)
        {
            if (item == null || !item.isScrap || item.spawnPrefab == null)
            {
                return false;
            }
            GrabbableObject grabbable = item.spawnPrefab.GetComponent<GrabbableObject>();
            return grabbable != null && grabbable.GetType() == typeof(PhysicsProp);
        }

        /// <summary>
        /// Walks cumulative rarities: with rarities 10, 30 and 60 and a total of 100, the integer
        /// roll is 0 to 99, so 0 to 9 picks the first, 10 to 39 the second and 40 to 99 the third.
        /// </summary>
        private static Item PickWeighted(List<SpawnableItemWithRarity> pool, int totalRarity)
        {
            int roll = Random.Range(0, totalRarity);
            foreach (SpawnableItemWithRarity entry in pool)
            {
                roll -= entry.rarity;
                if (roll < 0)
                {
                    return entry.spawnableItem;
                }
            }
            // Not reached while totalRarity equals the pool's rarity sum, because the roll stays
            // below that sum.
            return pool[pool.Count - 1].spawnableItem;
        }

        // Prefers unused scrap spawn points away from existing items, then falls back to
        // inside AI nodes.
        private static List<Vector3> PickSpawnPositions(int count)
        {
            // Positions of every grabbable in the scene, used to skip spawn points with an item
            // within 1.5 units.
            List<Vector3> claimed = new List<Vector3>();
            foreach (GrabbableObject existing in Object.FindObjectsOfType<GrabbableObject>())
            {
                claimed.Add(existing.transform.position);
            }

            List<Vector3> candidates = new List<Vector3>();
            foreach (RandomScrapSpawn spawn in Object.FindObjectsOfType<RandomScrapSpawn>())
            {
                if (spawn.spawnUsed || IsNearAny(spawn.transform.position, claimed, 1.5f))
                {
                    continue;
                }
                Vector3 position = spawn.transform.position;
                // Spawn points with a range get a random offset inside it, snapped onto the nav
                // mesh; if sampling fails the point's own position is used.
                if (spawn.itemSpawnRange > 0f)
                {
                    Vector2 offset = Random.insideUnitCircle * spawn.itemSpawnRange;
                    if (NavMesh.SamplePosition(position + new Vector3(offset.x, 0f, offset.y), out NavMeshHit hit, spawn.itemSpawnRange, NavMesh.AllAreas))
                    {
                        position = hit.position;
                    }
                }
                candidates.Add(position);
            }

            // AI nodes are added only when spawn points can't fill the request, and they are not
            // checked against occupied positions.
            if (candidates.Count < count && RoundManager.Instance.insideAINodes != null)
            {
                foreach (GameObject node in RoundManager.Instance.insideAINodes)
                {
                    if (node != null)
                    {
                        candidates.Add(node.transform.position);
                    }
                }
            }

            List<Vector3> chosen = new List<Vector3>();
            // Draws without replacement, so no candidate is used twice, and stops early when
            // candidates run out.
            while (chosen.Count < count && candidates.Count > 0)
            {
                int index = Random.Range(0, candidates.Count);
                // A little up off the candidate, so the prop settles onto whatever it
                // lands on instead of clipping into it.
                chosen.Add(candidates[index] + Vector3.up * 0.5f);
                candidates.RemoveAt(index);
            }
            return chosen;
        }

        /// <summary>
        /// Compares squared lengths, so a distance of 1.5 is tested as 2.25.
        /// </summary>
        private static bool IsNearAny(Vector3 position, List<Vector3> others, float distance)
        {
            foreach (Vector3 other in others)
            {
                if ((other - position).sqrMagnitude < distance * distance)
                {
                    return true;
                }
            }
            return false;
        }

        // The phantom the player is looking at within grab distance, if any.
        internal static GrabbableObject PhantomUnderCursor(PlayerControllerB player)
        {
            // Casts from the gameplay camera along its forward axis, up to the player's grab
            // distance, against the player's private interactable mask read by reflection.
            Ray ray = new Ray(player.gameplayCamera.transform.position, player.gameplayCamera.transform.forward);
            RaycastHit hit;
            if (!Physics.Raycast(ray, out hit, player.grabDistance, (int)interactableObjectsMask.GetValue(player)))
            {
                return null;
            }
            // Hits on layer 8 or on colliders not tagged PhysicsProp are rejected, as are real
            // items without the PhantomItem tag.
            if (hit.collider.gameObject.layer == 8 || !hit.collider.CompareTag("PhysicsProp"))
            {
                return null;
            }
            GrabbableObject grabbable = hit.collider.transform.gameObject.GetComponent<GrabbableObject>();
            if (!IsPhantom(grabbable))
            {
                return null;
            }
            return grabbable;
        }

        // Runs the grab presentation locally - slot, grab animation, noise, carry weight,
        // hand model - without the server grab packet, and parents the item locally. The
        // slot switch is sent to the server explicitly when the slot changes.
        internal static void BeginGrab(PlayerControllerB player, GrabbableObject item)
        {
            // Refuses while holding a two-handed item, sunk past 0.73, in a special interaction,
            // or when the phantom is already held or pocketed.
            if (player.twoHanded || player.sinkingValue > 0.73f || player.inSpecialInteractAnimation
                || item.isHeld || item.isPocketed)
            {
                return;
            }
            int slot = (int)firstEmptyItemSlot.Invoke(player, new object[] { item });
            if (slot == -1 || slot == 50)
            {
                return;
            }

            player.playerBodyAnimator.SetBool("GrabInvalidated", false);
            player.playerBodyAnimator.SetBool("GrabValidated", false);
            player.playerBodyAnimator.SetBool("cancelHolding", false);
            player.playerBodyAnimator.ResetTrigger("Throw");
            setSpecialGrabAnimationBool.Invoke(player, new object[] { true, null });
            player.isGrabbingObjectAnimation = true;
            player.cursorIcon.enabled = false;
            player.cursorTip.text = "";
            player.twoHanded = item.itemProperties.twoHanded;
            // Weight above 1 is added and the total kept within 1 to 10; an item of weight 1.2
            // raises carryWeight from 1.0 to 1.2, and GrabRoutine or VanishFromInventory take the
            // same amount back.
            player.carryWeight = Mathf.Clamp(player.carryWeight + (item.itemProperties.weight - 1f), 1f, 10f);
            StartOfRound.Instance.SendChangedWeightEvent();
            // Falls back to 0.4 seconds when the item defines no grab animation time.
            player.grabObjectAnimationTime = item.itemProperties.grabAnimationTime > 0f ? item.itemProperties.grabAnimationTime : 0.4f;
            player.StartCoroutine(GrabRoutine(player, item, slot));
        }

        private static IEnumerator GrabRoutine(PlayerControllerB player, GrabbableObject item, int slot)
        {
            // The item may be gone, or the player dead or outside, by the time the wait ends.
            yield return new WaitForSeconds(0.1f);
            if (item == null || player.isPlayerDead || !player.isInsideFactory)
            {
                // Undoes what BeginGrab set; weight is returned only while the item still exists,
                // since its properties are needed for the amount.
                player.isGrabbingObjectAnimation = false;
                player.twoHanded = false;
                if (item != null)
                {
                    player.carryWeight = Mathf.Clamp(player.carryWeight - (item.itemProperties.weight - 1f), 1f, 10f);
                }
                yield break;
            }

            AudioClip[] grabSounds = StartOfRound.Instance.playerGrabSFX;
            player.itemAudio.PlayOneShot(grabSounds[Random.Range(0, grabSounds.Length)]);

            // Parent the prop to the local hand.
            item.parentObject = player.localItemHolder;
            if (item.itemProperties.grabSFX != null)
            {
                player.itemAudio.PlayOneShot(item.itemProperties.grabSFX, 1f);
            }

            // Captured before the slot switch so the comparison below sees the slot that was
            // selected before the grab.
            int previousSlot = player.currentItemSlot;
            switchToItemSlot.Invoke(player, new object[] { slot, item });

            item.EnablePhysics(false);
            item.isHeld = true;
            item.hasHitGround = false;
            item.isInFactory = player.isInsideFactory;
            player.twoHanded = item.itemProperties.twoHanded;
            player.twoHandedAnimation = item.itemProperties.twoHandedAnimation;

            // The server is told only the slot selection, and only when it changed.
            if (slot != previousSlot)
            {
                switchToSlotServerRpc.Invoke(player, new object[] { slot });
            }
            // Sends the bit mask of slots now holding phantoms.
            Affliction.BroadcastLocalPhantomSlots(SlotMask(player));

            HUDManager.Instance.ClearControlTips();
            item.SetControlTipsForItem();
            player.isHoldingObject = true;

            // Wait out the rest of the grab animation.
            yield return new WaitForSeconds(Mathf.Max(0f, player.grabObjectAnimationTime - 0.2f));
            player.playerBodyAnimator.SetBool("GrabValidated", true);
            player.isGrabbingObjectAnimation = false;

            // A drop pressed while the grab animation was still running,
            // which the game records as queueDiscardObject.
            if (player.queueDiscardObject)
            {
                player.queueDiscardObject = false;
                // Drops only if the phantom is still the held object; otherwise the queued drop is
                // just cleared.
                if (player.currentlyHeldObjectServer == item)
                {
                    Drop(player, item);
                }
            }
        }

        // Puts a phantom back down; throws do not exist, so this is always the drop case.
        internal static void Drop(PlayerControllerB player, GrabbableObject item)
        {
            setSpecialGrabAnimationBool.Invoke(player, new object[] { false, item });
            player.playerBodyAnimator.SetBool("cancelHolding", true);
            player.playerBodyAnimator.SetTrigger("Throw");
            HUDManager.Instance.itemSlotIcons[player.currentItemSlot].enabled = false;
            HUDManager.Instance.holdingTwoHandedItem.enabled = false;
            // The floor point under the item is converted into the props container's local space
            // before being passed on, with the player's yaw as an integer rotation.
            Vector3 floorPosition = item.GetItemFloorPosition(default(Vector3));
            Vector3 placePosition = StartOfRound.Instance.propsContainer.InverseTransformPoint(floorPosition);
            player.SetObjectAsNoLongerHeld(false, false, placePosition, item, (int)player.transform.localEulerAngles.y);
            item.playerHeldBy = null;
            player.currentlyHeldObjectServer = null;
            // Cleared through reflection because the field is private.
            throwingObject.SetValue(player, false);
            HUDManager.Instance.ClearControlTips();
            Affliction.BroadcastLocalPhantomSlots(SlotMask(player));
        }

        // Removes phantoms from the afflicted player's carry slots.
        internal static void VanishFromInventory(PlayerControllerB player)
        {
            bool anyRemoved = false;
            // Walks every slot, not only the held one, so pocketed phantoms are removed as well.
            for (int slot = 0; slot < player.ItemSlots.Length; slot++)
            {
                GrabbableObject item = player.ItemSlots[slot];
                if (!IsPhantom(item))
                {
                    continue;
                }
                // Only the local holding state matters: the phantom is local-only.
                if (player.currentlyHeldObjectServer == item)
                {
                    setSpecialGrabAnimationBool.Invoke(player, new object[] { false, item });
                    player.isHoldingObject = false;
                    player.twoHanded = false;
                    player.twoHandedAnimation = false;
                    player.activatingItem = false;
                    player.playerBodyAnimator.SetBool("cancelHolding", true);
                    player.playerBodyAnimator.SetTrigger("Throw");
                    HUDManager.Instance.holdingTwoHandedItem.enabled = false;
                    HUDManager.Instance.ClearControlTips();
                    player.currentlyHeldObjectServer = null;
                }
                // Each removed phantom's extra weight is subtracted and the total clamped to 1 to
                // 10.
                player.carryWeight = Mathf.Clamp(player.carryWeight - (item.itemProperties.weight - 1f), 1f, 10f);
                HUDManager.Instance.itemSlotIcons[slot].enabled = false;
                player.ItemSlots[slot] = null;
                spawned.Remove(item);
                // DestroyImmediate removes the object before this method returns, after the slot
                // and the spawned list have dropped their references.
                Object.DestroyImmediate(item.gameObject);
                anyRemoved = true;
            }
            // The weight event and a zero mask are sent once, and only if at least one phantom was
            // removed.
            if (anyRemoved)
            {
                StartOfRound.Instance.SendChangedWeightEvent();
                Affliction.BroadcastLocalPhantomSlots(0);
            }
        }

        internal static bool HasPhantomInInventory(PlayerControllerB player)
        {
            return SlotMask(player) != 0;
        }

        // Bit set per carry slot that holds a phantom.
        private static int SlotMask(PlayerControllerB player)
        {
            int mask = 0;
            // Slots past 31 are skipped because the mask is a 32-bit int; phantoms in slots 0 and
            // 2 give binary 101, which is 5.
            for (int slot = 0; slot < player.ItemSlots.Length && slot < 32; slot++)
            {
                if (IsPhantom(player.ItemSlots[slot]))
                {
                    mask |= 1 << slot;
                }
            }
            return mask;
        }

        internal static void DestroyAll()
        {
            // Clear phantoms out of the local player's slots first.
            PlayerControllerB localPlayer = Affliction.LocalPlayer;
            if (localPlayer != null)
            {
                VanishFromInventory(localPlayer);
            }
            // Entries left here are phantoms still lying in the level; ones already destroyed
            // elsewhere fail the null check and are skipped.
            foreach (GrabbableObject item in spawned)
            {
                if (item != null)
                {
                    Object.DestroyImmediate(item.gameObject);
                }
            }
            spawned.Clear();
        }

        internal static void OnRoundEnded()
        {
            DestroyAll();
            // Resetting the seed lets SpawnForRound spawn again even if the next round reuses the
            // same map seed.
            spawnedForSeed = int.MinValue;
        }
    }
}
