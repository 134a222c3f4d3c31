/*
 * Boosts audio samples by a gain and soft-clips anything above 0.8. A Unity audio filter applies
 * this in place to each buffer and publishes peak and RMS levels.
 */
using System;
using UnityEngine;

namespace TorraTix
{
    internal static class VoiceGain
    {
        internal static float Apply(float input, float gain)
        {
            // Non-finite input or gain yields silence, and a negative gain acts as zero.
            if (float.IsNaN(input) || float.IsInfinity(input) || float.IsNaN(gain) || float.IsInfinity(gain)) return 0f;
            var boosted = input * Math.Max(0f, gain);
            var magnitude = Math.Abs(boosted);
            if (magnitude <= 0.8f) return boosted;
            // A magnitude of 1.0 becomes 0.8 + 0.2(1 - e^-1), about 0.926, and output approaches 1
            // without reaching it.
            var soft = 0.8f + 0.2f * (1f - (float)Math.Exp(-(magnitude - 0.8f) / 0.2f));
            return boosted < 0f ? -soft : soft;
        }
    }

    internal sealed class VoiceGainFilter : MonoBehaviour
    {
        /// <summary>
        /// These fields are volatile because OnAudioFilterRead runs on the audio thread.
        /// </summary>
        internal volatile float Gain = 8f;
        internal volatile float Peak;
        internal volatile float Rms;

        private void OnAudioFilterRead(float[] data, int channels)
        {
            // Gain is read once so that the whole buffer uses a single value.
            var gain = Gain;
            var peak = 0f;
            var squareSum = 0d;
            for (var index = 0; index < data.Length; index++)
            {
                var sample = VoiceGain.Apply(data[index], gain);
                data[index] = sample;
                peak = Math.Max(peak, Math.Abs(sample));
                squareSum += sample * sample;
            }
            Peak = peak;
            Rms = data.Length == 0 ? 0f : (float)Math.Sqrt(squareSum / data.Length);
        }
    }
}
