using System;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace GarroTo.Servidor;

/// <summary>A live desenhada dentro do jogo: todos da sala numa fila só,
/// cada um na sua cabininha, e o host move pra cima, derruba e manda chamar.</summary>
internal sealed partial class FilaDaLiveNoJogo : MonoBehaviour
{
    private void DesenharCartaoDaNave(float meia, bool dono)
    {
        // Toque num ponto parado do mapa abre o cartão daquele lugar — host ou não dá
        // igual, é só olhar.
        bool mapa = _mapaVisto >= 0 && _viagem >= 1f && _lugar == Lugar.Livre && !NaLembranca;
        Tripulante escolhido = null;
        // No card is shown while a move is pending.
        if (_escolhido != null && _movendo == null)
        {
            _tripulantes.TryGetValue(_escolhido, out escolhido);
        }
        if (NaLembranca)
        {
            Apagar(ref _cartaoNave);
            _cartaoFeito = null;
            return;
        }
        if (_perdidoVisto != null && !mapa && escolhido == null)
        {
            CartaoDoPerdido(meia);
            return;
        }

        if (!mapa && escolhido == null)
        {
            Apagar(ref _cartaoNave);
            _cartaoFeito = null;
            return;
        }

        int atual = MapaDaSala();
        string assinatura = mapa
            ? "m" + _mapaVisto + "|" + atual + SouHostNoLobby()
            : _escolhido + escolhido!.L.Posicao + escolhido.L.Estado
            + escolhido.L.Pontos + escolhido.L.Faltas + escolhido.L.EsperaMin
            + dono + (Time.unscaledTime < _confirmarTirarAte);
        assinatura += meia.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
        if (assinatura == _cartaoFeito && _cartaoNave != null)
        {
            return;
        }
        // Read before Apagar takes the field by ref, so it tells whether a card was showing before
        // this rebuild. Only that case plays the sound and the grow-in.
        bool novo = _cartaoNave == null;
        _cartaoFeito = assinatura;
        Apagar(ref _cartaoNave);
        if (novo)
        {
            // Um som curto, no mesmo tom dos outros — aparecer do nada é de assustar.
            SomDaNave.Tocar("clique", 0.6f);
        }

        NaOrdem(640, () =>
        {
        if (mapa)
        {
            // Todos podem abrir pra olhar; mudar de mapa é do host, que é quem manda na sala.
            var (cod, nomeDoMapa, _, _, _) = MapasDaFila[_mapaVisto];
            _cartaoNave = Filho(_ui, "Cartao", new Vector3(0, -2.2f, -0.1f));
            if (cod == atual)
            {
                Texto(_cartaoNave, Vector3.zero, nomeDoMapa + ": é o mapa desta sala",
                    2.4f, Verde, tam: new Vector2(6f, 0.5f)).enableWordWrapping = false;
            }
            else if (SouHostNoLobby())
            {
                BotaoDaNave(_cartaoNave, "VIAJAR PARA " + nomeDoMapa, Vector3.zero,
                    new Vector2(4.2f, 0.62f), new Color(0.16f, 0.6f, 0.32f),
                    () => EscolherMapa(cod), 2.4f);
            }
            else
            {
                Texto(_cartaoNave, Vector3.zero,
                    "Só o dono da sala escolhe o mapa",
                    2.0f, Branco, tam: new Vector2(7f, 0.4f)).enableWordWrapping = false;
            }
            return;
        }
        FilaApi.Linha f = escolhido.L;
        bool acoes = dono && f.Id != null;
        float L = LarguraDoCracha;
        float A = AlturaDoCracha(escolhido, acoes);
        _cartaoNave = Filho(_ui, "Cartao", LugarDoCartao(escolhido, L, A, meia));
        // On a rebuild of a card that was already showing, the birth time goes far into the past,
        // so the grow-in below starts finished instead of popping again.
        _cartaoNasceu = novo ? _faseDaNave : -9f;
        // A negative colour index falls back to 0, and any index is clamped into the palette.
        Color cor = Palette.PlayerColors[Mathf.Clamp(f.Cor >= 0 ? f.Cor : 0,
            0, Palette.PlayerColors.Length - 1)];

        // Bonequinho de rosto + nome em cima: o cartão conta quem é, não só o número.
        Moldura(_cartaoNave, new Vector3(0, 0, 0.02f), new Vector2(L, A));
        float borda = A / 2f;
        _ordem = 650;
        Placa(_cartaoNave, "Faixa", new Vector3(0, borda - 0.62f, 0), new Vector2(L - 0.3f, 0.95f),
            new Color(cor.r * 0.55f, cor.g * 0.55f, cor.b * 0.55f));
        Placa(_cartaoNave, "Retrato", new Vector3(-L / 2 + 0.68f, borda - 0.62f, 0),
            new Vector2(0.88f, 0.88f), new Color(0.05f, 0.06f, 0.1f));
        _ordem = 660;
        Boneco(_cartaoNave, new Vector3(-L / 2 + 0.68f, borda - 0.64f, -0.01f), f, 0.33f);
        _ordem = 720;
        Texto(_cartaoNave, new Vector3(0.5f, borda - 0.47f, 0), f.Nome, 2.9f,
            Branco, TMPro.TextAlignmentOptions.Left, new Vector2(L - 1.55f, 0.4f), true, true).enableWordWrapping = false;
        string estado = f.Estado == "chamado" ? "ENTRANDO AGORA"
            : f.Estado == "embarque" ? "JOGA A PRÓXIMA"
            : f.Posicao + "º DA FILA";
        Texto(_cartaoNave, new Vector3(0.5f, borda - 0.83f, 0), (f.Vaga == "sorteada" ? "★ " : "") + estado,
            1.7f, f.Estado == "chamado" ? Verde : Ouro, TMPro.TextAlignmentOptions.Left,
            new Vector2(L - 1.55f, 0.28f), true, false).enableWordWrapping = false;

        // Espera, pontos e faltas: de relance, sem abrir aba nenhuma. Três caixinhas
        // iguais e estreitas, os valores em cima e os rótulos embaixo.
        if (!acoes && f.EsperaMin == null)
        {
            return;
        }
        float faixa = borda - 1.45f;
        float X = (L - 0.5f) / 3f;
        string esperaTxt = f.EsperaMin == null
            ? "—"
            : f.EsperaMin >= 60
                ? f.EsperaMin / 60 + "h" + (f.EsperaMin.Value % 60).ToString("00")
                : f.EsperaMin + " min";
        (string rotulo, string valor, Color cor)[] itens =
        {
            ("ESPERA", esperaTxt, Ciano),
            (f.Sub ? "PONTOS · SUB" : "PONTOS",
                (f.Pontos ?? 0).ToString("0.#", System.Globalization.CultureInfo.GetCultureInfo("pt-BR")), Ouro),
            ("FALTAS", (f.Faltas ?? 0).ToString(),
                (f.Faltas ?? 0) > 0 ? Vermelho : Branco),
        };
        for (int i = 0; i < 3; i++)
        {
            // For i = 0, 1, 2 this gives -(X+0.04), 0 and X+0.04: three boxes centred on the card.
            float ox = (i - 1) * (X + 0.04f);
            _ordem = 650;
            Placa(_cartaoNave, "Ficha", new Vector3(ox, faixa, 0), new Vector2(X - 0.04f, 0.56f), FundoClaro);
            _ordem = 720;
            Texto(_cartaoNave, new Vector3(ox, faixa + 0.09f, 0), itens[i].valor,
                2.2f, itens[i].cor, tam: new Vector2(X - 0.15f, 0.3f)).enableWordWrapping = false;
            Texto(_cartaoNave, new Vector3(ox, faixa - 0.16f, 0), itens[i].rotulo,
                1.05f, Cinza, tam: new Vector2(X - 0.12f, 0.2f)).enableWordWrapping = false;
        }
        faixa -= 0.62f;
        if (!acoes)
        {
            return;
        }

        _ordem = 700;
        // Copied here so the button lambdas keep the person shown at draw time, even if _escolhido
        // changes before the tap.
        string nome = _escolhido;
        if (f.Posicao != null)
        {
            int pos = f.Posicao.Value;
            BotaoDaNave(_cartaoNave, "CHAMAR AGORA", new Vector3(0, faixa, 0),
                new Vector2(L - 0.4f, 0.46f), new Color(0.13f, 0.62f, 0.32f),
                () => MexerNaPessoa(nome, "chamar", 0), 2.0f);
            faixa -= 0.52f;
            // SUBIR never goes above position 1. DESCER has no upper bound here.
            BotaoDaNave(_cartaoNave, "SUBIR", new Vector3(-X - 0.04f, faixa, 0),
                new Vector2(X - 0.06f, 0.4f), BotaoNeutro,
                () => MexerNaPessoa(nome, "mover", Math.Max(1, pos - 1)), 1.6f);
            BotaoDaNave(_cartaoNave, "DESCER", new Vector3(0, faixa, 0),
                new Vector2(X - 0.06f, 0.4f), BotaoNeutro,
                () => MexerNaPessoa(nome, "mover", pos + 1), 1.6f);
            BotaoDaNave(_cartaoNave, "MOVER", new Vector3(X + 0.04f, faixa, 0),
                new Vector2(X - 0.06f, 0.4f), BotaoNeutro,
                () => { _movendo = nome; _cartaoFeito = null; Apagar(ref _cartaoNave); }, 1.6f);
            faixa -= 0.48f;
        }
        // Confirmar toda vez era burocracia: a primeira vez ARMA o botão e só o
        // segundo toque tira da fila.
        BotaoDaNave(_cartaoNave, Time.unscaledTime < _confirmarTirarAte ? "CLIQUE DE NOVO" : "TIRAR DA FILA",
            new Vector3(0, faixa, 0), new Vector2(L - 0.4f, 0.4f), BotaoForte, () =>
            {
                // The second tap within the window removes the person and disarms. The first only
                // arms it, and the signature change redraws the label.
                if (Time.unscaledTime < _confirmarTirarAte)
                {
                    _confirmarTirarAte = 0f;
                    MexerNaPessoa(nome, "tirar", 0);
                }
                else
                {
                    // Arma por quatro segundos; o cartão continua aberto.
                    _confirmarTirarAte = Time.unscaledTime + 4f;
                }
                _proxNave = 0f;
            }, 1.7f);
        });
    }

    /// <summary>Altura do cartão conforme o que tem nele: com ações, só com a espera,
    /// ou só o nome.</summary>
    private static float AlturaDoCracha(Tripulante t, bool acoes)
    {
        if (acoes)
        {
            // A card for someone with no queue position has no move buttons, so it is shorter.
            return t.L.Posicao == null ? 2.5f : 3.5f;
        }
        if (t.L.EsperaMin == null)
        {
            return 1.3f;
        }
        return 2f;
    }

    /// <summary>Ao lado do cracha — sem isso o próprio cartão esconde o cara, o que é
    /// o contrário de pra que ele serve. Fica sempre dentro da tela.</summary>
    private UnityEngine.Vector3 LugarDoCartao(Tripulante t, float L, float A, float meia)
    {
        // Maps the person's viewport position into UI space: half-height 3, half-width meia.
        Vector3 vp = _cam.WorldToViewportPoint(t.Raiz.position);
        float x = (vp.x - 0.5f) * 2f * meia;
        float y = (vp.y - 0.5f) * 2f * 3f;
        // The gap shrinks as the world camera zooms out: at size 3 it is 0.55, at size 6 it is
        // 0.275.
        float folga = 3f / _cam.orthographicSize * 0.55f;
        // The card is pushed toward the screen centre, to the side of the person, so it never
        // covers them.
        x += (x > 0 ? -1 : 1) * (L / 2f + folga + 0.15f);
        // The clamps keep the whole card on screen: horizontally 0.1 inside the edges, vertically
        // between -2.9 and 1.8.
        return new Vector3(
            Mathf.Clamp(x, -meia + L / 2f + 0.1f, meia - L / 2f - 0.1f),
            Mathf.Clamp(y, -2.9f + A / 2f, 1.8f - A / 2f),
            -0.1f);
    }

    /// <summary>Teclas, joystick, roda, pinça e arrasto andam e aproximam a câmera;
    /// o clique aciona o alvo debaixo do ponteiro.</summary>
    private void EntradaDaNave(float dt)
    {
        bool livre = _lugar == Lugar.Livre && !_partindo && _voo >= 1f && !NaLembranca;
        // ESC volta coisa por coisa: o cartão, a rota e por fim desce da nave.
        if (livre && Input.GetKeyDown(KeyCode.Escape))
        {
            if (_escolhido != null || _movendo != null || _perdidoVisto != null)
            {
                FecharCartaoDaNave();
            }
            else if (_rotaDe != null)
            {
                _rotaDe = null;
            }
            else
            {
                NaveDescer();
            }
            // If that ESC closed the ship, nothing else this frame may touch it.
            if (!NaveAberta)
            {
                return;
            }
        }
        Vector2 olhar = Vector2.zero;
        if (_modoMenu)
        {
            // No menu escuta as teclas direto: WASD e setas.
            if (Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.LeftArrow)) olhar.x -= 1;
            if (Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.RightArrow)) olhar.x += 1;
            if (Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.DownArrow)) olhar.y -= 1;
            if (Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.UpArrow)) olhar.y += 1;
        }
        else
        {
            try
            {
                HudManager hud = HudManager.Instance;
                if (hud?.joystick != null)
                {
                    olhar = hud.joystick.DeltaL;
                }
            }
            catch { }
        }
        if (livre && olhar.sqrMagnitude > 0.01f)
        {
            // Input during the last 65% of a trip skips the rest of it. Earlier input is ignored.
            if (_viagem < 1f && _viagem > 0.35f)
            {
                _viagem = 1f;
            }
            // Olhando outra coisa, o aviso vai embora.
            if (_perdidoVisto != null)
            {
                FecharCartaoDaNave();
            }
            if (_viagem >= 1f)
            {
                // Pan speed scales with zoom, so the screen moves at the same rate at any size.
                Andar(olhar * dt * _cam.orthographicSize * 1.5f);
                if (MapaPerto() != _mapaVisto)
                {
                    // Moving off the viewed map drops its card.
                    _mapaVisto = -1;
                }
            }
        }
        float roda = Input.mouseScrollDelta.y;
        if (livre && _viagem >= 1f && Math.Abs(roda) > 0.01f)
        {
            // One notch up gives 0.88, so the size shrinks 12% and the view gets closer. One notch
            // down gives about 1.136.
            Zoom(Mathf.Pow(0.88f, roda), Input.mousePosition);   // movimento PRA CIMA = mais perto
        }
        // Dois dedos: aproxima e afasta o que o dedo está olhando.
        if (livre && _viagem >= 1f && Input.touchCount == 2)
        {
            Vector2 t0 = Input.GetTouch(0).position;
            Vector2 t1 = Input.GetTouch(1).position;
            float distancia = (t0 - t1).magnitude;
            // The first two-finger frame only records the distance. After that the factor is
            // previous over current, so spreading from 100 to 120 px gives 0.83 and zooms in.
            if (_pinca > 1f && distancia > 1f)
            {
                Zoom(_pinca / distancia, (t0 + t1) / 2f);
            }
            _pinca = distancia;
            // Clearing the press here means lifting the fingers after a pinch never counts as a
            // click or drag end.
            _apertado = false;
            return;   // dois dedos não viram arrasto nem toque nenhum
        }
        _pinca = 0f;

        // O cartão acompanha a pessoa escolhida.
        if (_cartaoNave != null && _escolhido != null
            && _tripulantes.TryGetValue(_escolhido, out Tripulante? escolhido) && escolhido.Raiz != null)
        {
            UnityEngine.Camera? camHud = CamDoHud();
            // The UI half-width is 3 × aspect, for example about 5.33 at 16:9.
            float meiaV = 3f * ((camHud != null ? camHud : _cam).aspect);
            Vector3 lugar = LugarDoCartao(escolhido, LarguraDoCracha,
                AlturaDoCracha(escolhido, _souDono == true && escolhido.L.Id != null), meiaV);
            _cartaoNave.localPosition = lugar;
            // Estufa até o tamanho cheio, no mesmo relógio que faz a nave girar.
            float e = Mathf.Clamp01((_faseDaNave - _cartaoNasceu) / 0.28f) - 1f;
            _cartaoNave.localScale = Vector3.one
                * Mathf.Max(0.05f, 1f + 2.2f * e * e * e + 1.2f * e * e);
        }

        bool tocando = Input.touchCount > 0;
        Vector2 ponteiro = tocando ? Input.GetTouch(0).position : (Vector2)Input.mousePosition;
        bool apertou = tocando
            ? Input.GetTouch(0).phase != UnityEngine.TouchPhase.Ended
              && Input.GetTouch(0).phase != UnityEngine.TouchPhase.Canceled
            : Input.GetMouseButton(0);
        if (NaLembranca && Input.GetKeyDown(KeyCode.Escape))
        {
            // Com a lembrança aberta o ESC é pra ela.
            FecharLembranca(true);
            return;
        }
        bool clicavel = NaLembranca && _lugar == Lugar.Livre;
        // With the memory view open, only screen targets are tested.
        AlvoDoClique? alvo = livre || clicavel ? AlvoEm(ponteiro, clicavel) : null;
        if (alvo != _sobre)
        {
            // Um tic baixinho quando o ponteiro pousa num alvo de verdade.
            // No celular não toca: toque não passa por cima, acerta ou erra do nada.
            _sobre = alvo;
            if (alvo != null && alvo.Prioridade > 1 && !tocando)
            {
                SomDaNave.Tocar("passou", 0.35f);
            }
        }
        if (apertou && !_apertado)
        {
            _apertado = true;
            _arrastou = false;
            // Recorded at press time; it decides later whether a drag pans and whether world
            // targets may fire.
            _naTela = BotaoDoJogoEm(ponteiro);
            _ultimoPonto = _apertouEm = ponteiro;
        }
        else if (apertou)
        {
            // Passou de um pedacinho da tela, é arrasto e não clique.
            if ((ponteiro - _apertouEm).magnitude > Screen.height * 0.02f)
            {
                _arrastou = true;
            }
            // Panning happens only for a real drag that started off the game's buttons, with the
            // view free, travel finished and no stick input. Otherwise only the last point is
            // tracked.
            if (!(_arrastou && !_naTela) || !livre || _viagem < 1f || olhar.sqrMagnitude >= 0.01f)
            {
                _ultimoPonto = ponteiro;
                return;
            }
            // Converts pixels to world units: 2 × orthographicSize / screen height. At size 3 and
            // 1080 px, one pixel is about 0.0056 units. Math.Max guards a zero height.
            Andar((_ultimoPonto - ponteiro) * (2 * _cam.orthographicSize / Math.Max(1, Screen.height)));
            _ultimoPonto = ponteiro;
        }
        else if (_apertado)
        {
            _apertado = false;
            if (_arrastou || (!livre && !clicavel))
            {
                return;
            }
            // Uses the last tracked point, not the release position.
            AlvoDoClique? hit = AlvoEm(_ultimoPonto, clicavel);
            if (clicavel)
            {
                hit?.Acao();
                return;
            }
            // Screen targets fire even when the press began over one of the game's own buttons.
            // World targets fire only when it did not, so a tap on the game's UI never also hits
            // the map behind it.
            if (hit != null && (hit.Tela || !_naTela))
            {
                hit.Acao();
                return;
            }
            // Toque fora de qualquer botão fecha o cartão aberto.
            if ((_escolhido != null || _perdidoVisto != null) && !_naTela)
            {
                FecharCartaoDaNave();
            }
        }
    }

    private void Andar(Vector2 quanto)
    {
        Vector3 p = _cam.transform.position;
        // Inside a cabin, the camera stays within a box around it: 9 left or right, 6 down, 8 up.
        if (_dentro >= 0)
        {
            // Perto da cabine escolhida, não saio da sala dela.
            Vector3 d = Dentro(_dentro);
            p.x = Mathf.Clamp(p.x + quanto.x, d.x - 9f, d.x + 9f);
            p.y = Mathf.Clamp(p.y + quanto.y, d.y - 6f, d.y + 8f);
            _cam.transform.position = p;
            return;
        }
        // Outside, x is held to -98..78 and y to -110..52.
        p.x = Mathf.Clamp(p.x + quanto.x, -56f - 42f, 36f + 42f);
        p.y = Mathf.Clamp(p.y + quanto.y, -110f, 52f);
        _cam.transform.position = p;
    }

    /// <summary>O mapa da fila bem em frente à câmera, ou -1 quando não há nenhum
    /// perto o bastante.</summary>
    private int MapaPerto()
    {
        // Returns -1 when zoomed out past size 10 or inside a cabin.
        if (_cam == null || _dentro >= 0 || _cam.orthographicSize > 10f)
        {
            return -1;   // dentro de uma cabine a gente está vendo a sala dela
        }
        for (int i = 0; i < MapasDaFila.Length; i++)
        {
            if (_mapas[i] == null)
            {
                continue;
            }
            Vector2 d = _cam.transform.position - _ondeMapa[i];
            // A map counts as in front within 7.84 horizontally, and vertically within 58% of its
            // scaled height, but never less than 5.
            if (Math.Abs(d.x) < 7.84f
                && Math.Abs(d.y) < Mathf.Max(5f, MapasDaFila[i].lugar.height * EscalaDoMapa(i) * 0.58f))
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>Zoom em direção ao ponteiro, NOS DOIS sentidos.</summary>
    private void Zoom(float fator, Vector3 ponteiro)
    {
        if (_dentro >= 0)
        {
            // Afastar demais de dentro da cabine sai dela.
            float antes = _cam.orthographicSize;
            float passo = Mathf.Clamp(antes * fator, 1.2f, 11f);
            // The clamp keeps size between 1.2 and 11. Zooming out past 9.6 (3 × 3.2) inside a
            // cabin leaves it instead of widening further.
            if (fator > 1f && passo > 3f * 3.2f)
            {
                SairDaNave(8f, 0.9f);
                return;
            }
            Vector3 eixo = _cam.ScreenToViewportPoint(ponteiro);
            // Moves the camera by the pointer's offset from centre times the size change, so the
            // point under the pointer stays put. For example, with the pointer at the right edge,
            // aspect 1.78 and a size change from 5 to 4.4, the camera moves 0.5 × 1.78 × 2 × 0.6 ≈
            // 1.07.
            Andar(new Vector2((eixo.x - 0.5f) * _cam.aspect, eixo.y - 0.5f) * 2f * (antes - passo));
            _cam.orthographicSize = passo;
            return;
        }
        // Aproximando bem de perto de uma porta da nave, entra nela.
        if (fator < 1f && _cam.orthographicSize < 4.2f)
        {
            for (int h = 0; h < 2; h++)
            {
                if (((Vector2)(_cam.transform.position - PortaDaNave(h))).magnitude
                    < (h == 0 ? 3.4f : 3.6f))
                {
                    IrANave(h);
                    return;
                }
            }
        }
        float antes2 = _cam.orthographicSize;
        float passo2 = antes2 * fator;
        // Mapa na frente: o zoom pra dentro para na escala dele.
        int mapaAgora = MapaPerto();
        // Near a map, zooming in stops at that map's scale; elsewhere the floor is 1.8 and the
        // ceiling is 56.
        float minimo = mapaAgora >= 0 ? 3f * EscalaDoMapa(mapaAgora) : 1.8f;
        float proximo = Mathf.Clamp(passo2, minimo, 56f);
        Vector3 ze = _cam.ScreenToViewportPoint(ponteiro);
        Andar(new Vector2((ze.x - 0.5f) * _cam.aspect, ze.y - 0.5f) * 2f * (antes2 - proximo));
        _cam.orthographicSize = proximo;
        // Aproximando de volta perto do próprio jogador, desce da nave.
        if (!_modoMenu && proximo <= _alturaAntes && fator < 1f
            && ((Vector2)(_cam.transform.position - PlayerControl.LocalPlayer.transform.position)).magnitude < 3f)
        {
            NaveDescer();
        }
    }

    /// <summary>Se há um botão do próprio jogo, na camada da interface, debaixo do
    /// ponto da tela.</summary>
    private bool BotaoDoJogoEm(Vector2 tela)
    {
        UnityEngine.Camera? cam = CamDoHud();
        if (cam == null)
        {
            return false;
        }
        // For an orthographic camera, z does not change x and y.
        Vector3 mundo = cam.ScreenToWorldPoint(new Vector3(tela.x, tela.y, LobbyZ));
        // Mask 32 is layer 5, Unity's UI layer.
        foreach (Collider2D hit in Physics2D.OverlapPointAll(new Vector2(mundo.x, mundo.y), 32))
        {
            if (hit != null && hit.GetComponent<PassiveButton>() != null)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>O alvo clicável debaixo do ponto da tela: cada alvo é o retângulo do
    /// objeto na escala do momento. Ganha a maior prioridade; no empate, o mais perto
    /// do centro. Alvos de tela são medidos pela câmera do HUD.</summary>
    private AlvoDoClique? AlvoEm(Vector2 tela, bool soTela = false)
    {
        UnityEngine.Camera? camHud = CamDoHud();
        Vector2 noMundo = _cam.ScreenToWorldPoint(new Vector3(tela.x, tela.y, LobbyZ));
        Vector2 naTela = camHud != null
            ? (Vector2)camHud.ScreenToWorldPoint(new Vector3(tela.x, tela.y, LobbyZ))
            : noMundo;
        AlvoDoClique? melhor = null;
        float perto = 999f;
        // Walks backwards so RemoveAt does not skip the next entry. Targets whose object is gone
        // are pruned here.
        for (int i = _alvos.Count - 1; i >= 0; i--)
        {
            AlvoDoClique alvo = _alvos[i];
            if (alvo.T == null)
            {
                _alvos.RemoveAt(i);
                continue;
            }
            if (soTela && !alvo.Tela)
            {
                continue;
            }
            // Lower priority never beats a match already found. Higher priority replaces it
            // regardless of distance. Among equal priority, the one nearest its centre wins.
            if (melhor != null && alvo.Prioridade < melhor.Prioridade)
            {
                continue;
            }
            Vector3 escala = alvo.T.lossyScale;
            Vector2 d = (alvo.Tela ? naTela : noMundo) - (Vector2)alvo.T.position - alvo.Desvio;
            // lossyScale is used so the hit box follows the current scale, including the card's
            // grow-in.
            if (Math.Abs(d.x) > alvo.Tam.x * Math.Abs(escala.x) / 2f
                || Math.Abs(d.y) > alvo.Tam.y * Math.Abs(escala.y) / 2f)
            {
                continue;
            }
            if (melhor == null || alvo.Prioridade != melhor.Prioridade || d.sqrMagnitude < perto)
            {
                melhor = alvo;
                perto = d.sqrMagnitude;
            }
        }
        return melhor;
    }

    /// <summary>O lobby de verdade: o da sala, se existir; senão o molde já guardado,
    /// ou o que o cliente do jogo tem entre os objetos que sabe criar.</summary>
    private static UnityEngine.Transform? OrigemDoLobby()
    {
        if (LobbyBehaviour.Instance != null)
        {
            return LobbyBehaviour.Instance.transform;
        }
        if (_moldeDoLobby != null)
        {
            return _moldeDoLobby;
        }
        AmongUsClient cliente = AmongUsClient.Instance;
        if (cliente != null && cliente.NonAddressableSpawnableObjects != null)
        {
            foreach (InnerNet.InnerNetObject obj in cliente.NonAddressableSpawnableObjects)
            {
                if (obj == null)
                {
                    continue;
                }
                // TryCast checks the IL2CPP object's real type before use.
                LobbyBehaviour? lobby = obj.TryCast<LobbyBehaviour>();
                if (lobby != null)
                {
                    // Cached, so later calls skip the scan.
                    return _moldeDoLobby = lobby.transform;
                }
            }
        }
        return null;
    }

    /// <summary>Os desenhos do lobby emprestado que estão de fato à mostra: ligados,
    /// com desenho, e sem nenhum pai desativado.</summary>
    private static System.Collections.Generic.List<UnityEngine.SpriteRenderer> DesenhosDoLobby()
    {
        var todos = new System.Collections.Generic.List<UnityEngine.SpriteRenderer>();
        UnityEngine.Transform? lobby = OrigemDoLobby();
        if (lobby == null)
        {
            return todos;
        }
        foreach (UnityEngine.SpriteRenderer sr in lobby.GetComponentsInChildren<UnityEngine.SpriteRenderer>(true))
        {
            if (sr == null || sr.sprite == null || !sr.enabled)
            {
                continue;
            }
            bool ligado = true;
            // Walks up to, but not including, the lobby root, so the root's own active state is
            // not checked.
            for (UnityEngine.Transform cur = sr.transform;
                ligado && cur != null && cur != lobby.transform; cur = cur.parent)
            {
                ligado = cur.gameObject.activeSelf;
            }
            if (ligado)
            {
                todos.Add(sr);
            }
        }
        return todos;
    }

    /// <summary>No menu principal não há câmera do jogo: cria a do mundo e a da
    /// interface, e esconde tudo que estiver desenhado ou clicável fora da nave.</summary>
    private bool AbrirNoMenu()
    {
        // Opens only on the main menu, with a menu present and some lobby to borrow.
        if (!NoMenu() || _menu == null || OrigemDoLobby() == null)
        {
            return false;
        }
        _modoMenu = true;
        _camerasDoMenu = new GameObject("BelreRenFila_CamerasDoMenu");

        GameObject mundo = new GameObject("Mundo");
        mundo.transform.SetParent(_camerasDoMenu.transform, false);
        mundo.transform.position = new Vector3(0f, 0f, -30f);
        _cam = mundo.AddComponent<UnityEngine.Camera>();
        _cam.orthographic = true;
        _cam.orthographicSize = 3f;
        // Mask 1 draws only the Default layer.
        _cam.cullingMask = 1;
        _cam.clearFlags = CameraClearFlags.SolidColor;
        _cam.backgroundColor = new Color(0.01f, 0.014f, 0.04f);
        _cam.depth = 60f;
        _cam.farClipPlane = 200f;

        GameObject ui = new GameObject("Ui");
        ui.transform.SetParent(_camerasDoMenu.transform, false);
        ui.transform.position = LugarDaUi + new Vector3(0f, 0f, -50f);
        _uiDoMenu = ui.AddComponent<UnityEngine.Camera>();
        _uiDoMenu.orthographic = true;
        _uiDoMenu.orthographicSize = 3f;
        // The UI camera draws only layer 5, matching the UI root below.
        _uiDoMenu.cullingMask = 32;
        // Depth-only clear over a higher depth keeps the world image underneath.
        _uiDoMenu.clearFlags = CameraClearFlags.Depth;
        _uiDoMenu.depth = 61f;
        _uiDoMenu.farClipPlane = 200f;

        GameObject raiz = new GameObject("UiRaiz") { layer = 5 };
        raiz.transform.SetParent(_camerasDoMenu.transform, false);
        raiz.transform.position = LugarDaUi;
        _uiRaizDoMenu = raiz.transform;

        _desenhosDoMenu.Clear();
        _cliquesDoMenu.Clear();
        // Only renderers that were enabled and outside the ship are hidden and recorded; ones
        // already off are left out of the list.
        foreach (Renderer r in FindObjectsOfType<Renderer>())
        {
            if (r != null && r.enabled
                && (_nave == null || !r.transform.IsChildOf(_nave.transform)))
            {
                r.enabled = false;
                _desenhosDoMenu.Add(r);
            }
        }
        foreach (Collider2D c in FindObjectsOfType<Collider2D>())
        {
            if (c != null && c.enabled
                && (_nave == null || !c.transform.IsChildOf(_nave.transform)))
            {
                c.enabled = false;
                _cliquesDoMenu.Add(c);
            }
        }
        _flutuantes = FindObjectOfType<PlayerParticles>();
        if (_flutuantes != null)
        {
            _flutuantes.gameObject.SetActive(false);
        }
        FecharPerdidosDoMenu();
        return true;
    }
}
