using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace GarroTo.Servidor;

/// <summary>
/// A FILA DA LIVE DENTRO DO JOGO: a painelzinha da live no menu, o botão da fila na nave e as chegadas ao lobby,
/// com a personagem descendo numa cápsula.
/// </summary>
internal sealed partial class FilaDaLiveNoJogo : MonoBehaviour
{
    private void DesenharPainelLiveDentro(MainMenuManager m, Bounds b, FilaApi.Live live, FilaApi.Vez v, bool minha)
    {
        var r = _painelLiveTela.Raiz.transform;
        // A PAINELZINHA DA LIVE fica dentro da janela, nunca além da borda direita da tela.
        var bordaJanela = Math.Min(b.max.x, Camera.main.ViewportToWorldPoint(new Vector3(1, 0.5f, 0)).x);
        var janelaL = bordaJanela - b.min.x;
        var janelaA = b.size.y;
        // Local z is set first; the world assignment below keeps that z and changes only x and y.
        r.localPosition = new Vector3(r.localPosition.x, r.localPosition.y, -40f);
        r.position = new Vector3((b.min.x + bordaJanela) / 2f, b.center.y, r.position.z);
        Placa(r, "Vidro", new Vector3(0f, 0f, 0.02f), new Vector2(janelaL - 0.08f, janelaA - 0.08f), new Color(0.11f, 0.12f, 0.15f, 0.97f));
        var topo = janelaA / 2f;
        Texto(r, new Vector3(janelaL / 2f - 2f, topo - 0.46f, 0f), "LIVE " + live.Nick.ToUpperInvariant(), 4.4f, Branco, TextAlignmentOptions.Right, new Vector2(3.6f, 0.62f), true, true);
        Placa(r, "Linha", new Vector3(0f, topo - 0.88f, 0f), new Vector2(janelaL - 0.3f, 0.025f), new Color(0.44f, 0.44f, 0.44f));
        BotaoVoltar(r, m, new Vector3(-janelaL / 2f + 1.15f, topo - 0.46f, -0.01f));
        // AO VIVO: a bolinha iluminada no topo, à esquerda. Sem o asset, uma placa vermelha pintada.
        if (live.AoVivo)
        {
            var bolinha = ImagensDaFila.Bolinha();
            if (bolinha is not null)
            {
                // A ARTE LEVA O TEXTO: uma placa vermelha embaixo vazaria por trás da transparência do sprite.
                Imagem(r, "AoVivo", bolinha, new Vector3(-janelaL / 2f + 2.75f, topo - 0.46f, -0.01f), new Vector2(1.3f, 0.4f), _ordem, esticar: true);
                Texto(r, new Vector3(-janelaL / 2f + 2.99f, topo - 0.46f, -0.02f), "AO VIVO", 2.4f, Branco, TextAlignmentOptions.Center, new Vector2(0.78f, 0.32f), true, true);
            }
            else
            {
                Placa(r, "AoVivo", new Vector3(-janelaL / 2f + 2.75f, topo - 0.46f, -0.01f), new Vector2(1.2f, 0.36f), Vermelho);
                Texto(r, new Vector3(-janelaL / 2f + 2.75f, topo - 0.46f, -0.02f), "● AO VIVO", 1.8f, Branco, TextAlignmentOptions.Center, new Vector2(1.14f, 0.3f), true, true);
            }
        }
        // Cada botão da painelzinha é um LADRILHO: faixa colorida embaixo, legenda na fonte do jogo e a arte ocupando o resto.
        var itens = new List<(string Rotulo, string Desenho, Action Acao)>();
        if (minha)
        {
            itens.Add(("VER A FILA", "fila", AbrirJanela));
            // Two-tap confirm: the label reads "TOQUE DE NOVO" until the unscaled deadline passes,
            // so the game's time scale does not shorten the window.
            itens.Add((Time.unscaledTime < _confirmarAte ? "TOQUE DE NOVO" : "FECHAR A FILA", "fechar", () => ConfirmarMinhaFila(false)));
            if (_dono?.Telao is not null) itens.Add(("TELÃO OBS", "telao", CopiarTelao));
            itens.Add((Time.unscaledTime < _encerrarAte ? "TOQUE DE NOVO" : "ENCERRAR A LIVE", "fechar", ConfirmarEncerrar));
        }
        else if (v is null)
        {
            // Sem a Twitch ligada, o botão vira LIGAR TWITCH; com ela, ENTRAR NA FILA.
            if (_eu is not null && !_eu.TwitchLigada) { itens.Add(("LIGAR TWITCH", "twitch", LigarTwitch)); }
            else { var l = live; itens.Add(("ENTRAR NA FILA", "entrar", () => EntrarNaFila(l.Id))); }
        }
        else itens.Add(("VER A FILA", "fila", AbrirJanela));
        if (!string.IsNullOrEmpty(live.Url)) { var u = live.Url; itens.Add(("VER LIVE", "live", () => Application.OpenURL(u))); }
        var qtd = itens.Count;
        // Os ladrilhos dividem a largura da janela (no máximo 2.5 cada) e a altura útil abaixo do topo (no máximo 2.7).
        var tamLadrilho = Math.Min(2.5f, (janelaL - 0.7f - (qtd - 1) * 0.3f) / qtd);
        // With janelaA 4 this is min(2.7, 1.9) = 1.9.
        var alturaImagemLadrilho = Math.Min(2.7f, janelaA - 2.1f);
        // The tile centre sits 0.25 below the header line at topo − 0.88, minus half the tile
        // height.
        var meioDoLadrilho = topo - 0.88f - 0.25f - alturaImagemLadrilho / 2f;
        var faixaDoJogo = FaixaDoJogo(m);
        var letraDoJogo = LetraDoJogo(m);
        for (int i = 0; i < qtd; i++)
        {
            // Tiles are centred on x = 0 with stride tamLadrilho + 0.3; 3 tiles of 2.5 sit at
            // −2.8, 0 and 2.8.
            var x = (i - (qtd - 1) / 2f) * (tamLadrilho + 0.3f);
            Ladrilho(r, new Vector3(x, meioDoLadrilho, -0.01f), new Vector2(tamLadrilho, alturaImagemLadrilho), itens[i].Rotulo, itens[i].Desenho, itens[i].Acao, faixaDoJogo, letraDoJogo);
        }
        // A pending _aviso replaces every other status text.
        var status = _aviso ??
            (minha ? "SUA FILA: " + (_dono is not null && _dono.Aberta ? "ABERTA · " + _dono.Total + " NA FILA" : "FECHADA")
            : v is not null ? (v.Estado != "esperando"
                ? (v.Estado == "embarque" ? "VOCÊ JOGA NA PRÓXIMA PARTIDA!" : v.Estado == "chamado" ? "SUA VEZ! ENTRANDO NA SALA..." : "VOCÊ ESTÁ NA SALA")
                : "VOCÊ: " + (v.Posicao is { } p ? p + "º NA FILA" : "NA FILA") + " · SORTEADA " + Porcento(v.Chance) + " · " + Pontos(v.Pontos).ToUpperInvariant())
            : live.NaFila + " NA FILA AGORA · ENTRE E ESPERE A SUA VEZ");
        // Quem está na fila vê a linha em ciano, deslocada para dar lugar ao SAIR DA FILA.
        Texto(r, new Vector3(v is not null && !minha ? -0.9f : 0f, -janelaA / 2f + 0.42f, 0f), status, 2.4f, v is not null && !minha ? Ciano : Branco,
            TextAlignmentOptions.Center, new Vector2(v is not null && !minha ? janelaL - 2.6f : janelaL - 0.6f, 0.4f), true, true);
        if (v is not null && !minha)
            Botao(r, "SAIR DA FILA", new Vector3(janelaL / 2f - 1.15f, -janelaA / 2f + 0.42f, -0.01f), new Vector2(1.9f, 0.46f), BotaoNeutro, SairDaFila, 1.5f);
    }
    /// <summary>Sprite centralizado na caixa dada. ESTICAR: a arte é fatiada até a largura da caixa, com a altura
    /// limitada pela caixa; sem esticar, a arte cabe inteira na caixa sem distorcer.</summary>
    private static void Imagem(Transform pai, string nome, Sprite s, Vector3 pos, Vector2 caixa, int ordem, bool esticar = false)
    {
        var go = new GameObject("BelreRenFila_" + nome) { layer = pai.gameObject.layer };
        go.transform.SetParent(pai, false); go.transform.localPosition = pos;
        var sr = go.AddComponent<SpriteRenderer>(); sr.sprite = s;
        var t = s.bounds.size;
        if (esticar)
        {
            // k is never above 1, so the sprite is never scaled up. The sliced size is divided by
            // k so that after scaling it equals the box. Example: sprite 0.5 high, box 2.5 × 0.36
            // gives k 0.72 and size 3.47 × 0.5, which shrinks back to 2.5 × 0.36. The 0.01 floor
            // avoids dividing by a zero-height sprite.
            var k = Math.Min(1f, caixa.y / Math.Max(0.01f, t.y));
            sr.drawMode = SpriteDrawMode.Sliced; sr.size = new Vector2(caixa.x / k, caixa.y / k); go.transform.localScale = new Vector3(k, k, 1f);
        }
        else
        {
            // Uniform fit on the tighter side: a 2 × 1 sprite in a 1 × 1 box gets k 0.5.
            var k = Math.Min(caixa.x / Math.Max(0.01f, t.x), caixa.y / Math.Max(0.01f, t.y));
            go.transform.localScale = new Vector3(k, k, 1f);
        }
        sr.sortingOrder = ordem;
    }
    /// <summary>
    /// Um ladrilho: faixa colorida embaixo, legenda na fonte do jogo e a arte em cima. O cartão inteiro é um botão só.
    /// </summary>
    private void Ladrilho(Transform raiz, Vector3 pos, Vector2 tam, string rotulo, string desenho,
        Action acao, Sprite faixa, TextMeshPro letra)
    {
        // Only this empty-labelled background is a button; everything drawn after it is decoration
        // on top. Orders: frame +1, strip +2, icon +3, caption +4.
        Botao(raiz, "", pos, tam, new Color(0.17f, 0.19f, 0.24f, 1f), acao, 1.5f);
        var arte = pos + new Vector3(0f, 0.3f, -0.02f);
        // MOLDURA: atrás da arte, do tamanho do cartão.
        var moldura = ImagensDaFila.Moldura();
        if (moldura is not null)
            Imagem(raiz, "Moldura", moldura, pos + new Vector3(0f, 0f, -0.005f), tam, _ordem + 1, esticar: true);
        // Com arte própria do cartão, ela entra num quadrado no menor dos dois lados; sem ela, o desenho pintado.
        var arteCartao = ImagensDaFila.DoCartao(desenho);
        if (arteCartao is not null)
        {
            // The icon square is never smaller than 0.6.
            var lado = Math.Max(0.6f, Math.Min(tam.x - 0.35f, tam.y - 1.1f));
            Imagem(raiz, "Icone", arteCartao, arte, new Vector2(lado, lado), _ordem + 3, esticar: false);
            // Clearing desenho makes the switch below draw nothing over the card's own art.
            desenho = "";
        }
        switch (desenho)
        {
            case "entrar": case "fila":
            {
                // Três bonecos lado a lado.
                var k = Math.Min(1f, (tam.x - 0.3f) / 1.9f);
                Boneco(raiz, arte + new Vector3(-0.62f * k, 0f, 0f), new FilaApi.Linha { Cor = 15 }, 0.26f * k, false);
                Boneco(raiz, arte + new Vector3(0f, 0f, 0f), new FilaApi.Linha { Cor = 15 }, 0.26f * k, false);
                Boneco(raiz, arte + new Vector3(0.62f * k, 0f, 0f), new FilaApi.Linha(), 0.26f * k, true);
                break;
            }
            case "live": case "telao":
            {
                // A TELEZINHA: moldura, tela escura, um boneco dentro e a etiqueta AO VIVO.
                var latela = Math.Min(1f, (tam.x - 0.3f) / 1.7f);
                Placa(raiz, "Tv", arte + new Vector3(0f, 0f, 0.005f), new Vector2(1.7f * latela, 1.1f * latela), new Color(0.62f, 0.65f, 0.7f, 1f));
                Placa(raiz, "TvTela", arte, new Vector2(1.56f * latela, 0.96f * latela), new Color(0.05f, 0.06f, 0.08f, 1f));
                Boneco(raiz, arte + new Vector3(-0.3f * latela, -0.08f * latela, -0.01f), new FilaApi.Linha(), 0.22f * latela, true);
                Placa(raiz, "TvAoVivo", arte + new Vector3(0.38f * latela, 0.28f * latela, -0.01f), new Vector2(0.7f * latela, 0.24f * latela), Vermelho);
                Texto(raiz, arte + new Vector3(0.38f * latela, 0.28f * latela, -0.02f), "● AO VIVO", 1.2f * latela, Branco, TextAlignmentOptions.Center, new Vector2(0.66f * latela, 0.2f * latela), true, true);
                break;
            }
            case "janelinha":
            {
                // O CELULAR com uma bolha e a colocação dentro.
                Placa(raiz, "Celular", arte + new Vector3(0f, 0f, 0.005f), new Vector2(0.9f, 1.3f), new Color(0.62f, 0.65f, 0.7f, 1f));
                Placa(raiz, "CelularTela", arte, new Vector2(0.78f, 1.18f), new Color(0.05f, 0.06f, 0.08f, 1f));
                Placa(raiz, "Bolha", arte + new Vector3(0f, -0.2f, -0.01f), new Vector2(0.7f, 0.34f), new Color(0.12f, 0.14f, 0.18f, 1f));
                Texto(raiz, arte + new Vector3(0f, -0.2f, -0.02f), "7º", 2.4f, Verde, TextAlignmentOptions.Center, new Vector2(0.6f, 0.3f), true, true);
                break;
            }
            case "twitch":
            {
                // A marca da Twitch: o quadro roxo com o texto branco.
                Placa(raiz, "Twitch", arte, new Vector2(1f, 1f), new Color(0.57f, 0.27f, 1f, 1f));
                Texto(raiz, arte + new Vector3(0f, 0f, -0.01f), "TV", 4f, Branco, TextAlignmentOptions.Center, new Vector2(0.9f, 0.8f), true, true);
                break;
            }
            case "fechar":
                Texto(raiz, arte, "✕", 7f, Vermelho, TextAlignmentOptions.Center, new Vector2(1.2f, 1.1f), true, false);
                break;
        }
        // The strip is 0.6 high and centred 0.34 above the card's bottom, so it ends 0.04 above
        // the edge.
        var yDaFaixa = pos.y - tam.y / 2f + 0.34f;
        // FAIXA do botão do jogo, esticada na parte de baixo do cartão, sob a legenda.
        if (faixa is not null)
        {
            var s = new GameObject("BelreRenFila_Faixa") { layer = raiz.gameObject.layer };
            s.transform.SetParent(raiz, false); s.transform.localPosition = new Vector3(pos.x, yDaFaixa, pos.z - 0.03f);
            var sp = s.AddComponent<SpriteRenderer>(); sp.sprite = faixa; sp.drawMode = SpriteDrawMode.Sliced; sp.size = new Vector2(tam.x - 0.08f, 0.6f);
            sp.sortingOrder = _ordem + 2;
        }
        else Placa(raiz, "FaixaSimples", new Vector3(pos.x, yDaFaixa, pos.z - 0.03f), new Vector2(tam.x - 0.08f, 0.6f), new Color(0.18f, 0.78f, 0.66f)); // sem a arte: faixa verde-água lisa
        var legenda = Texto(raiz, new Vector3(pos.x, yDaFaixa, pos.z - 0.05f), rotulo, 3f, new Color(0.08f, 0.14f, 0.14f, 1f),
            TextAlignmentOptions.Center, new Vector2(tam.x - 0.3f, 0.5f), letra is null, true);
        // Texto can return null; the game font is applied only when both the caption and the model
        // exist.
        if (legenda is not null && letra is not null) ComoALetraDoJogo(legenda, letra);
        // A legenda fica acima da faixa e da arte.
        if (legenda is not null) { var legendaRenderer = legenda.GetComponent<MeshRenderer>(); if (legendaRenderer is not null) legendaRenderer.sortingOrder = _ordem + 4; }
    }

    /// <summary>
    /// A letra do botão PLAY ONLINE do menu: o primeiro TextMeshPro dele com fonte e texto.
    /// </summary>
    private static TextMeshPro LetraDoJogo(MainMenuManager m)
    {
        // Returns null when the menu button or a usable text is missing; the tile caption then
        // keeps its own font.
        if (m is null || m.PlayOnlineButton is null) return null;
        foreach (var t in m.PlayOnlineButton.GetComponentsInChildren<TextMeshPro>(true))
            if (t is not null && t.font is not null && !string.IsNullOrEmpty(t.text)) return t;
        return null;
    }
    /// <summary>
    /// FONTE NATIVA do jogo NOS LADRILHOS: a font asset, o material, a cor e o estilo do modelo, com o stencil desligado.
    /// </summary>
    private static void ComoALetraDoJogo(TextMeshPro t, TextMeshPro modelo)
    {
        try
        {
            t.font = modelo.font;
            t.fontSharedMaterial = modelo.fontSharedMaterial;
            // The shared material is assigned first, so the instance material read here starts
            // from the game's material. The stencil changes below then stay on this text and do
            // not touch the shared asset.
            var mat = t.fontMaterial;
            // Compare Always with reference 0 makes the text draw whatever the menu's stencil
            // masks hold.
            if (mat is not null && mat.HasProperty("_StencilComp")) mat.SetFloat("_StencilComp", (float)UnityEngine.Rendering.CompareFunction.Always);
            if (mat is not null && mat.HasProperty("_Stencil")) mat.SetFloat("_Stencil", 0f);
            t.color = modelo.color; t.fontStyle = modelo.fontStyle; t.characterSpacing = modelo.characterSpacing;
            t.alignment = TextAlignmentOptions.Center;
            // The flag is static, so the chosen font is logged once per process, not once per
            // tile.
            if (!_contouALetra)
            {
                _contouALetra = true;
                Log.LogInfo("[fila] letra das faixas: " + modelo.font.name + " / " + (modelo.fontSharedMaterial is not null ? modelo.fontSharedMaterial.name : "-")
                    + " / cor " + ColorUtility.ToHtmlStringRGBA(modelo.color) + " / " + modelo.fontStyle);
            }
        }
        catch (Exception ex) { Log.LogWarning("[fila] letra do jogo: " + ex.GetType().Name + ": " + ex.Message); }
    }

    /// <summary>A faixa do botão PLAY ONLINE do menu: o sprite de Scaler/Label/Inactive.</summary>
    private static Sprite FaixaDoJogo(MainMenuManager m)
    {
        var label = m.PlayOnlineButton is not null ? m.PlayOnlineButton.transform.Find("Scaler/Label/Inactive") : null;
        // Null when the path or renderer is missing; the tile then gets the plain strip.
        return label is not null ? label.GetComponent<SpriteRenderer>()?.sprite : null;
    }

    /// <summary>VOLTAR DA PAINELZINHA DA LIVE, idêntico ao do jogo: um clone do backButtonOnline do MainMenuManager.</summary>
    private void BotaoVoltar(Transform raiz, MainMenuManager m, Vector3 pos)
    {
        var voltar = m.backButtonOnline;
        // Without the game's button, a plain one does the same thing: it closes the live panel and
        // resets _olhar.
        if (voltar is null) { Botao(raiz, "VOLTAR", pos, new Vector2(1.8f, 0.5f), BotaoNeutro, () => { _painelLive = false; _olhar = 0f; }, 1.5f); return; }
        // O clone perde o tradutor de texto e o posicionamento automático, que o levariam de volta ao lugar do original.
        var go = UnityEngine.Object.Instantiate(voltar.gameObject, raiz);
        go.name = "BelreRenFila_Voltar"; go.SetActive(true);
        foreach (var tradutor in go.GetComponentsInChildren<TextTranslatorTMP>(true)) UnityEngine.Object.DestroyImmediate(tradutor);
        foreach (var aspecto in go.GetComponentsInChildren<AspectPosition>(true)) UnityEngine.Object.DestroyImmediate(aspecto);
        // The original's world scale becomes the clone's local scale.
        go.transform.localPosition = pos; go.transform.localScale = voltar.transform.lossyScale;
        // Clearing mask interaction keeps the clone visible outside the menu's sprite masks;
        // orders +5 and +6 put it above every tile layer.
        foreach (var s in go.GetComponentsInChildren<SpriteRenderer>(true)) { s.maskInteraction = SpriteMaskInteraction.None; s.sortingOrder = _ordem + 5; }
        foreach (var t in go.GetComponentsInChildren<TextMeshPro>(true))
        {
            if (t.name == "ModeText") t.text = "VOLTAR";
            var mat = t.fontMaterial;
            if (mat is not null && mat.HasProperty("_StencilComp")) mat.SetFloat("_StencilComp", (float)UnityEngine.Rendering.CompareFunction.Always);
            if (mat is not null && mat.HasProperty("_Stencil")) mat.SetFloat("_Stencil", 0f);
            var r = t.GetComponent<MeshRenderer>(); if (r is not null) r.sortingOrder = _ordem + 6;
        }
        var pb = go.GetComponent<PassiveButton>();
        if (pb is not null)
        {
            // A fresh event drops the listeners copied from the original, so the clone does not
            // trigger the game's own back action.
            pb.OnClick = new Button.ButtonClickedEvent();
            // The same wrapped action serves the click and the entry in _toques, so both paths run
            // one action.
            var voltarLive = UmDisparo(() => { _painelLive = false; _olhar = 0f; });
            pb.OnClick.AddListener((Action) (() => voltarLive()));
            var collider = go.GetComponentInChildren<BoxCollider2D>(true);
            if (collider is not null) _toques.Add((collider, voltarLive));
        }
    }

    private void DesenharBotaoDaFila(Transform hud)
    {
        DesenharBotaoDeSentar(hud);
        DesenharBotaoLembrar(hud);
        // Quem espera na fila vê o botão na nave MESMO SEM LIVE no momento (o posto guarda o lugar, a live volta). Só
        // some de quem nem entrou na fila e não há live aberta para entrar.
        _interesseNaFila = (_eu?.Vez is not null) || ((_souDono ?? false) && _dono is not null && (_dono.Aberta || _dono.Total > 0))
            || _lives.Exists(l => l.Aberta);
        // The button shows only in the lobby, with the ship view closed and no exile running.
        var naNave = NoLobby() && LobbyBehaviour.Instance is not null && !NaveAberta && ExileController.Instance is null;
        if (!_interesseNaFila || !naNave) { Sumir(_botaoFila); return; }

        var minha = ListaDaNave();
        // Shows the player's rank if queued, else the ship list total, else nothing.
        var rotulo = _eu?.Vez?.Posicao is int p ? p + "º" : (minha is null ? "" : minha.Total.ToString());
        var assinatura = rotulo + NoLobby();
        // The button is redrawn only when Refazer accepts this signature, which changes with the
        // label or the lobby state.
        if (!Refazer(_botaoFila, hud, "BelreRenFila_BotaoNave", assinatura)) return;
        var r = _botaoFila.Raiz.transform;
        IconeRedondo(r, "multiverso", rotulo.Length > 0 ? "FILA " + rotulo : "FILA", 0.82f, NaveAbrir);
        if (NoLobby()) Ancorar(_botaoFila.Raiz, AspectPosition.EdgeAlignments.LeftBottom, new Vector3(0.68f, 0.62f, -40f));
        else Ancorar(_botaoFila.Raiz, AspectPosition.EdgeAlignments.RightBottom, new Vector3(0.5f, 2.05f, -40f));
    }

    /// <summary>
    /// Quem chega ao LOBBY e foi chamado pela fila desce numa cápsula.
    /// </summary>
    private void Chegadas(float agora)
    {
        // Leaving the lobby forgets everyone, so on return every present player is judged again.
        if (!NoLobby() || LobbyBehaviour.Instance is null) { _noLobbyJa.Clear(); _salaDasChegadas = 0; return; }
        // Runs at most once every 0.15 seconds of the time passed in.
        if (agora < _proxChegadas) return;
        _proxChegadas = agora + 0.15f;

        // Quem está chamado neste instante (e o instante em que foi visto chamado): pouso por CHAMADA.
        var lista = (_souDono ?? false) && _dono is not null ? _dono : _lista;
        if (lista is not null) foreach (var linha in lista.Linhas)
                if (linha.Estado == "chamado") _chamadosVistos[linha.Nome] = agora;
        // Sala nova: todos os presentes voltam a ser desconhecidos e a contagem recomeça.
        var salaAtual = AmongUsClient.Instance.GameId;
        // A new game id means a new room, which restarts the 2-second grace window used below.
        if (salaAtual != _salaDasChegadas) { _salaDasChegadas = salaAtual; _noLobbyJa.Clear(); _chegadasDesde = agora; }

        foreach (var pc in PlayerControl.AllPlayerControls)
        {
            if (pc is null || pc.Data is null || pc.Data.Disconnected || string.IsNullOrEmpty(pc.Data.PlayerName)) continue;
            // Each player id lands at most once per room; players skipped above are not recorded,
            // so they are checked again on a later tick once their data and name are present.
            if (_noLobbyJa.Contains(pc.PlayerId)) continue;
            _noLobbyJa.Add(pc.PlayerId);
            // The local player lands only if their last known state was called or in the room and
            // this is the live's room.
            var eu = pc == PlayerControl.LocalPlayer && (_estadoAntes == "chamado" || _estadoAntes == "nasala") && salaAtual == _salaDaLive;
            // Anyone already in the room during its first 2 seconds is never landed, since each id
            // is handled once per room; a called name counts only if seen called within the last
            // 200 seconds.
            var acerto = agora - _chegadasDesde > 2f
                && _chamadosVistos.TryGetValue(pc.Data.PlayerName, out var quando) && (agora - quando) < 200f;
            // Na sala da fila, qualquer outro que chegue depois dos primeiros segundos também pousa.
            var devolver = agora - _chegadasDesde > 2f && pc != PlayerControl.LocalPlayer && SalaDaFila();
            if (eu || acerto || devolver) Pousar(pc, pc.Data.PlayerName);
        }
        // Ids of players who left are dropped, so someone who leaves and rejoins the same room can
        // land again.
        _noLobbyJa.RemoveWhere(id =>
        {
            foreach (var pc in PlayerControl.AllPlayerControls)
                if (pc is not null && pc.PlayerId == id) return false;
            return true;
        });
    }

    /// <summary>A cápsula que desce com a personagem de quem chegou, saindo da nave da fila.</summary>
    private void Pousar(PlayerControl pc, string nome)
    {
        // The capsule root has no parent and starts at the player's world position.
        var raiz = new GameObject("BelreRenFila_Capsula").transform;
        raiz.position = pc.transform.position;
        var c = new Capsula { Raiz = raiz, Quem = pc };
        // The beam starts fully transparent and the ring at zero scale.
        c.Feixe = Peca(raiz, ArteDoCeu.Raio(), new Vector3(0f, 4.4f, 0f), new Vector3(3.4f, 10f, 1f), new Color(0.5f, 1f, 0.6f, 0f));
        c.Anel = Peca(raiz, ArteDaNave.Brilho(), new Vector3(0f, -0.35f, 0f), Vector3.zero, new Color(0.6f, 0.95f, 1f, 0.8f));
        c.Sr = Peca(raiz, null, Vector3.zero, Vector3.one, Color.white);
        c.Corpo = c.Sr.transform;
        var roupa = pc.Data.DefaultOutfit;
        Boneco(c.Corpo, Vector3.zero, new FilaApi.Linha { Nome = nome, Cor = roupa.ColorId, Chapeu = roupa.HatId, Roupa = roupa.SkinId, Visor = roupa.VisorId }, 0.35f, false);
        c.DeOnde = NaveDaFilaNoMundo();
        // The real player is hidden while the capsule shows its copy.
        pc.Visible = false;
        _capsulas.Add(c);
        SomDaNave.Tocar("capsula", 0.7f);
        Log.LogInfo("[fila] chegada: cápsula");
    }

    /// <summary>Uma peça da cápsula: um sprite filho com posição, escala e cor.</summary>
    private static SpriteRenderer Peca(Transform pai, Sprite s, Vector3 pos, Vector3 escala, Color cor)
    {
        // Layer 0 and sorting order 50 for every capsule piece, whatever layer the HUD uses.
        var go = new GameObject("Peca") { layer = 0 };
        go.transform.SetParent(pai, false); go.transform.localPosition = pos; go.transform.localScale = escala;
        var sr = go.AddComponent<SpriteRenderer>(); sr.sprite = s; sr.color = cor;
        sr.sortingOrder = 50;
        return sr;
    }
}
