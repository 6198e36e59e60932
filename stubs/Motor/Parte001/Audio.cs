// Stand-in do motor (UnityEngine): áudio. O clipe guarda as amostras; a fonte anota o que tocou e
// quando parou, sem som.
using System;

namespace UnityEngine
{
    public partial class AudioClip : Object
    {
        float[] _amostras = new float[0];
        public AudioClip() { }
        public AudioClip(IntPtr p) : base(p) { }
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string nome, int amostras, int canais, int frequencia, bool stream)
            => new() { name = nome, samples = amostras, channels = canais, frequency = frequencia, _amostras = new float[amostras * canais] };

        public bool SetData(float[] dados, int desloc)
        {
            if (dados == null) return false;
            Array.Copy(dados, 0, _amostras, desloc, Math.Min(dados.Length, _amostras.Length - desloc));
            return true;
        }
    }

    public partial class AudioSource : Behaviour
    {
        public AudioSource() { }
        public AudioSource(IntPtr p) : base(p) { }
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isPlaying { get; private set; }
        /// <summary>Quantas vezes tocou (o stand-in não faz som).</summary>
        public int Tocadas { get; private set; }
        /// <summary>O relógio de áudio em que o último PlayScheduled começa.</summary>
        public double Agendado { get; private set; }
        public void Play() { isPlaying = true; Tocadas++; }
        public void PlayScheduled(double quando) { Agendado = quando; Play(); }
        public void Stop() => isPlaying = false;
    }

    public static partial class AudioSettings
    {
        /// <summary>O relógio do áudio anda com o tempo do laço.</summary>
        public static double dspTime => Time.time;
    }
}

namespace UnityEngine.Audio
{
    public partial class AudioMixerGroup : Object
    {
        public AudioMixerGroup() { }
        public AudioMixerGroup(IntPtr p) : base(p) { }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
}
