using System;
using UnityEngine;
namespace M2Browning
{
    // Short sounds made in code: the dry click of an empty gun, the hiss of an overheated barrel and
    // the metal clunk of mounting and of loading a can.
    public static class SoundSynth
    {
        const int Rate = 44100;
        static readonly System.Random noise = new System.Random(50);
        public static AudioClip DryClick() => Make("M2_DryClick", 0.06f, t => Noise() * Mathf.Exp(-t * 90f) + Mathf.Sin(t * 2f * Mathf.PI * 2400f) * Mathf.Exp(-t * 60f) * 0.5f);
        public static AudioClip Hiss() => Make("M2_Hiss", 1.2f, t => Noise() * 0.35f * Mathf.Min(1f, t * 20f) * Mathf.Exp(-t * 2f));
        public static AudioClip Clunk() => Make("M2_Clunk", 0.25f, t => (Mathf.Sin(t * 2f * Mathf.PI * 140f) + 0.4f * Mathf.Sin(t * 2f * Mathf.PI * 610f) + 0.3f * Noise() * Mathf.Exp(-t * 80f)) * Mathf.Exp(-t * 22f) * 0.7f);
        static float Noise() => (float)(noise.NextDouble() * 2.0 - 1.0);
        static AudioClip Make(string name, float seconds, Func<float, float> wave)
        {
            int n = (int)(seconds * Rate);
            var data = new float[n];
            for (int i = 0; i < n; i++) data[i] = Mathf.Clamp(wave((float)i / Rate), -1f, 1f);
            var clip = AudioClip.Create(name, n, 1, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
