/*
 * Builds and maintains a scene of two ships (a disc and a queue ship) over the lobby or the menu,
 * with a star sky, warp streaks, map roots, labels and click areas. MontarNave creates the root
 * and calls MontarFila, which rebuilds the fleet only when the ship count, seat capacity or
 * full-boarding state changes. Painel hides HUD pieces, other players and the start panel while
 * the view is open, and records each one in fields so the restoring call undoes exactly those
 * changes. SoOQueSeVe runs at most every 0.12 s and turns off ships, rooms, sky and maps the
 * camera cannot see.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace GarroTo.Servidor;

internal sealed partial class FilaDaLiveNoJogo : MonoBehaviour
{
    /// <summary>
    /// O lado de fora de uma nave: peças dos dois lados do casco, conforme o modelo.
    /// </summary>
    private void PorFora(Transform daNave, ModeloDaFrota m, int i)
    {
        // Every piece below is placed in this child's local space, so its offsets and sizes are
        // stretched 1.3 times in x and y.
        Transform f = Filho(daNave, "PorFora", Vector3.zero);
        f.localScale = new Vector3(1.3f, 1.3f, 1f);

        // A local helper that makes a plain rectangle from the white sprite, sized by tam with z
        // scale 1, and sets its draw order.
        void Retangulo(int ordem, Vector3 onde, Vector2 tam, Color cor) =>
            Peca(f, ArteDaNave.Branco(), onde, new Vector3(tam.x, tam.y, 1f), cor).sortingOrder = ordem;

        // Each decoration is drawn twice and mirrored: every x offset is multiplied by lado, so -1
        // gives the left side and +1 the right.
        foreach (float lado in new float[] { -1f, 1f })
        {
            // There is no default case, so a Fora value other than 1, 2 or 3 adds no pieces.
            switch (m.Fora)
            {
                case 1: // caixa de acoplamento, poste e teto
                {
                    float x = lado * 10.4f;
                    Peca(f, ArteDaNave.Branco(), new Vector3(x, 4.6f, 13f),
                        new Vector3(2.6f, 0.34f, 1f), C(0.20f, 0.24f, 0.25f, 1f)).sortingOrder = -8;
                    Retangulo(-8, new Vector3(lado * 13.2f, 4.6f, 12.9f), new Vector2(3.5f, 5.4f), C(0.05f, 0.08f, 0.10f, 1f));
                    // A 2x4 grid of panels around the box at lado*13.2: x is shifted by -0.78 and
                    // +0.78, y runs 2.75, 3.99, 5.23 and 6.47, and green rises 0.03 per row.
                    for (int j = 0; j < 2; j++)
                        for (int k = 0; k < 4; k++)
                            Peca(f, ArteDaNave.Branco(), new Vector3(lado * 13.2f - 0.78f + j * 1.56f, 2.75f + k * 1.24f, 12.8f),
                                new Vector3(1.4f, 1.08f, 1f), C(0.1f, 0.3f + 0.03f * k, 0.6f, 1f)).sortingOrder = -7;
                    break;
                }
                case 2: // espera no chão: duas poltronas viradas para fora
                {
                    // Two seats per side. The second seat sits 1.7 further out, 0.8 lower and 0.1
                    // darker. Each seat stacks a dark frame (order -8), a body (-7) and an amber
                    // strip (-6), with z falling 13, 12.9, 12.8.
                    for (int j = 0; j < 2; j++)
                    {
                        float x = lado * (9.9f + j * 1.7f);
                        float y = 4.4f - j * 0.8f;
                        Retangulo(-8, new Vector3(x, y, 13f), new Vector2(1.7f, 5f), C(0.04f, 0.06f, 0.08f, 1f));
                        Retangulo(-7, new Vector3(x, y, 12.9f), new Vector2(1.45f, 4.75f), C(0.55f - 0.1f * j, 0.62f - 0.1f * j, 0.68f - 0.1f * j, 1f));
                        Peca(f, ArteDaNave.Branco(), new Vector3(x, y, 12.8f), new Vector3(1.45f, 0.3f, 1f), C(0.95f, 0.65f, 0.15f, 1f)).sortingOrder = -6;
                    }
                    break;
                }
                case 3: // torre: ramal + flutuador + ponta com piscar
                {
                    float x = lado * 7.2f;
                    Peca(f, ArteDaNave.Branco(), new Vector3(x, 10.6f, 13f), new Vector3(0.2f, 3.4f, 1f), C(0.2f, 0.24f, 0.25f, 1f)).sortingOrder = -8;
                    Peca(f, ArteDaNave.Branco(), new Vector3(x, 11.4f, 13f), new Vector3(1.5f, 0.16f, 1f), C(0.2f, 0.24f, 0.25f, 1f)).sortingOrder = -8;
                    Peca(f, ArteDaNave.Brilho(), new Vector3(x, 12.4f, 12.9f), Vector3.one * 1.3f, C(1f, 0.25f, 0.2f, 1f)).sortingOrder = -7;
                    break;
                }
            }
        }

        // The call in MontarFila passes 0, so that call registers no blinking.
        if (i > 0)
            NaOrdem(2, () =>
            {
                // The integer part of unscaled time picks the state: 3.7 s gives 3, so lights off,
                // and 4.2 s gives 4, so lights on. The search includes inactive children, so every
                // sprite under PorFora blinks, not only the glow.
                bool acesa = (int)Time.unscaledTime % 2 == 0;
                foreach (SpriteRenderer luz in f.GetComponentsInChildren<SpriteRenderer>(true))
                    luz.enabled = acesa;
            });
    }

    /// <summary>
    /// In menu mode the view closes when the camera or menu is missing, the scene has left the
    /// menu, or a code is pending. In the lobby it also closes when there is no lobby or local
    /// player, or when a disconnect popup is showing.
    /// </summary>
    private bool PrecisaFechar()
    {
        if (_modoMenu)
            return _cam == null || !NoMenu() || _menu == null || _codigoPendente != null;
        return _cam == null || !NoLobby() || LobbyBehaviour.Instance == null
            || PlayerControl.LocalPlayer == null || _codigoPendente != null
            || (DestroyableSingleton<DisconnectPopup>.InstanceExists
                && DestroyableSingleton<DisconnectPopup>.Instance.gameObject.activeInHierarchy);
    }

    /// <summary>
    /// Tira da tela os pedaços do jogo que atrapalham estando na nave: os
    /// botões dos cantos, o painel da sala, a sombra, o HUD e os bonecos dos
    /// outros. Saindo da nave, tudo volta exatamente como estava.
    ///
    /// Isto roda várias vezes por segundo, então as buscas na cena (Find*)
    /// e a varredura dos bonecos vão espaçadas.
    /// </summary>
    private void Painel(bool aVista)
    {
        // Without a HUD the call returns before anything is hidden or restored, so the recorded
        // state waits for a later call.
        if (!DestroyableSingleton<HudManager>.InstanceExists) return;
        HudManager hud = DestroyableSingleton<HudManager>.Instance;

        if (!aVista)
        {
            // The scene-wide searches run at most once every 0.4 seconds.
            if (Time.unscaledTime >= _proxCantos)
            {
                _proxCantos = Time.unscaledTime + 0.4f;
                // Candidates are the settings, map and chat buttons, then every AspectPosition
                // that passes the filters below, then friends-list buttons and the ping display.
                List<GameObject> cantos = new List<GameObject>();
                if (hud.SettingsButton != null) cantos.Add(hud.SettingsButton.gameObject);
                if (hud.MapButton != null) cantos.Add(hud.MapButton.gameObject);
                if (hud.Chat != null && hud.Chat.chatButton != null) cantos.Add(hud.Chat.chatButton.gameObject);

                foreach (AspectPosition ap in FindObjectsOfType<AspectPosition>())
                {
                    if (ap == null) continue;
                    // Pieces under this class's own UI root stay visible.
                    if (_ui != null && ap.transform.IsChildOf(_ui)) continue;
                    if (ap.GetComponent<GameStartManager>() != null || ap.GetComponent<HudManager>() != null
                        || ap.GetComponent<ChatController>() != null || cantos.Contains(ap.gameObject)) continue;
                    string nome = ap.name.ToLowerInvariant();
                    // The name is lowercased first, so these matches ignore case.
                    if (nome.Contains("joystick") || nome.Contains("cricrifila") || nome.Contains("overlay")
                        || ap.GetComponentInParent<ExileController>() != null
                        || ap.GetComponentInParent<OverlayAnimation>() != null) continue;
                    cantos.Add(ap.gameObject);
                }
                foreach (FriendsListButton amigos in FindObjectsOfType<FriendsListButton>())
                    if (amigos != null && !cantos.Contains(amigos.gameObject))
                        cantos.Add(amigos.gameObject);
                PingTracker ping = FindObjectOfType<PingTracker>();
                if (ping != null) cantos.Add(ping.gameObject);

                // Only objects that are active right now are turned off and recorded, so anything
                // already hidden stays hidden after the restore. The Contains check keeps the list
                // free of duplicates across repeated passes.
                foreach (GameObject c in cantos)
                {
                    if (!c.activeSelf) continue;
                    c.SetActive(false);
                    if (!_cantosEscondidos.Contains(c)) _cantosEscondidos.Add(c);
                }
            }
        }
        else if (_cantosEscondidos.Count > 0)
        {
            // The null check skips objects destroyed since they were hidden.
            foreach (GameObject c in _cantosEscondidos)
                if (c != null) c.SetActive(true);
            _cantosEscondidos.Clear();
        }

        // The restore branch returns early, so none of the hiding steps below run on the same
        // call.
        if (aVista)
        {
            if (_gsm != null) _gsm.localPosition = _gsmAntes;
            if (_paneEscondido != null) _paneEscondido.SetActive(true);
            _paneEscondido = null;
            _gsm = null;
            if (_sombra != null) _sombra.SetActive(true);
            _sombra = null;
            foreach (PlayerControl pessoa in _bonecosEscondidos)
            {
                // Any exception from setting Visible is swallowed, so one failing player does not
                // stop the others from being restored.
                try { if (pessoa != null) pessoa.Visible = true; } catch { }
            }
            _bonecosEscondidos.Clear();
            // The HUD comes back only if the scene is still the lobby, but the flag is cleared in
            // every case.
            if (_hudEscondido && NoLobby())
                hud.SetHudActive(true);
            _hudEscondido = false;
            return;
        }

        // O painel de partida sobe para fora da tela; a posição antiga fica guardada.
        if (_gsm == null && DestroyableSingleton<GameStartManager>.InstanceExists)
        {
            _gsm = DestroyableSingleton<GameStartManager>.Instance.transform;
            _gsmAntes = _gsm.localPosition;
            _gsm.localPosition = _gsmAntes + new Vector3(0f, 60f, 0f);
        }
        if (DestroyableSingleton<GameStartManager>.InstanceExists)
        {
            LobbyInfoPane painel = DestroyableSingleton<GameStartManager>.Instance.LobbyInfoPane;
            // This check runs on every call, so the pane is hidden again if the game turns it back
            // on.
            if (painel != null && painel.gameObject.activeSelf)
            {
                _paneEscondido = painel.gameObject;
                _paneEscondido.SetActive(false);
            }
        }

        if (hud.ShadowQuad != null && hud.ShadowQuad.gameObject.activeSelf)
        {
            _sombra = hud.ShadowQuad.gameObject;
            _sombra.SetActive(false);
        }

        // Os bonecos dos outros somem, menos os que estão no quadro do meio.
        if (Time.unscaledTime >= _proxBonecos)
        {
            // Players are scanned every 0.5 s. Anyone inside the middle box (|x| < 4.2, -2.4 < y <
            // 4.5) stays visible: a player at (3, 0) is kept and one at (5, 0) is hidden. A hidden
            // player is not checked again until the restore, and the local player is never hidden.
            _proxBonecos = Time.unscaledTime + 0.5f;
            foreach (PlayerControl p in PlayerControl.AllPlayerControls)
            {
                if (p == null || p == PlayerControl.LocalPlayer || _bonecosEscondidos.Contains(p)) continue;
                Vector3 local = p.transform.position;
                if (Math.Abs(local.x) < 4.2f && local.y > -2.4f && local.y < 4.5f) continue;
                p.Visible = false;
                _bonecosEscondidos.Add(p);
            }
        }

        // The flag makes SetHudActive(false) run once per hiding period and not on every call.
        if (!_hudEscondido)
        {
            _hudEscondido = true;
            hud.SetHudActive(false);
        }
    }

    /// <summary>
    /// Copia os desenhos do lobby para dentro de <paramref name="pai"/>, tingidos
    /// com <paramref name="cor"/>, sem bonecos nem peças feitas por este mod.
    /// </summary>
    private static void CopiarNave(Transform pai, Color cor)
    {
        // Without a lobby origin, nothing is copied.
        Transform origem = OrigemDoLobby();
        if (origem == null) return;

        foreach (SpriteRenderer sr in DesenhosDoLobby())
        {
            if (sr == null || sr.sprite == null || !sr.enabled) continue;

            // Peças de outra raiz que já estão debaixo desta não entram de novo.
            bool daVista = sr.transform.IsChildOf(pai.root) && pai.root != origem.root;

            // Skipped: player sprites, pieces named "Peca" or starting with "BelreRen", and, just
            // below, sprites whose parent has one of those names.
            if (daVista || sr.GetComponentInParent<PlayerControl>() != null
                || sr.name == "Peca" || sr.name.StartsWith("BelreRen", StringComparison.Ordinal)) continue;

            Transform dono = sr.transform.parent;
            if (dono != null && (dono.name == "BelreRenFila_LadoDeFora" || dono.name == "Peca")) continue;

            CopiarDesenho(sr, pai, origem.position, 0, cor);
        }
    }

    internal static SpriteRenderer CopiarDesenho(SpriteRenderer sr, Transform pai, Vector3 origem, int camada, Color cor)
    {
        GameObject go = new GameObject(sr.name) { layer = camada };
        go.transform.SetParent(pai, false);
        // The world offset from the origin becomes a local position under pai. For example, a
        // sprite at (5, 2, 0) with origin (1, 1, 0) lands at (4, 1, 0). World rotation and lossy
        // scale are used as local values, so the layout matches the source only while pai itself
        // is unrotated and unscaled.
        go.transform.localPosition = sr.transform.position - origem;
        go.transform.localRotation = sr.transform.rotation;
        go.transform.localScale = sr.transform.lossyScale;
        SpriteRenderer copia = go.AddComponent<SpriteRenderer>();
        copia.sprite = sr.sprite;
        copia.flipX = sr.flipX;
        copia.flipY = sr.flipY;
        copia.drawMode = sr.drawMode;
        // Size only matters for sliced and tiled drawing, so it is copied only in those modes.
        if (sr.drawMode != SpriteDrawMode.Simple)
            copia.size = sr.size;
        // Colors multiply per channel: white keeps the source color, and (0.5, 0.5, 0.5, 1) halves
        // its RGB.
        copia.color = sr.color * cor;
        copia.sharedMaterial = sr.sharedMaterial;
        copia.sortingLayerID = sr.sortingLayerID;
        copia.sortingOrder = sr.sortingOrder;
        return copia;
    }

    private void MontarNave()
    {
        _nave = new GameObject("BelreRenFila_Espaco")
        {
            layer = 0
        };
        _nave.transform.position = Vector3.zero;

        _naveDoLobby = ChaveDoLobby();
        // The sky root starts inactive. SoOQueSeVe turns it on only while the view is open in
        // space.
        _ceuRaiz = Filho(_nave.transform, "Ceu", Vector3.zero);
        _ceuRaiz.gameObject.SetActive(false);
        _ceus.Clear();

        // O céu de estrelas do próprio lobby, se houver.
        if (LobbyBehaviour.Instance != null)
            foreach (MeshRenderer mr in LobbyBehaviour.Instance.GetComponentsInChildren<MeshRenderer>(false))
                if (mr != null && mr.name == "starfield") _ceuDoLobby = mr;
        _ceuTam.Clear();
        // 170 stars: about 12% large (0.4 to 0.75), the rest 0.1 to 0.34. _ceus and _ceuTam
        // stay index-aligned.
        for (int i = 0; i < 170; i++)
        {
            float tamanho = UnityEngine.Random.value < 0.12f
                ? UnityEngine.Random.Range(0.4f, 0.75f) : UnityEngine.Random.Range(0.1f, 0.34f);
            SpriteRenderer estrela = Peca(_ceuRaiz, ArteDaNave.Brilho(),
                new Vector3(UnityEngine.Random.Range(-95f, 100f), UnityEngine.Random.Range(-55f, 65f), 45f),
                Vector3.one * tamanho,
                Color.Lerp(Color.white, UnityEngine.Random.value < 0.5f ? new Color(0.65f, 0.8f, 1f) : new Color(1f, 0.85f, 0.7f), UnityEngine.Random.value)
                * new Color(1f, 1f, 1f, UnityEngine.Random.Range(0.5f, 1f)));
            estrela.sortingOrder = -30;
            _ceus.Add(estrela.transform);
            _ceuTam.Add(tamanho);
        }
        foreach (float m in new float[] { -4.8f, 4.8f })
            Motor(_ceuRaiz, new Vector3(m, -3.45f, 10.7f), 1f);

        // Os riscos da dobra começam apagados e transparentes.
        _riscosDaDobra.Clear();
        for (int i = 0; i < 80; i++)
        {
            SpriteRenderer sr = Peca(_ceuRaiz, ArteDaNave.Brilho(),
                new Vector3(UnityEngine.Random.Range(-34f, 34f), UnityEngine.Random.Range(-30f, 40f), 43f),
                Vector3.one,
                i % 3 == 0 ? new Color(0.6f, 0.85f, 1f, 0f)
                : i % 3 == 1 ? new Color(1f, 1f, 1f, 0f)
                : new Color(0.8f, 0.7f, 1f, 0f));
            sr.sortingOrder = -25;
            sr.enabled = false;
            _riscosDaDobra.Add(sr);
        }

        _rotuloDaNossa = Filho(_nave.transform, "RotuloNossa", new Vector3(0f, -6.6f, -5f));
        Rotulo(_rotuloDaNossa, Vector3.zero, _modoMenu ? "LOBBY" : "SUA NAVE", Branco);
        // In menu mode the lobby is drawn as a queue-ship hull with a white casing.
        if (_modoMenu)
        {
            Transform casco = Filho(_nave.transform, "LobbyDoMenu", Vector3.zero);
            CascoDaFila(casco, new ModeloDaFrota { Casco = Color.white }, 1f);
        }
        Transform clique = Filho(_nave.transform, "CliqueNossa", new Vector3(0f, 0.6f, 0f));
        AoClicar(clique, new Vector2(11.5f, 10f), NaveDescer);
        MontarJanelaDoMenu();

        // NavesPara ignores its list and always returns 2.
        MontarFila(NavesPara(ListaDaNave()));

        // All map positions are filled before the second loop reads them. SoOQueSeVe also uses
        // _ondeMapa for culling.
        for (int i = 0; i < MapasDaFila.Length; i++) _ondeMapa[i] = MapasDaFila[i].vaga;
        for (int i = 0; i < MapasDaFila.Length; i++)
        {
            (int qual, string nome, Rect lugar, Vector3 onde, string ficha) = MapasDaFila[i];
            // The index is copied into a new variable so each click callback gets its own value
            // and not the shared loop variable.
            int indice = i;
            Transform raizDoMapa = Filho(_nave.transform, "Mapa" + qual, _ondeMapa[i] + new Vector3(0f, 0f, 20f));
            _raizDoMapa[i] = raizDoMapa;
            _mapas[i] = new MapaReal(qual, lugar, raizDoMapa, EscalaDoMapa(i));
            // The click area is the scaled map height, but at least 13 tall. The label sits below
            // max(half that height, 7) plus 0.9. For example, height 20 at scale 0.5 gives cm 10,
            // a click height of 13 and a label at y -7.9.
            float cm = lugar.height * EscalaDoMapa(i);
            AoClicar(raizDoMapa, new Vector2(LarguraDoMapa, Mathf.Max(cm, 13f)),
                () => IrAoMapa(indice));
            Transform rotulo = Filho(raizDoMapa, "Rotulo", new Vector3(0f, -Mathf.Max(cm / 2f, 7f) - 0.9f, -25f));
            Rotulo(rotulo, Vector3.zero, nome, Branco);
            NaOrdem(30, () => { Texto(rotulo, new Vector3(0f, -1.15f, 0f), ficha, 7f, Cinza, TextAlignmentOptions.Center,
                            new Vector2(16f, 1f)).enableWordWrapping = false; });
            _mapas[i].Rotulo = rotulo;
        }

        // The labels are built visible but start hidden.
        _rotuloDaNossa.gameObject.SetActive(false);
        foreach (var mapa in _mapas) mapa.Rotulo.gameObject.SetActive(false);
    }

    private void MontarUi()
    {
        // Any previous UI is destroyed first, so repeated calls do not stack windows.
        if (_ui != null) Destroy(_ui.gameObject);
        // No menu a janela vai na raiz do menu; no lobby, no HUD.
        var hostUi = _modoMenu ? _uiRaizDoMenu
            : DestroyableSingleton<HudManager>.Instance.transform;
        _ui = Filho(hostUi, "Ui", new Vector3(0f, 0f, -30f));
        // The veil is 40x24, fully transparent and drawn at order 590 on the UI layer, so it
        // starts invisible above the other pieces.
        _veu = Peca(_ui, ArteDaNave.Branco(), new Vector3(0f, 0f, 5f), new Vector3(40f, 24f, 1f), new Color(1f, 1f, 1f, 0f));
        _veu.gameObject.layer = _ui.gameObject.layer;
        _veu.sortingOrder = 590;
    }

    /// <summary>
    /// Index 0 is the disc. Any other index uses the queue ship's interior.
    /// </summary>
    private static Vector3 Dentro(int qual) => qual == 0 ? DentroDoOvni : DentroDaFila;

    private static int PorNave => _colunasDaFila * _fileirasDaFila;

    private static void AjustarLotacao(int naFila)
    {
        // Capacity by count of positioned people: up to 40 gives 8x5 = 40 seats, from 41 up to
        // 60 gives 10x6 = 60, and above that 12x10 = 120.
        if (naFila > 40)
        {
            if (naFila > 60)
            {
                _colunasDaFila = 12; _fileirasDaFila = 10; return;
            }
            _colunasDaFila = 10; _fileirasDaFila = 6; return;
        }
        _colunasDaFila = 8; _fileirasDaFila = 5;
    }

    /// <summary>
    /// Ship 0 always uses Modelos[0]. Other ships cycle through the rest: with four models, i = 1,
    /// 2, 3, 4 pick 1, 2, 3, 1. For i &gt; 0 this needs at least two models.
    /// </summary>
    private static ModeloDaFrota ModeloDaNave(int i) => Modelos[i == 0 ? 0 : 1 + (i - 1) % (Modelos.Length - 1)];
    /// <summary>
    /// The disc sits at CasaDoOvni, and every other index gets the same spot at (-17, -0.5, 0).
    /// </summary>
    private static Vector3 LugarDaNave(int i) => i != 0 ? new Vector3(-17f, -0.5f, 0f) : CasaDoOvni;
    private static int NavesPara(FilaApi.Lista l) => 2;

    /// <summary>
    /// Monta a frota: o disco e a nave da fila, por fora e por dentro. Só
    /// refaz quando muda o número de naves, a lotação ou o embarque cheio.
    /// </summary>
    private void MontarFila(int naves)
    {
        FilaApi.Lista lista = ListaDaNave();
        int lotacaoAntes = PorNave;
        // Capacity follows how many rows have a position. Boarding counts as full when more than
        // 15 rows have none.
        AjustarLotacao(lista != null ? lista.Linhas.FindAll(x => x.Posicao.HasValue).Count : 0);
        bool cheio = lista != null && lista.Linhas.FindAll(x => !x.Posicao.HasValue).Count > 15;
        // If the fleet exists and the ship count, boarding state and seat count all match the last
        // build, nothing is rebuilt.
        if (_filaRaiz != null && naves == _navesFeitas && cheio == _embarqueCheio && lotacaoAntes == PorNave)
            return;
        _embarqueCheio = cheio;
        _navesFeitas = naves;

        if (_filaRaiz != null)
        {
            // Targets that are destroyed or belong to the old fleet are dropped, except those with
            // priority 5.
            _alvos.RemoveAll(a => a.T == null || (a.T.IsChildOf(_filaRaiz) && a.Prioridade != 5));
            // Os tripulantes saem antes de a frota velha ser destruída.
            foreach (Tripulante t in _tripulantes.Values)
                if (t.Raiz != null) t.Raiz.SetParent(_nave.transform, true);
            // _filaRaiz is replaced right below, so later code only sees the new fleet.
            Destroy(_filaRaiz.gameObject);
        }
        _titulos.Clear();
        _filaRaiz = Filho(_nave.transform, "Frota", Vector3.zero);

        Transform ovniFora = Filho(_filaRaiz, "OvniFora", LugarDaNave(0));
        ovniFora.localScale = new Vector3(EscOvni, EscOvni, 1f);
        MontarOvni(ovniFora);
        _foraOvni = ovniFora;
        AoClicar(Filho(ovniFora, "Clique", Vector3.zero), new Vector2(22f, 18f), () => IrANave(0));

        Transform filaFora = Filho(_filaRaiz, "FilaFora", LugarDaNave(1));
        filaFora.localScale = new Vector3(EscFila, EscFila, 1f);
        CascoDaFila(filaFora, ModeloDaNave(1), EscalaDaNave);
        _foraFila = filaFora;
        foreach (float m in new float[] { -4.8f, 4.8f })
            Motor(filaFora, new Vector3(m * EscalaDaNave, -8.709999f, 10.6f), 2f);
        PorFora(filaFora, ModeloDaNave(1), 0);
        TetoDaNave(filaFora, EscalaDaNave);
        AoClicar(Filho(filaFora, "Clique", new Vector3(0f, 1.5600001f, 0f)), new Vector2(30f, 26f), () => IrANave(1));

        // Each title entry holds its transform, a null slot and the ship index, 0 for the disc and
        // 1 for the queue ship.
        _titulos.Add((Filho(ovniFora, "Titulo", new Vector3(0f, 11.6f, -6f)), null, 0));
        _titulos.Add((Filho(filaFora, "Titulo", new Vector3(0f, 17.2f, -6f)), null, 1));

        Transform ovniDentro = Filho(_filaRaiz, "OvniDentro", DentroDoOvni);
        FundoDaSala(ovniDentro);
        _salaOvni = ovniDentro;
        Peca(ovniDentro, ArteDoCeu.Ovni(), new Vector3(0f, 0f, LobbyZ), Vector3.one * 24f, Color.white).sortingOrder = 0;
        Peca(ovniDentro, ArteDoCeu.Cupula(), new Vector3(0f, 0f, -4f), Vector3.one * 24f, Color.white).sortingOrder = 4;
        // The disc gets 40 seats when boarding is full and 15 otherwise. LugarDaPessoa receives
        // that total.
        int lugares = cheio ? 40 : 15;
        for (int n = 0; n < lugares; n++)
        {
            (Vector3 onde, float tam) = LugarDaPessoa(true, n, lugares);
            PoltronaEm(ovniDentro, onde, tam, DentroDoOvni, new Color(0.78f, 1f, 0.8f));
        }
        _titulos.Add((Filho(ovniDentro, "Titulo", new Vector3(0f, 5.2f, 4f)), null, 0));

        Transform filaDentro = Filho(_filaRaiz, "FilaDentro", DentroDaFila);
        FundoDaSala(filaDentro);
        _salaFila = filaDentro;
        CascoDaFila(filaDentro, ModeloDaNave(1), EscalaDaNave);
        // The queue ship gets one seat per column-by-row slot, and its layout is passed a total of
        // 0.
        for (int n = 0; n < PorNave; n++)
        {
            (Vector3 onde, float tam) = LugarDaPessoa(false, n, 0);
            PoltronaEm(filaDentro, onde, tam, DentroDaFila, Color.white);
        }
        _titulos.Add((Filho(filaDentro, "Titulo", LetreiroDaNave), null, 1));
    }

    private bool Visto(bool espaco, Vector3 p, float raioX, float raioY)
    {
        // Outside space nothing counts as seen. An object counts as seen when it lies within the
        // camera's half-extent plus its own radius. For example, size 5 and aspect 16/9 give a
        // half-width of 8.89, so with raioX 8 the limit is |dx| < 16.89.
        if (!espaco || _cam == null) return false;
        Vector3 d = p - _cam.transform.position;
        return Math.Abs(d.x) < _cam.orthographicSize * _cam.aspect + raioX
            && Math.Abs(d.y) < _cam.orthographicSize + raioY;
    }

    /// <summary>
    /// Só mexe no active do GameObject quando ele muda de fato.
    /// </summary>
    private static void Ligar(Transform t, bool liga)
    {
        if (t != null && t.gameObject.activeSelf != liga)
            t.gameObject.SetActive(liga);
    }

    /// <summary>
    /// Quem não se vê fica desligado: as naves, o céu, a estação e os mapas
    /// só ficam ativos perto da câmera, e cada sala só com a gente dentro.
    /// </summary>
    private void SoOQueSeVe()
    {
        if (_nave == null || Time.unscaledTime < _proxOlhar) return;
        _proxOlhar = Time.unscaledTime + 0.12f;

        // Space means the view is open, _dentro is below 0 (no room entered) and NaLembranca is
        // off.
        bool espaco = NaveAberta && _dentro < 0 && !NaLembranca;
        // Fora da nave o disco continua ligado enquanto joga ou não voltou para casa.
        bool foraDeCasa = !NaveAberta && (_faseDoOvni == FaseDoOvni.Jogando || (_ovniOnde - CasaDoOvni).sqrMagnitude > 0.05f);
        Ligar(_foraOvni, foraDeCasa || Visto(espaco, _ovniOnde, raioX: 8f, raioY: 8f));
        Ligar(_foraFila, Visto(espaco, LugarDaNave(1), raioX: 9f, raioY: 8f));
        // _dentro 0 shows the disc's room, and 1 shows the queue ship's room.
        Ligar(_salaOvni, NaveAberta && _dentro == 0);
        Ligar(_salaFila, NaveAberta && _dentro == 1);
        Ligar(_estacao, Visto(espaco, LugarDoMenu, raioX: 18f, raioY: 9f));
        Ligar(_ceuRaiz, espaco);
        for (int i = 0; i < _raizDoMapa.Length; i++)
            if (_raizDoMapa[i] != null) Ligar(_raizDoMapa[i], Visto(espaco, _ondeMapa[i], raioX: 17f, raioY: 17f));
    }

    /// <summary>
    /// Fundo escuro com estrelas fixas atrás de uma sala.
    /// </summary>
    private void FundoDaSala(Transform sala)
    {
        // A dark 140x90 backdrop at z 60 and order -60, with 90 stars in front at order -50,
        // spread over 52x32 around the room center and sized 0.1 to 0.3. Separate Sorte01 keys (i,
        // i+100, i+200) drive x, y and size.
        Peca(sala, ArteDaNave.Branco(), new Vector3(0f, 0f, 60f), new Vector3(140f, 90f, 1f), C(0.012f, 0.016f, 0.04f, 1f)).sortingOrder = -60;
        for (int i = 0; i < 90; i++)
            Peca(sala, ArteDaNave.Brilho(),
                new Vector3((Sorte01("sala", i) - 0.5f) * 52f, (Sorte01("sala", i + 100) - 0.5f) * 32f, 58f),
                Vector3.one * Mathf.Lerp(0.1f, 0.3f, Sorte01("sala", i + 200)),
                C(0.9f, 0.95f, 1f, 0.8f)).sortingOrder = -50;
    }

    /// <summary>
    /// Uma poltrona em duas camadas: o assento atrás do boneco e a frente por cima.
    /// </summary>
    private void PoltronaEm(Transform sala, Vector3 onde, float tam, Vector3 centro, Color cor)
    {
        // Seats are placed relative to centro, which works because each room root sits at its
        // center. Both layers are raised 0.06*tam and scaled 1.32*tam, so tam 1 gives a scale of
        // 1.32. The back sits at order 0 and the front at 47.
        Vector3 rel = onde - centro;
        Peca(sala, ArteDaCadeira.Poltrona(false), new Vector3(rel.x, rel.y + 0.06f * tam, rel.z + 0.3f), Vector3.one * 1.32f * tam, cor).sortingOrder = 0;
        Peca(sala, ArteDaCadeira.Poltrona(true), new Vector3(rel.x, rel.y + 0.06f * tam, rel.z - 0.35f), Vector3.one * 1.32f * tam, cor).sortingOrder = 47;
    }
}
