/*
 * Draws the live-queue interface inside the game and sends the player's queue actions to FilaApi.
 * The interface has a bottom strip with the player's status, a full window listing the next match
 * and the waiting line with player figures, and the text lines for the current turn. Every drawn
 * root goes through Refazer, which rebuilds it only when its scene, parent or signature string
 * changes, and otherwise just reactivates it. New sprites and texts take their sorting order from
 * _ordem, which the window raises while it draws. The action methods share the _pedAcao flag, so
 * only one request is in flight at a time. Their callbacks replace _eu or _dono, show a notice
 * through Avisar and zero refresh timers such as _proxLives.
 */
using System;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Collections.Generic;
using AmongUs.Data;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GarroTo.Servidor;

internal sealed partial class FilaDaLiveNoJogo : MonoBehaviour
{
    /// <summary>
    /// Appends one tuple per display line for the player's turn: text, font size, colour, and a
    /// flag that is true only for the headline of each state. States the switch does not name fall
    /// into the queue summary in the default branch.
    /// </summary>
    private void LinhasDaVez(FilaApi.Vez v, List<(string, float, Color, bool)> linhas)
    {
        switch (v.Estado)
        {
            case "chamado":
                linhas.Add(("É A SUA VEZ! Entrando na sala...", 2.0f, Verde, true));
                linhas.Add(("Entra quem chegar primeiro · " + FaltaDaVez(v) + " s", 1.5f, Branco, false));
                break;
            case "embarque":
                linhas.Add(("VOCÊ JOGA NA PRÓXIMA PARTIDA", 2.0f, Ouro, true));
                linhas.Add((v.Vaga == "sorteada" ? "Você ganhou uma cadeira sorteada!" : "Deixe o jogo aberto: ele entra sozinho", 1.4f, Branco, false));
                break;
            case "nasala":
                linhas.Add(("Você está na sala da live", 1.8f, Verde, true));
                break;
            default:
                // With Posicao 3 and Total 12 this reads "Você é o 3º da fila (de 12)". With no
                // position and Total 0 it reads "Você está na fila" with no suffix.
                linhas.Add(((v.Posicao is {} p ? "Você é o " + p + "º da fila" : "Você está na fila")
                    + (v.Total > 0 ? " (de " + v.Total + ")" : ""), 2.0f, Branco, true));
                // A change message starting with ▲ is drawn green and any other is drawn gold.
                if (_mudanca != null)
                    linhas.Add((_mudanca, 1.35f, _mudanca.StartsWith("▲", StringComparison.Ordinal) ? Verde : Ouro, false));
                linhas.Add(("Cadeira sorteada: " + Porcento(v.Chance) + " de chance · " + Pontos(v.Pontos) + (v.Sub ? " (sub: em dobro)" : ""), 1.4f, Ciano, false));
                if (v.UltimoGanho != null) linhas.Add((v.UltimoGanho, 1.25f, Verde, false));
                // At most the first two hints are shown, and none when the list is empty.
                for (var i = 0; i < Math.Min(2, v.ComoAumentar.Count); i++)
                    linhas.Add((v.ComoAumentar[i], 1.2f, Cinza, false));
                break;
        }
    }

    /// <summary>
    /// Shows the one-line strip at the bottom of the HUD, or hides it and returns.
    /// </summary>
    private void DesenharFaixa(Transform hud)
    {
        var minha = _eu?.Vez;
        // Because && binds tighter than ||, the strip hides when there is no turn, or when the
        // state is "nasala" and either the game is not in the lobby or Twitch is not linked.
        if (minha == null || minha.Estado == "nasala" && (!NoLobby() || !(_eu?.TwitchLigada ?? false)))
        {
            Sumir(_faixa);
            return;
        }
        string frase;
        switch (minha.Estado)
        {
            case "nasala":
                frase = "FECHE A LIVE antes da partida: quem assiste vivo é expulso (morto pode)";
                break;
            case "chamado":
                // A called player who is already inside a started match is told to leave it first.
                frase = AmongUsClient.Instance != null && AmongUsClient.Instance.GameState == InnerNet.InnerNetClient.GameStates.Started
                    ? "SUA VEZ na fila do " + minha.Nick + "! Saia da partida para entrar"
                    : "SUA VEZ! Entre já: entra quem chegar primeiro";
                break;
            case "embarque":
                frase = "Você joga na próxima partida do " + minha.Nick;
                break;
            default:
                frase = "Fila do " + minha.Nick + ": "
                     + (minha.Posicao is {} p2 ? p2 + "º" : "na fila")
                     + (_mudanca != null ? "  " + _mudanca : "");
                break;
        }
        var chamado = minha.Estado == "chamado";

        // The signature adds Saindo and, only while called, half of FaltaDaVez. The countdown
        // therefore forces a rebuild only while the deadline bar is shown, and -1 keeps it out of
        // the signature otherwise.
        if (!Refazer(_faixa, hud, "BelreRenFila_Faixa",
            frase + "|" + minha.Saindo + "|" + (chamado ? FaltaDaVez(minha) / 2 : -1)))
            return;

        var c = _faixa.Raiz!.transform;
        // Green while called, gold for boarding or in-room, white while waiting.
        var fundo = chamado ? Verde : minha.Estado is "embarque" or "nasala" ? Ouro : Branco;
        // A faixa cresce quando a vez chegou, para caber a barra do prazo.
        var altura = chamado ? 0.66f : 0.50f;
        Moldura(c, new Vector3(0, -altura / 2, 0.02f), new Vector2(4.8f, altura));
        // The dot is cyan only for "esperando". In every other state it takes the strip's colour.
        Placa(c, "Bolinha", new Vector3(-2.10f, chamado ? -0.22f : -altura / 2), new Vector2(0.16f, 0.16f),
            minha.Estado == "esperando" ? Ciano : fundo);
        Texto(c, new Vector3(0.12f, chamado ? -0.23f : -altura / 2, 0), frase, 2.10f, fundo,
            TextAlignmentOptions.Center, new Vector2(4.05f, 0.34f), true, true);
        if (chamado) BarraDoPrazo(c, new Vector3(0, -0.49f, 0), 4.2f, minha);
        // Pinned to the bottom edge after its content is built, so AdjustPosition runs on a
        // complete root.
        Ancorar(_faixa.Raiz!, AspectPosition.EdgeAlignments.Bottom, new Vector3(0, 0.62f, -40));
    }

    /// <summary>
    /// A host owner in the lobby sees their own list. Everyone else sees _lista, falling back to
    /// _dono while _lista is null.
    /// </summary>
    private void DesenharJanela(Transform pai)
    {
        var lista = _souDono is true && SouHostNoLobby() ? _dono : _lista ?? _dono;
        // The signature includes whether the close confirmation is pending, so the button switches
        // to "DE NOVO" and back on its own.
        var assin = lista == null ? "carregando"
            : lista.Total + "|" + lista.Aberta + "|" + string.Join(",", lista.Linhas.ConvertAll(l => l.Nome + l.Estado + l.Posicao))
              + "|" + Assinatura(null, _eu?.Vez)
              + "|" + (Time.unscaledTime < _confirmarAte);
        if (!Refazer(_janela, pai, "BelreRenFila_Janela", assin)) return;
        // Window parts are drawn at order 300, above the 200 used elsewhere. The finally restores
        // 200 even if drawing throws.
        _ordem = 300;
        try { DesenharJanelaDentro(lista); }
        finally { _ordem = 200; }
    }

    private void DesenharJanelaDentro(FilaApi.Lista? lista)
    {
        // Lays out a 7.8 by 5.0 frame: title row at y 2.16, next-match section from 1.65, queue
        // section below it, and footer at -2.26.
        var jan = _janela.Raiz!.transform;
        Moldura(jan, Vector3.zero, new Vector2(7.8f, 5.0f));

        // The X only clears _janelaAberta. The stale root is hidden or destroyed by whoever reads
        // that flag.
        Botao(jan, "X", new Vector3(3.52f, 2.16f, -0.01f), new Vector2(0.5f, 0.45f), BotaoNeutro,
            () => { _janelaAberta = false; }, 1.5f);

        if (lista == null)
        {
            Texto(jan, Vector3.zero, "Carregando a fila...", 2.0f, Cinza, TextAlignmentOptions.Center, new Vector2(6.8f, 0.5f), false);
            Ancorar(_janela.Raiz!, AspectPosition.EdgeAlignments.Center, new Vector3(0, 0, -60));
            return;
        }

        Texto(jan, new Vector3(0, 2.16f, 0), "FILA DA LIVE · " + lista.Nick.ToUpperInvariant() + (lista.Aberta ? "" : " (FECHADA)"),
            2.8f, Branco, TextAlignmentOptions.Center, new Vector2(5.2f, 0.45f), true, true);
        // The open/close button is shown only to the owner viewing their own list. Closing goes
        // through the two-press confirmation, while opening calls AbrirMinhaFila at once.
        if (_souDono is true && lista == _dono && _dono != null)
            Botao(jan, _dono.Aberta ? (Time.unscaledTime < _confirmarAte ? "DE NOVO" : "FECHAR") : "ABRIR",
                new Vector3(-3.15f, 2.16f, -0.01f), new Vector2(1.2f, 0.45f), _dono.Aberta ? BotaoNeutro : BotaoForte,
                () => { if (_dono.Aberta) ConfirmarMinhaFila(false); else AbrirMinhaFila(true); });

        // The two lists are filtered separately, so a line that is called and still has a position
        // appears in both sections.
        var noJogo = lista.Linhas.FindAll(l => l.Estado is "chamado" or "embarque");
        var na = lista.Linhas.FindAll(l => l.Posicao != null);
        var y = 1.65f;

        Texto(jan, new Vector3(-2.0f, y, 0), "PRÓXIMA PARTIDA", 1.8f, Ouro, TextAlignmentOptions.Left, new Vector2(3.4f, 0.28f), true, true);
        y -= 0.62f;
        if (noJogo.Count == 0) Texto(jan, new Vector3(0, y - 0.15f, 0), "O embarque se forma quando a partida começa.",
            1.4f, Cinza, TextAlignmentOptions.Center, new Vector2(6.8f, 0.3f), false);
        // Up to 14 figures in a grid of seven columns. For i = 8 the column is 1 and the row is 1,
        // giving x = -3.15 + 1.05 = -2.10 and y lowered by 0.85.
        for (var i = 0; i < noJogo.Count && i < 14; i++)
        {
            var l = noJogo[i];
            var pos = new Vector3(-3.15f + (i % 7) * 1.05f, y - (i / 7) * 0.85f, -0.02f);
            Boneco(jan, pos, l);
            ComContorno(Texto(jan, pos + new Vector3(0, -0.36f, -0.01f), (l.Vaga == "sorteada" ? "★ " : "") + l.Nome, 1.15f,
                l.Eu ? Ouro : l.Estado == "chamado" ? Verde : Branco, TextAlignmentOptions.Center, new Vector2(1.0f, 0.2f), l.Eu));
        }

        y -= 1.6f;
        Texto(jan, new Vector3(-2.0f, y, 0), "NA FILA · " + na.Count, 1.8f, Ciano, TextAlignmentOptions.Left, new Vector2(3.4f, 0.28f), true, true);
        y -= 0.62f;
        if (na.Count == 0) Texto(jan, new Vector3(0, y - 0.15f, 0), "A fila está vazia.", 1.4f, Cinza,
            TextAlignmentOptions.Center, new Vector2(6.8f, 0.3f), false);
        // With more than seven entries, six figures are drawn and the seventh slot shows the
        // remainder. With 10 entries, six are shown plus "+4" at x 3.15, which is exactly where
        // slot 6 would sit.
        var cap = na.Count > 7 ? 6 : na.Count;
        for (var i = 0; i < cap; i++)
        {
            var l = na[i];
            var pos = new Vector3(-3.15f + i * 1.05f, y, -0.02f);
            Boneco(jan, pos, l);
            ComContorno(Texto(jan, pos + new Vector3(0, -0.36f, -0.01f), l.Posicao + "º " + l.Nome, 1.15f, l.Eu ? Ouro : Branco,
                TextAlignmentOptions.Center, new Vector2(1.0f, 0.2f), l.Eu));
        }
        if (na.Count > 7) Texto(jan, new Vector3(3.15f, y - 0.05f, 0), "+" + (na.Count - 6), 3.0f, Cinza,
            TextAlignmentOptions.Center, new Vector2(1.0f, 0.5f), true, true);

        // Rodapé: as estatísticas do dono (o negócio da live) ou as da pessoa.
        string? rodape;
        // The owner gets the queue statistics. A waiting player gets their own position, chance
        // and points. Someone with no turn is pointed to the menu, and any other state gets no
        // footer.
        if (_souDono is true && lista == _dono && _dono != null)
            rodape = "Lotou em " + Segundos(_dono.UltimoLotar) + " · média " + Segundos(_dono.MediaLotar)
                   + " · jogaram " + _dono.Jogaram + " · faltas " + _dono.Faltas;
        else if (_eu?.Vez is { Estado: "esperando" } mine)
            rodape = "Você: " + (mine.Posicao is {} i ? i + "º" : "na fila")
                   + " · sorteada " + Porcento(mine.Chance) + " · " + Pontos(mine.Pontos);
        else rodape = _eu?.Vez == null ? "Entre pelo menu: ENTRAR NA FILA" : "";
        if (rodape.Length > 0)
            Texto(jan, new Vector3(0, -2.26f, 0), rodape, 1.4f, Cinza, TextAlignmentOptions.Center, new Vector2(7.2f, 0.28f), true);

        Ancorar(_janela.Raiz!, AspectPosition.EdgeAlignments.Center, new Vector3(0, 0, -60));
    }

    // Um PoolablePlayer: um corpo e uma roupa só. Com propria, a roupa é a do jogador
    // desta máquina; sem ela, a da linha da fila.
    private void Boneco(Transform pai, Vector3 pos, FilaApi.Linha l, float escala = 0.32f, bool propria = false)
    {
        try
        {
            // The figure is cloned from the account tab's player image, so nothing is drawn until
            // that tab exists.
            if (!DestroyableSingleton<AccountManager>.InstanceExists) return;
            var guia = DestroyableSingleton<AccountManager>.Instance.accountTab;
            if (guia == null || guia.playerImage == null) return;

            var boneco = UnityEngine.Object.Instantiate(guia.playerImage, pai);
            boneco.name = "BelreRenFila_Boneco";
            boneco.gameObject.SetActive(true);
            boneco.transform.localPosition = pos;
            boneco.transform.localScale = Vector3.one * escala;

            NetworkedPlayerInfo.PlayerOutfit roupa;
            // The local outfit uses the colour clamped into the palette, and empty ids are
            // replaced by the no-item ids. Pet and nameplate are always left empty.
            if (propria && DataManager.IsPlayerLoaded)
            {
                var d = DataManager.Player.Customization;
                roupa = new NetworkedPlayerInfo.PlayerOutfit
                {
                    ColorId = Mathf.Clamp((int)d.Color, 0, Palette.PlayerColors.Length - 1),
                    HatId = string.IsNullOrEmpty(d.Hat) ? "hat_NoHat" : d.Hat,
                    SkinId = string.IsNullOrEmpty(d.Skin) ? "skin_None" : d.Skin,
                    VisorId = string.IsNullOrEmpty(d.Visor) ? "visor_EmptyVisor" : d.Visor,
                    PetId = "pet_EmptyPet", NamePlateId = "nameplate_NoPlate",
                };
            }
            else
            {
                // Without a colour from the server, one is derived from the name's hash modulo 18
                // and then clamped to the palette length.
                var cor = l.Cor >= 0 ? l.Cor : Math.Abs((l.Nome ?? "").GetHashCode()) % 18;
                roupa = new NetworkedPlayerInfo.PlayerOutfit
                {
                    ColorId = Mathf.Clamp(cor, 0, Palette.PlayerColors.Length - 1),
                    HatId = string.IsNullOrEmpty(l.Chapeu) ? "hat_NoHat" : l.Chapeu,
                    SkinId = string.IsNullOrEmpty(l.Roupa) ? "skin_None" : l.Roupa,
                    VisorId = string.IsNullOrEmpty(l.Visor) ? "visor_EmptyVisor" : l.Visor,
                    PetId = "pet_EmptyPet", NamePlateId = "nameplate_NoPlate",
                };
            }
            boneco.UpdateFromPlayerOutfit(roupa, PlayerMaterial.MaskType.None, false, false);
            boneco.SetFlipX(false);
            boneco.SetName("");
            // Hides every text under the clone, such as the name label, including inactive ones.
            foreach (var t in boneco.GetComponentsInChildren<TextMeshPro>(true))
                if (t != null) t.gameObject.SetActive(false);
            var cos = boneco.GetComponentInChildren<CosmeticsLayer>(true);
            if (cos != null)
            {
                cos.SetPetVisible(false);
                cos.SetMaskType(PlayerMaterial.MaskType.None);
            }
            // Tudo na layer do pai, desenhado acima da ordem atual.
            foreach (var r in boneco.GetComponentsInChildren<Renderer>(true))
            {
                // Every renderer takes the parent's layer and is lifted above the current order.
                // With _ordem 300 and a child order of 3, the result is 308, which is above plates
                // (_ordem) and texts (_ordem + 1). Child orders are clamped to the range 0 to 40
                // first.
                r.gameObject.layer = pai.gameObject.layer;
                r.sortingOrder = _ordem + 5 + Math.Max(0, Math.Min(40, r.sortingOrder));
            }
        }
        catch (Exception e)
        {
            // Only the first failure is logged. Later failures skip the figure silently.
            if (_avisouBoneco) return;
            _avisouBoneco = true;
            Log.LogWarning("[fila] boneco: " + e.GetType().Name + ": " + e.Message);
        }
    }

    /// <summary>
    /// At the end screen of a player who is leaving, turns Play Again into a button that rejoins
    /// the end of the queue.
    /// </summary>
    private void VoltarParaOFim()
    {
        if (_eu?.Vez?.Saindo != true) return;
        var navegacao = UnityEngine.Object.FindObjectOfType<EndGameNavigation>();
        if (navegacao == null || navegacao.PlayAgainButton == null) return;
        var jogarDeNovo = navegacao.PlayAgainButton.gameObject;
        var texto = jogarDeNovo.GetComponentInChildren<TextMeshPro>(true);
        // The label check makes repeated calls do nothing once the button has been converted.
        if (texto == null || texto.text == "VOLTAR PARA O FIM DA FILA") return;
        // The translators are removed so they cannot write the localized label back over the new
        // text.
        foreach (var tradutor in jogarDeNovo.GetComponentsInChildren<TextTranslatorTMP>(true))
            UnityEngine.Object.DestroyImmediate(tradutor);
        texto.text = "VOLTAR PARA O FIM DA FILA";
        var emReiniciar = jogarDeNovo.GetComponent<PassiveButton>();
        var emSair = navegacao.ExitButton != null ? navegacao.ExitButton.GetComponent<PassiveButton>() : null;
        if (emReiniciar != null && emSair != null)
        {
            // A fresh event drops the original restart listeners. The button then only forwards to
            // the exit button's click.
            emReiniciar.OnClick = new UnityEngine.UI.Button.ButtonClickedEvent();
            emReiniciar.OnClick.AddListener(new Action(() => emSair.OnClick.Invoke()));
        }
        Log.LogInfo("[fila] fim da partida: você volta para o fim da fila");
    }

    // --- ações ---

    // Um pedido por vez: sem isso, dois toques seguidos entram duas vezes.
    private void EntrarNaFila(string id)
    {
        // While a request is pending, further taps are ignored until its callback clears the flag.
        if (_pedAcao) return;
        _pedAcao = true;
        Log.LogInfo("[fila] ação: entrar na fila");
        FilaApi.Entrar(id, r =>
        {
            _pedAcao = false;
            DepoisDaAcao(r);
            // The flag is already cleared here, so the chained Twitch request is not blocked by
            // this one.
            if (r.Codigo == 400 && r.Motivo == "sem-twitch") LigarTwitch();
        });
    }
    private void SairDaFila()
    {
        if (_pedAcao) return;
        _pedAcao = true;
        Log.LogInfo("[fila] ação: sair da fila");
        FilaApi.Sair(r => { _pedAcao = false; DepoisDaAcao(r); });
    }
    private void LigarTwitch()
    {
        if (_pedAcao) return;
        _pedAcao = true;
        Log.LogInfo("[fila] ação: ligar a Twitch");
        FilaApi.LigarTwitch(r =>
        {
            _pedAcao = false;
            if (r.Codigo == 400) { Avisar(r.Problema ?? "Não deu para ligar a Twitch agora."); return; }
            // Only a 200 response is parsed for a URL. Any other code, or an unreadable body, gets
            // the no-answer notice.
            var url = r.Codigo == 200 ? FilaApi.LerUrl(r.Corpo) : null;
            if (url == null) { Avisar("Sem resposta do servidor. Tente de novo."); return; }
            Avisar("Ligue a Twitch no navegador e volte para o jogo.");
            Application.OpenURL(url);
            // Schedules the next read of _eu eight seconds later, giving the browser step time to
            // finish.
            _proxEu = Time.unscaledTime + 8;
        });
    }
    private void DesligarTwitch()
    {
        if (_pedAcao) return;
        _pedAcao = true;
        Log.LogInfo("[fila] ação: desligar a Twitch");
        FilaApi.DesligarTwitch(r => { _pedAcao = false; DepoisDaAcao(r); });
    }

    // Fechar é destrutivo (a fila desmancha): aperta de novo para confirmar.
    // Abrir não é destrutivo e volta na hora.
    private void ConfirmarMinhaFila(bool aberta)
    {
        // A second press with the same value within four seconds acts. For example, a press at t =
        // 10 arms until 14, a press at 12 closes the queue, and a press at 15 only arms again.
        if (Time.unscaledTime < _confirmarAte && _confirmarAberta == aberta)
        {
            _confirmarAte = 0;
            AbrirMinhaFila(aberta);
            return;
        }
        _confirmarAte = Time.unscaledTime + 4f;
        _confirmarAberta = aberta;
        _olhar = 0f;
    }
    private void AbrirMinhaFila(bool aberta)
    {
        if (_pedAcao) return;
        _pedAcao = true;
        Log.LogInfo(aberta ? "[fila] ação: abrir a minha fila" : "[fila] ação: fechar a minha fila");
        FilaApi.Abrir(aberta, r =>
        {
            _pedAcao = false;
            if (r.Codigo == 200)
            {
                // On success the response body replaces _dono, so the window reflects the new open
                // state.
                _dono = FilaApi.LerLista(r.Corpo);
                Avisar(aberta ? "Fila aberta: só os chamados entram na sua sala." : "Fila fechada.");
            }
            else Avisar(r.Problema ?? "Não deu agora. Tente de novo.");
            _proxLives = 0f;
        });
    }

    // A janela cheia: atualiza as duas listas na hora.
    private void AbrirJanela()
    {
        // Zeroing both timers asks for fresh copies of both lists.
        _proxLista = 0f;
        _proxDono = 0f;
        // The window flag is set only after NaveAbrir, because it depends on whether the ship view
        // actually opened.
        NaveAbrir();
        // Sem a nave (ela não abre aqui), a fila aparece na janela.
        _janelaAberta = !NaveAberta;
    }
    private void DepoisDaAcao(FilaApi.Resposta r)
    {
        if (r.Codigo == 200)
        {
            // Mudou receives the old and new state before _eu is overwritten.
            var novo = FilaApi.LerEu(r.Corpo);
            Mudou(_eu, novo);
            _eu = novo;
            _proxLives = 0f;
        }
        else if (r.Codigo == 400) Avisar(r.Problema ?? "Não deu agora.");
        else Avisar("Sem resposta do servidor. Tente de novo.");
    }

    private void CopiarTelao()
    {
        // The link comes from the owner list, so it is missing until _dono has been loaded.
        var telao = _dono?.Telao;
        if (telao == null) { Avisar("O link do telão ainda não chegou. Tente de novo."); return; }
        var copiou = AreaDeTransferenciaDoPc.Copiar(telao);
        Log.LogInfo("[fila] ação: telão do OBS " + (copiou ? "copiado" : "não copiado"));
        Avisar(copiou ? "TELÃO COPIADO: COLE NO OBS (FONTE NAVEGADOR)"
                      : "Não copiou. Pegue em fila.example/criador/telao");
    }

    private void Avisar(string texto)
    {
        _aviso = texto;
        // Each notice stays for eight seconds and replaces any earlier one.
        _avisoAte = Time.unscaledTime + 8f;
        _olhar = 0f;
    }

    // Quem decide se a raiz serve: mesma cena, mesma assinatura, mesmo pai.
    // Devolve true se tem que desenhar; false se isso aqui está bom como está.
    private bool Refazer(Tela t, Transform pai, string nome, string assinatura)
    {
        // The root is reused only when it still exists, belongs to the current scene, has the same
        // signature and sits under the same parent.
        if (t.Raiz != null && t.Cena == _cenaAtual
            && t.Assinatura == assinatura && t.Raiz.transform.parent == pai)
        {
            if (!t.Raiz.activeSelf) t.Raiz.SetActive(true);
            return false;
        }
        // Unity's Destroy is deferred to the end of the frame, so the old and new roots briefly
        // coexist.
        if (t.Raiz != null) UnityEngine.Object.Destroy(t.Raiz);
        t.Raiz = new GameObject(nome);
        t.Raiz.layer = pai.gameObject.layer;
        t.Raiz.transform.SetParent(pai, false);
        t.Assinatura = assinatura;
        t.Cena = _cenaAtual;
        return true;
    }

    private static void Sumir(Tela t)
    {
        if (t.Raiz != null && t.Raiz.activeSelf) t.Raiz.SetActive(false);
    }

    private void Esconder()
    {
        Sumir(_cartao);
        Sumir(_faixa);
        Sumir(_janela);
        Sumir(_criar);
        Sumir(_editor);
        Sumir(_botaoFila);
        // Besides hiding all six roots, closes the ship view if it is open.
        if (NaveAberta) NaveFechar();
    }

    private static void Ancorar(GameObject raiz, AspectPosition.EdgeAlignments canto, Vector3 distancia)
    {
        // The anchor component is added once and reused on later calls.
        var ancora = raiz.GetComponent<AspectPosition>() ?? raiz.AddComponent<AspectPosition>();
        ancora.Alignment = canto;
        ancora.DistanceFromEdge = distancia;
        // Errors from AdjustPosition are swallowed, leaving the root where it is.
        try { ancora.AdjustPosition(); } catch { }
    }

    private static void Placa(Transform pai, string nome, Vector3 pos, Vector2 tam, Color cor)
    {
        var o = new GameObject("BelreRenFila_" + nome) { layer = pai.gameObject.layer };
        o.transform.SetParent(pai, false);
        o.transform.localPosition = pos;
        var s = o.AddComponent<SpriteRenderer>();
        // A sliced pill sprite, so any size keeps its rounded ends. It is drawn at _ordem, under
        // the texts at _ordem + 1.
        s.sprite = ProcurarBelrerenBr.Pilula();
        s.drawMode = SpriteDrawMode.Sliced;
        s.size = tam;
        s.color = cor;
        s.sortingOrder = _ordem;
    }

    private static TextMeshPro Texto(Transform pai, Vector3 pos, string texto, float tam, Color cor,
        TextAlignmentOptions alin, Vector2 caixa, bool forte, bool doJogo = false)
    {
        var o = new GameObject("BelreRenFila_Texto");
        var e = o.AddComponent<TextMeshPro>();
        // The game font is used only when requested and already found. Otherwise Fonte() is used,
        // and if that is null TextMeshPro keeps its default font.
        var f = doJogo && _fonteDoJogo != null ? _fonteDoJogo : Fonte();
        if (f != null)
        {
            e.font = f;
            // O material da própria fonte levava o recorte do jogo: o stencil passa a
            // comparar sempre (8 = Always), com referência 0.
            try
            {
                e.fontSharedMaterial = f.material;
                var m = e.fontMaterial;
                if (m != null && m.HasProperty("_StencilComp")) m.SetFloat("_StencilComp", 8);
                if (m != null && m.HasProperty("_Stencil")) m.SetFloat("_Stencil", 0);
            }
            catch { }
        }
        e.richText = false; // nada de tag interpretada
        e.text = texto;
        e.alignment = alin;
        e.color = cor;
        e.fontStyle = forte ? FontStyles.Bold : FontStyles.Normal;
        // Auto-sizing shrinks text to fit the box, down to half the requested size.
        e.enableAutoSizing = true;
        e.fontSizeMax = tam;
        e.fontSizeMin = tam * 0.5f;
        // Wrapping turns on only for boxes taller than 0.5. Every box passed in this file is 0.5
        // or less, so these texts stay on one line.
        e.enableWordWrapping = caixa.y > 0.5f;
        e.rectTransform.sizeDelta = caixa;
        // Texts sort one above plates drawn at the same _ordem.
        try { var mr = o.GetComponent<MeshRenderer>(); if (mr != null) mr.sortingOrder = _ordem + 1; } catch { }
        o.layer = pai.gameObject.layer;
        o.transform.SetParent(pai, false);
        o.transform.localPosition = pos;
        return e;
    }
}
