/*
 * During a fight, lights an outline on the nearest door, and on decorations and hanging rings near
 * a free hand, each in its own colour. Each sprite gets its original material back once it is no
 * longer lit. Quadro rebuilds _agora, the set lit this frame. Ligar adds to _agora and, the first
 * time it sees a sprite, swaps in a copy of a shared outline material while storing the old one in
 * _ligados. At the end of Quadro, whatever is in _ligados but not in _agora is restored and
 * dropped.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using RaldeVel.Nucleo;

namespace RaldeVel.Jogo
{
    // Contorno de portas, enfeites e argolas ao alcance. O material original fica
    // guardado pelo SpriteRenderer e volta quando o alvo sai do alcance.
    internal static class ContornosLuta
    {
        public static readonly Color Agarrar = new Color(1f, 0.85f, 0.25f, 1f);
        public static readonly Color Pendurar = new Color(0.25f, 0.95f, 1f, 1f);
        /// <summary>
        /// An open door gets Fechar and a closed one gets Abrir.
        /// </summary>
        public static readonly Color Fechar = new Color(0.3f, 1f, 0.35f, 1f);
        public static readonly Color Abrir = new Color(1f, 0.55f, 0.15f, 1f);

        /// <summary>
        /// Maps a renderer pointer to the renderer and the sharedMaterial it had before being lit,
        /// which is what makes restoring possible.
        /// </summary>
        private static readonly Dictionary<IntPtr, (SpriteRenderer R, Material Base)> _ligados
            = new Dictionary<IntPtr, (SpriteRenderer, Material)>();
        private static readonly HashSet<IntPtr> _agora = new HashSet<IntPtr>();
        private static Material _base;
        /// <summary>
        /// Names what was lit, and keeps the last non-empty text because empty frames never
        /// overwrite it.
        /// </summary>
        public static string Ultimo = "";

        public static void Quadro(bool lutando)
        {
            _agora.Clear();
            var marcado = "";
            if (lutando)
            {
                var raioRef = 0.45f;
                var bra = Bracos.Local;
                var pc = PlayerControl.LocalPlayer;
                if (bra != null && bra.Visivel && pc != null && !Jogo.Gigante.Absorvido(pc.PlayerId))
                {
                    try
                    {
                        var porta = Portas.MaisPerto(pc.GetTruePosition(), out var ppos, out _);
                        // Only the door nearest the player's true position counts, and only within
                        // 2.2 units.
                        if (porta != null && Vector2.Distance(ppos, pc.GetTruePosition()) <= 2.2f)
                        {
                            bool aberta = true;
                            // If IsOpen cannot be read, the door is treated as open.
                            try { aberta = porta.IsOpen; } catch { }
                            var sr = porta.GetComponent<SpriteRenderer>();
                            if (sr == null) sr = porta.GetComponentInChildren<SpriteRenderer>();
                            Ligar(sr, aberta ? Fechar : Abrir);
                            marcado += aberta ? "porta:fechar " : "porta:abrir ";
                        }
                    }
                    catch { }
                    foreach (var braco in new[] { bra.E, bra.D })
                    {
                        if (!braco.Controlado || braco.PegadaFechada || braco.Ancora.HasValue)
                        {
                            continue;
                        }
                        // Reach grows with Escala but its factor never goes below 0.6. At Escala 1
                        // the radius is 0.45·1.2 = 0.54, and at Escala 0.4 it is 0.45·0.6 = 0.27.
                        // Rings use a base of 0.9, giving 1.08 at Escala 1.
                        var obj = Jogo.Gigante.EnfeitePerto(braco.Mao, raioRef * Math.Max(0.6f, bra.Escala * 1.2f));
                        if (obj != null)
                        {
                            Ligar(obj, Agarrar);
                            marcado += "objeto ";
                        }
                        var argola = Ganchos.ArgolaPerto(braco.Mao, 0.9f
                            * Math.Max(0.6f, bra.Escala * 1.2f));
                        if (argola != null)
                        {
                            Ligar(argola, Pendurar);
                            marcado += "argola ";
                        }
                    }
                }
            }
            if (marcado.Length > 0)
            {
                Ultimo = marcado;
            }
            // Keys are gathered first because the dictionary cannot be changed while it is being
            // enumerated.
            var apagar = new List<IntPtr>();
            foreach (var kv in _ligados)
            {
                if (!_agora.Contains(kv.Key))
                {
                    apagar.Add(kv.Key);
                }
            }
            foreach (var ptr in apagar)
            {
                var item = _ligados[ptr];
                try
                {
                    if (item.R != null)
                    {
                        // Putting sharedMaterial back stops the per-renderer copy from being
                        // shown.
                        item.R.sharedMaterial = item.Base;
                    }
                }
                catch { }
                _ligados.Remove(ptr);
            }
        }

        private static void Ligar(SpriteRenderer sr, Color cor)
        {
            if (sr == null)
            {
                return;
            }
            IntPtr ptr;
            try
            {
                ptr = sr.Pointer;
            }
            catch
            {
                return;
            }
            // The pointer is recorded before any material work, so a sprite already lit stays lit
            // even if the steps below throw.
            _agora.Add(ptr);
            try
            {
                if (!_ligados.ContainsKey(ptr))
                {
                    var mat = Base();
                    if (mat == null)
                    {
                        return;
                    }
                    // The original is saved only on first sight, before it is replaced, so later
                    // frames never overwrite it with the outline copy.
                    _ligados[ptr] = (sr, sr.sharedMaterial);
                    sr.material = new Material(mat);
                }
                // These values are written every frame, so a door that opens or closes switches
                // colour at once, and _AddColor is reset to clear.
                var m = sr.material;
                m.SetFloat("_Outline", 1f);
                m.SetColor("_OutlineColor", cor);
                m.SetColor("_AddColor", Color.clear);
            }
            catch { }
        }

        private static Material Base()
        {
            // The first console material that has _OutlineColor is cached. If none is found, _base
            // stays null and the search repeats on the next call.
            if (_base != null)
            {
                return _base;
            }
            try
            {
                var alguns = ShipStatus.Instance.AllConsoles;
                foreach (var c in alguns)
                {
                    if (c != null && c.Image != null && c.Image.sharedMaterial != null
                        && c.Image.sharedMaterial.HasProperty("_OutlineColor"))
                    {
                        _base = c.Image.sharedMaterial;
                        break;
                    }
                }
            }
            catch { }
            return _base;
        }

        // Limpa sem depender do próximo frame.
        public static void Limpar()
        {
            // With nothing lit in this pass, every kept sprite is restored, and Ultimo keeps its
            // value.
            Quadro(false);
        }

        internal static Material MaterialDeContorno() { return Base(); }
    }
}
