// Stand-in do motor (UnityEngine) para o 002: o clipe guarda as amostras; a fonte anota o que toca.
using System;

namespace UnityEngine
{
    public partial class AudioClip : Object
    {
        float[] _dados = new float[0];
        public AudioClip() { }
        public AudioClip(IntPtr p) : base(p) { }
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string nome, int amostras, int canais, int freq, bool stream)
            => new() { name = nome, samples = amostras, channels = canais, frequency = freq, _dados = new float[amostras * canais] };
        public bool SetData(float[] dados, int inicio)
        {
            if (dados == null) return false;
            Array.Copy(dados, 0, _dados, Math.Min(inicio, _dados.Length), Math.Min(dados.Length, _dados.Length - Math.Min(inicio, _dados.Length)));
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
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
    }
}
