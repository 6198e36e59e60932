// Stand-in do motor (UnityEngine: AudioClip, AudioSource, Audio.AudioMixerGroup; SpriteMask): o clipe guarda
// amostras, a fonte anota tocar e parar; nenhum som sai. A máscara de sprite guarda os seus dados.
using System;

namespace UnityEngine
{
    public partial class AudioClip : Object
    {








        public bool GetData(float[] dados, int inicio) { Array.Copy(_amostras, inicio, dados, 0, Math.Min(dados.Length, _amostras.Length - inicio)); return true; }
    }

    public partial class AudioSource : Behaviour
    {






        float _ate = float.NegativeInfinity;
        /// <summary>Tocando até o clipe acabar (pelo relógio do jogo), ou sempre, em laço.</summary>

        public int Tocou { get; private set; }

        public void PlayOneShot(AudioClip c, float v = 1f) { clip = c; volume = v; Play(); }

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


    }
}
