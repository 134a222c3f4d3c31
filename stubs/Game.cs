// Stand-in for the host game: the types the plug-in names, with plain behaviour, and GameLevel, which
// lays out a level (floor, Headman, players) as the game does, for the example and the tests.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Host game types with plain behaviour: the Enemy counts its timers down and walks its agent to a
/// chase target, the native bite takes a fixed 25 health from that target, and each cue owns its
/// source and a 1 s tone. GameLevel assembles the floor, directors, players, a Headman and the
/// cutscene, building the directors, players, Headman and cutscene inactive and activating each
/// once its parts are set.
/// </summary>
public enum EnemyState { Idle, Roaming, Chase, ChaseSlow }

public static class SemiFunc
{
    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
    public static int EnemyGetIndex(Enemy enemy) => Array.IndexOf(Resources.FindObjectsOfTypeAll<Enemy>(), enemy);
}

/// <summary>A sound cue that plays its clip on its source.</summary>
public sealed class Sound
{
    public AudioSource Source;
    public AudioClip Clip;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public AudioSource Play(Vector3 position, float volume = 1f)
    {
        if (!Source) return null;
        Source.transform.position = position;
        Source.clip = Clip;
        Source.volume = volume;
        Source.time = 0;
        Source.Play();
        return Source;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayLoop(bool playing)
    {
        if (!playing) Stop();
        else if (Source && !Source.isPlaying) { Source.loop = true; Play(Source.transform.position); }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Stop() { if (Source) Source.Stop(); }
}

public sealed class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    void Awake() { instance = this; }
}

public sealed class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    /// <summary>Steam IDs of the players that enemies must not see.</summary>
    public List<string> debugNoVision = new List<string>();
    void Awake() { instance = this; }
}

public sealed class AudioManager : MonoBehaviour
{
    public static AudioManager instance;
    public GameObject AudioDefault;
    void Awake() { instance = this; }
}

public sealed class PlayerAvatar : MonoBehaviour
{
    public bool isDisabled, deadSet;
    public string steamID;
    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public PlayerTumble tumble;
    public Camera localCamera;
}

public sealed class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex, bool fromPlayer)
    {
        health = Math.Max(0, health - damage);
    }
}

public sealed class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public PlayerAvatar playerAvatarScript;
    public Rigidbody rb;
    public float overrideSpeed = 1f, overrideSpeedTimer;
    void Awake() { instance = this; }
    public void OverrideSpeed(float speed, float time, float easing) { overrideSpeed = speed; overrideSpeedTimer = time; }
}

/// <summary>The player's ball form: a body of its own that a force pushes; it keeps the times it is given.</summary>
public sealed class PlayerTumble : MonoBehaviour
{
    public Rigidbody rb;
    public bool isTumbling;
    public float overrideTimer, stunTimer;
    public void TumbleSet(bool tumbling, bool playerInput, bool instant) { isTumbling = tumbling; }
    public void TumbleOverrideTime(float time) { overrideTimer = time; }
    public void TumbleStunTime(float time) { stunTimer = time; }
    public void TumbleForce(Vector3 force) { rb.AddForce(force); }
}

public sealed class PlayerTrigger : MonoBehaviour
{
    public PlayerAvatar PlayerAvatar;
}

public sealed class PhysGrabObject : MonoBehaviour
{
    public bool grabbed;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
}

public sealed class PhysGrabber : MonoBehaviour
{
    public bool grabbed;
    public Transform grabbedObjectTransform;
    public Vector3 localGrabPosition, physGrabPointPosition;
}

public sealed class EnemyParent : MonoBehaviour { }

public sealed class EnemyVision : MonoBehaviour
{
    public PlayerAvatar onVisionTriggeredPlayer;
}

public sealed class EnemyNavMeshAgent : MonoBehaviour
{
    public NavMeshAgent Agent;
}

public sealed class EnemyRigidbody : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
}

/// <summary>Timers count down; while frozen or stunned it stands, while chasing it walks to its target.</summary>
public sealed class Enemy : MonoBehaviour
{
    public EnemyState CurrentState = EnemyState.Roaming;
    public float FreezeTimer, StunTimer, ChaseTimer;
    public EnemyVision Vision;
    public EnemyNavMeshAgent NavMeshAgent;
    public EnemyRigidbody Rigidbody;
    public PlayerAvatar TargetPlayerAvatar;
    public int TargetPlayerViewID = -1;
    public bool IsStunned() => StunTimer > 0;
    public void Freeze(float time) { FreezeTimer = time; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetChaseTarget(PlayerAvatar playerAvatar)
    {
        TargetPlayerAvatar = playerAvatar;
        TargetPlayerViewID = playerAvatar.photonView ? playerAvatar.photonView.ViewID : -1;
        CurrentState = EnemyState.Chase;
    }
    public void SetChaseTimer() { ChaseTimer = 10f; }
    void Update()
    {
        FreezeTimer = Math.Max(0, FreezeTimer - Time.deltaTime);
        StunTimer = Math.Max(0, StunTimer - Time.deltaTime);
        var agent = NavMeshAgent ? NavMeshAgent.Agent : null;
        if (!agent) return;
        if (FreezeTimer > 0 || IsStunned()) agent.SetDestination(agent.transform.position);
        else if (CurrentState == EnemyState.Chase && TargetPlayerAvatar) agent.SetDestination(TargetPlayerAvatar.transform.position);
    }
}

public sealed class EnemyHeadVisual : MonoBehaviour
{
    public Transform FollowPosition;
}

public sealed class EnemyTriggerAttack : MonoBehaviour
{
    public bool Attack;
    void OnTriggerStay(Collider other) { if (other.GetComponent<PlayerTrigger>()) Attack = true; }
}

public sealed class EnemyHeadController : MonoBehaviour
{
    public EnemyHeadVisual Visual;
    public EnemyHeadAnimationSystem AnimationSystem;
    public Transform AnimationTransform, HairParent;
    public Sound DeathSound;
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() { }
    /// <summary>The vision's event: chase the player it saw.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void VisionTriggered()
    {
        var enemy = GetComponentInParent<Enemy>();
        if (enemy && enemy.Vision && enemy.Vision.onVisionTriggeredPlayer) enemy.SetChaseTarget(enemy.Vision.onVisionTriggeredPlayer);
    }
}

public sealed class EnemyHeadAnimationSystem : MonoBehaviour
{
    public const int NativeBiteDamage = 25;
    public Animator Animator;
    public EnemyTriggerAttack EnemyTriggerAttack;
    public Sound ChaseBegin, ChaseBeginGlobal, ChaseBeginToChase, ChaseToIdle, ChaseLoop, ChaseLoop2, TeethChatter,
        MoveLong, MoveShort, BiteStart, BiteEnd, Spawn, Despawn, Hurt;
    [MethodImpl(MethodImplOptions.NoInlining)] public void PlayChaseBiteStart() { BiteStart.Play(transform.position); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void PlayBiteStart() { BiteStart.Play(transform.position); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void PlayChaseBiteImpact() { BiteEnd.Play(transform.position); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void IdleBiteImpact() { BiteEnd.Play(transform.position); }
    /// <summary>The native bite: hurts the enemy's target.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChaseBiteTrigger()
    {
        var target = GetComponentInParent<Enemy>()?.TargetPlayerAvatar;
        if (target && target.playerHealth) target.playerHealth.HurtOther(NativeBiteDamage, target.transform.position, false, 0, false);
    }
}

public sealed class EnemyHeadCatchCutscene : MonoBehaviour
{
    public Sound BiteBegin, BiteFirst, BiteLast;
    [MethodImpl(MethodImplOptions.NoInlining)] public void PlayBiteBegin() { BiteBegin.Play(transform.position); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void PlayBiteFirst() { BiteFirst.Play(transform.position); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void PlayBiteLast() { BiteLast.Play(transform.position); }
}

/// <summary>Builds a level as the game lays it out: a floor whose top is at FloorY, the directors, players
/// (the first one local) and a Headman. Each part is built inactive and then woken, like a prefab.</summary>
public sealed class GameLevel
{
    public const float FloorY = 1.25f;
    public Transform Floor;
    public PlayerAvatar[] Players;
    public EnemyHeadController Headman;
    public EnemyHeadCatchCutscene Cutscene;

    static GameObject Child(GameObject parent, string name, Vector3 localPosition = default)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent ? parent.transform : null, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    static Mesh Box(Vector3 size)
    {
        var mesh = new Mesh { name = "Box" };
        mesh.vertices = Enumerable.Range(0, 8).Select(i => new Vector3(((i & 1) - .5f) * size.x, (((i >> 1) & 1) - .5f) * size.y, (((i >> 2) & 1) - .5f) * size.z)).ToArray();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>A cue with a source of its own and a steady 1 s tone for its clip.</summary>
    static Sound Cue(GameObject parent, string name)
    {
        var cue = new Sound { Source = Child(parent, name).AddComponent<AudioSource>() };
        cue.Source.clip = cue.Clip = new AudioClip(name, Enumerable.Range(0, 8000).Select(i => 0.3f * (float)Math.Sin(i * 0.345)).ToArray(), 1, 8000);
        return cue;
    }

    public static GameLevel Build(int players = 2)
    {
        var level = new GameLevel();
        var floor = Child(null, "Floor", new Vector3(0, FloorY - 0.5f, 0));
        floor.transform.localScale = new Vector3(80, 1, 80);
        floor.AddComponent<BoxCollider>();
        level.Floor = floor.transform;
        var directors = Child(null, "Game Director");
        directors.SetActive(false);
        directors.AddComponent<GameDirector>();
        directors.AddComponent<EnemyDirector>();
        var audio = directors.AddComponent<AudioManager>();
        audio.AudioDefault = Child(directors, "Audio Default");
        Child(audio.AudioDefault, "Source").AddComponent<AudioSource>().outputAudioMixerGroup = new UnityEngine.Audio.AudioMixerGroup { name = "Default" };
        directors.SetActive(true);
        level.Players = Enumerable.Range(0, players).Select(i => AddPlayer(i + 1, new Vector3(4 * i, FloorY, 6), i == 0)).ToArray();
        level.Headman = AddHeadman(new Vector3(0, FloorY, -4));
        var cutscene = Child(null, "Headman Catch Cutscene");
        cutscene.SetActive(false);
        level.Cutscene = cutscene.AddComponent<EnemyHeadCatchCutscene>();
        level.Cutscene.BiteBegin = Cue(cutscene, "BiteBegin");
        level.Cutscene.BiteFirst = Cue(cutscene, "BiteFirst");
        level.Cutscene.BiteLast = Cue(cutscene, "BiteLast");
        cutscene.SetActive(true);
        return level;
    }

    /// <summary>A player whose view ID is its actor number; the local one has the controller and the main camera.</summary>
    public static PlayerAvatar AddPlayer(int actor, Vector3 position, bool local)
    {
        var go = Child(null, "Player " + actor, position);
        go.SetActive(false);
        var avatar = go.AddComponent<PlayerAvatar>();
        avatar.steamID = "steam-" + actor;
        avatar.photonView = go.AddComponent<PhotonView>();
        avatar.photonView.ViewID = actor;
        avatar.playerHealth = go.AddComponent<PlayerHealth>();
        var body = go.AddComponent<Rigidbody>();
        body.useGravity = false;
        body.constraints = RigidbodyConstraints.FreezeRotation;
        var tumble = Child(go, "Tumble", new Vector3(0, 0.5f, 0));
        avatar.tumble = tumble.AddComponent<PlayerTumble>();
        avatar.tumble.rb = tumble.AddComponent<Rigidbody>();
        avatar.tumble.rb.mass = 2f;
        var trigger = Child(go, "Trigger", new Vector3(0, 0.9f, 0));
        var capsule = trigger.AddComponent<CapsuleCollider>();
        capsule.isTrigger = true;
        capsule.radius = 0.3f;
        capsule.height = 1.8f;
        trigger.AddComponent<PlayerTrigger>().PlayerAvatar = avatar;
        if (local)
        {
            var camera = Child(go, "Camera", new Vector3(0, 1.6f, 0));
            camera.tag = "MainCamera";
            avatar.localCamera = camera.AddComponent<Camera>();
            var controller = go.AddComponent<PlayerController>();
            controller.playerAvatarScript = avatar;
            controller.rb = body;
        }
        go.SetActive(true);
        GameDirector.instance?.PlayerList.Add(avatar);
        return avatar;
    }

    /// <summary>EnemyParent > Enemy (agent, vision, grab body) > EnemyHeadController (visual with its follow
    /// point, animation system with animator, cues, attack sensor, view and the original mesh renderers).</summary>
    public static EnemyHeadController AddHeadman(Vector3 position)
    {
        int viewId = 1000 + Resources.FindObjectsOfTypeAll<EnemyHeadController>().Length;
        var root = Child(null, "Enemy - Headman", position);
        root.SetActive(false);
        root.AddComponent<EnemyParent>();
        var enemyObject = Child(root, "Enable");
        var enemy = enemyObject.AddComponent<Enemy>();
        enemy.NavMeshAgent = enemyObject.AddComponent<EnemyNavMeshAgent>();
        enemy.NavMeshAgent.Agent = enemyObject.AddComponent<NavMeshAgent>();
        enemy.Vision = enemyObject.AddComponent<EnemyVision>();
        var body = Child(enemyObject, "Rigidbody", new Vector3(0, 1.1f, 0));
        body.AddComponent<Rigidbody>().isKinematic = true;
        body.AddComponent<BoxCollider>().size = new Vector3(0.8f, 2.2f, 0.6f);
        enemy.Rigidbody = body.AddComponent<EnemyRigidbody>();
        enemy.Rigidbody.physGrabObject = body.AddComponent<PhysGrabObject>();
        var controllerObject = Child(enemyObject, "Controller");
        var controller = controllerObject.AddComponent<EnemyHeadController>();
        controller.DeathSound = Cue(controllerObject, "DeathSound");
        controller.Visual = Child(controllerObject, "Visual").AddComponent<EnemyHeadVisual>();
        controller.Visual.FollowPosition = Child(controller.Visual.gameObject, "Follow").transform;
        var animation = Child(controllerObject, "Animation");
        var system = animation.AddComponent<EnemyHeadAnimationSystem>();
        controller.AnimationSystem = system;
        controller.AnimationTransform = animation.transform;
        controller.HairParent = Child(animation, "Hair", new Vector3(0, 2.1f, 0)).transform;
        system.Animator = animation.AddComponent<Animator>();
        system.Animator.Play("Idle");
        animation.AddComponent<PhotonView>().ViewID = viewId;
        foreach (var field in typeof(EnemyHeadAnimationSystem).GetFields().Where(f => f.FieldType == typeof(Sound)))
            field.SetValue(system, Cue(animation, field.Name));
        foreach (var (name, y, size) in new[] { ("Head", 1.6f, new Vector3(0.7f, 0.9f, 0.7f)), ("Jaw", 0.9f, new Vector3(0.6f, 0.4f, 0.6f)) })
        {
            var part = Child(animation, name, new Vector3(0, y, 0));
            part.AddComponent<MeshFilter>().sharedMesh = Box(size);
            part.AddComponent<MeshRenderer>();
        }
        var sensor = Child(animation, "Attack Trigger", new Vector3(0, 1.2f, 0.5f));
        var box = sensor.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.size = new Vector3(1.2f, 1.6f, 1.2f);
        system.EnemyTriggerAttack = sensor.AddComponent<EnemyTriggerAttack>();
        root.SetActive(true);
        return controller;
    }
}
