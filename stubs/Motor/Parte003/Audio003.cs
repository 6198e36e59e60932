// Stand-in do motor (UnityEngine: AudioClip, AudioSource, Audio.AudioMixerGroup; SpriteMask): o clipe guarda
// amostras, a fonte anota tocar e parar; nenhum som sai. A máscara de sprite guarda os seus dados.
using System;

namespace UnityEngine
{
    public partial class AudioClip : Object
    {
        public AudioClip() { }
        public AudioClip(IntPtr p) : base(p) { }
        internal float[] _amostras = new float[0];
        public int frequency { get; internal set; } = 44100;
        public int channels { get; internal set; } = 1;
        public int samples => _amostras.Length / Math.Max(1, channels);
        public float length => (float)samples / frequency;
        public static AudioClip Create(string nome, int amostras, int canais, int frequencia, bool fluxo)
            => new() { name = nome, _amostras = new float[amostras * canais], channels = canais, frequency = frequencia };
        public bool SetData(float[] dados, int inicio) { Array.Copy(dados, 0, _amostras, inicio, Math.Min(dados.Length, _amostras.Length - inicio)); return true; }
        public bool GetData(float[] dados, int inicio) { Array.Copy(_amostras, inicio, dados, 0, Math.Min(dados.Length, _amostras.Length - inicio)); return true; }
    }

    public partial class AudioSource : Behaviour
    {
        public AudioSource() { }
        public AudioSource(IntPtr p) : base(p) { }
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        float _ate = float.NegativeInfinity;
        /// <summary>Tocando até o clipe acabar (pelo relógio do jogo), ou sempre, em laço.</summary>
        public bool isPlaying => clip != null && (loop ? _ate > float.NegativeInfinity : Time.time < _ate);
        public int Tocou { get; private set; }
        public void Play() { _ate = clip != null ? Time.time + clip.length / Math.Max(0.01f, Math.Abs(pitch)) : float.NegativeInfinity; Tocou++; }
        public void PlayOneShot(AudioClip c, float v = 1f) { clip = c; volume = v; Play(); }
        public void Stop() => _ate = float.NegativeInfinity;
    }

    public partial class SpriteMask : Renderer
    {
        public SpriteMask() { }
        public SpriteMask(IntPtr p) : base(p) { }
        public Sprite sprite { get; set; }
        public int frontSortingOrder { get; set; }
        public int backSortingOrder { get; set; }
        public bool isCustomRangeActive { get; set; }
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
