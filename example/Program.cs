// The start: plays the loader and the host game around the plug-in, through one encounter with the Headman.
using System;
using System.Linq;
using TorraTix;
using UnityEngine;

/// <summary>
/// Plays one scripted session: adds the plug-in component to a manager object, builds a level with
/// GameLevel, then steps the simulation at 60 frames per second while driving the Headman through
/// roaming, chase, bite, push, grab, cues and the cutscene, printing after each stage what the host
/// observes. Main sets the static fields that Host reads, so Host needs a built level first.
/// Unloading the manager at the end is followed by the native cue and bite again.
/// </summary>
static class Program
{
    /// <summary>
    /// One 60 Hz frame; Run(0.5f) gives 30 frames and Run(1.2f) gives 72.
    /// </summary>
    const float Step = 1f / 60f;
    static GameLevel level;
    static Enemy enemy;
    static Meter meter;
    /// <summary>
    /// Body vertices taken on the first Host call that sees the model; the chest dent is the
    /// largest distance of any vertex from them.
    /// </summary>
    static Vector3[] restChest;

    /// <summary>The host's ear on the custom voice: the peak of what reaches the mixer.</summary>
    sealed class Meter : MonoBehaviour
    {
        public float Peak;
        /// <summary>
        /// Running maximum of absolute samples; DefaultIfEmpty makes an empty buffer count as zero
        /// instead of Max throwing.
        /// </summary>
        void OnAudioFilterRead(float[] data, int channels) { Peak = Math.Max(Peak, data.Select(Math.Abs).DefaultIfEmpty().Max()); }
    }

    static void Run(float seconds, Action each = null)
    {
        for (int i = 0; i < Math.Round(seconds / Step); i++) { each?.Invoke(); Simulation.Frame(Step); }
    }

    static T Find<T>(string name) where T : Component => Resources.FindObjectsOfTypeAll<T>().FirstOrDefault(c => c.name == name);

    /// <summary>One line of what the host sees after a step.</summary>
    static void Host(string step)
    {
        var player = level.Players[0];
        var model = Find<Transform>("JennyHeadmanVisual");
        var body = Find<SkinnedMeshRenderer>("JennySkinnedGeometry");
        var hair = Find<Transform>("Hair.Back");
        string shape = "model gone";
        // Measured only when the model exists, is active in the hierarchy and its skinned body is
        // found.
        if (model && model.gameObject.activeInHierarchy && body)
        {
            var box = body.bounds;
            restChest ??= body.sharedMesh.vertices;
            float dent = body.sharedMesh.vertices.Zip(restChest, (a, b) => (a - b).magnitude).Max();
            shape = $"model at {model.position} height {box.size.y:F2} feet {box.min.y:F2} on floor {GameLevel.FloorY:F2}, hair sway {Quaternion.Angle(Quaternion.identity, hair.localRotation):F1} deg, chest dent {dent:F4}";
        }
        var voice = Find<AudioSource>("MiraCustomVoice");
        // Originals count as shown when no Head or Jaw renderer has forceRenderingOff set, which
        // also holds when none is found.
        Console.WriteLine($"  host after {step}: {player.name} health {player.playerHealth.health} at {player.transform.position}, tumble velocity {player.tumble.rb.linearVelocity}; " +
            $"enemy {enemy.CurrentState} target {(enemy.TargetPlayerAvatar ? enemy.TargetPlayerAvatar.name : "none")} at {enemy.transform.position}; {shape}; " +
            $"voice playing {(voice && voice.isPlaying)} peak {meter?.Peak ?? 0:F3}, native cue playing {level.Headman.AnimationSystem.ChaseBegin.Source.isPlaying}; " +
            $"originals shown {level.Headman.GetComponentsInChildren<MeshRenderer>(true).Where(r => r.name == "Head" || r.name == "Jaw").All(r => !r.forceRenderingOff)}");
    }

    static void Main()
    {
        Console.WriteLine("Loader: adds the plug-in to its manager object.");
        var manager = new GameObject("BepInEx_Manager");
        manager.AddComponent<Plugin>();

        Console.WriteLine("Game: builds the level, a Headman and two players.");
        level = GameLevel.Build();
        var headman = level.Headman;
        var animation = headman.AnimationSystem;
        enemy = headman.GetComponentInParent<Enemy>();
        PlayerAvatar local = level.Players[0], other = level.Players[1];
        // The voice is looked up after 30 frames; with no voice object there is no meter and Host
        // prints a peak of 0.
        Run(0.5f);
        var voice = Find<AudioSource>("MiraCustomVoice");
        if (voice)
        {
            meter = voice.gameObject.AddComponent<Meter>();
            var samples = new float[voice.clip.samples * voice.clip.channels];
            voice.clip.GetData(samples, 0);
            Console.WriteLine($"  host: the custom clip's own peak is {samples.Max(Math.Abs):F3}");
        }
        Host("the load");

        Console.WriteLine("Game: the Headman roams.");
        enemy.NavMeshAgent.Agent.SetDestination(enemy.transform.position + new Vector3(-3, 0, 0));
        Run(0.6f);
        Host("walking");

        Console.WriteLine("Game: the Headman sees the local player and chases.");
        enemy.Vision.onVisionTriggeredPlayer = local;
        headman.VisionTriggered();
        animation.Animator.Play("Chase");
        // Steps one frame at a time until the Headman is within 0.3 units of the player, at most
        // 600 frames (10 s).
        for (int i = 0; i < 600 && (enemy.transform.position - local.transform.position).magnitude > 0.3f; i++) Run(Step);
        Run(0.2f);
        Host("the chase");

        Console.WriteLine("Game: the Headman bites.");
        animation.Animator.Play("Chase Bite");
        // Bite start cue, then 18 frames, then the native bite trigger called directly.
        animation.PlayChaseBiteStart();
        Run(0.3f);
        animation.ChaseBiteTrigger();
        Run(Step);
        Host("the bite");

        Console.WriteLine("Game: pushes the local player for a second.");
        var start = local.transform.position;
        // A force of 0.2 along x before each of 60 frames; the print shows how far that moved the
        // local player.
        Run(1f, () => PlayerController.instance.rb.AddForce(new Vector3(0.2f, 0, 0)));
        Console.WriteLine($"  host: the local player moved {(local.transform.position - start).magnitude:F3} while pushed");
        PlayerController.instance.rb.linearVelocity = Vector3.zero;
        animation.Animator.Play("Chase");
        Run(1.2f);
        Host("the throw");
        Run(1f);
        Host($"the pursuit of {other.name}");

        Console.WriteLine("Game: the local player grabs the Headman's chest for a second.");
        var grab = enemy.Rigidbody.physGrabObject;
        var grabber = local.gameObject.AddComponent<PhysGrabber>();
        // The grabber and the grab object are both flagged and linked; the release below undoes
        // all three steps.
        grabber.grabbed = grab.grabbed = true;
        grabber.physGrabPointPosition = enemy.transform.position + Vector3.up * 1.4f + enemy.transform.forward * 0.2f;
        grab.playerGrabbing.Add(grabber);
        Run(1f);
        Host("the grab");
        grabber.grabbed = grab.grabbed = false;
        grab.playerGrabbing.Clear();
        Run(1f);
        Host("the release");

        Console.WriteLine("Game: plays the Headman's chase cue and the catch cutscene.");
        animation.ChaseBegin.Play(animation.transform.position);
        Run(3.2f);
        Host("the chase cue");
        level.Cutscene.PlayBiteBegin();
        Run(Step);
        // Counts only a playing MiraCustomVoice source other than the one found at load.
        Console.WriteLine($"  host: cutscene voice playing {Resources.FindObjectsOfTypeAll<AudioSource>().Any(s => s.name == "MiraCustomVoice" && s != voice && s.isPlaying)}, cutscene's own cue playing {level.Cutscene.BiteBegin.Source.isPlaying}");

        Console.WriteLine("Loader: unloads the plug-in.");
        // Removes the plug-in component; one frame passes before the native cue and bite run again
        // without it.
        UnityEngine.Object.Destroy(manager);
        Run(Step);
        animation.ChaseBegin.Play(animation.transform.position);
        // Read just before the trigger, so the difference printed is that one call's damage.
        int health = other.playerHealth.health;
        animation.ChaseBiteTrigger();
        Run(Step);
        Host("the unload");
        Console.WriteLine($"  host: native bite took {health - other.playerHealth.health} health from {other.name}");
    }
}
