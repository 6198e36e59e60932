using System;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using HarmonyLib;

namespace RaldeVel.Jogo
{
    /// <summary>Música de fundo do modo BelreRen Arms: abertura e trilha em loop vindas da pasta de sons, ou uma trilha sintetizada no próprio código quando não há arquivo.</summary>
    internal static class Musica
    {
        private const int Taxa = 22050;
        private static AudioClip _clipe;
        private static AudioClip _intro; // abertura opcional (MusicaCena), toca antes do loop
        private static bool _tocando, _deFora;
        private static AudioSource _fonte;
        private static AudioSource _fonteIntro; // o loop começa depois da abertura
        private static GameObject _go;
        private static float _base = 0.55f, _some = -1f, _someT0;
        public const float AtrasoDoInicio = 0.06f;
        private static double _dspInicio;

        public static bool Tocando => _tocando;
        public static bool DeFora => _deFora;
        public static AudioSource Fonte => _fonte;
        public static AudioSource FonteIntro => _fonteIntro;

        static float _loopEm = -1f;
        public static void Quadro()
        {
            if (!_tocando || _fonte == null) return;
            // A value of -1 means no pending loop start. It is cleared before Play so the loop is
            // started only once.
            if (_loopEm > 0f && Time.unscaledTime >= _loopEm)
            {
                _loopEm = -1f;
                try { _fonte.Play(); } catch { }
            }
            // sumiço aos poucos: volume cai ao longo de 1,5s e aí a trilha sai de vez
            float fator = 1f;
            if (_some > 0f)
            {
                // The fade is linear; for example, 0.75 s into a 1.5 s fade gives a factor of 0.5.
                fator = 1f - (Time.unscaledTime - _someT0) / _some;
                if (fator <= 0f) { _some = -1f; Parar(false); return; }
            }
            // If setting the volume throws, the source is dropped and later frames return early.
            try
            {
                float v = _base * VolumeDoJogo() * fator;
                _fonte.volume = v;
                if (_fonteIntro != null) _fonteIntro.volume = v;
            }
            catch { _fonte = null; }
        }

        public static float VolumeDoJogo()
        {
            // When the game's settings can't be read, full volume is used.
            try { return Mathf.Clamp01(AmongUs.Data.DataManager.Settings.Audio.MusicVolume); }
            catch { return 1f; }
        }

        /// <summary>Carrega os clipes antes de tocar.</summary>
        public static void Preparar()
        {
            // Clips load once. If loading failed and left no clip, the next call tries again.
            if (_clipe != null) return;
            try
            {
                _intro = Sons.DeForaPorNome("MusicaCena"); // a abertura vem de arquivo, se houver
                _clipe = Sons.DeForaPorNome("Musica"); // a trilha de fundo vem de arquivo, se houver
                // This flag is set before the fallback, so it is true only for a file track.
                _deFora = _clipe != null;
                if (_clipe == null) _clipe = Montar(); // sem arquivo, toca a de dentro (que nasce do código)
            }
            catch (Exception e) { Plugin.Registro.LogWarning("[arms] música (preparar): " + e.Message); }
        }

        public static void Tocar()
        {
            if (_tocando) return;
            try
            {
                Preparar();
                if (_clipe == null) return;
                _base = _deFora ? 0.42f : 0.55f; // trilha de arquivo um pouco mais baixa
                // Any leftover object from an earlier run is removed before a new one is built.
                if (_go != null) { try { UnityEngine.Object.Destroy(_go); } catch { } }
                _go = new GameObject("RaldeVel_musica");
                _go.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(_go);
                _fonte = Nova(_clipe, true);
                if (_intro != null)
                {
                    // o loop da trilha é agendado pelo áudio pra começar exatamente na hora que a abertura acaba
                    _fonteIntro = Nova(_intro, false);
                    // Intro length in seconds is samples over sample rate; for example, 44100
                    // samples at 22050 Hz gives 2.0 s.
                    double d = _intro.samples / (double)_intro.frequency;
                    if (Compat.TemRelogioDeAudio)
                    {
                        // Scheduling slightly ahead of the current audio clock lets both sources
                        // be queued before playback begins, so their start times stay exact.
                        double t0 = Compat.RelogioDeAudio + AtrasoDoInicio;
                        _dspInicio = t0;
                        _fonteIntro.PlayScheduled(t0);
                        // The loop is queued on the audio clock at the intro's end, so there is no
                        // gap or overlap regardless of frame rate.
                        _fonte.PlayScheduled(t0 + d);
                    }
                    else // sem relógio de áudio: o loop entra pelo Quadro, no fim da abertura
                    {
                        _dspInicio = Compat.RelogioDeAudio;
                        _fonteIntro.Play();
                        // Without the audio clock the loop starts on the first frame at or after
                        // this time, so it can be late by up to one frame.
                        _loopEm = Time.unscaledTime + (float)d;
                    }
                }
                else _fonte.Play();
                _some = -1f;
                _tocando = true;
            }
            catch (Exception e) { Plugin.Registro.LogWarning("[arms] música: " + e.Message); }
        }

        public static void Parar(bool suave = false)
        {
            if (!_tocando) return;
            // A soft stop only arms the fade. It relies on Quadro being called each frame, and
            // Tocar ignores calls until the fade ends.
            if (suave && _fonte != null) { _some = 1.5f; _someT0 = Time.unscaledTime; return; } // suave: some aos poucos em 1,5s
            _tocando = false; _some = -1f; _loopEm = -1f;
            try { if (_fonte != null) _fonte.Stop(); } catch { }
            try { if (_fonteIntro != null) _fonteIntro.Stop(); } catch { }
            try { if (_go != null) UnityEngine.Object.Destroy(_go); } catch { }
            _go = null; _fonte = null; _fonteIntro = null;
        }

        // o "agora" da música, deslocado pra ela começar em 0
        public static double Relogio => Compat.RelogioDeAudio - _dspInicio;
        public static bool TemAbertura => _intro != null;

        private static AudioSource Nova(AudioClip c, bool loop)
        {
            var a = _go.AddComponent<AudioSource>();
            // spatialBlend 0 makes the sound 2D, so it does not depend on listener position.
            a.playOnAwake = false; a.clip = c; a.loop = loop; a.spatialBlend = 0f; a.outputAudioMixerGroup = null;
            a.volume = _base * VolumeDoJogo(); // o "Música de fundo" do jogo manda no volume, o nosso valor é o número base
            return a;
        }

        private static AudioClip Montar()
        {
            float notaSeg = 0.20f;
            int notas = 8;
            // 8 bars of 8 steps at 0.2 s give 12.8 s, which is 282240 samples at 22050 Hz.
            int total = (int)(notas * 8 * notaSeg * Taxa);
            var d = new float[total];
            float[] raiz = { 73.42f, 73.42f, 58.27f, 58.27f, 65.41f, 65.41f, 55f, 55f }; // Ré, Ré, Sib, Sib, Dó, Dó, Lá, Lá graves
            bool[] menorDoCompasso = { true, true, false, false, false, false, false, false };
            // The fixed seed makes the noise, and so the whole track, identical on every build.
            var rnd = new System.Random(77);
            int porPasso = (int)(notaSeg * Taxa);
            for (int c = 0; c < notas; c++)
            {
                float raizC = raiz[c];
                for (int s = 0; s < 8; s++) // 8 passos por compasso
                {
                    int ini = (c * 8 + s) * porPasso;
                    float freq = (s == 2 || s == 5 || s == 7) ? raizC * 2f : raizC; // oitava acima nos passos 2, 5 e 7
                    float f = freq, lp = 0;
                    for (int i = 0; i < porPasso && ini + i < total; i++) // baixo em dente-de-serra
                    {
                        float t = i / (float)Taxa;
                        float raw = (f * t) % 1f * 2f - 1f;
                        lp += (raw - lp) * 0.18f; // passa-baixa de leve
                        d[ini + i] += lp * 0.32f * Mathf.Exp(-t * 6f);
                    }
                    bool bumbo = s == 0 || s == 4 || s == 7, caixa = (s == 2 || s == 6); // bumbo e caixa
                    for (int i = 0; i < porPasso && ini + i < total; i++)
                    {
                        float t = i / (float)Taxa; float v = 0;
                        // The kick's pitch sweeps down from 140 Hz toward 50 Hz.
                        if (bumbo) v += Mathf.Sin(2f * Mathf.PI * (50f + 90f * Mathf.Exp(-t * 30f)) * t) * Mathf.Exp(-t * 18f) * 0.8f;
                        float ruido = (float)rnd.NextDouble() * 2f - 1f;
                        if (caixa) v += (ruido * 0.6f + Mathf.Sin(2f * Mathf.PI * 190f * t) * 0.4f) * Mathf.Exp(-t * 22f) * 0.55f; // caixa
                        v += ruido * Mathf.Exp(-t * 90f) * ((s % 2 == 0) ? 0.12f : 0.07f); // chimbal
                        d[ini + i] += v;
                    }
                }
                // acorde do compasso: raiz, terça (menor ou maior) e quinta, duas oitavas acima
                int inicioDoCompasso = c * 8 * porPasso;
                // The thirds and the 1.4983 fifth are equal-tempered ratios of 4, 3 and 7
                // semitones.
                float r = menorDoCompasso[c] ? 1.1892f : 1.2599f; // 3ª menor ou maior (temperadas)
                var notasArp = new[] { raizC * 4f, raizC * 4f * r, raizC * 4f * 1.4983f };
                for (int i = 0; i < porPasso * 3 && inicioDoCompasso + i < total; i++)
                {
                    float t = i / (float)Taxa, o = 0;
                    // A second copy detuned by 0.7% thickens each saw.
                    foreach (float fr in notasArp) o += ((fr * t) % 1f * 2f - 1f) + ((fr * 1.007f * t) % 1f * 2f - 1f);
                    d[inicioDoCompasso + i] += o * 0.045f * Mathf.Exp(-t * 3.2f);
                }
                if (c >= 4) // da metade em diante, arpejo em onda quadrada
                {
                    for (int n = 0; n < 16; n++) // colcheias do arpejo
                    {
                        // There are 16 eighth notes of porPasso/2 samples each, which covers the 8 steps
                        // of the bar.
                        int ini = inicioDoCompasso + n * porPasso / 2;
                        float fr = notasArp[n % 3] * 2f;
                        for (int i = 0; i < porPasso / 2 && ini + i < total; i++)
                        {
                            float t = i / (float)Taxa;
                            float q = (fr * t) % 1f < 0.5f ? 1f : -1f;
                            d[ini + i] += q * 0.035f * Mathf.Exp(-t * 9f);
                        }
                    }
                }
            }
            // Starting at 0.01 keeps silent audio from dividing by zero. The peak ends up at 0.8.
            float m = 0.01f; for (int f = 0; f < total; f++) m = Math.Max(m, Math.Abs(d[f])); // normaliza tudo
            var arr = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float>(total);
            for (int f = 0; f < total; f++) arr[f] = d[f] / m * 0.8f;
            // The clip is mono at 22050 Hz and is not streamed.
            var ac = AudioClip.Create("RaldeVel_musica_gigante", total, 1, Taxa, false);
            ac.SetData(arr, 0);
            ac.hideFlags = HideFlags.HideAndDontSave;
            return ac;
        }
    }
}
