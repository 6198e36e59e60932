using System;
using TMPro;
using UnityEngine;

namespace GarroTo.Servidor;

// Os membros que as outras partes da fila chamam e que não estavam em nenhum arquivo: abrir e
// fechar a vista da nave, preparar a arte, o exílio que se perde, o fundo do lobby, a viagem da
// partida, os controles da reunião lembrada, o botão do código do dono e o botão JOGAR NA LIVE.
internal sealed partial class FilaDaLiveNoJogo : MonoBehaviour
{
    // O mapa que o fundo do lobby mostra (-1 = nenhum).
    private int _mapaDoFora = -1;
    // A fila que está com a nave aberta, para o Ajudante (os botões pintados na estação).
    private static FilaDaLiveNoJogo? _daNave;

    // ------------------------------------------------------------------ a nave

    /// <summary>
    /// Abre a vista da nave: no menu, em modo menu (câmeras próprias); no lobby, na câmera do
    /// jogo, que para de seguir o jogador. Pode não abrir (fora do menu e do lobby).
    /// </summary>
    private void NaveAbrir()
    {
        if (NaveAberta) return;
        if (NoMenu())
        {
            // AbrirNoMenu cria as câmeras próprias (_cam é a do mundo).
            if (!AbrirNoMenu()) return;
        }
        else if (NoLobby() && LobbyBehaviour.Instance != null && PlayerControl.LocalPlayer != null && Camera.main != null)
        {
            _cam = Camera.main;
            _segue = _cam.GetComponent<FollowerCamera>();
            _segueAntes = _segue != null && _segue.enabled;
            if (_segue != null) _segue.enabled = false;
            _fundoAntes = _cam.backgroundColor;
            _alturaAntes = _cam.orthographicSize;
        }
        else return;
        if (_cam == null) { SairDoModoMenu(); return; }

        Desmontar();
        MontarNave();
        MontarUi();
        _daNave = this;
        _lugar = Lugar.Livre;
        _dentro = -1;
        _partindo = false;
        _viagem = 1f;
        // Vendo a fila, as duas listas vêm já (depois, no ritmo de quem está vendo).
        _proxLista = _proxDono = 0f;
        SomDaNave.Tocar("subir", 0.8f);
        // A câmera sobe até a fila: do menu, saindo da janela da estação (onde NaveDescer a devolve);
        // do lobby, de cima do jogador.
        if (_modoMenu)
        {
            _cam.transform.position = new Vector3(LugarDoMenu.x, LugarDoMenu.y, _cam.transform.position.z);
            _cam.orthographicSize = 2.4f;
        }
        Viajar(NaveDaFilaNoMundo(), 9f, 1.6f, null, 0);
        Log.LogInfo("[fila] nave aberta " + (_modoMenu ? "no menu" : "no lobby"));
    }

    /// <summary>Fecha a vista da nave e devolve a câmera, o HUD e o jogador como estavam.</summary>
    private void NaveFechar()
    {
        bool estava = NaveAberta || _nave != null;
        _lugar = Lugar.Fechada;
        _dentro = -1;
        _partindo = false;
        FecharCartaoDaNave();
        if (_daNave == this) _daNave = null;
        try { Painel(true); } catch (Exception e) { Log.LogWarning("[fila] painel: " + e.Message); }
        if (_modoMenu) SairDoModoMenu();
        else if (_cam != null)
        {
            _cam.backgroundColor = _fundoAntes;
            if (_alturaAntes > 0f) _cam.orthographicSize = _alturaAntes;
            var eu = PlayerControl.LocalPlayer;
            if (eu != null) _cam.transform.position = new Vector3(eu.transform.position.x, eu.transform.position.y, _cam.transform.position.z);
        }
        if (_segue != null) _segue.enabled = _segueAntes;
        _segue = null;
        if (PlayerControl.LocalPlayer != null) PlayerControl.LocalPlayer.moveable = true;
        if (_ui != null) Destroy(_ui.gameObject);
        _ui = null;
        Desmontar();
        _cam = null;
        if (estava) Log.LogInfo("[fila] nave fechada");
    }

    /// <summary>Os botões pintados no painel de comando da estação (vista do menu).</summary>
    private static class Ajudante
    {
        internal static void Abrir(string nome)
        {
            var fila = _daNave;
            var m = fila != null ? fila._menu : UnityEngine.Object.FindObjectOfType<MainMenuManager>();
            SomDaNave.Tocar("clique", 0.8f);
            // FRENTE só fecha a nave; os outros fecham e apertam o botão do menu do jogo.
            if (fila != null) fila.NaveFechar();
            if (m == null || nome == "FRENTE") return;
            switch (nome)
            {
                case "JOGAR": m.PlayOnlineButton?.OnClick.Invoke(); break;
                case "INVENTÁRIO": m.inventoryButton?.OnClick.Invoke(); break;
                case "JOGAR NA LIVE": if (fila != null) fila.AbrirPainelLive(m); break;
                case "NOTÍCIAS": m.newsButton?.OnClick.Invoke(); break;
                case "A MINHA CONTA": m.myAccountButton?.OnClick.Invoke(); break;
                case "DEFINIÇÕES": m.settingsButton?.OnClick.Invoke(); break;
            }
        }
    }

    // ------------------------------------------------------------------ preparar

    /// <summary>
    /// No menu, parado: prepara a arte do céu (uma vez, em segundo plano) e fotografa as peças
    /// reais dos mapas, uma por passo; quando não falta nada, espera 30 s para olhar de novo.
    /// </summary>
    private void Preparar()
    {
        float agora = Time.unscaledTime;
        if (agora < _prepararEm || !NoMenu() || NaveAberta) return;
        ArteDoCeu.Preparar();
        _prepararEm = agora + (PecasReais.Passo() ? 0.5f : 30f);
    }

    // ------------------------------------------------------------------ o exílio

    /// <summary>
    /// Durante a ejeção: descobre quem sai e pergunta à fila (lista "perdendo") se essa pessoa
    /// se perde no espaço; ExilioSePerdendo faz o resto.
    /// </summary>
    private void PassoDoExilio()
    {
        var ex = ExileController.Instance;
        if (ex == null)
        {
            if (_exilio != null || _seraPerdido)
            {
                _exilio = null;
                _seraPerdido = false;
                _quemSai = null;
            }
            return;
        }
        if (ex != _exilio)
        {
            _exilio = ex;
            _exilioT = 0f;
            _seraPerdido = _exilioPronto = _exilioMediu = false;
            _perguntasDoExilio = 0;
            _proxPerguntaDoExilio = 0f;
            var roupa = ex.initData?.outfit;
            _quemSai = roupa?.PlayerName;
            _corDeQuemSai = roupa?.ColorId ?? -1;
        }
        _exilioT += Time.deltaTime;
        if (_seraPerdido || string.IsNullOrEmpty(_quemSai)) return;
        if (SePerde(ListaDaNave())) return;
        // Três perguntas no máximo, uma por segundo, enquanto a ejeção ainda não passou da metade.
        if (_perguntasDoExilio >= 3 || Time.unscaledTime < _proxPerguntaDoExilio || _exilioT > ex.Duration * 0.42f) return;
        _perguntasDoExilio++;
        _proxPerguntaDoExilio = Time.unscaledTime + 1f;
        var pedidoDe = ex;
        FilaApi.VerLista(r =>
        {
            if (r.Codigo != 200 || pedidoDe != _exilio) return;
            var l = FilaApi.LerLista(r.Corpo);
            _lista = l;
            SePerde(l);
        });
    }

    private bool SePerde(FilaApi.Lista? l)
    {
        if (l == null || _quemSai == null) return false;
        foreach (var (nome, cor) in l.Perdendo)
        {
            if (!string.Equals(nome, _quemSai, StringComparison.Ordinal) || (cor >= 0 && _corDeQuemSai >= 0 && cor != _corDeQuemSai)) continue;
            _seraPerdido = true;
            Log.LogInfo("[fila] exílio: " + TextoPuro.De(_quemSai, 40) + " vai se perder no espaço");
            return true;
        }
        return false;
    }

    // ------------------------------------------------------------------ o fundo do lobby

    /// <summary>
    /// Na sala da fila, atrás do lobby: o espaço na cor do mapa escolhido, com fogos, enfeites e
    /// flocos do mapa; a cor passa de uma para a outra quando o host troca de mapa.
    /// </summary>
    private void LobbyDoMapa()
    {
        bool vale = NoLobby() && LobbyBehaviour.Instance != null && !NaveAberta && SalaDaFila();
        int mapa = vale ? MapaDaSala() : -1;
        if (mapa < 0)
        {
            if (_fora != null) Destroy(_fora);
            _fora = null;
            _foraSr = _foraVelho = null;
            _fogos.Clear();
            _flocos.Clear();
            _mapaDoFora = -1;
            return;
        }
        nint lobby = ChaveDoLobby();
        if (_fora == null || _foraDoLobby != lobby)
        {
            if (_fora != null) Destroy(_fora);
            _fora = new GameObject("BelreRenFila_ForaDoLobby");
            _fora.transform.SetParent(LobbyBehaviour.Instance.transform, false);
            _fora.transform.localPosition = new Vector3(0f, 0f, 9f);
            _foraDoLobby = lobby;
            _foraSr = Peca(_fora.transform, ArteDaNave.Branco(), Vector3.zero, new Vector3(40f, 24f, 1f), Color.black);
            _foraSr.sortingOrder = -20;
            _fogos.Clear();
            _flocos.Clear();
            _mapaDoFora = -1;
        }
        if (mapa != _mapaDoFora)
        {
            _mapaDoFora = mapa;
            _foraVelho = _foraSr;
            _corDe = _foraSr != null ? _foraSr.color : Color.black;
            var c = CorDaNave(mapa);
            _corPara = new Color(c.r * 0.12f, c.g * 0.12f, c.b * 0.16f, 1f);
            _foraT = 0f;
            EnfeitarLobby(mapa);
            foreach (var (rend, _, _) in _flocos) if (rend != null) Destroy(rend.gameObject);
            _flocos.Clear();
            Flocos(mapa);
        }
        float dt = Mathf.Min(0.05f, Time.unscaledDeltaTime);
        _foraT = Mathf.Min(1f, _foraT + dt);
        if (_foraSr != null) _foraSr.color = Color.Lerp(_corDe, _corPara, _foraT);
        // Os flocos andam e, saindo do quadro, voltam pelo outro lado.
        foreach (var (rend, vel, fase) in _flocos)
        {
            if (rend == null) continue;
            var p = rend.transform.localPosition + vel * dt;
            if (p.x < -12f) p.x += 24f; else if (p.x > 12f) p.x -= 24f;
            if (p.y < -6.5f) p.y += 13.5f; else if (p.y > 7f) p.y -= 13.5f;
            rend.transform.localPosition = p;
            var cor = rend.color;
            cor.a = Mathf.Clamp01(0.55f + 0.45f * Mathf.Sin(Time.unscaledTime * 2f + fase));
            rend.color = cor;
        }
    }

    // ------------------------------------------------------------------ a viagem da partida

    /// <summary>
    /// Da sala da fila para a partida: a tela da viagem cobre o carregamento do mapa e fecha
    /// quando a nave e o jogador já estão lá.
    /// </summary>
    private void ViagemDaPartida()
    {
        var cliente = AmongUsClient.Instance;
        if (_viagemTela != null)
        {
            PassoDaViagem(ShipStatus.Instance != null && PlayerControl.LocalPlayer != null);
            return;
        }
        if (cliente == null) { _eraSalaDaFila = false; return; }
        if (NoLobby() && LobbyBehaviour.Instance != null)
        {
            _eraSalaDaFila = SalaDaFila();
            if (_eraSalaDaFila) _salaDaViagem = cliente.GameId;
            return;
        }
        if (!_eraSalaDaFila) return;
        if (cliente.GameId != _salaDaViagem || cliente.GameState == InnerNet.InnerNetClient.GameStates.NotJoined)
        {
            _eraSalaDaFila = false;
            return;
        }
        if (cliente.GameState == InnerNet.InnerNetClient.GameStates.Started)
        {
            _eraSalaDaFila = false;
            AbrirViagem();
        }
    }

    // ------------------------------------------------------------------ a reunião lembrada

    /// <summary>Os controles da mesa da reunião: o tempo, no canto da placa.</summary>
    private void CopiarControlos()
    {
        if (_tempoDaReuniao != null) Destroy(_tempoDaReuniao.gameObject);
        new ControlosDaReuniao { tela = this }.CriarTempoDaReuniao();
    }

    private sealed partial class ControlosDaReuniao
    {
        internal FilaDaLiveNoJogo tela = null!;
    }

    // ------------------------------------------------------------------ o código do dono

    /// <summary>
    /// No lobby da própria fila aberta, o botão do código da sala (no HUD) abre a fila do dono;
    /// fora disso, o botão volta a fazer o que fazia.
    /// </summary>
    private void CodigoDoDono()
    {
        var gsm = DestroyableSingleton<GameStartManager>.InstanceExists ? DestroyableSingleton<GameStartManager>.Instance : null;
        var botao = gsm != null ? gsm.GameRoomButton : null;
        bool meu = botao != null && NoLobby() && SouHostNoLobby() && _souDono == true && _dono != null && _dono.Aberta;
        if (_botaoDoCodigo != null && (_botaoDoCodigo != botao || !meu))
        {
            // Devolve o clique original.
            if (_cliqueOriginalDoCodigo != null) _botaoDoCodigo.OnClick = _cliqueOriginalDoCodigo;
            _botaoDoCodigo = null;
            _cliqueOriginalDoCodigo = null;
        }
        if (!meu || _botaoDoCodigo != null) return;
        _botaoDoCodigo = botao;
        _cliqueOriginalDoCodigo = botao!.OnClick;
        botao.OnClick = new UnityEngine.UI.Button.ButtonClickedEvent();
        botao.OnClick.AddListener((Action)AbrirJanela);
    }

    // ------------------------------------------------------------------ JOGAR NA LIVE

    /// <summary>
    /// No menu principal, o botão JOGAR NA LIVE, que abre o painel da live: inventário e loja
    /// dividem a linha do inventário (uma cópia estreita de cada, que aperta o botão do jogo) e
    /// o JOGAR NA LIVE fica na linha da loja. Sem esses dois, vai logo abaixo do JOGAR. Com alguma
    /// live aberta, leva o selo AO VIVO. Feito uma vez por menu.
    /// </summary>
    private void BotoesDoMenuDaLive(MainMenuManager m)
    {
        if (m == null || m.PlayOnlineButton == null) return;
        if (_menuDosBotoes != m.Pointer || _botaoLive == null)
        {
            foreach (var velho in new[] { _botaoLive, _invMeio, _lojaMeio }) if (velho != null) Destroy(velho);
            _invMeio = _lojaMeio = null;
            _menuDosBotoes = m.Pointer;
            var pedido = new PedidoDoPainel { tela = this, m = m };
            PassiveButton? inv = m.inventoryButton, loja = m.shopButton;
            if (inv != null && loja != null)
            {
                var botoes = new BotoesDoMenu { inv = inv, loja = loja };
                var linha = inv.transform.localPosition;
                float meia = LarguraDoBotaoDoMenu / 2f - 0.05f, quarto = LarguraDoBotaoDoMenu / 4f;
                _invMeio = CopiaDoBotaoDoMenu(inv, "BelreRenFila_InventarioMeio", new Vector3(linha.x - quarto, linha.y, linha.z), meia, null!, botoes.ClicarInventario, null!);
                _lojaMeio = CopiaDoBotaoDoMenu(loja, "BelreRenFila_LojaMeio", new Vector3(linha.x + quarto, linha.y, linha.z), meia, null!, botoes.ClicarLoja, null!);
                _botaoLive = CopiaDoBotaoDoMenu(loja, "BelreRenFila_JogarNaLive", loja.transform.localPosition, LarguraDoBotaoDoMenu,
                    "JOGAR NA LIVE", pedido.Abrir, ImagensDaFila.IconeDoBotao()!);
                inv.gameObject.SetActive(false);
                loja.gameObject.SetActive(false);
            }
            else
            {
                var jogar = m.PlayOnlineButton.transform.localPosition;
                _botaoLive = CopiaDoBotaoDoMenu(m.PlayOnlineButton, "BelreRenFila_JogarNaLive",
                    new Vector3(jogar.x, jogar.y - 0.62f, jogar.z), LarguraDoBotaoDoMenu, "JOGAR NA LIVE",
                    pedido.Abrir, ImagensDaFila.IconeDoBotao()!);
            }
        }
        // O selo (a placa e o texto) vive num filho só, que aparece enquanto houver live aberta.
        var selo = _botaoLive.transform.Find("BelreRenFila_AoVivo");
        if (selo == null)
        {
            selo = new GameObject("BelreRenFila_AoVivo") { layer = _botaoLive.layer }.transform;
            selo.SetParent(_botaoLive.transform, false);
            SeloAoVivo(selo);
        }
        bool aoVivo = _lives != null && TemLive();
        if (selo.gameObject.activeSelf != aoVivo) selo.gameObject.SetActive(aoVivo);
    }

    // ------------------------------------------------------------------ as outras formas de Texto e AoClicar

    /// <summary>
    /// Texto com a caixa em <paramref name="tam"/>; wrap quebra linhas, negrito usa a letra forte,
    /// mascara deixa o texto ser recortado pelas máscaras (o normal é passar por cima delas).
    /// </summary>
    private static TextMeshPro Texto(Transform pai, Vector3 pos, string texto, float letra, Color cor,
        TextAlignmentOptions alin = TextAlignmentOptions.Center, Vector2 tam = default, bool? wrap = null, bool? negrito = null, bool? mascara = null)
    {
        var t = Texto(pai, pos, texto, letra, cor, alin, tam == default ? new Vector2(6f, 1f) : tam, negrito ?? false);
        t.enableWordWrapping = wrap ?? false;
        if (mascara == true)
        {
            var m = t.fontMaterial;
            if (m != null && m.HasProperty("_StencilComp")) m.SetFloat("_StencilComp", (float)UnityEngine.Rendering.CompareFunction.LessEqual);
            if (m != null && m.HasProperty("_Stencil")) m.SetFloat("_Stencil", 1);
        }
        return t;
    }

    /// <summary>
    /// Área de clique com a prioridade em <paramref name="ordemAcima"/> (0 se não vier), que cresce
    /// com o mouse por cima; ecoar (o normal) toca o clique da nave.
    /// </summary>
    private AlvoDoClique AoClicar(Transform t, Vector2 tam, Action acao, int? ordemAcima = null, bool? ecoar = null)
    {
        Action feita = ecoar ?? true ? () => { SomDaNave.Tocar("clique", 0.8f); acao(); } : acao;
        return AoClicar(t, tam, feita, ordemAcima ?? 0, true);
    }
}
