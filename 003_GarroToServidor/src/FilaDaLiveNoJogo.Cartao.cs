/*
 * Runs the player's side of the live queue and draws its card on the main menu. Each frame
 * EntrarNaVez checks whether the player has been called: it asks the server for a room code, then
 * leaves other rooms, moves to the live's region and joins, with throttles shared through
 * _proxVez. Desenhar decides which panel is visible on the menu or in the HUD. DesenharCartao
 * builds the menu card from _lives, _eu and the owner state, sizes it with LarguraDoCartao and
 * places it with PosicionarCartao. The remaining helpers draw frames, chips, button rows and the
 * deadline bar.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using InnerNet;
using TMPro;
using UnityEngine;

namespace GarroTo.Servidor;

sealed partial class FilaDaLiveNoJogo : MonoBehaviour
{
    /// <summary>
    /// Meant to run repeatedly with an unscaled clock. It works in two phases. With no
    /// _codigoPendente, it asks FilaApi.IrNaVez for the room code, with only one request in flight.
    /// Once a code is held, it steers the client into that room step by step. _proxVez throttles
    /// both phases, and _tentativasDeEntrar counts join attempts per code.
    /// </summary>
    private void EntrarNaVez(float agora)
    {
        AmongUsClient cliente = AmongUsClient.Instance;
        if (cliente == null)
        {
            return;
        }

        if (_codigoPendente != null)
        {
            // A held code expires when its deadline passes or the player is no longer in the
            // "chamado" state. Both cases drop the code and go back to the request phase.
            if (agora > _codigoAte || _eu?.Vez?.Estado != "chamado")
            {
                _codigoPendente = null;
                return;
            }

            int salaPendente = GameCode.GameNameToInt(_codigoPendente);

            if (cliente.GameState == InnerNetClient.GameStates.Ended)
            {
                // A finished match can take a while on the results screen, so the code's deadline
                // is pushed to at least 30 s from now. Acting is throttled to once per second.
                _codigoAte = Math.Max(_codigoAte, agora + 30f);
                if (agora < _proxVez)
                {
                    return;
                }
                _proxVez = agora + 1f;
                EndGameNavigation fimDePartida = FindObjectOfType<EndGameNavigation>();
                // In the live's own room, "play again" keeps the player there. From any other
                // room, the player exits so that the NotJoined branch below can join.
                if (cliente.GameId == salaPendente)
                {
                    if (fimDePartida != null)
                    {
                        Log.LogInfo("[fila] sua vez: fim da partida na sala da live: JOGAR NOVAMENTE");
                        fimDePartida.NextGame();
                    }
                }
                else
                {
                    Log.LogInfo("[fila] sua vez: fim da partida de outra sala: saindo para entrar na da live");
                    cliente.ExitGame(DisconnectReasons.ExitGame);
                }
                return;
            }

            // The client never leaves a match that is still being played. It waits until the match
            // ends.
            if (cliente.GameState == InnerNetClient.GameStates.Started)
            {
                return;
            }

            if (cliente.GameState != InnerNetClient.GameStates.NotJoined)
            {
                // Already in the target room: once fully Joined, the room is remembered in
                // _salaDaLive and the pending state is cleared. While still connecting it does
                // nothing, so a join in progress is not interrupted.
                if (cliente.GameId == salaPendente)
                {
                    if (cliente.GameState == InnerNetClient.GameStates.Joined)
                    {
                        Log.LogInfo("[fila] sua vez: já na sala da live");
                        _salaDaLive = cliente.GameId;
                        _tentativasDeEntrar = 0;
                        _codigoPendente = null;
                    }
                }
                else if (cliente.GameState == InnerNetClient.GameStates.Joined && agora >= _proxVez)
                {
                    _proxVez = agora + 2f;
                    Log.LogInfo("[fila] sua vez: saindo desta sala para entrar na da live");
                    cliente.ExitGame(DisconnectReasons.ExitGame);
                }
                return;
            }

            if (!NoMenu() || agora < _proxVez)
            {
                return;
            }

            // After two joins have started without reaching the room, the code is dropped and a
            // new code is requested 20 s later. For example, attempts 1 and 2 run 6 s apart, and
            // the third pass gives up.
            if (_tentativasDeEntrar >= 2)
            {
                Log.LogInfo("[fila] sua vez: a sala da live recusou 2 vezes; pergunto a vez de novo em 20 s");
                Avisar("A sala da live não deixou entrar agora. O jogo tenta de novo sozinho.");
                _codigoPendente = null;
                _tentativasDeEntrar = 0;
                _proxVez = agora + 20f;
                return;
            }

            // The attempt is counted and the 6 s wait is set before the region switch. A missing
            // region therefore also uses up an attempt and is retried after 6 s.
            _tentativasDeEntrar++;
            _proxVez = agora + 6f;
            if (!IrParaARegiao())
            {
                Avisar("Não achei a região BelreRen BR na lista de servidores.");
                return;
            }

            Log.LogInfo("[fila] sua vez: entrando na sala da live");
            // GameId is set before the join coroutine starts, so later passes compare against the
            // target room.
            cliente.GameId = salaPendente;
            cliente.StartCoroutine(cliente.CoJoinOnlineGameFromCode(salaPendente, true));
            return;
        }

        // Request phase. It needs the "chamado" state, no request in flight, and the throttle to
        // have passed.
        if (_eu?.Vez?.Estado != "chamado" || _pedVez || agora < _proxVez)
        {
            return;
        }
        // Already inside the room recorded as the live's room, so there is no reason to ask again.
        if (_salaDaLive != 0 && cliente.GameId == _salaDaLive && cliente.GameState != InnerNetClient.GameStates.NotJoined)
        {
            return;
        }
        if (cliente.GameState == InnerNetClient.GameStates.Started)
        {
            return;
        }

        // _pedVez blocks duplicate requests until the callback clears it. The 6 s throttle spaces
        // out retries when the server answers with no action.
        _pedVez = true;
        _proxVez = agora + 6f;
        FilaApi.IrNaVez(r =>
        {
            _pedVez = false;
            // A 400 answer shows the server's problem text, if one was sent. Any other non-200
            // code is ignored, and the request is retried once the throttle passes.
            if (r.Codigo == 400)
            {
                if (r.Problema != null)
                {
                    Avisar(r.Problema);
                }
                return;
            }
            if (r.Codigo != 200)
            {
                return;
            }

            (string acao, string codigo) = FilaApi.LerCaminho(r.Corpo);
            if (acao == "entrar" && codigo != null)
            {
                // A new code restarts the attempt count, while the same code keeps it. The code
                // stays valid for 75 s. _proxVez is reset to 0 so the next pass starts joining
                // without waiting.
                if (_codigoPendente != codigo)
                {
                    _tentativasDeEntrar = 0;
                }
                _codigoPendente = codigo;
                _codigoAte = Time.unscaledTime + 75f;
                _proxVez = 0f;
            }
            else if (acao == "redirect")
            {
                Log.LogInfo("[fila] sua vez: o servidor está levando para a sala da live");
                // On "redirect" the server moves the player itself, so the client stays out of the
                // way for 12 s.
                _proxVez = Time.unscaledTime + 12f;
            }
        });
    }

    /// <summary>
    /// Returns true when the current region already has the live's region name. Otherwise it
    /// selects the first available region with that name. It returns false when ServerManager does
    /// not exist, the region list is null, or no entry matches.
    /// </summary>
    private static bool IrParaARegiao()
    {
        if (!DestroyableSingleton<ServerManager>.InstanceExists)
        {
            return false;
        }

        ServerManager servidores = DestroyableSingleton<ServerManager>.Instance;
        if (servidores.CurrentRegion != null && servidores.CurrentRegion.Name == "BelreRen BR")
        {
            return true;
        }

        var regioes = servidores.AvailableRegions;
        if (regioes == null)
        {
            return false;
        }

        for (int i = 0; i < regioes.Length; i++)
        {
            if (regioes[i] != null && regioes[i].Name == "BelreRen BR")
            {
                servidores.SetRegion(regioes[i]);
                return true;
            }
        }
        return false;
    }

    private void Desenhar(float agora)
    {
        // Temporary messages disappear once their own deadlines pass. This happens before anything
        // is drawn, so an expired message is never shown.
        if (agora > _mudancaAte)
        {
            _mudanca = null;
        }
        if (agora > _avisoAte)
        {
            _aviso = null;
        }
        if (NoMenu() && _menu == null)
        {
            _menu = FindObjectOfType<MainMenuManager>();
        }

        if (Carregando())
        {
            DesenharCarregando();
        }
        else
        {
            Sumir(_carregando);
        }

        // Menu path, used only when a MainMenuManager can be found. If on the menu but none exists
        // yet, control falls through to the HUD path. Every menu branch returns, so VoltarParaOFim
        // runs only outside the menu.
        if (NoMenu() && (_menu != null || (_menu = FindObjectOfType<MainMenuManager>()) != null))
        {
            Sumir(_faixa);
            // When the menu is busy, every menu panel is hidden. Any pending two-tap confirmation
            // on the owner button is also cancelled.
            if (!MenuLivre())
            {
                Sumir(_cartao);
                Sumir(_janela);
                Sumir(_criar);
                Sumir(_editor);
                Sumir(_explicacao);
                Sumir(_painelLiveTela);
                _confirmarAte = 0f;
                return;
            }

            MainMenuManager menu = _menu;
            // The game's own font is read once from the account button's label, then kept.
            if (_fonteDoJogo == null && menu.myAccountButton != null)
            {
                TextMeshPro rotulo = menu.myAccountButton.GetComponentInChildren<TextMeshPro>(true);
                if (rotulo != null && rotulo.font != null)
                {
                    _fonteDoJogo = rotulo.font;
                }
            }

            DesenharCriarSala(menu.transform);
            BotoesDoMenuDaLive(menu);

            // The explanation screen hides the card, the window and the live panel, and is drawn
            // on its own.
            if (_explicandoJanelinha)
            {
                Sumir(_cartao);
                Sumir(_janela);
                Sumir(_painelLiveTela);
                DesenharExplicacao(menu.transform);
                return;
            }
            Sumir(_explicacao);

            // The live panel closes itself when the home screen is gone. The 1.5 s grace after
            // opening keeps it from closing during the frames right after it opens.
            if (_painelLive && !TelaInicial(menu) && Time.unscaledTime - _painelAbertoEm > 1.5f)
            {
                _painelLive = false;
            }
            if (_painelLive && !_janelaAberta && TelaInicial(menu))
            {
                Sumir(_cartao);
                Sumir(_janela);
                DesenharPainelLive(menu);
                return;
            }
            Sumir(_painelLiveTela);

            // The create-room screen has priority over the card. Leaving the home screen also
            // closes the queue window.
            if (TelaDeCriar() != null)
            {
                Sumir(_cartao);
                Sumir(_janela);
                return;
            }
            if (!TelaInicial(menu))
            {
                Sumir(_cartao);
                Sumir(_janela);
                _janelaAberta = false;
                return;
            }
            if (_janelaAberta)
            {
                Sumir(_cartao);
                DesenharJanela(menu.transform);
                return;
            }
            Sumir(_janela);
            DesenharCartao(menu.transform);
            return;
        }

        Sumir(_cartao);
        Sumir(_criar);
        Sumir(_editor);
        Sumir(_explicacao);
        Sumir(_painelLiveTela);
        // In a room the HUD carries the banner, the queue button and, if open, the window. Without
        // a HUD all three are hidden.
        if (DestroyableSingleton<HudManager>.InstanceExists)
        {
            Transform hud = DestroyableSingleton<HudManager>.Instance.transform;
            CodigoDoDono();
            DesenharFaixa(hud);
            DesenharBotaoDaFila(hud);
            if (_janelaAberta)
            {
                DesenharJanela(hud);
            }
            else
            {
                Sumir(_janela);
            }
        }
        else
        {
            Sumir(_faixa);
            Sumir(_janela);
            Sumir(_botaoFila);
        }
        VoltarParaOFim();
    }

    private void DesenharCartao(Transform menu)
    {
        // Shows the first open live that is not the player's own. The card stays hidden when there
        // is no such live, no turn and the player is not an owner, or when TemLive() holds.
        FilaApi.Live live = _lives.Find(l => l.Aberta && !MinhaLive(l));
        FilaApi.Vez vez = _eu?.Vez;
        if (live == null && vez == null && !_souDono.GetValueOrDefault())
        {
            Sumir(_cartao);
            return;
        }
        if (TemLive())
        {
            Sumir(_cartao);
            return;
        }

        float largura = LarguraDoCartao();
        // Every value that changes the card's layout or text is joined into one string. When
        // Refazer returns false, nothing below runs. The width uses a fixed format with invariant
        // culture, so the decimal separator does not depend on locale.
        string assinatura = string.Join("|",
            Assinatura(live, vez),
            _souDono.ToString(),
            (_dono?.Aberta).ToString(),
            (_dono?.Total).ToString(),
            (_dono?.Telao != null).ToString(),
            _mudanca,
            _aviso,
            (Time.unscaledTime < _confirmarAte).ToString(),
            largura.ToString("F2", CultureInfo.InvariantCulture));
        if (!Refazer(_cartao, menu, "BelreRenFila_Cartao", assinatura))
        {
            return;
        }

        Transform raiz = _cartao.Raiz.transform;
        string nick = (live?.Nick ?? vez?.Nick ?? "BelreRen").ToUpperInvariant();

        var linhas = new List<(string texto, float tamanho, Color cor)>();
        bool mostrarPosicao = false;
        bool comPrazo = false;
        // Not queued: shows the live's queue size, or "SUA FILA" for an owner with no other live.
        // In that case a second line gives their own queue's state.
        if (vez == null)
        {
            linhas.Add((live != null ? (live.NaFila == 1 ? "1 NA FILA" : live.NaFila + " NA FILA") : "SUA FILA", 3.2f, Branco));
            if (live == null && _souDono.GetValueOrDefault() && _dono != null)
            {
                linhas.Add((_dono.Aberta ? "ABERTA · " + (_dono.Total == 1 ? "1 NA FILA" : _dono.Total + " NA FILA") : "FECHADA", 1.6f, _dono.Aberta ? Verde : Cinza));
            }
        }
        else if (vez.Estado == "chamado")
        {
            linhas.Add(("SUA VEZ!", 4f, Verde));
            linhas.Add(("entra quem chegar primeiro · " + FaltaDaVez(vez) + " s", 1.5f, Branco));
            comPrazo = true;
        }
        else if (vez.Estado == "embarque")
        {
            linhas.Add(("PRÓXIMA PARTIDA!", 3.2f, Ouro));
            linhas.Add((vez.Vaga == "sorteada" ? "você ganhou uma cadeira sorteada" : "o jogo entra sozinho", 1.5f, Branco));
        }
        else if (vez.Estado == "nasala")
        {
            linhas.Add(("NA SALA", 3.2f, Verde));
        }
        else
        {
            mostrarPosicao = true;
        }

        var botoes = new List<(string, bool, Action)>();
        if (live?.Url != null)
        {
            botoes.Add(("ASSISTIR", true, () => Application.OpenURL(live.Url)));
        }
        // Linking Twitch replaces the join or leave button while the account is not linked. So a
        // player in line without a link sees LIGAR TWITCH and no SAIR.
        if (_eu != null && !_eu.TwitchLigada && (live != null || vez != null))
        {
            botoes.Add(("LIGAR TWITCH", true, LigarTwitch));
        }
        else if (vez == null && live != null)
        {
            botoes.Add(("ENTRAR NA FILA", true, () => EntrarNaFila(live.Id)));
        }
        else if (vez != null)
        {
            botoes.Add(("SAIR", false, SairDaFila));
        }
        if (live != null || vez != null)
        {
            botoes.Add(("VER FILA", true, AbrirJanela));
        }

        // Height is the sum of fixed blocks. For example, a called player with two lines, buttons,
        // no warning and no owner row gets 0.73 + 1.05 + 0.55 + 0.24 = 2.57.
        float altura = 0.73f
            + (mostrarPosicao ? 1.2f : linhas.Count == 1 ? 0.75f : 1.05f)
            + (_aviso != null ? 0.3f : 0f)
            + (botoes.Count > 0 ? 0.55f : 0.12f)
            + (_souDono.GetValueOrDefault() && _dono != null ? 0.5f : 0f)
            + (comPrazo ? 0.24f : 0f);
        // The frame is centred at half the height below the root, so the root marks the card's top
        // edge and content is placed at negative y.
        Moldura(raiz, new Vector3(0f, -altura / 2f, 0.03f), new Vector2(largura, altura));

        bool aoVivo = live?.AoVivo ?? false;
        Texto(raiz, new Vector3(0f, -0.28f, 0f), aoVivo ? "● AO VIVO · " + nick : "FILA DA LIVE · " + nick, 2f, aoVivo ? Vermelho : Branco, TextAlignmentOptions.Center, new Vector2(largura - 0.3f, 0.34f), true, true);

        float y = -0.55f;
        if (mostrarPosicao)
        {
            string posicao = vez.Posicao.HasValue ? vez.Posicao.Value + "º" : "—";
            Texto(raiz, new Vector3(-largura / 4f, y - 0.42f, 0f), posicao, 6f, Branco, TextAlignmentOptions.Center, new Vector2(largura / 2f - 0.2f, 0.75f), true, true);

            string mudou = "";
            if (_mudanca != null)
            {
                // The arrow comes from the first character of _mudanca. The step count is |De −
                // Para|: moving from 5 to 3 after a "▲" message shows "NA FILA  ▲ 2" in green. A
                // "▼" is gold, and no change is grey.
                string seta = _mudanca.StartsWith("▲", StringComparison.Ordinal) ? "▲ " : "▼ ";
                string passos = vez.De.HasValue && vez.Para.HasValue ? Math.Abs(vez.De.Value - vez.Para.Value).ToString() : "";
                mudou = seta + passos;
            }
            Color corDaMudanca = mudou.StartsWith("▲", StringComparison.Ordinal) ? Verde : mudou.Length > 0 ? Ouro : Cinza;
            Texto(raiz, new Vector3(-largura / 4f, y - 0.98f, 0f), mudou.Length > 0 ? "NA FILA  " + mudou : "NA FILA", 1.4f, corDaMudanca, TextAlignmentOptions.Center, new Vector2(largura / 2f - 0.2f, 0.24f), true, true);

            // Chips are at most 1.65 wide but shrink to fit the right half of the card.
            float larguraDaFicha = Math.Min(1.65f, largura / 2f - 0.15f);
            Ficha(raiz, new Vector3(largura / 4f, y - 0.32f, 0f), "SORTEADA", Porcento(vez.Chance), Ciano, larguraDaFicha);
            Ficha(raiz, new Vector3(largura / 4f, y - 0.88f, 0f), "PONTOS", vez.Pontos.ToString("0.#", CultureInfo.GetCultureInfo("pt-BR")), Ouro, larguraDaFicha);
            y -= 1.2f;
        }
        else
        {
            foreach (var linha in linhas)
            {
                // Each line's box scales with its font size. Size 4 gives 0.52 tall and moves y
                // down 0.64.
                float alto = linha.tamanho * 0.13f;
                Texto(raiz, new Vector3(0f, y - alto / 2f - 0.05f, 0f), linha.texto, linha.tamanho, linha.cor, TextAlignmentOptions.Center, new Vector2(largura - 0.3f, alto + 0.1f), true, linha.tamanho > 2f);
                y -= alto + 0.12f;
            }
            if (comPrazo)
            {
                BarraDoPrazo(raiz, new Vector3(0f, y - 0.08f, 0f), largura - 0.6f, vez);
                y -= 0.24f;
            }
        }

        if (_aviso != null)
        {
            Texto(raiz, new Vector3(0f, y - 0.14f, 0f), _aviso, 1.3f, Ouro, TextAlignmentOptions.Center, new Vector2(largura - 0.3f, 0.28f), false, false);
            y -= 0.3f;
        }

        // Spacing is applied before the button row even when there are no buttons. This matches
        // the 0.12 the height formula reserves in that case.
        y -= 0.12f;
        if (botoes.Count > 0)
        {
            Fileira(raiz, botoes, y - 0.2f, largura);
            y -= 0.5f;
        }

        if (_souDono.GetValueOrDefault() && _dono != null)
        {
            // The owner button needs two taps. While _confirmarAte is in the future, the label
            // asks for the second tap. The opening action is drawn as the strong button.
            string rotulo = Time.unscaledTime < _confirmarAte
                ? (_dono.Aberta ? "TOQUE DE NOVO: FECHAR" : "TOQUE DE NOVO: ABRIR")
                : (_dono.Aberta ? "FECHAR MINHA FILA" : "ABRIR MINHA FILA");
            var minhaFila = new List<(string, bool, Action)>
            {
                (rotulo, !_dono.Aberta, () => ConfirmarMinhaFila(!_dono.Aberta))
            };
            if (_dono.Telao != null)
            {
                minhaFila.Add(("TELÃO", false, CopiarTelao));
            }
            Fileira(raiz, minhaFila, y - 0.2f, largura);
        }

        PosicionarCartao(largura, altura);
    }

    /// <summary>
    /// The width is recomputed at most once per second and cached in _larguraDoCartao. Without the
    /// right-hand panel or a camera it is 3.7.
    /// </summary>
    private float LarguraDoCartao()
    {
        if (Time.unscaledTime < _olharLarguraEm)
        {
            return _larguraDoCartao;
        }
        _olharLarguraEm = Time.unscaledTime + 1f;

        Camera camera = Camera.main;
        Bounds? painel = _menu != null ? PainelDaDireita(_menu) : null;
        if (!painel.HasValue || camera == null)
        {
            return _larguraDoCartao = 3.7f;
        }

        Bounds direita = painel.Value;
        // The right limit is the panel's right edge or the screen's right edge, whichever is
        // further left, minus a 0.45 margin. For example, a panel spanning x 1 to 6 on a screen
        // ending at 5.5 gives 5.05 − 1.45 = 3.6.
        float limiteDireito = Math.Min(direita.max.x, camera.ViewportToWorldPoint(new Vector3(1f, 0.5f, 0f)).x) - 0.45f;
        float limiteEsquerdo = direita.min.x + 0.45f;
        foreach (PassiveButton botao in _menu.GetComponentsInChildren<PassiveButton>(false))
        {
            if (botao == null || !botao.gameObject.activeInHierarchy)
            {
                continue;
            }
            // Only this mod's other menu buttons narrow the card. The card's own BelreRenFila_
            // parts are skipped so it does not shrink around itself.
            if (!botao.name.StartsWith("BelreRen", StringComparison.Ordinal) || botao.name.StartsWith("BelreRenFila_", StringComparison.Ordinal))
            {
                continue;
            }
            Bounds? contorno = Contorno(botao.gameObject);
            if (!contorno.HasValue)
            {
                continue;
            }
            Bounds caixa = contorno.Value;
            // A button counts only if it overlaps the panel and lies within 1.4 above or below the
            // panel's centre. It then pushes the left limit to 0.25 past its right edge.
            if (direita.Intersects(caixa) && !(caixa.max.y < direita.center.y - 1.4f) && !(caixa.min.y > direita.center.y + 1.4f))
            {
                limiteEsquerdo = Math.Max(limiteEsquerdo, caixa.max.x + 0.25f);
            }
        }
        // The result is clamped to 2.7–3.7. A width under 2.7 is raised to 2.7 even when that is
        // more than the free space.
        return _larguraDoCartao = Math.Max(2.7f, Math.Min(3.7f, limiteDireito - limiteEsquerdo));
    }

    /// <summary>
    /// Merges the bounds of all enabled child sprites that have an image. Returns null when there
    /// are none.
    /// </summary>
    private static Bounds? Contorno(GameObject g)
    {
        Bounds? contorno = null;
        foreach (SpriteRenderer sprite in g.GetComponentsInChildren<SpriteRenderer>(false))
        {
            if (sprite == null || !sprite.enabled || sprite.sprite == null)
            {
                continue;
            }
            if (contorno.HasValue)
            {
                Bounds caixa = contorno.Value;
                caixa.Encapsulate(sprite.bounds);
                contorno = caixa;
            }
            else
            {
                contorno = sprite.bounds;
            }
        }
        return contorno;
    }

    private void PosicionarCartao(float L, float altura)
    {
        Camera camera = Camera.main;
        Bounds? painel = PainelDaDireita(_menu);
        if (!painel.HasValue || camera == null)
        {
            // Without the panel or a camera, the card is anchored to the bottom-right screen
            // corner.
            Ancorar(_cartao.Raiz, AspectPosition.EdgeAlignments.RightBottom, new Vector3(L / 2f + 0.25f, 0.95f, -40f));
            return;
        }

        Bounds direita = painel.Value;
        AspectPosition ancora = _cartao.Raiz.GetComponent<AspectPosition>();
        if (ancora != null)
        {
            // The anchor component is disabled before Destroy. Unity only removes it at the end of
            // the frame, and it must not move the card again before then.
            ancora.enabled = false;
            Destroy(ancora);
        }

        float limiteDireito = Math.Min(direita.max.x, camera.ViewportToWorldPoint(new Vector3(1f, 0.5f, 0f)).x) - 0.45f;
        // The card sits flush with the right limit, but its left edge is never placed left of the
        // panel's margin. When it is too wide, it overflows to the right.
        float x = Math.Max(direita.min.x + 0.45f + L / 2f, limiteDireito - L / 2f);
        Transform raiz = _cartao.Raiz.transform;
        // Depth is set in local space first, then the world position keeps that z. The top edge is
        // placed half the height above the panel centre, so the card is vertically centred on the
        // panel.
        raiz.localPosition = new Vector3(raiz.localPosition.x, raiz.localPosition.y, -40f);
        raiz.position = new Vector3(x, direita.center.y + altura / 2f, raiz.position.z);
    }

    private static long FaltaDaVez(FilaApi.Vez v)
    {
        long? prazo = v?.PrazoMs;
        if (!prazo.HasValue)
        {
            return 0L;
        }
        // Whole seconds left, truncated, never below zero; 12 500 ms gives 12. Without a deadline
        // it is 0. The deadline is on the server's clock.
        return Math.Max(0L, (prazo.Value - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - FilaApi.DiferencaDoServidorMs) / 1000L);
    }

    private static void BarraDoPrazo(Transform r, Vector3 centro, float largura, FilaApi.Vez v)
    {
        // The fill is the remaining share of PrazoDaVezSeg, clamped to 0–1. Because FaltaDaVez
        // returns whole seconds, the bar moves in one-second steps.
        float resta = Mathf.Clamp01(FaltaDaVez(v) / PrazoDaVezSeg);
        Placa(r, "PrazoFundo", centro + new Vector3(0f, 0f, 0.005f), new Vector2(largura, 0.13f), new Color(1f, 1f, 1f, 0.12f));
        if (resta <= 0f)
        {
            return;
        }
        // The fill is at least as wide as it is tall and stays aligned to the left. Above 0.5 it
        // is green, above 0.2 gold, and red below that, so 0.3 shows gold.
        float cheia = Math.Max(0.13f, largura * resta);
        Placa(r, "Prazo", centro + new Vector3(-(largura - cheia) / 2f, 0f, 0f), new Vector2(cheia, 0.13f), resta > 0.5f ? Verde : resta > 0.2f ? Ouro : Vermelho);
    }

    private void Ficha(Transform r, Vector3 pos, string rotulo, string valor, Color cor, float largura = 1.65f)
    {
        // A dark plate sits slightly behind, with a small grey label above a larger coloured
        // value.
        Placa(r, "Ficha", pos + new Vector3(0f, 0f, 0.01f), new Vector2(largura, 0.5f), new Color(0f, 0f, 0f, 0.35f));
        Texto(r, pos + new Vector3(0f, 0.12f, 0f), rotulo, 1.1f, Cinza, TextAlignmentOptions.Center, new Vector2(largura - 0.1f, 0.18f), true, true);
        Texto(r, pos + new Vector3(0f, -0.09f, 0f), valor, 2.4f, cor, TextAlignmentOptions.Center, new Vector2(largura - 0.1f, 0.3f), true, true);
    }

    private void Fileira(Transform r, List<(string, bool, Action)> botoes, float y, float largura)
    {
        if (botoes.Count == 0)
        {
            return;
        }
        // Width is shared equally after 0.15 margins on each side and 0.08 gaps. Three buttons on
        // a 3.7 card are each (3.7 − 0.3 − 0.16) / 3 = 1.08 wide, the first centred at x −1.16.
        float cada = (largura - 0.3f - (botoes.Count - 1) * 0.08f) / botoes.Count;
        for (int i = 0; i < botoes.Count; i++)
        {
            (string texto, bool forte, Action acao) = botoes[i];
            float x = -largura / 2f + 0.15f + cada / 2f + i * (cada + 0.08f);
            Botao(r, texto, new Vector3(x, y, -0.01f), new Vector2(cada, 0.4f), forte ? BotaoForte : BotaoNeutro, acao, 1.5f, null);
        }
    }

    /// <summary>
    /// Borrows the background of the stats popup only when it is drawn in a non-simple mode, so it
    /// can be stretched as a sliced sprite. A failed lookup is not cached and is tried again on the
    /// next call.
    /// </summary>
    private static Sprite MolduraDoJogo()
    {
        if (_molduraDoJogo != null)
        {
            return _molduraDoJogo;
        }
        MainMenuManager menu = FindObjectOfType<MainMenuManager>();
        Transform fundo = menu != null ? menu.transform.Find("StatsPopup/Background") : null;
        SpriteRenderer sprite = fundo != null ? fundo.GetComponent<SpriteRenderer>() : null;
        if (sprite != null && sprite.sprite != null && sprite.drawMode != SpriteDrawMode.Simple)
        {
            _molduraDoJogo = sprite.sprite;
        }
        return _molduraDoJogo;
    }

    private static void Moldura(Transform r, Vector3 pos, Vector2 tam)
    {
        Sprite moldura = MolduraDoJogo();
        if (moldura != null)
        {
            GameObject objeto = new GameObject("BelreRenFila_Moldura") { layer = r.gameObject.layer };
            objeto.transform.SetParent(r, false);
            objeto.transform.localPosition = pos;
            SpriteRenderer sprite = objeto.AddComponent<SpriteRenderer>();
            sprite.sprite = moldura;
            sprite.drawMode = SpriteDrawMode.Sliced;
            sprite.size = tam;
            sprite.sortingOrder = _ordem;
            return;
        }
        // Fallback frame: a light plate 0.08 larger on each side, behind a near-black plate.
        Placa(r, "Borda", pos + new Vector3(0f, 0f, 0.01f), tam + new Vector2(0.16f, 0.16f), new Color(0.8f, 0.82f, 0.85f, 1f));
        Placa(r, "Miolo", pos, tam, new Color(0.02f, 0.02f, 0.03f, 1f));
    }

    /// <summary>
    /// Turns on a black outline and returns the same object so calls can be chained. Any exception
    /// thrown while setting the outline is swallowed, and the text is returned unchanged.
    /// </summary>
    private static TextMeshPro ComContorno(TextMeshPro t)
    {
        try
        {
            if (t != null)
            {
                Material material = t.fontMaterial;
                if (material != null)
                {
                    material.EnableKeyword("OUTLINE_ON");
                }
                t.outlineWidth = 0.22f;
                t.outlineColor = new Color32(0, 0, 0, 255);
            }
        }
        catch
        {
        }
        return t;
    }
}
