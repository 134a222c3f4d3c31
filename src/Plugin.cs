/*
 * Replaces the head enemy's visible model and voice and, when enabled, swaps its bite for a
 * freeze, crouch and throw sequence that is kept in step across a Photon room. Awake binds the
 * settings, loads the character asset and voice, subscribes to network events and applies Harmony
 * patches. Those patches attach a Replacement component to each controller and route attack,
 * vision and chase decisions through it. The master client, or a single-player game, decides
 * captures and finishes, applies them locally and then raises event 181 to the other clients.
 * Those clients accept the event only from the current master, after checking its shape and
 * ranges. OnDestroy removes the subscription and patches and tears down the components and assets
 * it created.
 */
using System;
using System.Collections;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Networking;

namespace TorraTix
{
    [BepInPlugin("local.landevex.headman", "Jenny Headman Replacement", "0.8.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set at the start of Awake and cleared in OnDestroy, so it is null before the plugin
        /// wakes and after it is destroyed.
        /// </summary>
        internal static Plugin Instance;
        internal CharacterAsset Asset;
        internal ConfigEntry<float> Height, VerticalOffset, Yaw;
        internal ConfigEntry<bool> Enabled, FreezeAttack;
        internal ConfigEntry<float> FreezeSeconds, ThrowSpeed, ThrowLift, RetargetRadius, TumbleSeconds;
        internal ConfigEntry<bool> JigglePhysics;
        internal ConfigEntry<float> JiggleStrength, JiggleDamping, ChestStrength, ChestDamping;
        internal ConfigEntry<bool> ChestSquish;
        internal ConfigEntry<bool> CustomVoiceEnabled;
        internal ConfigEntry<float> VoiceVolume, CustomVoiceGain, VoiceStartSeconds;
        internal AudioClip VoiceClip;
        internal ConfigEntry<bool> GrabImprint;
        internal ConfigEntry<float> ImprintDepth, ImprintRadius;
        /// <summary>
        /// Capture and finish share this one code, and the string in the payload's first slot tells
        /// them apart; events with this code but any other string are ignored on receipt.
        /// </summary>
        private const byte CaptureEventCode = 181;
        private const string CaptureMessage = "local.landevex.headman.capture.v2";
        private const string FinishMessage = "local.landevex.headman.finish.v2";
        /// <summary>
        /// Static counter shared by every Replacement; each broadcast capture gets the next
        /// positive value, and finish messages must carry that same token back.
        /// </summary>
        private static int nextCaptureToken;
        private Harmony harmony;

        private void Awake()
        {
            Instance = this;
            // The settings are bound before the try block, so they exist even when the asset or
            // patching below fails.
            Enabled = Config.Bind("Appearance", "Enabled", true, "Replace Headman's visible model.");
            Height = Config.Bind("Appearance", "Height", 2.2f,
                new ConfigDescription("Character height in meters.", new AcceptableValueRange<float>(.5f, 5f)));
            VerticalOffset = Config.Bind("Appearance", "VerticalOffset", 0f,
                "Additional vertical offset in meters.");
            Yaw = Config.Bind("Appearance", "Yaw", 0f,
                "Additional yaw relative to travel direction, in degrees.");
            FreezeAttack = Config.Bind("Combat", "FreezeAndCrouch", true,
                "Replace the player bite with a brief immobilization and crouch sequence.");
            FreezeSeconds = Config.Bind("Combat", "FreezeSeconds", 2f,
                new ConfigDescription("Immobilization and crouch duration.",
                new AcceptableValueRange<float>(.5f, 8f)));
            ThrowSpeed = Config.Bind("Combat", "ThrowSpeed", 24f,
                new ConfigDescription("Horizontal launch speed of the tumble body at release.",
                    new AcceptableValueRange<float>(1f, 40f)));
            ThrowLift = Config.Bind("Combat", "ThrowLift", 8f,
                new ConfigDescription("Upward launch speed of the tumble body at release.",
                    new AcceptableValueRange<float>(0f, 15f)));
            TumbleSeconds = Config.Bind("Combat", "TumbleSeconds", 3f,
                new ConfigDescription("Minimum time in ball/tumble form after launch.",
                    new AcceptableValueRange<float>(1f, 8f)));
            RetargetRadius = Config.Bind("Combat", "RetargetRadius", 12f,
                new ConfigDescription("Search radius for another player after throwing the victim.",
                    new AcceptableValueRange<float>(2f, 30f)));
            JigglePhysics = Config.Bind("Physics", "Enabled", true,
                "Enable damped motion on weighted hair, accessory, and soft body bones.");
            JiggleStrength = Config.Bind("Physics", "Strength", 1f,
                new ConfigDescription("Secondary-motion response to movement and impacts.",
                    new AcceptableValueRange<float>(0f, 2f)));
            JiggleDamping = Config.Bind("Physics", "Damping", .75f,
                new ConfigDescription("Higher values reduce oscillation more quickly.",
                    new AcceptableValueRange<float>(.3f, 2f)));
            ChestStrength = Config.Bind("Physics", "ChestStrength", 1f,
                new ConfigDescription("Chest motion multiplier, including response to footfalls.",
                    new AcceptableValueRange<float>(0f, 2f)));
            ChestDamping = Config.Bind("Physics", "ChestDamping", .65f,
                new ConfigDescription("Chest-specific damping, independent of the general damping setting.",
                    new AcceptableValueRange<float>(.3f, 2f)));
            ChestSquish = Config.Bind("Physics", "ChestSquish", true,
                "Enable limited, volume-preserving chest compression and rebound.");
            CustomVoiceEnabled = Config.Bind("Voice", "Enabled", true,
                "Replace Headman voice cues with bundled custom_voice.mp3.");
            VoiceVolume = Config.Bind("Voice", "Volume", 1f,
                new ConfigDescription("Custom voice playback volume.",
                    new AcceptableValueRange<float>(0f, 1f)));
            CustomVoiceGain = Config.Bind("Voice", "Gain", 8f,
                new ConfigDescription("Amplification for the quiet recording; a soft limiter prevents clipping.",
                    new AcceptableValueRange<float>(1f, 16f)));
            VoiceStartSeconds = Config.Bind("Voice", "StartSeconds", 2f,
                new ConfigDescription("Skip the nearly silent opening when starting the custom recording.",
                    new AcceptableValueRange<float>(0f, 300f)));
            GrabImprint = Config.Bind("Physics", "GrabImprint", true,
                "Show a temporary pressure indentation on the chest while grabbed.");
            ImprintDepth = Config.Bind("Physics", "ImprintDepth", .025f,
                new ConfigDescription("Maximum local grab indentation depth.",
                    new AcceptableValueRange<float>(.005f, .08f)));
            ImprintRadius = Config.Bind("Physics", "ImprintRadius", .14f,
                new ConfigDescription("Radius of the pressure indentation.",
                    new AcceptableValueRange<float>(.05f, .3f)));
            try
            {
                // The asset is read from the folder that holds the plugin assembly.
                Asset = CharacterAsset.Load(Path.GetDirectoryName(Info.Location));
                // Throwing here skips the network subscription, the patches and the attaching
                // below, so the native model stays in place.
                if (!Asset.Clips.ContainsKey("Crouch"))
                    throw new InvalidDataException("Crouch clip missing; install the matching model asset.");
                // The handler is added before patching so that a capture event arriving from the
                // master can be handled as soon as replacements exist.
                PhotonNetwork.NetworkingClient.EventReceived += OnNetworkEvent;
                harmony = new Harmony("local.landevex.headman");
                harmony.PatchAll(typeof(Plugin).Assembly);
                StartCoroutine(LoadVoice());
                // FindObjectsOfTypeAll also returns prefabs and other assets, so the scene check
                // keeps only live objects; this covers controllers whose Awake ran before the
                // patch was applied.
                foreach (var c in Resources.FindObjectsOfTypeAll<EnemyHeadController>())
                    if (c.gameObject.scene.IsValid()) Attach(c);
                Logger.LogInfo("Loaded Jenny: " + Asset.Parts.Length +
                    " joints and five clips. Freeze-and-crouch player attack enabled=" + FreezeAttack.Value);
            }
            catch (Exception error)
            {
                Logger.LogError("Replacement could not load; original Headman retained. " + error);
            }
        }

        /// <summary>
        /// Safe to call more than once for the same controller: it is called from both Awake and
        /// the Awake postfix, and a second Replacement is never added.
        /// </summary>
        internal static void Attach(EnemyHeadController controller)
        {
            if (!controller.GetComponent<Replacement>())
                controller.gameObject.AddComponent<Replacement>();
        }
        internal void Report(Exception error) { Logger.LogError(error); }
        internal void ReportInfo(string message) { Logger.LogInfo(message); }
        /// <summary>
        /// Leaves VoiceClip null on any failure, and the log messages note that native voices stay
        /// in use in that case.
        /// </summary>
        private IEnumerator LoadVoice()
        {
            var path = Path.Combine(Path.GetDirectoryName(Info.Location), "custom_voice.mp3");
            if (!File.Exists(path)) { Logger.LogWarning("Bundled MP3 missing; native voices retained."); yield break; }
            using (var request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, AudioType.MPEG))
            {
                ((DownloadHandlerAudioClip)request.downloadHandler).streamAudio = true;
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success)
                { Logger.LogWarning("Custom MP3 could not load; native voices retained: " + request.error); yield break; }
                VoiceClip = DownloadHandlerAudioClip.GetContent(request);
                if (VoiceClip)
                {
                    VoiceClip.name = "JennyCustomVoice";
                    Logger.LogInfo("Bundled custom MP3 loaded (" + VoiceClip.length.ToString("F1") + " seconds).");
                }
            }
        }
        internal static void BroadcastCapture(Replacement replacement, PlayerAvatar target, float seconds)
        {
            // The counter wraps on overflow, for example int.MaxValue + 1 becomes int.MinValue,
            // and it is then reset to 1, so tokens stay positive as receivers require.
            if (++nextCaptureToken <= 0) nextCaptureToken = 1;
            // Only the master or a single-player game goes on, and only if the replacement accepts
            // the capture with this token.
            if (!SemiFunc.IsMasterClientOrSingleplayer() ||
                !replacement.BeginCapture(target, seconds, nextCaptureToken)) return;
            // Damage is applied once, on the deciding machine; other clients get only the visual
            // capture through the event.
            replacement.DealCaptureDamage(target);
            if (!PhotonNetwork.InRoom) return;
            var view = replacement.GetAnimationView();
            // Without both view IDs the other clients could not find the enemy or the player, so
            // no event is sent, but the local capture has already begun.
            if (!view || !target.photonView) return;
            // The event goes to others only because the master has already applied it locally; the
            // payload has five slots: kind, enemy view, target view, seconds, token.
            PhotonNetwork.RaiseEvent(CaptureEventCode,
                new object[] { CaptureMessage, view.ViewID, target.photonView.ViewID, seconds,
                    nextCaptureToken },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
        }
        internal static void BroadcastFinish(Replacement replacement, PlayerAvatar target,
            int token, Vector3 velocity)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            // FinishCapture returns false when the token or target does not match the current
            // capture, and then nothing is thrown or sent.
            if (!replacement.FinishCapture(target, token, velocity)) return;
            replacement.ThrowAsBall(target, velocity);
            var view = replacement.GetAnimationView();
            // The throw has already run locally; the target and its view are checked before their
            // IDs are read for the seven-slot finish payload.
            if (!PhotonNetwork.InRoom || !view || !target || !target.photonView) return;
            PhotonNetwork.RaiseEvent(CaptureEventCode,
                new object[] { FinishMessage, view.ViewID, target.photonView.ViewID, token,
                    velocity.x, velocity.y, velocity.z },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
        }
        /// <summary>
        /// Rejects NaN and both infinities so that bad network values never reach clamping or the
        /// physics code.
        /// </summary>
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        private void OnNetworkEvent(EventData message)
        {
            // Events are honored only from the current master, matching the sending side, which
            // broadcasts only from the master.
            if (message.Code != CaptureEventCode || !PhotonNetwork.InRoom ||
                PhotonNetwork.MasterClient == null ||
                message.Sender != PhotonNetwork.MasterClient.ActorNumber) return;
            var data = message.CustomData as object[];
            // Each slot is type-checked with a pattern instead of cast, so a wrongly shaped
            // payload is silently dropped.
            if (data == null || data.Length < 4 || !(data[0] is string kind) ||
                !(data[1] is int viewId) || !(data[2] is int targetView)) return;
            // The duration is clamped to 0.5–8 seconds, the same range as the FreezeSeconds
            // setting.
            if (kind == CaptureMessage && data.Length == 5 && data[3] is float seconds &&
                Finite(seconds) && data[4] is int capturedToken && capturedToken > 0)
                Replacement.ReceiveCapture(viewId, targetView,
                    Mathf.Clamp(seconds, .5f, 8f), capturedToken);
            else if (kind == FinishMessage && data.Length == 7 && data[3] is int token && token > 0 &&
                     data[4] is float x && data[5] is float y && data[6] is float z &&
                     Finite(x) && Finite(y) && Finite(z) &&
                     x * x + z * z <= 1601f && y >= 0f && y <= 15f)
                Replacement.ReceiveFinish(viewId, targetView, token, new Vector3(x, y, z));
        }

        /// <summary>
        /// Patches and the event handler are removed first so that no new replacements or captures
        /// start while the existing ones are released and destroyed.
        /// </summary>
        private void OnDestroy()
        {
            harmony?.UnpatchSelf();
            PhotonNetwork.NetworkingClient.EventReceived -= OnNetworkEvent;
            // Frozen players are released before replacements are cleaned up, so none stay
            // immobilized once the plugin is gone.
            foreach (var freeze in Resources.FindObjectsOfTypeAll<PlayerFreeze>()) freeze.Release();
            foreach (var replacement in Resources.FindObjectsOfTypeAll<Replacement>()) { replacement.Cleanup(); Destroy(replacement); }
            foreach (var voice in Resources.FindObjectsOfTypeAll<HeadmanVoice>()) voice.Stop();
            // The voice clip was created at runtime from the MP3, so it is destroyed here and not
            // left to the engine.
            if (VoiceClip) Destroy(VoiceClip);
            Asset?.Dispose();
            Instance = null;
        }
    }

    /// <summary>
    /// Attaches a replacement to every controller created after patching; Attach ignores
    /// controllers that already have one.
    /// </summary>
    [HarmonyPatch(typeof(EnemyHeadController), "Awake")]
    internal static class AttachPatch
    {
        private static void Postfix(EnemyHeadController __instance)
        {
            Plugin.Attach(__instance);
        }
    }

    [HarmonyPatch]
    internal static class AttackEventPatch
    {
        /// <summary>
        /// One postfix is shared by these four animation methods; AccessTools looks each one up by
        /// name on EnemyHeadAnimationSystem.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (var name in new[] { "PlayChaseBiteStart", "PlayBiteStart",
                "PlayChaseBiteImpact", "IdleBiteImpact" })
                yield return AccessTools.Method(typeof(EnemyHeadAnimationSystem), name);
        }
        private static void Postfix(EnemyHeadAnimationSystem __instance,
            System.Reflection.MethodBase __originalMethod)
        {
            // The original method's name tells the replacement which of the four animation cues
            // fired.
            Replacement.AttackEvent(__instance, __originalMethod.Name);
        }
    }

    [HarmonyPatch(typeof(EnemyHeadAnimationSystem), "ChaseBiteTrigger")]
    internal static class FreezeAttackPatch
    {
        /// <summary>
        /// Returning false from a Harmony prefix skips the native ChaseBiteTrigger, so the
        /// replacement decides whether the original bite runs.
        /// </summary>
        private static bool Prefix(EnemyHeadAnimationSystem __instance)
        {
            return Replacement.AllowNativeBite(__instance);
        }
    }

    [HarmonyPatch(typeof(EnemyHeadController), "VisionTriggered")]
    internal static class RetargetVisionPatch
    {
        private static bool Prefix(EnemyHeadController __instance)
        {
            var replacement = __instance.GetComponent<Replacement>();
            // Controllers without a replacement keep their native vision handling.
            return !replacement || replacement.AllowVisionTarget();
        }
    }

    [HarmonyPatch(typeof(Enemy), "SetChaseTarget")]
    internal static class RetargetChasePatch
    {
        /// <summary>
        /// Every enemy's SetChaseTarget passes through here, so AllowChaseTarget receives the enemy
        /// along with the player being targeted.
        /// </summary>
        private static bool Prefix(Enemy __instance, PlayerAvatar playerAvatar)
        {
            return Replacement.AllowChaseTarget(__instance, playerAvatar);
        }
    }
}
