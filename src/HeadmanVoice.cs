/*
 * Replaces selected game Sound cues of an enemy head, and of its catch cutscene, with one custom
 * clip played through a dedicated 3D AudioSource. Attach and EnsureCutscene add this component,
 * create the child source, and read Sound objects by reflection from named fields into a static
 * map from Sound to owner. Harmony prefixes on Sound's Play overloads, PlayLoop and Stop ask
 * TryGet whether a Sound is owned and the feature is usable. If so, they redirect to Play or Stop
 * and skip the game's method. Update keeps position, volume and gain in step with the plugin
 * settings and starts the clip once per enable.
 */
namespace TorraTix;

using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

internal sealed class HeadmanVoice : MonoBehaviour {
    /// <summary>
    /// Shared by all instances; when two components register the same Sound, the later one owns it.
    /// </summary>
    private static readonly Dictionary<Sound, HeadmanVoice> owners = new Dictionary<Sound, HeadmanVoice>();
    private readonly List<Sound> sounds = new List<Sound>();
    private AudioSource source;
    private Transform anchor;
    private VoiceGainFilter gainFilter;
    private bool autoStarted;
    private float nextDiagnostic;
    private float lastStart = -1f;

    internal static void Attach(EnemyHeadController controller, Transform head) {
        HeadmanVoice voice = controller.GetComponent<HeadmanVoice>() ?? controller.gameObject.AddComponent<HeadmanVoice>();
        // A live source means setup already ran, so repeated calls neither create a second child
        // object nor register again.
        if (voice.source) return;
        voice.CreateSource(head);
        voice.Register(controller, "DeathSound");
        voice.Register(controller.AnimationSystem, "ChaseBegin", "ChaseBeginGlobal", "ChaseBeginToChase", "ChaseToIdle",
            "ChaseLoop", "ChaseLoop2", "TeethChatter", "MoveLong", "MoveShort", "BiteStart", "BiteEnd", "Spawn",
            "Despawn", "Hurt");
        Plugin.Instance?.ReportInfo("Custom MP3 registered for " + voice.sounds.Count + " Headman voice cues.");
    }

    internal static void EnsureCutscene(EnemyHeadCatchCutscene cutscene) {
        HeadmanVoice voice = cutscene.GetComponent<HeadmanVoice>() ?? cutscene.gameObject.AddComponent<HeadmanVoice>();
        if (voice.source) return;
        voice.CreateSource(cutscene.transform);
        voice.Register(cutscene, "BiteBegin", "BiteFirst", "BiteLast");
    }

    private void CreateSource(Transform anchor) {
        this.anchor = anchor;
        // The child is created without a parent, so Play and Update copy the anchor position onto
        // it; OnDestroy destroys it.
        var child = new GameObject("MiraCustomVoice");
        child.transform.position = anchor.position;
        source = child.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = false;
        source.spatialBlend = 1f;
        // With linear rolloff the voice is at full volume within 6 units and silent beyond 35.
        source.minDistance = 6f;
        source.maxDistance = 35f;
        source.priority = 32;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.dopplerLevel = 0f;
        gainFilter = child.AddComponent<VoiceGainFilter>();
        var manager = AudioManager.instance;
        // Reads the non-public AudioDefault field to copy the game's mixer group; if any step
        // finds nothing, the source keeps its default output.
        var defaults = manager ? AccessTools.Field(typeof(AudioManager), "AudioDefault")?.GetValue(manager) as GameObject : null;
        var template = defaults ? defaults.GetComponentInChildren<AudioSource>(true) : null;
        if (template) source.outputAudioMixerGroup = template.outputAudioMixerGroup;
    }

    private void Register(object component, params string[] fields) {
        if (component == null) return;
        foreach (string name in fields) {
            // Fields that are absent or not a Sound are skipped, and a Sound already in the list
            // is not added twice.
            if (AccessTools.Field(component.GetType(), name)?.GetValue(component) is Sound sound && !sounds.Contains(sound)) {
                sounds.Add(sound);
                owners[sound] = this;
            }
        }
    }

    /// <summary>
    /// Every condition must hold; on false the patches let the game's own Sound method run.
    /// </summary>
    internal static bool TryGet(Sound sound, out HeadmanVoice voice) {
        voice = null;
        return Plugin.Instance && Plugin.Instance.CustomVoiceEnabled.Value && Plugin.Instance.VoiceClip &&
            owners.TryGetValue(sound, out voice) && voice && voice.isActiveAndEnabled && voice.source;
    }

    internal AudioSource Play() {
        // Silences the game's own output for every registered cue so it does not overlap the
        // custom voice.
        foreach (Sound sound in sounds)
            if (sound.Source && sound.Source != source) sound.Source.Stop();
        source.volume = Plugin.Instance.VoiceVolume.Value;
        source.pitch = 1f;
        if (gainFilter) gainFilter.Gain = Plugin.Instance.CustomVoiceGain.Value;
        if (anchor) source.transform.position = anchor.position;
        // A new start needs the source idle and at least 0.35 s of unscaled time since the last
        // start; otherwise the call only refreshes settings and returns the source.
        if (!source.isPlaying && Time.unscaledTime - lastStart > 0.35f) {
            source.clip = Plugin.Instance.VoiceClip;
            // Keeps the start offset inside the clip, e.g. a 5 s clip with a 9 s setting starts at
            // 4.9 s; a clip shorter than 0.1 s starts at 0.
            source.time = Mathf.Clamp(Plugin.Instance.VoiceStartSeconds.Value, 0f, Mathf.Max(0f, source.clip.length - 0.1f));
            source.Play();
            lastStart = Time.unscaledTime;
            // Stays false if playback did not begin, so Update keeps retrying Play.
            autoStarted = source.isPlaying;
            // The first output report comes 3 s after a start, later ones every 15 s.
            nextDiagnostic = Time.unscaledTime + 3f;
            Plugin.Instance.ReportInfo("Custom voice started: playing=" + source.isPlaying +
                ", active=" + source.gameObject.activeInHierarchy + ", gain=" + gainFilter.Gain +
                ", volume=" + source.volume + ", clipState=" + source.clip.loadState +
                ", source=" + source.transform.position);
        }
        return source;
    }

    internal void Stop() { if (source) source.Stop(); }

    private void Update() {
        // While the feature is off, the source is stopped on every frame.
        if (!Plugin.Instance || !Plugin.Instance.CustomVoiceEnabled.Value) { Stop(); return; }
        if (!source) return;
        if (anchor) source.transform.position = anchor.position;
        source.volume = Plugin.Instance.VoiceVolume.Value;
        if (gainFilter) gainFilter.Gain = Plugin.Instance.CustomVoiceGain.Value;
        // Starts the clip once after each enable, but only when a clip is loaded and the anchor is
        // active; OnEnable and OnDisable clear the flag.
        if (!autoStarted && Plugin.Instance.VoiceClip && anchor && anchor.gameObject.activeInHierarchy) Play();
        if (source.isPlaying && Time.unscaledTime >= nextDiagnostic) {
            Plugin.Instance.ReportInfo("Custom voice output: time=" + source.time.ToString("F1") +
                ", peak=" + gainFilter.Peak.ToString("F4") + ", rms=" + gainFilter.Rms.ToString("F4") +
                ", distanceToListener=" + (Camera.main ? Vector3.Distance(source.transform.position,
                    Camera.main.transform.position).ToString("F1") : "unknown"));
            nextDiagnostic = Time.unscaledTime + 15f;
        }
    }
    private void OnEnable() { autoStarted = false; }
    private void OnDisable() { Stop(); autoStarted = false; }
    private void OnDestroy() {
        Stop();
        // Removes only entries still pointing at this instance, so a Sound since claimed by
        // another component keeps that owner.
        foreach (Sound sound in sounds) if (owners.TryGetValue(sound, out HeadmanVoice owner) && owner == this) owners.Remove(sound);
        if (source) Destroy(source.gameObject);
    }
}

[HarmonyPatch]
internal static class VoicePlayPatch {
    /// <summary>
    /// Targets every public instance Play overload that returns an AudioSource.
    /// </summary>
    private static IEnumerable<System.Reflection.MethodBase> TargetMethods() {
        foreach (var method in typeof(Sound).GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            if (method.Name == "Play" && method.ReturnType == typeof(AudioSource)) yield return method;
    }
    /// <summary>
    /// Setting the result and returning false skips the original Play, so callers receive the
    /// custom source.
    /// </summary>
    private static bool Prefix(Sound __instance, ref AudioSource __result) {
        if (!HeadmanVoice.TryGet(__instance, out HeadmanVoice voice)) return true;
        __result = voice.Play();
        return false;
    }
}

[HarmonyPatch(typeof(Sound), "PlayLoop")]
internal static class VoiceLoopPatch {
    private static bool Prefix(Sound __instance, bool playing) {
        if (!HeadmanVoice.TryGet(__instance, out HeadmanVoice voice)) return true;
        // Turning the loop off stops only the Sound's own source; the custom clip runs on until it
        // ends or Stop is called.
        if (playing) voice.Play(); else if (__instance.Source) __instance.Source.Stop();
        return false;
    }
}

[HarmonyPatch(typeof(Sound), "Stop")]
internal static class VoiceStopPatch {
    private static bool Prefix(Sound __instance) {
        if (!HeadmanVoice.TryGet(__instance, out HeadmanVoice voice)) return true;
        voice.Stop();
        return false;
    }
}

[HarmonyPatch]
internal static class CutsceneVoicePatch {
    private static IEnumerable<System.Reflection.MethodBase> TargetMethods() {
        foreach (string name in new[] { "PlayBiteBegin", "PlayBiteFirst", "PlayBiteLast" })
            yield return AccessTools.Method(typeof(EnemyHeadCatchCutscene), name);
    }
    /// <summary>
    /// Runs before each bite method so the cutscene's cues are registered before they play; after
    /// the first call, EnsureCutscene returns at once.
    /// </summary>
    private static void Prefix(EnemyHeadCatchCutscene __instance) => HeadmanVoice.EnsureCutscene(__instance);
}
