/*
 * Checks that the bundled MP3 stands in for the Headman voice cues. Playing a cue returns the
 * shared MiraCustomVoice source, silences the cue's own source and starts at a clamped offset,
 * while a cutscene cue gets a second, separate MiraCustomVoice source. A missing or undecodable
 * file, or a disabled setting, leaves each cue on its native source. VoiceGainFilter raises a
 * quiet clip and keeps a loud source just under 1.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace TorraTix.Tests
{
    public class VoiceTests
    {
        [Fact]
        public void CuesPlayTheCustomVoiceFromTheClampedStart()
        {
            using var s = new Session();
            Assert.Contains("Bundled custom MP3 loaded (8.", s.Log);
            Assert.Contains("Custom MP3 registered for 15 Headman voice cues.", s.Log);
            var voice = Session.Named<AudioSource>("MiraCustomVoice");
            // The voice is stopped first so that the later checks see a play started by the cue.
            voice.Stop();
            s.Run(0.5f);
            var cue = s.Animation.ChaseBegin;
            cue.Source.Play();
            s.Plugin.VoiceStartSeconds.Value = 300;
            var played = cue.Play(Vector3.zero);
            Assert.Same(voice, played);
            Assert.True(played.isPlaying);
            Assert.Same(s.Plugin.VoiceClip, played.clip);
            // A start of 300 s is past the clip, so playback begins 0.1 s before its end.
            Assert.Equal(played.clip.length - 0.1f, played.time, 3);
            Assert.False(cue.Source.isPlaying);
            cue.Source.Play();
            cue.PlayLoop(false);
            Assert.False(cue.Source.isPlaying);
            Assert.True(voice.isPlaying);
            var cutscene = s.Level.Cutscene;
            cutscene.PlayBiteBegin();
            Assert.False(cutscene.BiteBegin.Source.isPlaying);
            // The cutscene cue plays through a second MiraCustomVoice source, not the one used by
            // the chase cue.
            Assert.True(Resources.FindObjectsOfTypeAll<AudioSource>().Single(a => a.name == "MiraCustomVoice" && a != voice).isPlaying);
        }

        [Theory]
        [InlineData("disabled")]
        [InlineData("missing")]
        [InlineData("undecodable")]
        public void NativeCueStaysWithoutTheCustomVoice(string why)
        {
            // SwappedFile stands in no file or 4096 zero bytes for the voice during the session;
            // for the disabled case the file stays and the setting is turned off instead.
            using var file = why == "disabled" ? null : new SwappedFile("custom_voice.mp3", why == "missing" ? null : new byte[4096]);
            using var s = new Session();
            if (why == "disabled") s.Plugin.CustomVoiceEnabled.Value = false;
            else Assert.Contains("native voices retained", s.Log);
            var cue = s.Animation.ChaseBegin;
            Assert.Same(cue.Source, cue.Play(Vector3.zero));
            Assert.True(cue.Source.isPlaying);
        }

        [Fact]
        public void GainFilterBoostsAQuietVoiceAndLimitsALoudSound()
        {
            using var s = new Session();
            var voice = Session.Named<AudioSource>("MiraCustomVoice");
            var raw = new float[voice.clip.samples];
            voice.clip.GetData(raw, 0);
            // The largest absolute sample of the undecoded clip data serves as the reference for
            // the filter's gain.
            float rawPeak = raw.Max(System.Math.Abs);
            var filter = voice.GetComponent<VoiceGainFilter>();
            s.Run(0.2f);
            Assert.True(voice.isPlaying);
            // The filter's peak must be 7 to 9 times the raw peak.
            Assert.InRange(filter.Peak, 7 * rawPeak, 9 * rawPeak);
            var loud = s.Animation.ChaseLoop.Source;
            var limiter = loud.gameObject.AddComponent<VoiceGainFilter>();
            loud.Play();
            s.Run(0.2f);
            // A filter added to a loud native source limits its peak to between 0.9 and 1.
            Assert.True(limiter.Peak > 0.9f && limiter.Peak < 1f);
        }
    }
}
