/*
 * Scales signed 16-bit little-endian PCM by a gain from 0 to 200 percent, always returning a new
 * buffer and softly limiting peaks when boosting.
 */
using System;

namespace RalriVo
{
    public sealed class VoiceListenGain
    {
        int percent = 100;
        public int Percent
        {
            get { return percent; }
            set { if (value < 0 || value > 200) throw new ArgumentOutOfRangeException("value"); percent = value; }
        }

        public byte[] Process(byte[] pcm)
        {
            if (pcm == null || pcm.Length == 0 || pcm.Length % 2 != 0) throw new ArgumentException("Invalid PCM");
            byte[] output = (byte[])pcm.Clone();
            // At 100 percent a plain copy is returned, so the caller never gets its own array
            // back.
            if (percent == 100) return output;
            double factor = percent / 100.0;
            for (int i = 0; i < output.Length; i += 2)
            {
                // Each sample is normalised to the range −1 to 1 before the gain is applied.
                double value = (short)(pcm[i] | (pcm[i + 1] << 8)) / 32768.0 * factor;
                if (percent > 100)
                {
                    double magnitude = Math.Abs(value);
                    // Above 0.8 full scale, tanh compresses the excess so magnitude stays below
                    // 0.95. For example, 0.6 at 200 percent becomes 1.2, then 0.8 +
                    // 0.15·tanh(2.67) ≈ 0.949.
                    if (magnitude > 0.8) magnitude = 0.8 + 0.15 * Math.Tanh((magnitude - 0.8) / 0.15);
                    value = Math.Sign(value) * magnitude;
                }
                int sample = (int)Math.Round(value * 32768.0);
                sample = Math.Max(short.MinValue, Math.Min(short.MaxValue, sample));
                output[i] = (byte)(sample & 0xff);
                output[i + 1] = (byte)((sample >> 8) & 0xff);
            }
            return output;
        }
    }
}
