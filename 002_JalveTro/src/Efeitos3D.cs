/*
 * Each frame, Quadro copies other players' role-effect sprites into the world at the height of
 * each player's feet. It also drives the scan, shield and trail effects through EfeitosExtras3D,
 * bracketing them between Comecar/Terminar and ComecarScan/TerminarScan. Every copy in _copias is
 * marked unseen at the start of the frame, and any copy still unseen at the end is disabled.
 * Esconder only deactivates the shared root. Destruir drops the root and the caches, so the next
 * Quadro rebuilds them.
 */
using UnityEngine;
using UnityEngine.Rendering;
using System.Collections.Generic;
using Object = UnityEngine.Object;

namespace JalveTro
{
    /// <summary>Espelha no mundo os efeitos de papel dos outros jogadores e os rastros de metamorfose,
    /// apoiados na altura dos pés de cada um.</summary>
    internal static partial class Efeitos3D
    {
        /// <summary>
        /// Pairs a world renderer with a flag saying whether it was used during the current frame.
        /// </summary>
        private sealed class Copia { public SpriteRenderer Dst; public bool Visto; }
        /// <summary>
        /// Reset to unseen at the start of each Quadro; entries left unseen get their renderer
        /// disabled at its end.
        /// </summary>
        private static readonly Dictionary<nint, Copia> _copias = new Dictionary<nint, Copia>();
        private static readonly List<SpriteRenderer> _rastros = new List<SpriteRenderer>();
        /// <summary>
        /// Extra source sprites with their base heights, mirrored every frame after the role
        /// effects and counted in Mostrando when Espelhar succeeds.
        /// </summary>
        public static readonly List<(SpriteRenderer orig, float fundoY)> Teste = new List<(SpriteRenderer, float)>();
        private static GameObject _raiz;
        private static readonly MaterialPropertyBlock _bloco = new MaterialPropertyBlock();
        /// <summary>
        /// Unscaled time of the next evidence search; its initial zero makes the first frame
        /// search.
        /// </summary>
        private static float _proxBusca;

        /// <summary>
        /// Mostrando counts effects drawn this frame; Rastros holds the number of evidence sprites
        /// found by the last search.
        /// </summary>
        public static int Mostrando, Rastros;
        public static string Ultimo = "";

        public static void Quadro(Vector3 cam, int mascara)
        {
            // The root is created lazily and kept across scene loads; after Destruir it is
            // recreated here.
            if (_raiz == null)
            {
                _raiz = Espaco.Objeto("JalveTro_Efeitos", null);
                Object.DontDestroyOnLoad(_raiz);
            }
            if (!_raiz.activeSelf) _raiz.SetActive(true);
            foreach (Copia c in _copias.Values) c.Visto = false;
            Mostrando = 0;

            EfeitosExtras3D.Mostrar();
            EfeitosExtras3D.Comecar();
            EfeitosExtras3D.ComecarScan();
            // The local player is scanned whenever it is scanning; others only when their
            // Tripulante3D exists and is visible. An exception ends the loop early, but
            // TerminarScan still runs after it.
            try
            {
                PlayerControl eu = PlayerControl.LocalPlayer;
                foreach (PlayerControl pc in PlayerControl.AllPlayerControls)
                {
                    if (pc == null) continue;
                    if (!EfeitosExtras3D.EstaEscaneando(pc)) continue;
                    bool proprio = eu != null && pc.Pointer == eu.Pointer;
                    if (!proprio && (!Tripulante3D.DoJogador.TryGetValue(pc.PlayerId, out Tripulante3D tc) || tc == null || !tc.Visivel))
                        continue;
                    EfeitosExtras3D.Escanear(pc, Pe(pc), Time.unscaledDeltaTime, proprio);
                }
            }
            catch { }
            EfeitosExtras3D.TerminarScan();
            try
            {
                PlayerControl eu = PlayerControl.LocalPlayer;
                foreach (PlayerControl pc in PlayerControl.AllPlayerControls)
                {
                    if (pc == null) continue;
                    if (eu != null && pc.Pointer == eu.Pointer) continue;
                    Il2CppSystem.Collections.Generic.List<RoleEffectAnimation> anim = pc.currentRoleAnimations;
                    if (anim == null || anim.Count == 0) continue;
                    float fundo = Pe(pc);
                    // Both conditions are needed: with the setting on but the models not ready,
                    // every effect is still mirrored.
                    bool modeladoOn = Ajustes.TripulantesModelados.Value && Tripulante3D.Pronto;
                    for (int i = 0; i < anim.Count; i++)
                    {
                        RoleEffectAnimation ef = anim[i];
                        if (ef == null) continue;
                        // Com os tripulantes modelados, o efeito que o modelo já desenha não é repetido.
                        if (modeladoOn && Tripulante3D.TipoDoEfeito(ef) != null) continue;
                        // Shields are drawn by EfeitosExtras3D rather than copied from the sprite,
                        // but still count as shown.
                        if (EfeitosExtras3D.EhEscudo(ef))
                        {
                            EfeitosExtras3D.Escudo(pc, fundo, Time.deltaTime);
                            Mostrando++;
                            continue;
                        }
                        SpriteRenderer orig = null;
                        // A failed read leaves orig null, and that null is what Espelhar receives.
                        try { orig = ef.Renderer; } catch { }
                        if (!Espelhar(orig, fundo, cam, mascara)) continue;
                        Mostrando++;
                        try { Ultimo = ef.effectType.ToString(); } catch { }
                    }
                }
            }
            catch { }

            // Rastros: os SpriteRenderer das evidências de metamorfose, buscados de novo a cada meio segundo.
            if (Time.unscaledTime >= _proxBusca)
            {
                // The search interval is measured in unscaled time: a search at 3.2 s schedules
                // the next for 3.7 s, whatever the frame rate or time scale.
                _proxBusca = Time.unscaledTime + 0.5f;
                _rastros.Clear();
                try
                {
                    // The true argument also collects sprites on inactive children of each
                    // evidence object.
                    foreach (Object achado in Object.FindObjectsOfType(Il2CppInterop.Runtime.Il2CppType.Of<ShapeshifterEvidence>()))
                    {
                        ShapeshifterEvidence se = achado != null ? achado.TryCast<ShapeshifterEvidence>() : null;
                        if (se == null) continue;
                        foreach (SpriteRenderer parte in se.GetComponentsInChildren<SpriteRenderer>(true))
                            if (parte != null) _rastros.Add(parte);
                    }
                }
                catch { }
                Rastros = _rastros.Count;
            }
            foreach (var t in Teste)
                if (Espelhar(t.orig, t.fundoY, cam, mascara)) Mostrando++;

            foreach (SpriteRenderer parte in _rastros)
            {
                // Only sprites whose layer bit is set in mascara are drawn; a sprite on layer 8,
                // for example, needs bit 256. A throwing access is treated as a destroyed sprite
                // and skipped.
                try { if (parte == null) continue; if ((mascara & (1 << parte.gameObject.layer)) == 0) continue; }
                catch { continue; }
                EfeitosExtras3D.Rastro(parte);
            }
            EfeitosExtras3D.Terminar();
            // Copies not used this frame are hidden rather than destroyed, so they can be reused
            // later.
            foreach (Copia c in _copias.Values)
                if (!c.Visto && c.Dst != null && c.Dst.enabled) c.Dst.enabled = false;
        }

        /// <summary>Base do corpo no mundo; sem o sprite do corpo, estima a partir da posição.</summary>
        private static float Pe(PlayerControl pc)
        {
            try
            {
                // The bottom edge of the body sprite's bounds is used as the foot height; if the
                // sprite is missing or throws, the height falls back to the transform's y minus
                // 0.36, or to 0 if even that fails.
                SpriteRenderer corpo = pc.cosmetics.currentBodySprite.BodySprite;
                if (corpo != null)
                {
                    Bounds b = corpo.bounds;
                    return b.min.y;
                }
            }
            catch { }
            try { return pc.transform.position.y - 0.36f; } catch { return 0f; }
        }

        public static void Esconder()
        {
            EfeitosExtras3D.Esconder();
            if (_raiz != null && _raiz.activeSelf) _raiz.SetActive(false);
        }

        public static void Destruir()
        {
            if (_raiz != null) Espaco.Destruir(_raiz);
            // The copy renderers are not disabled one by one, because destroying the root takes
            // them with it.
            _raiz = null; _copias.Clear(); _rastros.Clear();
            EfeitosExtras3D.Destruir();
        }
    }
}
