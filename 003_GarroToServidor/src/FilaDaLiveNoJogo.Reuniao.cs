using System;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using Object = UnityEngine.Object;

namespace GarroTo.Servidor;

internal sealed partial class FilaDaLiveNoJogo : MonoBehaviour
{
    /// <summary>Põe cada boneco no sítio e mexe-o; os que morreram até este ponto ficam como corpo.</summary>
    private void Encenar(float ms, float dt)
    {
        int mortes = 0;
        for (int i = 0; i < _atores.Count; i++)
        {
            var a = _atores[i];
            if (a.Raiz == null) continue;

            int morreu = -1;
            // A player with several matching entries keeps the last one's time, and every match
            // adds to the death count.
            foreach (var m in _lem.Mortes) if (m.morto == i && m.quando <= ms) { morreu = m.quando; mortes++; }

            // A dead player's position is taken at the moment of death, so the body lies where the
            // walk stopped. Players dead before the scene are never shown at all.
            bool vivo = Posicao(i, morreu >= 0 ? morreu : ms, out var onde) && !_lem.MortoAntes[i];
            // o corpo nasce quando alguém morre; o boneco da fila sai de cena
            if (morreu >= 0 && vivo)
            {
                if (a.Corpo == null) a.Corpo = MontarCorpo(_lem.Gente[i], NoPalco(onde), a.Esquerda);
                a.Corpo?.SetActive(true);
            }
            else if (a.Corpo != null)
                a.Corpo.SetActive(false);

            bool naFila = vivo && morreu < 0;
            if (a.Raiz.gameObject.activeSelf != naFila)
            {
                a.Raiz.gameObject.SetActive(naFila);
                if (naFila) Animar(a, a.Andando, true);
            }
            if (!naFila) continue;
            var no = NoPalco(onde);
            float andou = (onde - a.Antes).magnitude;
            // a camada do jogo: o que está mais em baixo na sala da frente
            a.Raiz.position = new Vector3(no.x, no.y, no.y / 1000f - 1f);

            // An x of 9000 or more means there is no previous position yet, so speed and facing
            // are skipped on the first frame.
            if (a.Antes.x < 9000) // não é o primeiro passo: aí é onde chegou
            {
                // Over 0.25 units per second counts as walking, and dt of zero counts as standing
                // still.
                if ((dt > 0 ? andou / dt : 0) > 0.25f && !_cenaParada) a.ParouEm = _faseDaNave;
                // The walk animation runs on for 0.12 of _faseDaNave after the last real movement,
                // so short pauses don't flicker it.
                Animar(a, _faseDaNave - a.ParouEm < 0.12f && !_cenaParada);
                // Facing flips only on an x change over 0.004, so tiny jitter doesn't turn the
                // player back and forth.
                if (Math.Abs(onde.x - a.Antes.x) > 0.004f) Virar(a, onde.x < a.Antes.x);
            }
            a.Antes = onde;
        }

        // cada morto novo acende a tela e toca o som de matar do jogo
        if (mortes > _mortesTocadas && _cena == Cena.Passos)
        {
            try
            {
                if (PlayerControl.LocalPlayer != null && PlayerControl.LocalPlayer.KillSfx != null)
                    SoundManager.Instance.PlaySound(PlayerControl.LocalPlayer.KillSfx, false, 0.7f);
            }
            catch { }
            if (_flashDaMorte != null) _flashDaMorte.color = new Color(0.8f, 0.02f, 0.05f, 0.45f);
        }
        // Saved every frame, in every scene, so deaths reached outside Passos never fire later. If
        // ms goes back, the count drops and those deaths can fire again.
        _mortesTocadas = mortes;
    }

    /// <summary>Um corpo a sério no palco, vestido com a cor do jogador.</summary>
    private GameObject MontarCorpo(FilaApi.Perdido g, Vector3 onde, bool esquerda)
    {
        try
        {
            var corpo = GameManager.Instance != null ? GameManager.Instance.deadBodyPrefab : null;
            if (corpo == null || corpo.Length == 0 || corpo[0] == null) return null;
            // nasce num pai inativo e pinta-se antes de ir para o palco
            var cadaver = Object.Instantiate<DeadBody>(corpo[0], Inativo().transform);
            // The colour index is clamped to the palette, so an out-of-range value picks an edge
            // colour instead of failing.
            int cor = Mathf.Clamp(g.Cor, 0, Palette.PlayerColors.Length - 1);
            foreach (var r in cadaver.bodyRenderers) if (r != null) PlayerMaterial.SetColors(cor, r);
            if (cadaver.bloodSplatter != null) PlayerMaterial.SetColors(cor, cadaver.bloodSplatter);
            // fica só o cadáver: sem colisão ser apanhado nem a tecla de “Reportar”
            var go = cadaver.gameObject;
            foreach (var c in go.GetComponentsInChildren<UnityEngine.Collider2D>(true)) Object.DestroyImmediate(c);
            foreach (var b in go.GetComponentsInChildren<PassiveButton>(true)) Object.DestroyImmediate(b);
            // With DeadBody gone, only the drawings are left.
            Object.DestroyImmediate(cadaver);
            go.transform.SetParent(_palco, false);
            // The z offset is -0.9 against -1 for a live player at the same y, so a body sits just
            // behind anyone standing there.
            go.transform.position = new Vector3(onde.x, onde.y, onde.y / 1000f - 0.9f);
            var e = go.transform.localScale;
            // Negating x mirrors the body to face left.
            if (esquerda) go.transform.localScale = new Vector3(-e.x, e.y, e.z);
            go.SetActive(true);
            return go;
        }
        catch (Exception ex)
        {
            if (!_avisouBoneco) { _avisouBoneco = true; Log.LogWarning($"[fila] corpo: {ex.GetType().Name}: {ex.Message}"); }
            return null;
        }
    }


    private void IrParaAReuniao()
    {
        // os bonecos em cena param de andar
        _cena = Cena.Reportado;
        _cenaT = 0f;
        foreach (var a in _atores)
            if (a.Raiz != null && a.Raiz.gameObject.activeSelf) Animar(a, false);
        Apagar(ref _placaDaReuniao);

        // o aviso do Among Us: com corpo é o de reportado, sem corpo o da reunião de emergência
        var l = _lem;
        try
        {
            // With no loaded ship naveReal is null, reading its overlay throws, and the catch
            // opens the meeting without the alert.
            ShipStatus naveReal = _naveDaEjecao.Result != null ? _naveDaEjecao.Result.GetComponent<ShipStatus>() : null;
            bool comCorpo = l.Corpo >= 0 && l.Corpo < l.Gente.Count;
            // The face shown is the body's owner if that index is valid, otherwise the caller,
            // otherwise the ejected player.
            int quem = comCorpo ? l.Corpo : l.Chamou >= 0 && l.Chamou < l.Gente.Count ? l.Chamou : l.Ejetado;
            var modelo = comCorpo ? naveReal.ReportOverlay : naveReal.EmergencyOverlay;
            var aviso = DestroyableSingleton<HudManager>.Instance.KillOverlay;
            aviso.gameObject.SetActive(true); // pode vir desligado
            aviso.ShowMeeting(modelo, Roupa(l.Gente[quem]));
            // This flag limits FecharAviso to an alert that was actually shown.
            _avisoLigado = true;
        }
        catch (Exception ex)
        {
            Log.LogWarning($"[fila] aviso da reunião: {ex.GetType().Name}: {ex.Message}");
            MontarReuniao(); // sem aviso, vai-se direto à prova
        }
    }

    /// <summary>
    /// Empty cosmetic ids fall back to the game's "none" ids; pet and nameplate are always empty.
    /// </summary>
    private static NetworkedPlayerInfo.PlayerOutfit Roupa(FilaApi.Perdido g) => new()
    {
        PlayerName = g.Nome,
        ColorId = Mathf.Clamp(g.Cor, 0, Palette.PlayerColors.Length - 1),
        HatId = string.IsNullOrEmpty(g.Chapeu) ? "hat_NoHat" : g.Chapeu,
        SkinId = string.IsNullOrEmpty(g.Roupa) ? "skin_None" : g.Roupa,
        VisorId = string.IsNullOrEmpty(g.Visor) ? "visor_EmptyVisor" : g.Visor,
        PetId = "pet_EmptyPet",
        NamePlateId = "nameplate_NoPlate",
    };

    private void PassoDoReportado()
    {
        var aviso = DestroyableSingleton<HudManager>.Instance.KillOverlay;
        bool aindaAVer = aviso != null && aviso.IsOpen;
        // The first 0.6 s is waited out even if the alert isn't open yet; after 6 s the meeting
        // opens no matter what.
        if ((_cenaT > 0.6f && !aindaAVer) || _cenaT > 6f) MontarReuniao();
    }

    /// <summary>Fecha o aviso da reunião, se ainda estiver aberto, com as animações que tiver.</summary>
    private void FecharAviso()
    {
        if (!_avisoLigado) return;
        // Cleared before the work, so a throw below still stops a second teardown of the same
        // alert.
        _avisoLigado = false;
        try
        {
            var aviso = DestroyableSingleton<HudManager>.Instance.KillOverlay;
            // já fechado: nada a limpar
            if (!aviso.IsOpen) return;
            // Stopping the coroutines and emptying the queue keeps any queued alert from starting
            // after this.
            aviso.StopAllCoroutines();
            aviso.showAll = null;
            aviso.showOne = null;
            aviso.queue.Clear();
            foreach (var m in aviso.GetComponentsInChildren<MeetingCalledAnimation>(true))
                if (m != null) Object.Destroy(m.gameObject);
            if (aviso.background != null) aviso.background.enabled = false;
            if (aviso.flameParent != null) aviso.flameParent.SetActive(false);
        }
        catch (Exception ex) { Log.LogWarning($"[fila] fechar o aviso: {ex.GetType().Name}"); }
    }

    private void MontarReuniao()
    {
        FecharAviso();
        _cena = Cena.Reuniao;
        _cenaT = 0f;
        _votosMostrados = 0;
        _votosNaTela.Clear();
        Apagar(ref _placaDaReuniao);
        _placaDaReuniao = Filho(_ui, "Reuniao", new Vector3(0f, 0.05f, 1f));
        // fundo escuro por trás da placa
        var fundo = Peca(_placaDaReuniao, ArteDaNave.Branco(), new Vector3(0, 0, 8f), new Vector3(40f, 24f, 1f), new Color(0, 0, 0, 0.6f));
        fundo.gameObject.layer = _placaDaReuniao.gameObject.layer;
        fundo.sortingOrder = 585; // por baixo do tablet e dos cartões
        try
        {
            var mh = DestroyableSingleton<HudManager>.Instance.MeetingPrefab;

            Tablet(mh);

            var l = _lem;
            // vivos primeiro, cinzentos ao fundo (como o jogo faz)
            var ordem = new List<int>();
            for (int i = 0; i < l.Gente.Count; i++) if (!Morto(i)) ordem.Add(i);
            for (int i = 0; i < l.Gente.Count; i++) if (Morto(i)) ordem.Add(i);

            // At most 18 cards are made, and players past that get none.
            for (int lugar = 0; lugar < ordem.Count && lugar < 18; lugar++)
                _votosNaTela.Add(Cartao(mh, ordem[lugar], lugar));
            _cartaoDe.Clear();
            // Only cards that were actually created go into the map, keyed by player index.
            for (int i = 0; i < _votosNaTela.Count; i++)
                if (_votosNaTela[i] != null) _cartaoDe[ordem[i]] = _votosNaTela[i];
        }
        catch (Exception ex)
        {
            Log.LogWarning($"[fila] reunião: {ex.GetType().Name}: {ex.Message} | {ex.StackTrace}");
        }
        _falasMostradas = 0;
        if (_tituloDaReuniao == null)
        {
            NaOrdem(650, () =>
            {
                _tituloDaReuniao = Texto(_placaDaReuniao, new Vector3(0, 2.23f, -2f), "Quem é o impostor?",
                    3.2f, Color.white, TextAlignmentOptions.Center, new Vector2(6f, .5f), mascara: true, negrito: true);
            });
            _tituloDaReuniao.enableWordWrapping = false; // senão parte em duas no meio da frase
        }
    }

    /// <summary>
    /// Any death entry counts here whatever its time, so in the meeting every listed death shows as
    /// dead.
    /// </summary>
    private bool Morto(int i) => _lem.MortoAntes[i] || _lem.Mortes.Exists(m => m.morto == i);

    /// <summary>
    /// Copia para a placa os desenhos da mesa de reunião do jogo, sem os botões, os cartões e o que
    /// só existe dentro do jogo; as partes com a cor do jogador levam a cor do ejetado.
    /// </summary>
    private void Tablet(MeetingHud mh)
    {
        // Tablet runs before the title check in MontarReuniao, so each new board gets its own
        // title.
        _tituloDaReuniao = null; // o título volta a ser criado pela reunião
        var fora = new List<Transform>(); // o que não se copia
        void bota(Component c) { if (c != null) fora.Add(c.transform); }
        bota(mh.SkipVoteButton); bota(mh.ProceedButton); bota(mh.MeetingAbilityButton); bota(mh.HostIcon);
        bota(mh.MeetingIntro); bota(mh.BlackBackground); bota(mh.PlayerVotePrefab); bota(mh.judgeUsesRemaining);
        if (mh.SkippedVoting != null) fora.Add(mh.SkippedVoting.transform);
        if (mh.judgeOverruleDisplay != null) fora.Add(mh.judgeOverruleDisplay.transform);
        // Renderers are matched by native pointer, so the same renderer is recognised across the
        // two lookups.
        var coloridas = new HashSet<nint>();
        if (mh.PlayerColoredParts != null)
            foreach (var r in mh.PlayerColoredParts) if (r != null) coloridas.Add(r.Pointer);
        // Tablet parts take the ejected player's colour, clamped to the palette.
        int corDoTablete = Mathf.Clamp(_lem.Gente[_lem.Ejetado].Cor, 0, Palette.PlayerColors.Length - 1);
        foreach (var f in mh.GetComponentsInChildren<SpriteRenderer>(true))
        {
            if (f == null || f.sprite == null) continue;
            if (!f.enabled) continue; // o que o jogo tem desligado
            // fica de fora o que está por baixo de algo excluído, desligado, de um cartão, de um boneco ou de um botão
            bool daMesa = true;
            for (var t = f.transform; daMesa && t != null && t != mh.transform; t = t.parent)
            {
                foreach (var o in fora) if (o == t) daMesa = false;
                bool conteudo = mh.meetingContents != null && t == mh.meetingContents;
                // C# binds && looser than |, so this reads (active or meetingContents) and none of
                // the four components; meetingContents counts as active even when switched off.
                daMesa &= t.gameObject.activeSelf | conteudo && t.GetComponent<PlayerVoteArea>() == null
                    && t.GetComponent<PoolablePlayer>() == null && t.GetComponent<PassiveButton>() == null
                    && t.GetComponent<AbilityButton>() == null;
            }
            if (!daMesa) continue;
            var r = CopiarDesenho(f, _placaDaReuniao, mh.transform.position, _placaDaReuniao.gameObject.layer, Color.white);
            r.color = f.color;
            r.maskInteraction = SpriteMaskInteraction.None;
            // Source orders are clamped to 0..6, giving 586..592: above the 585 backdrop and below
            // the cards at 600 and up.
            r.sortingOrder = 586 + Math.Max(0, Math.Min(6, f.sortingOrder));
            r.transform.localPosition = new Vector3(r.transform.localPosition.x, r.transform.localPosition.y,
                4f + r.transform.localPosition.z * 0.1f); // atrás dos cartões e à frente do fundo
            // o que o jogo pinta com a cor do jogador leva a cor do ejetado
            if (coloridas.Contains(f.Pointer))
            {
                // The source material is needed for SetColors to recolour this copy.
                r.sharedMaterial = f.sharedMaterial;
                PlayerMaterial.SetColors(corDoTablete, r);
            }
        }

        NaOrdem(650, CopiarControlos);
        _tempoDaReuniao.enableWordWrapping = false;
    }

    /// <summary>Um quadrado de votação: a foto do jogador e o nome, com marca de morto se for o caso.</summary>
    private Transform Cartao(MeetingHud mh, int quem, int lugar)
    {
        var g = _lem.Gente[quem];
        var prefab = mh.PlayerButtonPrefab;
        var area = Object.Instantiate(prefab, Inativo().transform);
        var go = area.gameObject;
        var boneco = area.PlayerIcon;
        var nome = area.NameText;
        bool morto = Morto(quem);

        // o que é “desta mesa”: só a foto, os nomes, o megafone e quem está morto
        if (area.Buttons != null) area.Buttons.SetActive(false);
        if (area.LevelNumberText != null && area.LevelNumberText.transform.parent != null)
            area.LevelNumberText.transform.parent.gameObject.SetActive(false);
        if (area.ColorBlindName != null) area.ColorBlindName.gameObject.SetActive(false);
        if (area.JudgeUsedLabel != null) area.JudgeUsedLabel.SetActive(false);
        if (area.JudgeOverruleButton != null) area.JudgeOverruleButton.gameObject.SetActive(false);
        if (area.HighlightedFX != null) area.HighlightedFX.gameObject.SetActive(false);
        if (area.ThumbsDown != null) area.ThumbsDown.enabled = false;
        if (area.MaskArea != null) area.MaskArea.gameObject.SetActive(false);
        if (area.Flag != null) area.Flag.enabled = false;
        // Only the caller gets the megaphone.
        if (area.Megaphone != null) area.Megaphone.gameObject.SetActive(quem == _lem.Chamou);
        if (area.Overlay != null) area.Overlay.gameObject.SetActive(morto);
        if (area.XMark != null) area.XMark.gameObject.SetActive(morto);
        // sem colisões nem botões: o cartão só se vê
        foreach (var b in go.GetComponentsInChildren<UnityEngine.Collider2D>(true)) Object.DestroyImmediate(b);
        foreach (var b in go.GetComponentsInChildren<PassiveButton>(true)) Object.DestroyImmediate(b);
        // The name text and player icon were read from the area before it is destroyed; after this
        // line only those saved references reach them.
        Object.DestroyImmediate(area);

        // com mais de cinco linhas, os cartões apertam-se para caber
        int linhas = Math.Max(5, (_lem.Gente.Count + 2) / 3);
        float passoY = linhas > 5 ? 3.5f / linhas : Mathf.Abs(mh.VoteButtonOffsets.y);

        go.transform.SetParent(_placaDaReuniao, false);
        // Three columns: place % 3 is the column and place / 3 the row. Each later place sits 0.01
        // nearer in z.
        go.transform.localPosition = new Vector3(
            mh.VoteOrigin.x + mh.VoteButtonOffsets.x * (lugar % 3),
            mh.VoteOrigin.y - passoY * (lugar / 3),
            -.5f - lugar * .01f);
        go.SetActive(true);

        if (nome != null)
        {
            nome.text = g.Nome;
            // The ejected player's name is drawn in gold.
            nome.color = quem == _lem.Ejetado ? new Color(1f, .85f, .25f) : Color.white;
        }
        if (boneco != null)
        {
            try
            {
                // o caminho do jogo: uma receita que pinta corpo, chapéu e máscara de vidro de uma vez
                boneco.UpdateFromPlayerOutfit(Roupa(g), PlayerMaterial.MaskType.None, morto, false, null, false);
            }
            catch
            {
                try // o mesmo, à mão
                {
                    boneco.cosmetics.EnsureInitialized(PlayerBodyTypes.Normal);
                    int cor = Mathf.Clamp(g.Cor, 0, Palette.PlayerColors.Length - 1);
                    boneco.cosmetics.SetColor(cor);
                    boneco.cosmetics.SetHat(string.IsNullOrEmpty(g.Chapeu) ? "hat_NoHat" : g.Chapeu, cor);
                    boneco.cosmetics.SetVisor(string.IsNullOrEmpty(g.Visor) ? "visor_EmptyVisor" : g.Visor, cor);
                    // A skin that fails leaves the colour, hat and visor already set.
                    try { boneco.cosmetics.SetSkin(string.IsNullOrEmpty(g.Roupa) ? "skin_None" : g.Roupa, cor, null); } catch { }
                }
                catch (Exception e)
                {
                    // The warning flag is shared with MontarCorpo, so only the first failure of
                    // either is logged.
                    if (!_avisouBoneco) { _avisouBoneco = true; Log.LogWarning($"[fila] cartão: {e.GetType().Name}: {e.Message}"); }
                }
            }
            if (boneco.cosmetics != null)
            {
                boneco.cosmetics.SetMaskType(PlayerMaterial.MaskType.None);
                if (boneco.cosmetics.colorBlindText != null) boneco.cosmetics.colorBlindText.gameObject.SetActive(false);
            }
            boneco.ToggleName(false); // o nome que conta é o da linha de baixo, ali ao lado
            boneco.transform.localScale *= 0.8f;
            boneco.transform.localPosition += new Vector3(0.12f, 0.1f, 0f);
        }

        // tudo na camada da placa e por cima do tablet
        foreach (var r in go.GetComponentsInChildren<Transform>(true))
            r.gameObject.layer = _placaDaReuniao.gameObject.layer;
        foreach (var desenho in go.GetComponentsInChildren<Renderer>(true))
        {
            // Card renderers land in 600..630, above every tablet part.
            desenho.sortingOrder = 600 + Math.Max(0, Math.Min(30, desenho.sortingOrder));
            var sr = desenho.TryCast<SpriteRenderer>();
            if (sr != null) sr.maskInteraction = SpriteMaskInteraction.None;
        }
        // as letras por cima de tudo e sem o corte da máscara
        foreach (var t in go.GetComponentsInChildren<TextMeshPro>(true))
        {
            try
            {
                var mr = t.GetComponent<MeshRenderer>();
                if (mr != null) mr.sortingOrder = 640;
                // Always makes the stencil test pass, so the mask never clips the text.
                if (t.fontMaterial != null && t.fontMaterial.HasProperty("_StencilComp"))
                    t.fontMaterial.SetFloat("_StencilComp", (float)UnityEngine.Rendering.CompareFunction.Always);
            }
            catch { }
        }

        // a placa do nome, para cada um ver logo qual o quadrado que lhe diz respeito
        NaOrdem(597, () => Placa(go.transform, "PlacaDoNome", new Vector3(0.1f, 0, 0.6f),
            new Vector2(Mathf.Abs(mh.VoteButtonOffsets.x) - 0.2f, passoY - 0.1f),
            morto ? new Color(0.42f, 0.45f, 0.5f) : new Color(0.8f, 0.87f, 0.94f)));

        return go.transform;
    }


    private void PassoDaReuniao()
    {
        // os cartões entram um a um, com um pequeno salto
        for (int i = 0; i < _votosNaTela.Count; i++)
        {
            if (_votosNaTela[i] == null) continue;
            // Card i starts at 0.15 + 0.02·i seconds and grows over 0.25 s.
            float dentro = Mathf.Clamp01((_cenaT - 0.15f - i * 0.02f) / .25f);
            float p = dentro - 1f;
            // ultra-back suave: acaba mesmo no tamanho certo, dá a pancadinha para o meio
            _votosNaTela[i].localScale = Vector3.one * Mathf.Max(0.01f, 1f + 2.4f * p * p * p + 1.4f * p * p);
        }

        const float votacoes = 1.8f;
        float fala0 = votacoes;
        float passoVoto = 0.32f;

        // primeiro as falas das mortes, depois os votos
        float falaCada = 2.4f, falaAte = fala0 + _lem.Falas.Count * 2.4f + (_lem.Falas.Count > 0 ? .6f : 0f);
        FalarNaReuniao(1.2f, falaCada, falaAte - .3f);

        // Votes appear one every 0.32 s after the speeches. The count is clamped, so it never runs
        // past the vote list or below zero before falaAte.
        int mostrar = Mathf.Clamp((int)((_cenaT - falaAte) / passoVoto), 0, _lem.Votos.Count);
        // The tally is reset only at the start of a meeting, before any vote is shown.
        if (_votosMostrados == 0) _votosEm.Clear();
        while (_votosMostrados < mostrar)
        {
            var (quem, em) = _lem.Votos[_votosMostrados++];
            Voto(quem, em);
        }

        // depois dos votos, o resultado e a contagem até à ejeção
        float resumoDe = falaAte + passoVoto * _lem.Votos.Count + .7f;
        if (_tituloDaReuniao != null)
            _tituloDaReuniao.text = _cenaT < falaAte ? "Quem é o impostor?"
                : _cenaT < resumoDe ? "Resultados da votação"
                : $"{_lem.Gente[_lem.Ejetado].Nome} recebeu {(_votosEm.GetValueOrDefault(_lem.Ejetado))} votos";
        if (_tempoDaReuniao != null)
            _tempoDaReuniao.text = _cenaT < falaAte ? $"Votação termina em: {Mathf.Max(0, Mathf.CeilToInt(falaAte - _cenaT))}s"
                : _cenaT < resumoDe ? ""
                : $"A prosseguir em: {Mathf.Max(0, Mathf.CeilToInt(resumoDe + 2f - _cenaT))}s";

        if (_cenaT > resumoDe + 2f) ComecarEjecao();
    }
    /// <summary>As falas aparecem uma a uma durante a prova e somem-se no fim.</summary>
    private void FalarNaReuniao(float comeco, float cada, float ate)
    {
        if (_falasMostradas == 0)
        {
            foreach (var b in _baloes) if (b != null) Object.Destroy(b.gameObject);
            _baloes.Clear();
        }
        // The first bubble shows at comeco, then one more every cada seconds: 1.2 s, 3.6 s, 6.0 s.
        int quantas = Mathf.Clamp((int)((_cenaT - comeco) / cada) + (_cenaT >= comeco ? 1 : 0), 0, _lem.Falas.Count);
        while (_falasMostradas < quantas)
        {
            var balao = Balao(_lem.Falas[_falasMostradas++]);
            // as falas antigas sobem
            foreach (var b in _baloes) if (b != null) b.localPosition += new Vector3(0, 0.78f, 0f);
            if (balao != null) _baloes.Add(balao);
            // o som das mensagens do chat
            try
            {
                var som = DestroyableSingleton<HudManager>.Instance.Chat.messageSound;
                if (som != null) SoundManager.Instance.PlaySound(som, false, 0.8f);
            }
            catch { }
        }
        // _falasMostradas is left as it is, so the cleared bubbles don't come back.
        if (_cenaT > ate && _baloes.Count > 0)
        {
            foreach (var b in _baloes) if (b != null) Object.Destroy(b.gameObject);
            _baloes.Clear();
        }
    }
}
