/*
 * Builds clickable buttons by cloning an existing game button, tests the menu and lobby state,
 * formats numbers for pt-BR text, and animates an encounter between a drifting lost figure and a
 * lobby player. Botao gets a template from ModeloDoBotao, strips its anchors and translators, and
 * either resizes the template's sprites or hides them behind a plate. It then rebuilds a single
 * collider and registers the click both on the PassiveButton and in _toques. PassoDoEncontro runs
 * per frame with the weight k produced by Atraido and keeps per-id state in _encontros, drawing
 * halos, a dotted thread and speech bubbles through Falar. It also sets _meuPerdidoPerto, which
 * DesenharBotaoLembrar reads to decide whether to show its button, while LateUpdate runs the exile
 * step and logs only its first failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.Injection;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace GarroTo.Servidor;

internal sealed partial class FilaDaLiveNoJogo : MonoBehaviour
{
    // clona um botão do jogo (do menu quando dá) e o deixa com o tamanho, o rótulo e a ação pedidos
    private void Botao(Transform pai, string rotulo, Vector3 pos, Vector2 tam, Color cor, Action acao, float tamTexto = 1.5f, Color? corTexto = null)
    {
        // The strong color picks the account button as template and any other color picks the quit
        // button.
        bool forte = cor == BotaoForte;
        PassiveButton modelo = ModeloDoBotao(forte, out bool doMenu);
        // Only the two standard colors keep the menu button's own artwork; any other color takes
        // the path that hides every renderer and draws a plate of the requested color, even when a
        // menu template was found.
        if (cor != BotaoForte && cor != BotaoNeutro)
        {
            doMenu = false;
        }
        // With no template at all, nothing is created and the action is never registered.
        if (modelo == null)
        {
            return;
        }

        GameObject botao = UnityEngine.Object.Instantiate(modelo.gameObject, pai);
        botao.name = "BelreRenFila_Botao";
        // The clone stays inactive while it is rebuilt and is switched on only at the end, where a
        // warning is logged if it does not stay on.
        botao.SetActive(false);

        // Anchors and translators are removed at once, so the explicit position and the new label
        // set below are what the clone keeps.
        foreach (AspectPosition ancora in botao.GetComponentsInChildren<AspectPosition>(true))
        {
            UnityEngine.Object.DestroyImmediate(ancora);
        }
        foreach (TextTranslatorTMP tradutor in botao.GetComponentsInChildren<TextTranslatorTMP>(true))
        {
            UnityEngine.Object.DestroyImmediate(tradutor);
        }

        // A clone without any PassiveButton cannot be clicked, so it is destroyed.
        PassiveButton passivo = botao.GetComponent<PassiveButton>() ?? botao.GetComponentInChildren<PassiveButton>(true);
        if (passivo == null)
        {
            UnityEngine.Object.Destroy(botao);
            return;
        }

        botao.layer = pai.gameObject.layer;
        botao.transform.localPosition = pos;
        botao.transform.localRotation = Quaternion.identity;
        botao.transform.localScale = Vector3.one;

        // Only the first TextMeshPro is reused for the label; every other text in the clone is
        // hidden.
        Il2CppArrayBase<TMPro.TextMeshPro> textos = botao.GetComponentsInChildren<TMPro.TextMeshPro>(true);
        TMPro.TextMeshPro texto = textos.Length > 0 ? textos[0] : null;
        for (int n = 1; n < textos.Length; n++)
        {
            textos[n].gameObject.SetActive(false);
        }

        if (doMenu)
        {
            foreach (SpriteRenderer sprite in botao.GetComponentsInChildren<SpriteRenderer>(true))
            {
                // A sprite is hidden when its object name or sprite name contains "icon" or
                // "icone", so the template's icon does not appear next to the new label.
                string nomes = (sprite.name + " " + (sprite.sprite != null ? sprite.sprite.name : "")).ToLowerInvariant();
                if (nomes.Contains("icon") || nomes.Contains("icone"))
                {
                    sprite.enabled = false;
                    continue;
                }

                // sx and sy give the sprite's world scale relative to the button's, floored at
                // 0.0001 so a zero scale cannot divide by zero; for example a sprite at lossy x
                // 0.5 under a button at 1 gives sx 0.5.
                Vector3 escalaDele = sprite.transform.lossyScale;
                Vector3 escalaDoBotao = botao.transform.lossyScale;
                float sx = Math.Max(0.0001f, Math.Abs(escalaDele.x / escalaDoBotao.x));
                float sy = Math.Max(0.0001f, Math.Abs(escalaDele.y / escalaDoBotao.y));
                Vector3 posDele = sprite.transform.localPosition;
                if (sprite.transform != botao.transform)
                {
                    sprite.transform.localPosition = new Vector3(0f, 0f, posDele.z);
                }
                // Sliced or tiled sprites are resized through size in their own units (tam.x 2
                // with sx 0.5 gives 4); simple sprites are scaled instead, so bounds x 1, tam.x 2
                // and button lossy x 1 give localScale.x 2.
                if (sprite.drawMode != SpriteDrawMode.Simple)
                {
                    sprite.size = new Vector2(tam.x / sx, tam.y / sy);
                }
                else if (sprite.sprite != null)
                {
                    Vector3 medida = sprite.sprite.bounds.size;
                    if (medida.x > 0f && medida.y > 0f)
                    {
                        sprite.transform.localScale = new Vector3(
                            tam.x / medida.x / Math.Max(0.0001f, Math.Abs(escalaDoBotao.x)),
                            tam.y / medida.y / Math.Max(0.0001f, Math.Abs(escalaDoBotao.y)),
                            1f);
                    }
                }
                // The artwork draws two steps above the current _ordem, and the menu label below
                // draws at three steps, so the label stays on top.
                sprite.sortingOrder = _ordem + 2;
            }
        }
        else
        {
            // In the non-menu path every inherited renderer is turned off and a plate of the
            // requested color is drawn slightly behind, at z 0.01.
            foreach (Renderer desenho in botao.GetComponentsInChildren<Renderer>(true))
            {
                desenho.enabled = false;
            }
            Placa(botao.transform, "BotaoFundo", new Vector3(0f, 0f, 0.01f), tam, cor);
        }

        // All inherited colliders are disabled so that only one box, sized to tam in world units,
        // receives touches; tam.x 2 under a lossy x of 0.5 gives a local size of 4.
        foreach (Collider2D outro in botao.GetComponentsInChildren<Collider2D>(true))
        {
            outro.enabled = false;
        }
        BoxCollider2D caixa = botao.GetComponent<BoxCollider2D>() ?? botao.AddComponent<BoxCollider2D>();
        caixa.enabled = true;
        Vector3 escala = botao.transform.lossyScale;
        caixa.size = new Vector2(tam.x / Math.Max(0.0001f, Math.Abs(escala.x)), tam.y / Math.Max(0.0001f, Math.Abs(escala.y)));
        caixa.offset = Vector2.zero;
        // The PassiveButton is limited to this box; the ClickMask reset below is wrapped so that a
        // failing setter does not stop the build.
        passivo.Colliders = new Il2CppReferenceArray<Collider2D>(new Collider2D[] { caixa });
        try
        {
            passivo.ClickMask = null;
        }
        catch
        {
        }

        // A fresh event drops any listeners copied from the template.
        passivo.OnClick = new Button.ButtonClickedEvent();
        string nome = rotulo;
        // The action is wrapped by UmDisparo; an exception is logged with the button label, and
        // _olhar is reset only when the action succeeds.
        Action disparo = UmDisparo(() =>
        {
            try
            {
                acao();
                _olhar = 0f;
            }
            catch (Exception ex)
            {
                Log.LogWarning("[fila] clique em " + nome + ": " + ex.GetType().Name + ": " + ex.Message);
            }
        });
        passivo.OnClick.AddListener((Action)(() => disparo()));
        // The same wrapped action is also stored with its box in _toques, next to the OnClick
        // listener.
        _toques.Add((caixa, disparo));

        // The reused label auto-sizes between 0.5 and 1.6 times tamTexto inside a box 0.16
        // narrower and 0.06 shorter than the button.
        if (doMenu && texto != null)
        {
            texto.transform.localPosition = new Vector3(0f, 0f, -0.02f);
            texto.transform.localScale = Vector3.one;
            texto.alignment = TMPro.TextAlignmentOptions.Center;
            texto.enableWordWrapping = false;
            texto.enableAutoSizing = true;
            texto.fontSizeMin = 0.5f;
            texto.fontSizeMax = tamTexto * 1.6f;
            texto.rectTransform.sizeDelta = new Vector2(tam.x - 0.16f, tam.y - 0.06f);
            texto.text = rotulo;
            if (corTexto.HasValue)
            {
                texto.color = corTexto.Value;
            }
            try
            {
                // Wrapped in try because the label may lack a MeshRenderer; the sorting order is
                // simply left unchanged then.
                texto.GetComponent<MeshRenderer>().sortingOrder = _ordem + 3;
            }
            catch
            {
            }
        }
        else
        {
            // Without menu artwork, the template text is hidden and a new label 0.1 narrower than
            // the button is drawn by Texto.
            if (texto != null)
            {
                texto.gameObject.SetActive(false);
            }
            Texto(botao.transform, new Vector3(0f, 0f, -0.01f), rotulo, tamTexto, corTexto ?? Branco, TMPro.TextAlignmentOptions.Center, new Vector2(tam.x - 0.1f, tam.y), true, true);
        }

        botao.SetActive(true);
        // A button that switches itself off here still sits in _toques, but its click will not
        // work, so only a warning is logged.
        if (!botao.activeSelf || !caixa.enabled)
        {
            Log.LogWarning("[fila] o botão \"" + rotulo + "\" se desligou ao ligar (modelo " + modelo.name + "): o toque nele não vai funcionar");
        }
    }

    /// <summary>
    /// Menu buttons come first: it takes the account or the quit button, switching to the other one
    /// when the chosen button is inactive in the hierarchy and the other is active, and sets doMenu
    /// only for these. Otherwise it uses the cached template, then the lobby's EditButton, then the
    /// first active Seguro button that has a text child. Any of these is cached, and the result may
    /// be null.
    /// </summary>
    private PassiveButton ModeloDoBotao(bool forte, out bool doMenu)
    {
        doMenu = false;
        if (_menu != null)
        {
            PassiveButton escolhido = forte ? _menu.myAccountButton : _menu.quitButton;
            if (escolhido == null)
            {
                escolhido = _menu.myAccountButton ?? _menu.quitButton;
            }
            if (escolhido != null && !escolhido.gameObject.activeInHierarchy)
            {
                PassiveButton outro = escolhido == _menu.quitButton ? _menu.myAccountButton : _menu.quitButton;
                if (outro != null && outro.gameObject.activeInHierarchy)
                {
                    escolhido = outro;
                }
            }
            if (escolhido != null)
            {
                doMenu = true;
                return escolhido;
            }
        }

        if (_modeloDoBotao != null)
        {
            return _modeloDoBotao;
        }
        if (DestroyableSingleton<GameStartManager>.InstanceExists && Seguro(DestroyableSingleton<GameStartManager>.Instance.EditButton))
        {
            return _modeloDoBotao = DestroyableSingleton<GameStartManager>.Instance.EditButton;
        }
        foreach (PassiveButton candidato in UnityEngine.Object.FindObjectsOfType<PassiveButton>())
        {
            if (Seguro(candidato) && candidato.gameObject.activeInHierarchy && candidato.GetComponentInChildren<TMPro.TextMeshPro>(true) != null)
            {
                _modeloDoBotao = candidato;
                break;
            }
        }
        return _modeloDoBotao;
    }

    // botão que não pertence a nenhum jogador nem a objeto de rede
    private static bool Seguro(PassiveButton b)
    {
        // It rejects a button that has a PlayerControl or InnerNetObject among its parents or
        // children, including inactive children.
        return b != null
            && b.GetComponentInParent<PlayerControl>() == null
            && b.GetComponentInChildren<PlayerControl>(true) == null
            && b.GetComponentInParent<InnerNet.InnerNetObject>() == null
            && b.GetComponentInChildren<InnerNet.InnerNetObject>(true) == null;
    }

    /// <summary>
    /// Once found, the font is cached for every later call. A font named from "Barlow-SemiBold" is
    /// preferred, then any font in the scene is taken, and the result is null if no text exists
    /// yet.
    /// </summary>
    private static TMPro.TMP_FontAsset Fonte()
    {
        if (_fonte != null)
        {
            return _fonte;
        }
        foreach (TMPro.TextMeshPro t in UnityEngine.Object.FindObjectsOfType<TMPro.TextMeshPro>())
        {
            if (t != null && t.font != null && t.font.name.StartsWith("Barlow-SemiBold", StringComparison.Ordinal))
            {
                _fonte = t.font;
                break;
            }
        }
        if (_fonte == null)
        {
            foreach (TMPro.TextMeshPro t in UnityEngine.Object.FindObjectsOfType<TMPro.TextMeshPro>())
            {
                if (t != null && t.font != null)
                {
                    _fonte = t.font;
                    break;
                }
            }
        }
        return _fonte;
    }

    private static bool NoMenu()
    {
        return SceneManager.GetActiveScene().name == "MainMenu";
    }

    /// <summary>
    /// The start screen counts as free only when the menu is not animating, no sub-screen is
    /// active, the create-game screen is closed and no window sits on top.
    /// </summary>
    private static bool TelaInicial(MainMenuManager m)
    {
        if (m != null && !m.animating && !Ativo(m.gameModeButtons) && !Ativo(m.onlineButtons) && !Ativo(m.enterCodeButtons) && !Ativo(m.creditsScreen) && !Ativo(m.accountButtons))
        {
            if (m.createGameScreen == null || !m.createGameScreen.gameObject.activeInHierarchy)
            {
                return !JanelaPorCima(m);
            }
        }
        return false;
    }

    /// <summary>
    /// It checks the announcement, the named menu windows, the disconnect popup, any generic popup,
    /// an open options menu and any customization menu, in that order, and stops at the first one
    /// found.
    /// </summary>
    private static bool JanelaPorCima(MainMenuManager m)
    {
        if (m.announcementPopUp != null && m.announcementPopUp.gameObject.activeInHierarchy)
        {
            return true;
        }
        foreach (string janela in JanelasDoMenu)
        {
            if (GameObject.Find(janela) != null)
            {
                return true;
            }
        }
        if (DestroyableSingleton<DisconnectPopup>.InstanceExists && DestroyableSingleton<DisconnectPopup>.Instance.gameObject.activeInHierarchy)
        {
            return true;
        }
        if (UnityEngine.Object.FindObjectOfType<GenericPopup>() != null)
        {
            return true;
        }
        OptionsMenuBehaviour opcoes = UnityEngine.Object.FindObjectOfType<OptionsMenuBehaviour>();
        if (opcoes != null && opcoes.IsOpen)
        {
            return true;
        }
        return UnityEngine.Object.FindObjectOfType<PlayerCustomizationMenu>() != null;
    }

    private static bool Ativo(GameObject g)
    {
        return g != null && g.activeInHierarchy;
    }

    private bool MinhaLive(FilaApi.Live l)
    {
        // A null _souDono counts as not owner, and an empty owner id never matches any live.
        return _souDono.GetValueOrDefault() && _dono != null && _dono.Id.Length > 0 && l.Id == _dono.Id;
    }

    private static Bounds? PainelDaDireita(MainMenuManager m)
    {
        if (m == null)
        {
            return null;
        }
        // The right panel counts only when its mask renderer is wider than one world unit;
        // otherwise null is returned.
        if (m.rightPanelMask != null && m.rightPanelMask.GetComponent<Renderer>() is { } desenho && desenho.bounds.size.x > 1f)
        {
            return desenho.bounds;
        }
        return null;
    }

    private static bool MenuLivre()
    {
        if (!NoMenu())
        {
            return false;
        }
        AmongUsClient cliente = AmongUsClient.Instance;
        // The menu is free with no client, or with a client that has no matchmaking mode, has not
        // joined and is not connected.
        return cliente == null
            || (cliente.mode == InnerNet.MatchMakerModes.None && cliente.GameState == InnerNet.InnerNetClient.GameStates.NotJoined && !cliente.AmConnected);
    }

    private static bool NoLobby()
    {
        return AmongUsClient.Instance != null && AmongUsClient.Instance.GameState == InnerNet.InnerNetClient.GameStates.Joined && DestroyableSingleton<GameStartManager>.InstanceExists;
    }

    private static bool SouHostNoLobby()
    {
        return NoLobby() && AmongUsClient.Instance.AmHost;
    }

    // resumo do que está na tela: muda quando algo visível muda
    private static string Assinatura(FilaApi.Live l, FilaApi.Vez v)
    {
        // The live part joins its fields without separators, and the remaining time is divided
        // down to whole seconds, so the signature changes at most once per second from the
        // countdown; PrazoMs 10500 ms ahead gives 10.
        string live = l == null ? "-" : l.Id + l.AoVivo.ToString() + l.NaFila.ToString() + l.EuNaFila.ToString();
        if (v == null)
        {
            return live + "|-|" + (_eu?.TwitchLigada).ToString() + _eu?.TwitchNome;
        }
        long falta = v.PrazoMs.HasValue ? (v.PrazoMs.Value - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) / 1000L : 0L;
        return string.Concat(new[]
        {
            live, "|", v.Estado, v.Vaga, v.Posicao.ToString(), v.Total.ToString(), v.Pontos.ToString(),
            v.Chance.ToString(), v.UltimoGanho, falta.ToString(), (_eu?.TwitchLigada).ToString()
        });
    }

    private static string Porcento(double chance)
    {
        double valor = chance * 100d;
        // Chances of 10% or more, or exactly zero, show whole numbers; smaller ones keep one
        // decimal with a pt-BR comma, so 0.25 gives "25%" and 0.034 gives "3,4%".
        return valor.ToString(chance >= 0.1 || chance == 0d ? "0" : "0.#", CultureInfo.GetCultureInfo("pt-BR")) + "%";
    }

    private static string Pontos(double p)
    {
        // 1 gives "1 ponto" and 2.5 gives "2,5 pontos".
        return p.ToString("0.#", CultureInfo.GetCultureInfo("pt-BR")) + (p == 1d ? " ponto" : " pontos");
    }

    private static string Segundos(double? s)
    {
        if (!s.HasValue)
        {
            return "—";
        }
        return s.Value.ToString("0", CultureInfo.GetCultureInfo("pt-BR")) + " s";
    }

    // pisca a janela do jogo na barra de tarefas
    private static void Piscar()
    {
        try
        {
            // Without a main window handle nothing flashes, and any failure of the native call is
            // swallowed.
            nint janela = Process.GetCurrentProcess().MainWindowHandle;
            if (janela == IntPtr.Zero)
            {
                return;
            }
            InfoDoPiscar info = new InfoDoPiscar
            {
                Tamanho = (uint)Marshal.SizeOf<InfoDoPiscar>(),
                Janela = janela,
                Jeito = 15u,
                Vezes = 0u,
                Intervalo = 0u
            };
            FlashWindowEx(ref info);
        }
        catch
        {
        }
    }

    private static PlayerControl MesmaPessoaNoLobby(FilaApi.Perdido p)
    {
        // It returns the first connected player whose name matches exactly and whose default
        // color, hat, skin and visor match; empty ids count as the named empty pieces.
        foreach (PlayerControl jogador in PlayerControl.AllPlayerControls)
        {
            if (jogador == null || jogador.Data == null || jogador.Data.Disconnected || !string.Equals(jogador.Data.PlayerName, p.Nome, StringComparison.Ordinal))
            {
                continue;
            }
            NetworkedPlayerInfo.PlayerOutfit roupa = jogador.Data.DefaultOutfit;
            if (roupa != null && roupa.ColorId == p.Cor
                && MesmaPeca(roupa.HatId, p.Chapeu, "hat_NoHat")
                && MesmaPeca(roupa.SkinId, p.Roupa, "skin_None")
                && MesmaPeca(roupa.VisorId, p.Visor, "visor_EmptyVisor"))
            {
                return jogador;
            }
        }
        return null;
    }

    private static bool MesmaPeca(string a, string b, string vazia)
    {
        // A null or empty id equals the given empty id, so null and "hat_NoHat" compare as the
        // same hat.
        return (string.IsNullOrEmpty(a) ? vazia : a) == (string.IsNullOrEmpty(b) ? vazia : b);
    }

    // puxa o perdido para a beira do mapa, na altura da pessoa, quanto mais perto ele estiver
    private static Vector2 Atraido(Vector2 onde, PlayerControl pessoa, double hora, out float k)
    {
        // distancia is how far the point lies outside a square of half side 4 centered on (0,
        // 1.5); k is 0 at 11 or more and 1 at 3.5 or less, then smoothed, so distancia 7.25 gives
        // 0.5, which stays 0.5.
        float distancia = Mathf.Max(Math.Abs(onde.x) - 4f, Math.Abs(onde.y - 1.5f) - 4f);
        k = Mathf.Clamp01(Mathf.InverseLerp(11f, 3.5f, distancia));
        k = k * k * (3f - 2f * k);
        if (k <= 0f)
        {
            return onde;
        }
        // The target sits at x ±4.75 on the point's side, hopping up to 0.14 inward during the
        // first 0.5 s of each 2.6 s period, at the person's height plus 0.4, clamped to [-1, 3.6],
        // with a small sway.
        float lado = onde.x < 0f ? -1f : 1f;
        float altura = Mathf.Clamp(pessoa.transform.position.y + 0.4f, -1f, 3.6f);
        float fase = (float)(hora % 2.6);
        float pulo = fase < 0.5f ? Mathf.Abs(Mathf.Sin(fase / 0.5f * 3.1415927f * 2f)) * 0.14f : 0f;
        Vector2 alvo = new Vector2(lado * (4.75f - pulo), altura + Mathf.Sin((float)(hora * 1.3 % 6.2832)) * 0.12f);
        return Vector2.Lerp(onde, alvo, k);
    }

    private void PassoDoEncontro(PerdidoNaTela t, PlayerControl pessoa, float k, double hora)
    {
        string id = t.P.Id;
        // With no person, k under 0.02 or the ship open, the id's encounter and its objects are
        // removed.
        if (pessoa == null || k < 0.02f || NaveAberta)
        {
            if (_encontros.TryGetValue(id, out Encontro velho))
            {
                if (velho.Raiz != null)
                {
                    UnityEngine.Object.Destroy(velho.Raiz.gameObject);
                }
                _encontros.Remove(id);
            }
            return;
        }

        // The encounter is created lazily, and recreated if its root was destroyed, with two halos
        // and 14 thread dots that all start fully transparent.
        if (!_encontros.TryGetValue(id, out Encontro encontro) || encontro.Raiz == null)
        {
            encontro = new Encontro { Raiz = Filho(_raizDosPerdidos, "Encontro", Vector3.zero) };
            encontro.HaloDele = Peca(encontro.Raiz, ArteDaNave.Brilho(), Vector3.zero, Vector3.one * 2.4f, C(0.4f, 0.9f, 1f, 0f));
            encontro.HaloDele.sortingOrder = -2;
            encontro.HaloDela = Peca(encontro.Raiz, ArteDaNave.Brilho(), Vector3.zero, Vector3.one * 1.9f, C(0.4f, 0.9f, 1f, 0f));
            for (int n = 0; n < 14; n++)
            {
                encontro.Fio.Add(Peca(encontro.Raiz, ArteDaNave.Brilho(), Vector3.zero, Vector3.one * 0.16f, C(0.6f, 0.95f, 1f, 0f)));
            }
            _encontros[id] = encontro;
        }

        Vector2 dele = t.Raiz.position;
        Vector2 dela = (Vector2)pessoa.transform.position + new Vector2(0f, 0.15f);
        // pulso swings between 0 and 1 and drives both the halo opacity and the dot size.
        float pulso = 0.5f + 0.5f * Mathf.Sin((float)(hora * 3.1 % 6.2832));

        encontro.HaloDele.transform.position = new Vector3(dele.x, dele.y, 1f);
        encontro.HaloDele.color = C(0.35f, 0.9f, 1f, k * (0.25f + 0.3f * pulso));
        encontro.HaloDela.transform.position = new Vector3(dela.x, dela.y, dela.y / 1000f + 0.02f);
        encontro.HaloDela.sortingOrder = 0;
        encontro.HaloDela.color = C(0.35f, 0.9f, 1f, k * (0.2f + 0.3f * pulso));

        for (int n = 0; n < encontro.Fio.Count; n++)
        {
            // Each dot's fraction o moves with time from him to her and wraps at 1; the thread
            // arches 0.45 high at its middle and the dots fade to nothing at both ends.
            float o = ((n + 0.5f) / encontro.Fio.Count + (float)(hora * 0.22 % 1d)) % 1f;
            Vector2 ponto = Vector2.Lerp(dele, dela, o)
                + new Vector2(0f, Mathf.Sin(o * 3.1415927f) * 0.45f + Mathf.Sin(o * 14f + (float)(hora * 4d % 6.2832)) * 0.06f);
            encontro.Fio[n].transform.position = new Vector3(ponto.x, ponto.y, -2f);
            encontro.Fio[n].color = C(0.6f, 0.95f, 1f, k * k * 0.75f * Mathf.Sin(o * 3.1415927f));
            encontro.Fio[n].transform.localScale = Vector3.one * (0.12f + 0.1f * pulso);
        }

        // Lines follow a 5 s cycle: his from 0 to 2.4 s, hers from 2.6 to 4.8 s, only when k is
        // over 0.85. Both use index q, which advances each cycle and is offset per id by Sorte01.
        long ciclo = (long)Math.Floor(hora / 5d);
        float noCiclo = (float)(hora - ciclo * 5d);
        bool perto = k > 0.85f;
        string falaDele = null;
        string falaDela = null;
        if (perto)
        {
            int q = (int)((ciclo % 1000000L + (long)(Sorte01(id, 31) * 1000f)) % FalasDoPerdido.Length);
            if (noCiclo < 2.4f)
            {
                falaDele = FalasDoPerdido[q];
            }
            if (noCiclo > 2.6f && noCiclo < 4.8f)
            {
                falaDela = FalasDaPessoa[q];
            }
        }
        Falar(encontro.Raiz, ref encontro.FalaDele, ref encontro.TextoDele, falaDele, new Vector3(dele.x, dele.y + 0.95f, -20f), C(0.65f, 0.95f, 1f, 1f));
        Falar(encontro.Raiz, ref encontro.FalaDela, ref encontro.TextoDela, falaDela, new Vector3(dela.x, dela.y + 1.15f, -20f), Color.white);

        // While near, a landing sound plays once per 2.6 s beat, the same period as the hop in
        // Atraido.
        long batida = (long)Math.Floor(hora / 2.6);
        if (perto && batida != encontro.Batida)
        {
            encontro.Batida = batida;
            SomDaNave.Tocar("pouso", 0.18f);
        }
        // It marks this figure as the local one when its partner is the local player or the entry
        // is flagged Eu; DesenharBotaoLembrar reads this mark.
        if (perto && (pessoa == PlayerControl.LocalPlayer || t.P.Eu))
        {
            _meuPerdidoPerto = id;
        }
    }

    // balão de fala: refeito só quando o texto muda, e reposicionado a cada quadro
    private void Falar(Transform raiz, ref Transform fala, ref string feito, string texto, Vector3 onde, Color cor)
    {
        // A bubble is rebuilt only when the text changes; a null text just removes it. Width is
        // 0.5 plus 0.098 per character, so 10 characters give 1.48.
        if (texto != feito)
        {
            Apagar(ref fala);
            feito = texto;
            if (texto == null)
            {
                return;
            }
            Transform nova = Filho(raiz, "Fala", Vector3.zero);
            float larg = 0.5f + texto.Length * 0.098f;
            NaOrdem(380, () =>
            {
                Placa(nova, "Balao", Vector3.zero, new Vector2(larg, 0.42f), new Color(0.04f, 0.06f, 0.1f, 0.88f));
                _ordem = 390;
                Texto(nova, new Vector3(0f, 0f, -0.02f), texto, 1.6f, cor, TMPro.TextAlignmentOptions.Center, new Vector2(larg, 0.36f), true, false).enableWordWrapping = false;
            });
            fala = nova;
        }
        if (fala != null)
        {
            fala.position = onde;
        }
    }

    private void DesenharBotaoLembrar(Transform hud)
    {
        string id = _meuPerdidoPerto;
        // When the lobby is gone, the ship is open, the marked encounter has been removed, a
        // countdown runs or an exile is shown, the mark is cleared and the button hidden.
        if (!NoLobby() || NaveAberta || id == null || !_encontros.ContainsKey(id) || Contando() || ExileController.Instance != null)
        {
            _meuPerdidoPerto = null;
            Sumir(_botaoLembrar);
            return;
        }
        // Refazer returning false means no rebuild is needed this frame.
        if (!Refazer(_botaoLembrar, hud, "BelreRenFila_Lembrar", id))
        {
            return;
        }
        // The click opens the ship and, only if it actually opened, shows the memory for the id
        // captured when the button was built.
        Botao(_botaoLembrar.Raiz.transform, "SOU EU LÁ FORA: LEMBRAR", Vector3.zero, new Vector2(2.7f, 0.46f), new Color(0.36f, 0.22f, 0.62f), () =>
        {
            NaveAbrir();
            if (NaveAberta)
            {
                VerLembranca(id);
            }
        });
        Ancorar(_botaoLembrar.Raiz, AspectPosition.EdgeAlignments.RightTop, new Vector3(1.75f, 1.78f, -40f));
    }

    private void LateUpdate()
    {
        // Only the first exile failure is logged, through _avisouNave, but every failure resets
        // _seraPerdido.
        try
        {
            ExilioSePerdendo();
        }
        catch (Exception ex)
        {
            if (!_avisouNave)
            {
                _avisouNave = true;
                Log.LogWarning("[fila] exílio: " + ex.GetType().Name + ": " + ex.Message);
            }
            _seraPerdido = false;
        }
    }
}
