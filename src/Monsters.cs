/*
 * Creates and runs creature hallucinations on the afflicted player's machine. Tick, driven every
 * frame from the player's Update, keeps a spawn timer that is disarmed whenever the player is not
 * alive inside the landed facility. When the timer is due and fewer than the configured maximum
 * are alive, TrySpawn finds a navmesh point hidden from the player and draws an allowed creature
 * from the level. Build then copies that creature's prefab with its scripts and colliders
 * stripped. The copy gets a PhantomMonster, configured with the harvested sounds and then begun,
 * which walks to the player and, on reaching them, scares them and hides itself.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

namespace Schizo;

/// <summary>
/// Hallucinations that aren't held in the hand: a copy of one of the game's
/// creatures that appears inside the facility out of the afflicted player's sight,
/// walks towards them and, when it reaches them, vanishes with a fear spike.
/// Everything here is local to the afflicted player's machine.
/// </summary>
internal static class Monsters
{
    /// <summary>
    /// Matched against the exact runtime type name of the EnemyAI found on a prefab, so a subclass
    /// under another name does not qualify.
    /// </summary>
    private static readonly HashSet<string> allowedAITypes = new HashSet<string>
    {
        "CrawlerAI", "FlowermanAI", "HoarderBugAI", "SandSpiderAI",
        "SpringManAI", "NutcrackerEnemyAI", "ButlerEnemyAI", "PufferAI", "JesterAI",
    };

    private static readonly List<PhantomMonster> alive = new List<PhantomMonster>();
    /// <summary>
    /// A negative value means disarmed; the first eligible Tick arms the timer instead of spawning.
    /// </summary>
    private static float nextSpawnTime = -1f;

    internal static void Tick(PlayerControllerB player)
    {
        StartOfRound round = StartOfRound.Instance;
        // Any failing condition disarms the timer, so after leaving and re-entering the facility a
        // full interval passes before the first spawn.
        if (!Plugin.MonsterHallucinations.Value || round == null ||
            round.inShipPhase || !round.shipHasLanded || !player.isInsideFactory || player.isPlayerDead)
        {
            nextSpawnTime = -1f;
            return;
        }

        if (nextSpawnTime < 0f)
        {
            nextSpawnTime = Time.time + NextInterval();
            return;
        }

        if (Time.time < nextSpawnTime)
        {
            return;
        }

        // Unity's overloaded equality treats destroyed objects as null, so monsters that vanished
        // or timed out drop out here.
        alive.RemoveAll(monster => monster == null);
        // At the cap nextSpawnTime stays in the past, so the check repeats each frame and a spawn
        // is attempted as soon as one disappears.
        if (alive.Count >= Plugin.MaxMonstersAtOnce.Value)
        {
            return;
        }

        // A failed attempt retries after 5 seconds rather than after a full interval.
        nextSpawnTime = Time.time + (TrySpawn(player) ? NextInterval() : 5f);
    }

    private static float NextInterval()
    {
        // Both bounds are floored at 5 seconds and high is never below low; for example, settings
        // of 2 and 3 give 5 and 5, so every interval is exactly 5 seconds.
        float low = Mathf.Max(5f, Plugin.MonsterIntervalMin.Value);
        float high = Mathf.Max(low, Plugin.MonsterIntervalMax.Value);
        return UnityEngine.Random.Range(low, high);
    }

    private static bool TrySpawn(PlayerControllerB player)
    {
        // The spawn point is found first, so no creature is chosen or copied when no hidden spot
        // exists.
        if (!FindHiddenSpawn(player, out Vector3 position))
        {
            return false;
        }

        List<EnemyType> pool = EnemyPool();
        if (pool.Count == 0)
        {
            return false;
        }
        // Each distinct creature type is equally likely, whatever its rarity on the level.
        EnemyType enemy = pool[UnityEngine.Random.Range(0, pool.Count)];

        PhantomMonster monster = Build(enemy, position);
        if (monster == null)
        {
            return false;
        }
        monster.Begin(player);
        alive.Add(monster);
        return true;
    }

    private static bool FindHiddenSpawn(PlayerControllerB player, out Vector3 position)
    {
        position = Vector3.zero;
        GameObject[] nodes = RoundManager.Instance != null ? RoundManager.Instance.insideAINodes : null;
        if (nodes == null || nodes.Length == 0)
        {
            return false;
        }

        Vector3 head = player.gameplayCamera.transform.position;
        int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        var candidates = new List<Vector3>();
        foreach (GameObject node in nodes)
        {
            if (node == null)
            {
                continue;
            }
            Vector3 point = node.transform.position;
            float distance = Vector3.Distance(point, player.transform.position);
            // Nodes nearer than 14 or farther than 40 metres from the player's position are
            // skipped.
            if (distance < 14f || distance > 40f)
            {
                continue;
            }
            // Linecast returns true when something blocks the line, so a node the player's camera
            // can see clearly, aimed one metre above the node, is rejected.
            if (!Physics.Linecast(head, point + Vector3.up, mask, QueryTriggerInteraction.Ignore))
            {
                continue;
            }
            // Only nodes with navmesh within 2 metres qualify, and the snapped navmesh point is
            // what gets used, so the agent can later be warped onto it.
            if (NavMesh.SamplePosition(point, out NavMeshHit hit, 2f, NavMesh.AllAreas))
            {
                candidates.Add(hit.position);
            }
        }

        if (candidates.Count == 0)
        {
            return false;
        }
        position = candidates[UnityEngine.Random.Range(0, candidates.Count)];
        return true;
    }

    private static List<EnemyType> EnemyPool()
    {
        var pool = new List<EnemyType>();
        StartOfRound round = StartOfRound.Instance;
        AddAllowed(round.currentLevel, pool);
        // The fallback runs only when the current level contributes nothing; it never widens a
        // pool that already has entries.
        if (pool.Count == 0 && round.levels != null)
        {
            // Fall back to the creatures of every level.
            foreach (SelectableLevel level in round.levels)
            {
                AddAllowed(level, pool);
            }
        }
        return pool;
    }

    private static void AddAllowed(SelectableLevel level, List<EnemyType> pool)
    {
        if (level == null || level.Enemies == null)
        {
            return;
        }
        foreach (SpawnableEnemyWithRarity entry in level.Enemies)
        {
            // The pool.Contains check makes a creature that is listed several times, or on several
            // levels, appear only once.
            if (entry == null || entry.enemyType == null || entry.enemyType.enemyPrefab == null || pool.Contains(entry.enemyType))
            {
                continue;
            }
            var ai = entry.enemyType.enemyPrefab.GetComponentInChildren<EnemyAI>(true);
            if (ai != null && allowedAITypes.Contains(ai.GetType().Name))
            {
                pool.Add(entry.enemyType);
            }
        }
    }

    /// <summary>
    /// Copies the creature's body, with its scripts and colliders removed; its
    /// sounds are collected before the scripts go.
    /// </summary>
    private static PhantomMonster Build(EnemyType enemy, Vector3 position)
    {
        GameObject holder = new GameObject("SchizoMonsterHolder");
        // Instantiating under an inactive holder keeps the copy inactive, so its creature scripts
        // are stripped without ever becoming active and running Awake or Start.
        holder.SetActive(false);
        try
        {
            GameObject body = UnityEngine.Object.Instantiate(enemy.enemyPrefab, holder.transform);
            body.name = "Hallucination (" + enemy.enemyName + ")";

            var ai = body.GetComponentInChildren<EnemyAI>(true);
            // This is checked before Strip destroys the script; a SpringManAI copy gets the
            // freeze-when-seen behaviour.
            bool freezes = ai is SpringManAI;
            var sounds = HarvestSounds(ai);

            Strip(body);

            // Position and rotation are set while still parented; SetParent with
            // worldPositionStays keeps them when the copy is moved to the scene root, out from
            // under the inactive holder.
            body.transform.position = position;
            body.transform.rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);

            // PhantomMonster is added after Strip so the stripping passes do not remove it along
            // with the creature's own behaviours.
            var monster = body.AddComponent<PhantomMonster>();
            monster.Configure(sounds, freezes);
            body.transform.SetParent(null, true);
            return monster;
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning("Couldn't build a hallucination from " + enemy.enemyName + ": " + exception.Message);
            return null;
        }
        finally
        {
            // The holder is destroyed in every case: on success the copy has already been detached
            // and survives, and on failure any partial copy is still its child and goes with it.
            UnityEngine.Object.Destroy(holder);
        }
    }

    /// <summary>
    /// Collects every sound clip the creature's script refers to, through each
    /// class it derives from.
    /// </summary>
    private static List<AudioClip> HarvestSounds(EnemyAI ai)
    {
        var sounds = new List<AudioClip>();
        if (ai == null)
        {
            return sounds;
        }

        // Walking the base types with DeclaredOnly reads each class's own fields once, private
        // ones included, and stops before MonoBehaviour's fields.
        for (Type type = ai.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
        {
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (field.FieldType == typeof(AudioClip))
                {
                    var clip = field.GetValue(ai) as AudioClip;
                    if (clip != null && !sounds.Contains(clip))
                    {
                        sounds.Add(clip);
                    }
                }
                else if (field.FieldType == typeof(AudioClip[]))
                {
                    var clips = field.GetValue(ai) as AudioClip[];
                    if (clips != null)
                    {
                        foreach (AudioClip clip in clips)
                        {
                            if (clip != null && !sounds.Contains(clip))
                            {
                                sounds.Add(clip);
                            }
                        }
                    }
                }
            }
        }
        return sounds;
    }

    private static void Strip(GameObject body)
    {
        // Some components can't go while others depend on them, so this is repeated
        // until none are left or a pass removes nothing more.
        int lastCount = int.MaxValue;
        // There are at most 5 passes, and a pass that finds no fewer behaviours than the last one
        // ends the loop; for example, counts of 10, then 3, then 3 stop after two removals.
        for (int pass = 0; pass < 5; pass++)
        {
            var components = new List<MonoBehaviour>();
            foreach (MonoBehaviour behaviour in body.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // ScanNodeProperties behaviours are kept; their creature scan id is cleared
                // further down.
                if (behaviour != null && !(behaviour is ScanNodeProperties))
                {
                    components.Add(behaviour);
                }
            }
            if (components.Count == 0 || components.Count >= lastCount)
            {
                break;
            }
            lastCount = components.Count;
            foreach (MonoBehaviour behaviour in components)
            {
                // DestroyImmediate takes effect at once, so the next pass counts what actually
                // remains; a component that another still requires survives and is tried again on
                // the next pass.
                UnityEngine.Object.DestroyImmediate(behaviour);
            }
        }

        // Everything that could make it something other than scenery.
        foreach (Collider collider in body.GetComponentsInChildren<Collider>(true))
        {
            // Colliders sharing an object with a scan node stay, and all others are removed so the
            // copy has no other collision.
            if (collider.GetComponent<ScanNodeProperties>() == null)
            {
                UnityEngine.Object.DestroyImmediate(collider);
            }
        }
        foreach (Rigidbody rigidbody in body.GetComponentsInChildren<Rigidbody>(true))
        {
            rigidbody.isKinematic = true;
        }
        foreach (ScanNodeProperties node in body.GetComponentsInChildren<ScanNodeProperties>(true))
        {
            node.creatureScanID = -1;
        }
        foreach (Animator animator in body.GetComponentsInChildren<Animator>(true))
        {
            // Animation events are turned off because the scripts they would call were removed,
            // and root motion is turned off so the animator cannot move the body.
            animator.fireEvents = false;
            animator.applyRootMotion = false;
        }
    }

    internal static void DestroyAll()
    {
        // Each surviving copy's whole object is destroyed, then the list is emptied and the timer
        // disarmed, as at a fresh start.
        foreach (PhantomMonster monster in alive)
        {
            if (monster != null)
            {
                UnityEngine.Object.Destroy(monster.gameObject);
            }
        }
        alive.Clear();
        nextSpawnTime = -1f;
    }
}

/// <summary>
/// A hallucination that walks itself: towards its victim, freezing when seen if it
/// is the kind that does, and vanishing when it reaches them.
/// </summary>
internal class PhantomMonster : MonoBehaviour
{
    /// <summary>
    /// Speeds are in the NavMeshAgent's units per second; ChaseSpeed applies within ChaseRange when
    /// the line of sight is clear, and coming within LungeRange ends the chase.
    /// </summary>
    private const float WalkSpeed = 3.5f;
    private const float ChaseSpeed = 6.5f;
    private const float ChaseRange = 18f;
    private const float LungeRange = 1.4f;

    private PlayerControllerB target;
    private NavMeshAgent agent;
    /// <summary>
    /// Each pair is an animator and the hash of one of its parameters that FindMovementParameters
    /// picked out.
    /// </summary>
    private readonly List<KeyValuePair<Animator, int>> speedFloats = new List<KeyValuePair<Animator, int>>();
    private readonly List<KeyValuePair<Animator, int>> movingBools = new List<KeyValuePair<Animator, int>>();
    private Animator[] animators;
    private AudioSource voice;
    private List<AudioClip> sounds;
    private bool freezesWhenSeen;
    private float lifetime;
    private float nextPath;
    private float nextSound;
    private bool vanishing;

    internal void Configure(List<AudioClip> harvested, bool freezes)
    {
        sounds = harvested;
        freezesWhenSeen = freezes;
    }

    internal void Begin(PlayerControllerB player)
    {
        target = player;
        // Lifetime is 25 to 45 seconds, and the first noise comes 1 to 4 seconds after spawning.
        lifetime = UnityEngine.Random.Range(25f, 45f);
        nextSound = Time.time + UnityEngine.Random.Range(1f, 4f);

        // Without includeInactive, only animators on active objects are driven.
        animators = GetComponentsInChildren<Animator>();
        FindMovementParameters();

        voice = GetComponentInChildren<AudioSource>();
        agent = GetComponent<NavMeshAgent>();
        if (agent == null)
        {
            agent = gameObject.AddComponent<NavMeshAgent>();
        }
        agent.enabled = true;
        // Warp places the agent on the navmesh at the sampled spawn point without pathing there.
        agent.Warp(transform.position);
        agent.speed = WalkSpeed;
        agent.acceleration = 12f;
        agent.angularSpeed = 300f;
        agent.stoppingDistance = 0f;
        // Zero stopping distance and no braking keep it closing at full speed until the range
        // check in Update triggers the lunge.
        agent.autoBraking = false;
    }

    private void Update()
    {
        if (vanishing)
        {
            // After Lunge, the copy only waits for its delayed destruction.
            return;
        }
        // If the target is lost, dies or leaves the facility, the copy is removed at once with no
        // scare.
        if (target == null || target.isPlayerDead || !target.isInsideFactory)
        {
            Destroy(gameObject);
            return;
        }

        if ((lifetime -= Time.deltaTime) <= 0f)
        {
            Destroy(gameObject);
            return;
        }

        float distance = Vector3.Distance(transform.position, target.transform.position);
        // The reach check comes before the sight check, so being seen never prevents a lunge.
        if (distance < LungeRange)
        {
            Lunge();
            return;
        }

        bool seen = PlayerCanSee();
        // Only creatures built with freezesWhenSeen stop; others keep coming while watched.
        bool frozen = freezesWhenSeen && seen;

        // An agent that failed to land on the navmesh is not steered, but it still animates, makes
        // noise and times out.
        if (agent.isOnNavMesh)
        {
            agent.isStopped = frozen;
            // For example, at 10 metres with a clear view it runs at 6.5; at 10 metres behind a
            // wall, or at 25 metres, it walks at 3.5.
            agent.speed = distance < ChaseRange && HasLineOfSight() ? ChaseSpeed : WalkSpeed;
            if (Time.time >= nextPath)
            {
                nextPath = Time.time + 0.25f;
                agent.SetDestination(target.transform.position);
            }
        }
        Animate(frozen);

        // A noise now and then, but only while it isn't frozen.
        if (!frozen && Time.time >= nextSound)
        {
            nextSound = Time.time + UnityEngine.Random.Range(3f, 8f);
            PlayRandomSound(0.8f);
        }
    }

    /// <summary>
    /// Animators name their own speed values, so the parameters that look like them
    /// (a float mentioning speed, a bool mentioning walking or moving) are found and
    /// driven from that. Ones that can do neither simply don't move their legs.
    /// </summary>
    private void FindMovementParameters()
    {
        foreach (Animator animator in animators)
        {
            if (animator == null || animator.runtimeAnimatorController == null)
            {
                continue;
            }
            foreach (AnimatorControllerParameter parameter in animator.parameters)
            {
                // Names are compared lowercased by substring, so a float such as MoveSpeed or a
                // bool such as isRunning matches.
                string name = parameter.name.ToLowerInvariant();
                if (parameter.type == AnimatorControllerParameterType.Float && name.Contains("speed"))
                {
                    speedFloats.Add(new KeyValuePair<Animator, int>(animator, parameter.nameHash));
                }
                else if (parameter.type == AnimatorControllerParameterType.Bool &&
                         (name.Contains("walk") || name.Contains("moving") || name.Contains("run")))
                {
                    movingBools.Add(new KeyValuePair<Animator, int>(animator, parameter.nameHash));
                }
            }
        }
    }

    private void Animate(bool frozen)
    {
        float speed = agent != null ? agent.velocity.magnitude : 0f;
        foreach (Animator animator in animators)
        {
            if (animator != null)
            {
                animator.speed = frozen ? 0f : 1f;
            }
        }
        foreach (KeyValuePair<Animator, int> entry in speedFloats)
        {
            // The agent's velocity is divided by WalkSpeed and clamped to 0 to 2, so walking at
            // 3.5 gives 1 and chasing at 6.5 gives about 1.86.
            entry.Key.SetFloat(entry.Value, Mathf.Clamp(speed / WalkSpeed, 0f, 2f));
        }
        foreach (KeyValuePair<Animator, int> entry in movingBools)
        {
            entry.Key.SetBool(entry.Value, speed > 0.2f);
        }
    }

    private void Lunge()
    {
        // This is set first so that Update stops steering and checking during the remaining
        // seconds.
        vanishing = true;
        PlayRandomSound(1f);

        // A scare without damage.
        target.JumpToFearLevel(1f);
        if (HUDManager.Instance != null)
        {
            HUDManager.Instance.ShakeCamera(ScreenShakeType.Small);
        }

        // Gone, as though it never happened. The sound is left to finish.
        foreach (Renderer renderer in GetComponentsInChildren<Renderer>())
        {
            renderer.enabled = false;
        }
        foreach (ScanNodeProperties node in GetComponentsInChildren<ScanNodeProperties>())
        {
            node.gameObject.SetActive(false);
        }
        if (agent != null)
        {
            agent.enabled = false;
        }
        Destroy(gameObject, 3f);
    }

    private void PlayRandomSound(float volume)
    {
        if (voice == null || sounds == null || sounds.Count == 0)
        {
            return;
        }
        voice.PlayOneShot(sounds[UnityEngine.Random.Range(0, sounds.Count)], volume);
    }

    private bool PlayerCanSee()
    {
        Transform head = target.gameplayCamera.transform;
        // The aim point is one metre above the copy's root, the same point that HasLineOfSight
        // tests.
        Vector3 toMe = (transform.position + Vector3.up) - head.position;
        return Vector3.Angle(head.forward, toMe) < 40f && HasLineOfSight();
    }

    private bool HasLineOfSight()
    {
        // Linecast returns false when nothing on the mask lies in between, which here means the
        // player's camera can see the copy.
        return !Physics.Linecast(target.gameplayCamera.transform.position, transform.position + Vector3.up,
            StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
    }
}
