/*
 * Leaves fading drag marks on the floor behind bodies as they move. Corpos calls Marcar for each
 * step of a body and Quadro once per frame. Marcar takes a slot from Livre, which reuses dead
 * marks first, creates new ones up to 160, then recycles round-robin. Each mark stays fully opaque
 * for 24 s, fades over the next 16 s and is hidden at 40 s. One generated sprite is shared by
 * every mark, and Limpar hides the marks but keeps the pooled objects.
 */
using System;
using System.Collections.Generic;
using RaldeVel.Nucleo;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace RaldeVel.Jogo
{
    /// <summary>
    /// O corpo leva uma esteira consigo - marcas alongadas na direcao em que caminha.
    ///
    /// As marcas saem de um conjunto fixo que e reaproveitado, para nao criar objetos sem fim.
    /// </summary>
    internal static class Rastro
    {
        private static UnityEngine.Sprite _sprite;
        private sealed class Marca
        {
            public UnityEngine.GameObject Go;
            public SpriteRenderer Sr;
            public float Idade;
            public bool Viva;
        }

        private static readonly List<Marca> _marcas = new List<Marca>();
        /// <summary>
        /// Floor point of each body's last mark, keyed by Pointer.
        /// </summary>
        private static readonly Dictionary<nint, V2> _ultima = new Dictionary<nint, V2>();
        private const int Max = 160;
        private const float Vida = 40f;
        private static int _proxima;

        public static void Marcar(DeadBody corpo, V2 pe, V2 direcao)
        {
            if (corpo == null) return;
            var chave = corpo.Pointer;
            // Marks are spaced: a point closer than 0.11 to the body's previous mark adds nothing.
            if (_ultima.TryGetValue(chave, out var ultima) && V2.Dist(ultima, pe) < 0.11f)
                return;
            _ultima[chave] = pe;

            var marca = Livre();
            if (marca == null) return;

            // Marca no plano do proprio corpo - logo atras dele, na mesma sorting layer e order.
            var rs = corpo.bodyRenderers != null && corpo.bodyRenderers.Length > 0 ? corpo.bodyRenderers[0] : null;
            // Depth is the body renderer's z plus 0.02, or, without a renderer, a value derived
            // from y plus 0.02.
            float profundo = rs != null ? rs.transform.position.z + 0.02f : pe.Y / 1000f + 0.02f;

            var t = marca.Go.transform;
            t.position = new Vector3(pe.X, pe.Y - 0.02f, profundo);
            // Cola no angulo do proprio arrasto - alongada na direcao da corrida.
            float graus = direcao.Len2 > 1e-8f ? direcao.Angulo * 180f / (float)Math.PI : 0f;
            t.localEulerAngles = new Vector3(0f, 0f, graus);
            t.localScale = new Vector3(0.34f, 0.2f, 1f);
            if (rs != null) { marca.Sr.sortingLayerID = rs.sortingLayerID; marca.Sr.sortingOrder = rs.sortingOrder; }
            marca.Idade = 0f;
            marca.Viva = true;
            marca.Sr.color = new Color(1f, 1f, 1f, 1f);
            marca.Go.SetActive(true);
        }

        public static void Quadro(float dt)
        {
            foreach (var m in _marcas)
            {
                if (!m.Viva || m.Go == null) continue;
                m.Idade += dt;
                if (m.Idade >= Vida)
                {
                    m.Viva = false;
                    m.Go.SetActive(false);
                    continue;
                }
                // Alpha stays 1 until 24 s and then falls linearly; at 32 s it is 0.5.
                float f = m.Idade < 24f ? 1f : 1f - (m.Idade - 24f) / (Vida - 24f);
                m.Sr.color = new Color(1f, 1f, 1f, f);
            }
        }

        public static void Limpar()
        {
            foreach (var m in _marcas)
            {
                m.Viva = false;
                if (m.Go != null) m.Go.SetActive(false);
            }
            _ultima.Clear();
        }

        private static Marca Livre()
        {
            foreach (var m in _marcas)
                if (!m.Viva && m.Go != null) return m;

            if (_marcas.Count < Max)
            {
                var go = new GameObject("RaldeVel_rastro");
                // These flags keep pooled marks alive across scene loads.
                go.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(go);
                var sr = go.AddComponent<SpriteRenderer>();
                sr.sprite = Sprite();
                var m = new Marca { Go = go, Sr = sr };
                _marcas.Add(m);
                return m;
            }

            // With the pool full and every mark alive, the index after the last recycled one is
            // reused. A destroyed object there yields null, and no mark is drawn.
            _proxima = (_proxima + 1) % _marcas.Count;
            var v = _marcas[_proxima];
            return v.Go != null ? v : null;
        }

        private static UnityEngine.Sprite Sprite()
        {
            if (_sprite != null) return _sprite;
            var t = new Texture2D(96, 48, TextureFormat.RGBA32, false);
            t.hideFlags = HideFlags.HideAndDontSave;
            t.wrapMode = TextureWrapMode.Clamp;

            var px = new Il2CppStructArray<Color32>(96 * 48);
            for (int y = 0; y < 48; y++)
            {
                for (int x = 0; x < 96; x++)
                {
                    // Eixo maior, bordas macias e costelas onduladas - a marca deixada pelo arrasto.
                    float u = ((x + 0.5f) / 96f) * 2f - 1f;
                    float v = ((y + 0.5f) / 48f) * 2f - 1f;
                    // Alpha falls with the squared distance from the centre, is then squared, and
                    // is modulated by wavy stripes. Peak alpha is 95 of 255 on a fixed dark
                    // colour.
                    var d = u * u + v * v;
                    float a = Mathf.Clamp01(1f - d);
                    a = a * a;
                    float costela = 0.75f + 0.25f * Mathf.Sin(v * 22f + Mathf.Sin(u * 3f) * 2f);
                    px[y * 96 + x] = new Color32(52, 54, 60, (byte)(Mathf.Clamp01(a * costela) * 95f));
                }
            }
            t.SetPixels32(px);
            // Passing true as the second argument drops the CPU-side pixel copy after upload.
            t.Apply(false, true);
            // At 96 pixels per unit the sprite is 1 × 0.5 units before the 0.34 × 0.2 scale set in
            // Marcar.
            _sprite = UnityEngine.Sprite.Create(t, new Rect(0, 0, 96, 48), new Vector2(0.5f, 0.5f), 96f);
            _sprite.hideFlags = HideFlags.HideAndDontSave;
            return _sprite;
        }
    }
}
