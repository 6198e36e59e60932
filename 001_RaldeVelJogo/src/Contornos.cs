/*
 * Lights an outline on each player, dead body or vent cover that a free hand of the local arms is
 * over or is already pulling, and turns it off once it stops being a target. Quadro runs once per
 * frame. It rebuilds three target sets from scratch, unlights whatever left them, lights whatever
 * is in them, and then keeps them for the next frame. Limpar unlights everything kept at once.
 * Each kind of target has its own helper, because each is lit in a different way.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using RaldeVel.Nucleo;

namespace RaldeVel.Jogo
{
    // Destaque de tudo que um braço pode pegar: jogador, corpo e duto. Jogador usa SetOutline
    // e corpo usa _Outline no material.
    internal static class Contornos
    {
        internal static readonly Color Cor = new Color(1f, 0.85f, 0.25f, 1f);

        // Guardados por ponteiro.
        private static readonly Dictionary<IntPtr, PlayerControl> _jog = new Dictionary<IntPtr, PlayerControl>();
        /// <summary>
        /// One map per kind holds what the last Quadro lit. Between frames these maps are the only
        /// record of what must later be turned off.
        /// </summary>
        private static readonly Dictionary<IntPtr, DeadBody> _corp = new Dictionary<IntPtr, DeadBody>();
        private static readonly Dictionary<IntPtr, Vent> _vent = new Dictionary<IntPtr, Vent>();

        // Apaga tudo o que está marcado e esquece.
        public static void Limpar()
        {
            foreach (var p in _jog.Values)
            {
                Jogador(p, false);
            }
            foreach (var c in _corp.Values)
            {
                Corpo(c, false);
            }
            foreach (var v in _vent.Values)
            {
                Duto(v, false);
            }
            // The maps are cleared only after every entry has been unlit, so nothing still glowing
            // is forgotten.
            _jog.Clear();
            _corp.Clear();
            _vent.Clear();
        }

        // Quem deveria estar com o braço em cima: a mão viva pega e o alcance da mira prevê.
        // O que já estava marcado e deixou de ser alvo é desmarcado.
        public static void Quadro()
        {
            // These are fresh sets for this frame, and anything not put back into them is unlit
            // further down.
            var jogs = new Dictionary<IntPtr, PlayerControl>();
            var cors = new Dictionary<IntPtr, DeadBody>();
            var vents = new Dictionary<IntPtr, Vent>();

            var bra = Bracos.Local;
            // When the local arms are missing, hidden, blocked or trapped, no target is searched
            // and the sets stay empty, so everything kept is unlit below.
            var vivo = bra != null && bra.Visivel && !EntradaPc.Bloqueado()
                       && !Presos.EstaPreso(bra);

            if (vivo)
            {
                foreach (var braco in new[] { bra.E, bra.D })
                {
                    // A hand that is not controlled, holds the knife or has an anchor picks
                    // nothing.
                    if (!braco.Controlado || Faca.EhMaoDaFaca(bra, braco) || braco.Ancora.HasValue)
                    {
                        continue;
                    }
                    // Players, bodies and the vent compete on one score per hand, melhor: lower
                    // means closer, and anything at 1 or above is out of reach.
                    float raioM = 0.45f * bra.Escala;
                    float melhor = float.MaxValue;
                    PlayerControl jogador = null;
                    DeadBody corpo = null;
                    Vent vent = null;

                    foreach (var outro in Bracos.Todos)
                    {
                        if (outro == bra || !outro.Visivel || outro.Pc == null || Presos.EstaPreso(outro))
                        {
                            continue;
                        }
                        var d = braco.Mao - outro.Centro;
                        // Each offset is divided by the other's radius on that axis plus the hand
                        // radius, so mx stays below 1 only inside a widened ellipse. Example:
                        // Escala 1 gives raioM 0.45, and with RaioX 0.5 and the hand 0.475 to the
                        // side, nx is 0.5 and mx is 0.25.
                        float nx = d.X / (outro.RaioX + raioM);
                        float ny = d.Y / (outro.RaioY + raioM);
                        float mx = nx * nx + ny * ny;
                        if (mx < 1f && mx < melhor) { melhor = mx; jogador = outro.Pc; corpo = null; vent = null; }
                    }
                    var cs = Corpos.Lista;
                    if (cs != null)
                    {
                        foreach (var cx in cs)
                        {
                            if (cx == null || !cx.gameObject.activeInHierarchy)
                            {
                                continue;
                            }
                            // Bodies use a circle of radius 0.55·Escala plus raioM, and the result
                            // is squared so the score matches the ellipse one. At Escala 1 the
                            // divisor is 1.0, so a body 0.6 away scores 0.36 and beats a player
                            // scoring 0.5.
                            float dx = V2.Dist(braco.Mao, Corpos.CentroDe(cx)) / (0.55f * bra.Escala + raioM);
                            dx *= dx;
                            if (dx < 1f && dx < melhor) { melhor = dx; corpo = cx; jogador = null; vent = null; }
                        }
                    }
                    // The cutoff below is 0.5 on the score. When no player or body was found,
                    // melhor is still float.MaxValue, so any cover found near the hand wins.
                    var v = Dutos.TampaPerto(braco.Mao, raioM, Dutos.PodeVentar(bra));
                    // A tampa só ganha quando nenhum outro alvo está bem perto.
                    if (v != null && melhor > 0.5f) { vent = v; jogador = null; corpo = null; }

                    // Each hand adds at most one target, and the two hands may light different
                    // ones.
                    if (jogador != null) jogs[jogador.Pointer] = jogador;
                    if (corpo != null) cors[corpo.Pointer] = corpo;
                    if (vent != null) vents[vent.Pointer] = vent;
                }
            }

            // O alvo que o braço já está puxando fica aceso também.
            var at = AgarrarAlvo.Atual;
            // try para que um objeto destruído no meio da leitura vire "sem alvo".
            if (vivo) try
            {
                // Only the branch whose Tipo matches is taken, and a missing member leaves the
                // sets unchanged.
                if (at.T == AgarrarAlvo.Tipo.Jogador && at.Quem != null && at.Quem.Pc != null) jogs[at.Quem.Pc.Pointer] = at.Quem.Pc;
                else if (at.T == AgarrarAlvo.Tipo.Corpo && at.Corpo != null) cors[at.Corpo.Pointer] = at.Corpo;
                else if (at.T == AgarrarAlvo.Tipo.Tampa && at.Vent != null) vents[at.Vent.Pointer] = at.Vent;
            }
            catch { }

            // For each kind, unlighting runs before lighting, and an object in both the old and
            // new sets is lit again every frame.
            foreach (var kv in _jog)
            {
                if (!jogs.ContainsKey(kv.Key)) Jogador(kv.Value, false);
            }
            foreach (var kv in jogs)
            {
                Jogador(kv.Value, true);
            }
            foreach (var kv in _corp)
            {
                if (!cors.ContainsKey(kv.Key)) Corpo(kv.Value, false);
            }
            foreach (var kv in cors)
            {
                Corpo(kv.Value, true);
            }
            foreach (var kv in _vent)
            {
                if (!vents.ContainsKey(kv.Key)) Duto(kv.Value, false);
            }
            foreach (var kv in vents)
            {
                Duto(kv.Value, true);
            }

            _jog.Clear();
            foreach (var kv in jogs) _jog[kv.Key] = kv.Value;
            _corp.Clear();
            foreach (var kv in cors) _corp[kv.Key] = kv.Value;
            _vent.Clear();
            foreach (var kv in vents) _vent[kv.Key] = kv.Value;
        }

        private static void Jogador(PlayerControl p, bool sim)
        {
            try
            {
                if (p == null || p.cosmetics == null)
                {
                    return;
                }
                if (sim)
                {
                    // A Nullable holding Cor turns the outline on in that colour, and an empty
                    // Nullable turns it off.
                    p.cosmetics.SetOutline(true, new Il2CppSystem.Nullable<Color>(Cor));
                }
                else
                {
                    p.cosmetics.SetOutline(false, new Il2CppSystem.Nullable<Color>());
                }
            }
            catch { }
        }

        private static void Corpo(DeadBody c, bool sim)
        {
            try
            {
                if (c == null || c.bodyRenderers == null)
                {
                    return;
                }
                foreach (var r in c.bodyRenderers)
                {
                    if (r == null)
                    {
                        continue;
                    }
                    // Reading material on a Unity renderer gives that renderer its own instance,
                    // so _Outline changes only this body. The colour is written only when turning
                    // on.
                    var mat = r.material;
                    mat.SetFloat("_Outline", sim ? 1f : 0f);
                    if (sim)
                    {
                        mat.SetColor("_OutlineColor", Cor);
                    }
                }
            }
            catch { }
        }

        private static void Duto(Vent v, bool sim)
        {
            // Vents are lit and unlit by Dutos.
            Dutos.ContornoAgarravel(v, sim);
        }
    }
}
