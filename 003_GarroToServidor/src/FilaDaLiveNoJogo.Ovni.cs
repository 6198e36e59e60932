/*
 * Drives the main-menu multiverse button, the flying saucer that ferries crew into the queue ship,
 * its sparks and lights, and some background preparation while the player waits to be called.
 * MoverOvni is a per-frame state machine over FaseDoOvni: at home, flying to a pickup spot,
 * pulling up every crew member marked Pegar in OrdemNoOvni order, flying back, or trailing the
 * camera while capsules fall. MoverOvni writes _ovniOnde and the final transform. AbrirNaves
 * derives a velocity from how _ovni.localPosition changed between its own calls and uses it for
 * tilt, glow and sparks. Adiantar runs every call but does its heavier work at most once per
 * second, preloading the lobby's map prefab through Addressables; SoltarMapaAdiantado releases it.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using BepInEx.Logging;
using static GarroTo.Servidor.FilaApi;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using InnerNet;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace GarroTo.Servidor;

internal sealed partial class FilaDaLiveNoJogo : MonoBehaviour
{
    /// <summary>
    /// Undoes menu mode: re-enables every renderer and collider saved in the two lists, reactivates
    /// the floating group, then drops all references. The early return makes a second call a no-op,
    /// so the lists are only walked once per entry into menu mode.
    /// </summary>
    private void SairDoModoMenu()
    {
        if (!_modoMenu) return;
        _modoMenu = false;
        foreach (Renderer desenho in _desenhosDoMenu)
            if (desenho != null) desenho.enabled = true;
        foreach (Collider2D clique in _cliquesDoMenu)
            if (clique != null) clique.enabled = true;
        if (_flutuantes != null) _flutuantes.gameObject.SetActive(true);
        _flutuantes = null;
        _desenhosDoMenu.Clear();
        _cliquesDoMenu.Clear();
        // Only the saved camera object is destroyed; the UI references are merely cleared.
        if (_camerasDoMenu != null) UnityEngine.Object.Destroy(_camerasDoMenu);
        _camerasDoMenu = null;
        _uiDoMenu = null;
        _uiRaizDoMenu = null;
    }

    private void DesenharBotaoMultiverso()
    {
        // The button needs the menu present with no ship, window or pending code open, plus
        // something to show: a universe, at least one live, or owner status. A null _souDono
        // counts as not owner.
        bool mostrar = NoMenu() && _menu != null && !NaveAberta && !_janelaAberta && _codigoPendente == null
            && (_universo != null || _lives.Count > 0 || _souDono.GetValueOrDefault());
        if (!mostrar)
        {
            Sumir(_botaoMultiverso);
            return;
        }
        // The key carries whether any live is open ("mTrue" or "mFalse"), so a change in that
        // state gives Refazer a different key. When Refazer returns false, nothing more is built
        // here.
        if (!Refazer(_botaoMultiverso, _menu.transform, "BelreRenFila_Multiverso", "m" + _lives.Exists(l => l.Aberta)))
            return;
        Transform raiz = _botaoMultiverso.Raiz.transform;
        IconeRedondo(raiz, "multiverso", "MULTIVERSO", 0.86f, AbrirMultiverso);
        Ancorar(_botaoMultiverso.Raiz, AspectPosition.EdgeAlignments.RightTop, new Vector3(0.95f, 0.95f, -6f));
    }

    private void AbrirMultiverso()
    {
        SomDaNave.Tocar("clique", 0.8f);
        NaveAbrir();
    }

    /// <summary>
    /// Builds a round clickable icon under r: a sprite scaled by tam, an optional outlined label
    /// below it, and a collider on r that reaches down over the label. For tam 0.86 the label sits
    /// at y −0.57 and the box is 0.96 × 1.21. Hovering grows the icon by 10%.
    /// </summary>
    private void IconeRedondo(Transform r, string qual, string nome, float tam, Action acao)
    {
        GameObject ic = new GameObject("Icone") { layer = r.gameObject.layer };
        ic.transform.SetParent(r, false);
        ic.transform.localScale = Vector3.one * tam;
        SpriteRenderer figura = ic.AddComponent<SpriteRenderer>();
        figura.sprite = ArteDosIcones.De(qual);
        figura.sortingOrder = _ordem;
        if (nome != null)
            ComContorno(Texto(r, new Vector3(0f, -tam * 0.5f - 0.14f, -0.02f), nome, 1.9f, Branco, TextAlignmentOptions.Center, new Vector2(2f, 0.3f), true, true)).enableWordWrapping = false;
        BoxCollider2D caixa = r.gameObject.AddComponent<BoxCollider2D>();
        caixa.size = new Vector2(tam + 0.1f, tam + 0.35f);
        PassiveButton botao = r.gameObject.AddComponent<PassiveButton>();
        botao.Colliders = new Il2CppReferenceArray<Collider2D>(new Collider2D[] { caixa });
        botao.OnClick = new Button.ButtonClickedEvent();
        botao.OnMouseOver = new UnityEvent();
        botao.OnMouseOut = new UnityEvent();
        botao.OnMouseOver.AddListener((Action)(() =>
        {
            // The icon may be destroyed while the listener on r lives on, hence the null check.
            if (ic != null) ic.transform.localScale = Vector3.one * tam * 1.1f;
        }));
        botao.OnMouseOut.AddListener((Action)(() =>
        {
            if (ic != null) ic.transform.localScale = Vector3.one * tam;
        }));
        // The same UmDisparo wrapper serves both the button's OnClick and the manual entry in
        // _toques, so both click paths share it.
        Action disparo = UmDisparo(acao);
        botao.OnClick.AddListener((Action)(() => disparo()));
        _toques.Add((caixa, disparo));
    }

    /// <summary>
    /// Smaller icon button built from the shared helpers; it plays the click sound before running
    /// the action, with a fixed 0.72 × 0.95 hit area.
    /// </summary>
    private void BotaoIcone(Transform pai, string qual, string nome, Vector3 pos, Action acao)
    {
        Transform raiz = Filho(pai, "Icone", pos);
        SpriteRenderer figura = Peca(raiz, ArteDosIcones.De(qual), Vector3.zero, Vector3.one * 0.62f, Color.white);
        figura.gameObject.layer = pai.gameObject.layer;
        figura.sortingOrder = _ordem;
        ComContorno(Texto(raiz, new Vector3(0f, -0.42f, -0.02f), nome, 1.35f, Branco, TextAlignmentOptions.Center, new Vector2(1.5f, 0.24f), true, true)).enableWordWrapping = false;
        AoClicar(raiz, new Vector2(0.72f, 0.95f), () =>
        {
            SomDaNave.Tocar("clique", 0.8f);
            acao();
        }, 20, true, true);
    }

    /// <summary>
    /// Fallback mouth point used by BocaAgora when no saucer exists: 3.552 below the home position.
    /// </summary>
    private static Vector3 BocaDoOvni => CasaDoOvni + new Vector3(0f, -3.552f, 0f);

    /// <summary>
    /// Clearing the light list first keeps a rebuilt saucer from animating lights left over from an
    /// earlier build. Sorting orders stack glow −2, body 0, lights 1, beam 3, roof 6.
    /// </summary>
    private void MontarOvni(Transform nave)
    {
        _luzesDoOvni.Clear();
        _ovni = nave;
        Peca(nave, ArteDoCeu.Ovni(), new Vector3(0f, 0f, 10f), Vector3.one * 22f, Color.white).sortingOrder = 0;
        for (int i = 0; i < 18; i++)
        {
            // The 18 lights sit on an ellipse of radius 9.85 × 6.35, raised 0.35. For i = 9 the
            // angle is about 3.31 rad, giving x ≈ −9.71 and y ≈ −0.72.
            float ang = i / 18f * 6.2832f + 0.17f;
            SpriteRenderer luz = Peca(nave, ArteDaNave.Brilho(), new Vector3(Mathf.Cos(ang) * 9.85f, 0.35f + Mathf.Sin(ang) * 6.35f, 9.5f), Vector3.one * 1.15f, Color.white);
            luz.sortingOrder = 1;
            _luzesDoOvni.Add(luz);
        }
        _brilhoDoOvni = Peca(nave, ArteDaNave.Brilho(), new Vector3(0f, -8.4f, 12f), new Vector3(13f, 6f, 1f), C(0.4f, 1f, 0.55f, 0.5f));
        _brilhoDoOvni.sortingOrder = -2;
        _tetoDoOvni = Peca(nave, ArteDoCeu.TetoDoOvni(), new Vector3(0f, 0f, -5f), Vector3.one * 22f, Color.white);
        _tetoDoOvni.sortingOrder = 6;
        // The beam starts fully transparent; MoverOvni fades it in only while pulling or shaking.
        _raioDoOvni = Peca(nave, ArteDoCeu.Raio(), new Vector3(0f, -14.2f, 11f), new Vector3(13f, 14f, 1f), C(0.55f, 1f, 0.6f, 0f));
        _raioDoOvni.sortingOrder = 3;
    }

    private void MoverOvni(float dt)
    {
        if (_ovni == null) return;
        _ovniT += dt;

        // Picks the waiting crew member with the lowest OrdemNoOvni. On ties the first one found
        // in the dictionary wins.
        Tripulante proximo = null;
        foreach (Tripulante t in _tripulantes.Values)
            if (t.Pegar && !t.Saindo && t.Raiz != null && (proximo == null || t.OrdemNoOvni < proximo.OrdemNoOvni))
                proximo = t;

        // With the ship closed, pending pickups are finished instantly and marked aboard, with no
        // pull animation.
        if (!NaveAberta)
        {
            foreach (Tripulante t in _tripulantes.Values)
            {
                if (t.Pegar)
                {
                    t.Pegar = t.Subindo = false;
                    t.NoOvni = true;
                }
            }
            Camera cam = Camera.main;
            // The saucer follows the camera while any capsule has not landed, and keeps following
            // for 1.6 s after the last one lands.
            bool jogando = _capsulas.Exists(c => !c.Pousou) && cam != null;
            if (jogando) _jogandoAte = Time.unscaledTime + 1.6f;
            if (jogando || Time.unscaledTime < _jogandoAte && cam != null)
            {
                if (_faseDoOvni != FaseDoOvni.Jogando)
                {
                    _faseDoOvni = FaseDoOvni.Jogando;
                    _ovniT = 0f;
                    SomDaNave.Tocar("viagem", 0.5f);
                }
                // Aims at 60% of the camera's x and 0.7 below the top edge of the orthographic
                // view.
                Vector3 alvo = new Vector3(cam.transform.position.x * 0.6f, cam.transform.position.y + cam.orthographicSize - 0.7f, 0f);
                // Frame-rate independent easing: each frame closes 1 − e^(−4.5·dt) of the gap,
                // about 7.2% at 60 fps.
                _ovniOnde = Vector3.Lerp(_ovniOnde, alvo, 1f - Mathf.Exp(-dt * 4.5f));
            }
            else
            {
                _faseDoOvni = FaseDoOvni.EmCasa;
                _ovniOnde = Vector3.MoveTowards(_ovniOnde, CasaDoOvni, dt * 9f);
            }
        }
        else
        {
            switch (_faseDoOvni)
            {
                case FaseDoOvni.EmCasa:
                    // With nobody waiting, the saucer snaps home. Otherwise it starts a flight
                    // above the pickup spot.
                    if (proximo != null) Mandar(FaseDoOvni.Indo, EmCimaDe(proximo));
                    else _ovniOnde = CasaDoOvni;
                    break;

                case FaseDoOvni.Indo:
                case FaseDoOvni.Voltando:
                {
                    // Flight time is distance / 22, clamped to 1.2–3 s. A 44-unit trip takes 2 s,
                    // and a 10-unit trip is stretched to 1.2 s.
                    float duracao = Mathf.Clamp((_ovniPara - _ovniDe).magnitude / 22f, 1.2f, 3f);
                    float t = Mathf.Clamp01(_ovniT / duracao);
                    float suave = t * t * (3f - 2f * t);
                    // Smoothstep easing plus a sine arc that lifts the path by up to 4 units at
                    // mid-flight.
                    _ovniOnde = Vector3.Lerp(_ovniDe, _ovniPara, suave) + new Vector3(0f, Mathf.Sin(suave * Mathf.PI) * 4f, 0f);
                    if (t < 1f) break;
                    // Arriving outbound starts the pull. Arriving inbound either sets off for the
                    // next waiting member or lands home.
                    if (_faseDoOvni == FaseDoOvni.Indo)
                    {
                        _faseDoOvni = FaseDoOvni.Puxando;
                        _ovniT = 0f;
                        SomDaNave.Tocar("capsula", 0.6f);
                    }
                    else if (proximo != null)
                    {
                        Mandar(FaseDoOvni.Indo, EmCimaDe(proximo));
                    }
                    else
                    {
                        _faseDoOvni = FaseDoOvni.EmCasa;
                        _ovniT = 0f;
                        SomDaNave.Tocar("pouso", 0.4f);
                    }
                    break;
                }

                case FaseDoOvni.Puxando:
                {
                    // pegos counts members still to be pulled. A member starts rising once _ovniT
                    // passes 0.5 s plus 0.22 s for each earlier member in this pass that has not
                    // started yet.
                    int pegos = 0;
                    int vez = 0;
                    foreach (Tripulante v in _tripulantes.Values)
                    {
                        if (!v.Pegar || v.Saindo || v.Raiz == null) continue;
                        pegos++;
                        if (!v.Subindo && _ovniT > 0.5f + 0.22f * vez++)
                        {
                            v.Subindo = true;
                            v.SobeDe = v.Raiz.localPosition;
                            v.SobeT = 0f;
                            SomDaNave.Tocar("passou", 0.5f);
                        }
                        if (!v.Subindo) continue;
                        // Each rise lasts 1.15 s, and w runs from 0 to 1.
                        v.SobeT += dt / 1.15f;
                        float w = Mathf.Clamp01(v.SobeT);
                        float suave = w * w * (3f - 2f * w);
                        // When _dentro is 1, the member rises 9 units, drifts toward
                        // DentroDaFila.x and shrinks to 40% of its Tam. Otherwise it flies from a
                        // slot above the ship to 2.2 below the saucer, scaling from 0.75 to 0.4.
                        if (_dentro == 1)
                        {
                            Vector3 acima = v.SobeDe + new Vector3(0f, suave * 9f, -2f);
                            v.Raiz.localPosition = new Vector3(Mathf.Lerp(acima.x, DentroDaFila.x, suave * 0.8f), acima.y, -3f);
                            v.Raiz.localScale = Vector3.one * v.Tam * (1f - 0.6f * suave);
                        }
                        else
                        {
                            // OrdemNoOvni % 5 − 2 spreads start slots from −1.4 to +1.4 in x.
                            Vector3 rumo = Vector3.Lerp(LugarDaNave(1) + new Vector3((v.OrdemNoOvni % 5 - 2) * 0.7f, 1.6f, 0f), _ovni.localPosition + new Vector3(0f, -2.2f, 0f), suave);
                            v.Raiz.localPosition = new Vector3(Mathf.Lerp(rumo.x, _ovni.localPosition.x, suave), rumo.y, -3f);
                            v.Raiz.localScale = Vector3.one * Mathf.Lerp(0.75f, 0.4f, suave);
                        }
                        // The spin follows a sine that peaks at 300° mid-rise (w = 0.5) and
                        // returns to 0. Its direction alternates with the parity of OrdemNoOvni.
                        v.Raiz.localRotation = Quaternion.Euler(0f, 0f, Mathf.Sin(w * Mathf.PI) * 300f * (v.OrdemNoOvni % 2 == 0 ? 1f : -1f));
                        // A finished member is flagged aboard, with rotation reset, so it no
                        // longer counts toward pegos.
                        if (w >= 1f)
                        {
                            v.Pegar = v.Subindo = false;
                            v.NoOvni = true;
                            v.SobeT = 1f;
                            v.Raiz.localRotation = Quaternion.identity;
                            SomDaNave.Tocar("chegou", 0.35f);
                        }
                    }
                    // Once nobody is left to pull, the saucer heads home.
                    if (pegos == 0) Mandar(FaseDoOvni.Voltando, CasaDoOvni);
                    break;
                }
            }
        }

        // Shake decays linearly at 1.5 per second.
        _ovniSacode = Mathf.MoveTowards(_ovniSacode, 0f, dt * 1.5f);
        float viajando = _faseDoOvni == FaseDoOvni.Indo || _faseDoOvni == FaseDoOvni.Voltando ? 1f : 0f;
        // The saucer counts as far when following capsules, or when the ship is closed and it is
        // more than about 0.22 units from home.
        bool longe = _faseDoOvni == FaseDoOvni.Jogando || !NaveAberta && (_ovniOnde - CasaDoOvni).sqrMagnitude > 0.05f;
        float escAlvo = longe ? 0.07f : EscOvni;
        // Shrinking to the far size is immediate; growing back toward EscOvni happens at 0.6 per
        // second.
        float esc = escAlvo < _ovni.localScale.x ? escAlvo : Mathf.MoveTowards(_ovni.localScale.x, escAlvo, dt * 0.6f);
        _ovni.localScale = new Vector3(esc, esc, 1f);
        float fundo = longe ? -11.5f : 0f;
        // Bobbing is scaled by esc / EscOvni so a shrunken saucer bobs proportionally. Horizontal
        // jitter exists only while _ovniSacode is above 0, and an extra sideways sway applies only
        // at home.
        _ovni.localPosition = _ovniOnde + new Vector3(0f, 0f, fundo)
            + esc / EscOvni * new Vector3(Mathf.Sin(_faseDaNave * 41f) * 0.12f * _ovniSacode, Mathf.Sin(_faseDaNave * 1.1f) * 0.34f + Mathf.Sin(_faseDaNave * 0.43f) * 0.18f, 0f)
            + (_faseDoOvni == FaseDoOvni.EmCasa ? new Vector3(Mathf.Sin(_faseDaNave * 0.31f) * 1.1f, 0f, 0f) : Vector3.zero);

        for (int i = 0; i < _luzesDoOvni.Count; i++)
        {
            SpriteRenderer luz = _luzesDoOvni[i];
            if (luz == null) continue;
            // A wave runs around the ring, three crests per loop, moving faster by 1 while
            // travelling. Alpha ranges from 0.25 to 1 and peaks where onda is 0.5.
            float onda = Mathf.Repeat(_faseDaNave * (0.55f + viajando) - (float)i / _luzesDoOvni.Count * 3f, 1f);
            float alfa = 0.25f + 0.75f * Mathf.Clamp01(1f - Math.Abs(onda - 0.5f) * 2.4f);
            // Light colours cycle gold, green and blue by index.
            luz.color = i % 3 == 0 ? C(1f, 0.85f, 0.3f, alfa) : i % 3 == 1 ? C(0.45f, 1f, 0.5f, alfa) : C(0.4f, 0.85f, 1f, alfa);
        }

        if (_raioDoOvni != null)
        {
            // While pulling or shaking, the beam targets an alpha flickering between 0.52 and
            // 0.72. It fades at 2.2 per second and is disabled below 0.01.
            float alvoRaio = _faseDoOvni == FaseDoOvni.Puxando || _ovniSacode > 0.05f ? 0.62f + 0.1f * Mathf.Sin(_faseDaNave * 17f) : 0f;
            Color cor = _raioDoOvni.color;
            cor.a = Mathf.MoveTowards(cor.a, alvoRaio, dt * 2.2f);
            _raioDoOvni.color = cor;
            _raioDoOvni.enabled = cor.a > 0.01f;
        }
    }

    private Vector3 BocaAgora
    {
        get
        {
            // The mouth sits 7.4 × the current y scale below the saucer, so it tracks the saucer's
            // size.
            if (_ovni == null) return BocaDoOvni;
            return _ovni.localPosition + new Vector3(0f, -7.4f * _ovni.localScale.y, 0f);
        }
    }

    private void AbrirNaves(float dt)
    {
        if (_ovni == null) return;
        // Velocity is the position change since the previous call. Max(0.001, dt) guards against a
        // zero frame time.
        Vector3 vel = (_ovni.localPosition - _ovniAntes) / Mathf.Max(0.001f, dt);
        _ovniAntes = _ovni.localPosition;
        // rapidez normalises speed against 12 units/s: 6 units/s gives 0.5.
        float rapidez = Mathf.Clamp01(((Vector2)vel).magnitude / 12f);
        // The tilt leans against horizontal motion by up to ±15.4° (14 × 1.1), plus a gentle 1.6°
        // sway.
        _ovni.localRotation = Quaternion.Euler(0f, 0f, Mathf.Sin(_faseDaNave * 0.7f) * 1.6f - Mathf.Clamp(vel.x, -14f, 14f) * 1.1f);
        if (_brilhoDoOvni != null)
            _brilhoDoOvni.color = C(0.4f, 1f, 0.55f, 0.35f + 0.2f * Mathf.Sin(_faseDaNave * 2.4f) + 0.3f * rapidez);

        // Sparks spawn only while the ship is open and _dentro is negative, capped at 60 alive.
        // The spawn interval shrinks from 0.16 s to 0.03 s as speed rises.
        if (NaveAberta && _dentro < 0 && Time.unscaledTime > _proxFaisca && _faiscas.Count < 60)
        {
            _proxFaisca = Time.unscaledTime + Mathf.Lerp(0.16f, 0.03f, rapidez);
            float ang = UnityEngine.Random.value * 6.2832f;
            Vector3 onde = _ovni.localPosition + new Vector3(Mathf.Cos(ang) * 4.4f, -1.2f + Mathf.Sin(ang) * 2.6f, 11f);
            SpriteRenderer faisca = Peca(_nave.transform, ArteDaNave.Brilho(), onde, Vector3.one * UnityEngine.Random.Range(0.15f, 0.42f),
                UnityEngine.Random.value < 0.5f ? C(0.5f, 1f, 0.6f, 0.9f) : C(0.65f, 0.5f, 1f, 0.9f));
            faisca.sortingOrder = -3;
            // Each spark lives 1.4 s and drifts down 0.9 units/s, plus opposite to 8% of the
            // saucer's velocity, leaving a trail.
            _faiscas.Add((faisca, 1.4f, new Vector3(UnityEngine.Random.Range(-0.4f, 0.4f), -0.9f, 0f) - vel * 0.08f));
        }

        // Iterating backwards keeps RemoveAt from skipping entries.
        for (int i = _faiscas.Count - 1; i >= 0; i--)
        {
            (SpriteRenderer faisca, float vida, Vector3 rumo) = _faiscas[i];
            vida -= dt;
            if (faisca == null || vida <= 0f)
            {
                if (faisca != null) UnityEngine.Object.Destroy(faisca.gameObject);
                _faiscas.RemoveAt(i);
            }
            else
            {
                faisca.transform.localPosition += rumo * dt;
                Color cor = faisca.color;
                // Alpha equals remaining life, so a spark fades out during its last second.
                cor.a = Mathf.Clamp01(vida);
                faisca.color = cor;
                _faiscas[i] = (faisca, vida, rumo);
            }
        }
    }

    private void TetoDaNave(Transform nave, float s)
    {
        // Rebuilds the single roof sprite scaled by s, clearing any previous entry first.
        _tetoDaFila.Clear();
        SpriteRenderer teto = Peca(nave, ArteDoCeu.TetoDaFila(), new Vector3(0f, 1.85f * s, -5f), new Vector3(7.2f * s, 7.2f * s, 1f), Color.white);
        teto.sortingOrder = 6;
        _tetoDaFila.Add(teto);
    }

    /// <summary>
    /// Starts a new leg from wherever the saucer is now. Resetting _ovniT restarts the eased
    /// interpolation in MoverOvni.
    /// </summary>
    private void Mandar(FaseDoOvni fase, Vector3 para)
    {
        _faseDoOvni = fase;
        _ovniT = 0f;
        _ovniDe = _ovniOnde;
        _ovniPara = para;
        SomDaNave.Tocar("viagem", 0.35f);
    }

    /// <summary>
    /// The result does not depend on the member passed: it is always 10.4 above ship slot 1.
    /// </summary>
    private Vector3 EmCimaDe(Tripulante t) => LugarDaNave(1) + new Vector3(0f, 10.4f, 0f);

    private void Adiantar(float agora)
    {
        // During the first 40 s, zeroes the splash screen's minimum wait once a SplashManager is
        // found. Reaching the menu also ends the search.
        if (!_splashFeito && agora < 40f)
        {
            SplashManager splash = UnityEngine.Object.FindObjectOfType<SplashManager>();
            if (splash != null)
            {
                try { splash.minimumSecondsBeforeSceneChange = 0f; } catch { }
                _splashFeito = true;
            }
            else if (NoMenu())
            {
                _splashFeito = true;
            }
        }

        Vez vez = _eu?.Vez;
        // Both "chamado" and "embarque" count as called. _chamadoEm records only when "chamado"
        // began and is reset to −1 otherwise.
        bool chamado = vez != null && (vez.Estado == "chamado" || vez.Estado == "embarque");
        if (vez?.Estado == "chamado")
        {
            if (_chamadoEm < 0f) _chamadoEm = agora;
        }
        else
        {
            _chamadoEm = -1f;
        }

        // Everything below runs at most once per second.
        if (agora < _proxPreparo) return;
        _proxPreparo = agora + 1f;
        AmongUsClient cliente = AmongUsClient.Instance;
        if (cliente == null) return;

        // While called, on the menu and not joined, the region switch is retried each second until
        // IrParaARegiao returns true. It is rearmed once the call ends.
        if (chamado && !_regiaoPronta && NoMenu() && cliente.GameState == InnerNetClient.GameStates.NotJoined)
            _regiaoPronta = IrParaARegiao();
        if (!chamado) _regiaoPronta = false;

        // A map index is taken only inside the queue's own lobby; otherwise it is −1.
        int mapa = NoLobby() && LobbyBehaviour.Instance != null && SalaDaFila() ? MapaDaSala() : -1;
        if (mapa == _mapaAdiantado) return;
        // Once the game has started but before ShipStatus exists, the preloaded map is kept rather
        // than released.
        if (mapa < 0 && ShipStatus.Instance == null && cliente.GameState == InnerNetClient.GameStates.Started) return;
        SoltarMapaAdiantado();
        // After any previous preload is released, a new one starts only for an index within
        // ShipPrefabs with a non-null entry.
        if (mapa < 0 || cliente.ShipPrefabs == null || mapa >= cliente.ShipPrefabs.Count || cliente.ShipPrefabs[mapa] == null) return;
        _mapaAdiantado = mapa;
        _mapaVindo = Addressables.LoadAssetAsync<GameObject>(cliente.ShipPrefabs[mapa].RuntimeKey);
        Log.LogInfo("[fila] adiantei o mapa " + mapa);
    }

    private void SoltarMapaAdiantado()
    {
        if (_mapaAdiantado < 0) return;
        _mapaAdiantado = -1;
        try
        {
            // Release happens only on a valid handle, and any exception from it is swallowed.
            if (_mapaVindo.IsValid()) Addressables.Release<GameObject>(_mapaVindo);
        }
        catch { }
    }

    private bool QuerTelaDoOvni()
    {
        // The saucer screen is wanted only with a pending code and while the client exists and the
        // game has not started.
        if (_codigoPendente == null) return false;
        AmongUsClient cliente = AmongUsClient.Instance;
        return cliente != null && cliente.GameState != InnerNetClient.GameStates.Started;
    }

    private bool JaNaSala()
    {
        // True only in the lobby with the lobby object and local player data both present.
        return NoLobby() && LobbyBehaviour.Instance != null && PlayerControl.LocalPlayer != null && PlayerControl.LocalPlayer.Data != null;
    }
}
