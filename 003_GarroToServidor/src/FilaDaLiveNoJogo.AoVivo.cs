/*
 * Draws a replay of a meeting inside the game and handles the menu-side controls of the live
 * queue. The replay shows a bubble of the ejected player's words on the meeting board and vote
 * marks on player cards, then switches to the game's own ejection cutscene. A control bar lets the
 * user pause, change speed, skip and scrub through the replay. `_cena` and `_cenaT` drive the
 * stages, and `PularNaLembranca` advances them in order. `_ordem` is a shared sorting-order
 * counter that several methods save and restore. The bar and the live panel are rebuilt only when
 * a string key built from what they show changes.
 */
namespace GarroTo.Servidor;

using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Action = System.Action;

internal sealed partial class FilaDaLiveNoJogo
{
    /// O balão de fala de quem foi ejetado, pendurado na placa da reunião.
    private Transform? Balao(string texto)
    {
        // Any failure, such as a missing HUD or chat pool, or `Ejetado` out of range in `Gente`,
        // is logged as a warning and the method returns null instead of throwing.
        try
        {
            // `_lem` must already be loaded, and `Ejetado` is used as an index into `Gente`.
            var quem = _lem!.Gente[_lem.Ejetado];
            // The bubble is a fresh instance of the HUD chat pool's prefab, not one taken from the
            // pool, and is parented under the meeting board.
            var balao = Instantiate(DestroyableSingleton<HudManager>.Instance.Chat.chatBubblePool.Prefab, _placaDaReuniao)
                .Cast<ChatBubble>();
            var objeto = balao.gameObject;
            objeto.name = "BelreRenNave_Balao";
            objeto.SetActive(true);
            balao.SetLeft();
            balao.Player.UpdateFromPlayerOutfit(Roupa(quem), PlayerMaterial.MaskType.None, false, false, null, false);
            balao.Player.ToggleName(false);
            // The name is tinted gold (1, 0.85, 0.25) so the ejected player stands out.
            balao.SetName(quem.Nome, false, false, new Color(1f, 0.85f, 0.25f));
            balao.SetText(texto);
            // `AlignChildren` runs after the text is set, so the layout is computed for the final
            // text.
            balao.AlignChildren();
            // Each decoration is checked first with Unity's object truthiness, which is false for
            // null or destroyed objects, so a prefab without one of them still works.
            if (balao.ColorBlindName)
            {
                balao.ColorBlindName.gameObject.SetActive(false);
            }
            if (balao.PlatformIcon)
            {
                balao.PlatformIcon.gameObject.SetActive(false);
            }
            if (balao.votedMark)
            {
                balao.votedMark.enabled = false;
            }
            if (balao.Xmark)
            {
                balao.Xmark.enabled = false;
            }
            if (balao.MaskArea)
            {
                balao.MaskArea.enabled = false;
            }
            // Every child is moved to the board's layer so the bubble renders with the board.
            foreach (var filho in objeto.GetComponentsInChildren<Transform>(true))
            {
                filho.gameObject.layer = _placaDaReuniao!.gameObject.layer;
            }
            foreach (var r in objeto.GetComponentsInChildren<Renderer>(true))
            {
                // The background renderer is found by comparing native GameObject pointers rather
                // than wrapper references.
                var ehFundo = balao.Background && r.gameObject.Pointer == balao.Background.gameObject.Pointer;
                if (ehFundo)
                {
                    r.enabled = true;
                    // The background takes `_visao`'s shared material when `_visao` exists, and
                    // otherwise keeps its own.
                    r.sharedMaterial = _visao ? _visao!.sharedMaterial : r.sharedMaterial;
                    balao.Background.color = Color.white;
                }
                // The background sits at 655 and the other parts at 660 plus their own order
                // clamped to 0..20. For example, an order of 5 becomes 665, 40 becomes 680 and -3
                // becomes 660. Text is then raised to 690, above everything else.
                r.sortingOrder = ehFundo ? 655 : 660 + Mathf.Clamp(r.sortingOrder, 0, 20);
                var sprite = r.TryCast<SpriteRenderer>();
                if (sprite)
                {
                    sprite!.maskInteraction = SpriteMaskInteraction.None;
                }
                var tmp = r.GetComponent<TextMeshPro>();
                if (tmp)
                {
                    r.sortingOrder = 690;
                    try
                    {
                        // Errors from the font material are swallowed so a text glitch can't abort
                        // the whole bubble.
                        if (tmp.fontMaterial && tmp.fontMaterial.HasProperty("_StencilComp"))
                        {
                            tmp.fontMaterial.SetFloat("_StencilComp", 8f);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            // Fixed spot at the lower left of the board, scaled to 0.9.
            objeto.transform.localPosition = new Vector3(-1.6f, -1.62f, -3f);
            objeto.transform.localScale = Vector3.one * 0.9f;
            return objeto.transform;
        }
        catch (System.Exception e)
        {
            Log.LogWarning($"[fila] balão: {e.GetType().Name}: {e.Message}");
            return null;
        }
    }

    /// Um voto na reunião da lembrança: a marquinha no cartão de quem
    /// recebeu, ou na fileira de quem pulou.
    private void Voto(int de, int em)
    {
        // Errors are logged only the first time, using `_avisouBoneco` as the flag; later failures
        // are silent.
        try
        {
            // The HUD's meeting prefab is used only as a source for the vote sound and the
            // vote-mark prefab.
            var reuniao = DestroyableSingleton<HudManager>.Instance.MeetingPrefab;
            if (reuniao.VoteSound)
            {
                SoundManager.Instance.PlaySound(reuniao.VoteSound, false, 0.5f, null);
            }
            // A negative `em` (or a target with no card) yields no card, so the mark goes to the
            // cardless row on the board.
            var cartao = em >= 0 && _cartaoDe.TryGetValue(em, out var achado) ? achado : null;
            // `_votosEm` counts votes per target key, including negative keys. The count before
            // this vote sets the mark's slot.
            var antes = _votosEm.TryGetValue(em, out var votos) ? votos : 0;
            _votosEm[em] = antes + 1;
            var marca = Instantiate(reuniao.PlayerVotePrefab, cartao ? cartao : _placaDaReuniao);
            marca.gameObject.SetActive(true);
            marca.gameObject.layer = _placaDaReuniao!.gameObject.layer;
            marca.maskInteraction = SpriteMaskInteraction.None;
            marca.sortingOrder = 645;
            // The mark takes the voter's colour, clamped to the palette range.
            PlayerMaterial.SetColors(Mathf.Clamp(_lem!.Gente[de].Cor, 0, Palette.PlayerColors.Length - 1), marca);
            // Marks are spaced 0.26 apart. The third vote on a card (`antes` = 2) lands at x =
            // -0.62 + 0.52 = -0.1, and the third in the cardless row at -3.4 + 0.52 = -2.88.
            marca.transform.localPosition = cartao
                ? new Vector3(-0.62f + antes * 0.26f, -0.2f, -1f)
                : new Vector3(-3.4f + antes * 0.26f, -2.2f, -1f);
            // The "Pularam:" label is added only with the first mark under a cardless key. It is
            // drawn through `NaOrdem` at order 650, to the left of the row.
            if (!cartao && antes == 0)
            {
                NaOrdem(650, () => Texto(_placaDaReuniao, new Vector3(-4.1f, -2.2f, -1f), "Pularam:", 1.6f, Color.white,
                    TextAlignmentOptions.Right, new Vector2(1.2f, 0.3f), true, false));
            }
        }
        catch (System.Exception e)
        {
            if (!_avisouBoneco)
            {
                _avisouBoneco = true;
                Log.LogWarning($"[fila] voto: {e.GetType().Name}: {e.Message}");
            }
        }
    }

    /// Fecha a reunião e roda a ejeção de verdade do jogo.
    private void ComecarEjecao()
    {
        // The board is removed and the bubble list cleared before the stage switches. `_cenaT` is
        // reset so `PassoDaEjecao` times the cutscene from zero.
        Apagar(ref _placaDaReuniao);
        _baloes.Clear();
        _cena = Cena.Ejecao;
        _cenaT = 0f;
        // The replay's actors and `_visao` are hidden, and the camera is moved to y 1200 with an
        // orthographic size of 3.
        foreach (var ator in _atores)
        {
            if (ator.Raiz)
            {
                ator.Raiz.gameObject.SetActive(false);
            }
        }
        if (_visao)
        {
            _visao!.enabled = false;
        }
        _cam!.transform.position = new Vector3(0f, 1200f, _cam.transform.position.z);
        _cam.orthographicSize = 3f;
        _veuDaLembranca = 0f;
        try
        {
            var quem = _lem!.Gente[_lem.Ejetado];
            // The ejection cutscene is created under the HUD at z -60, using the ejected player's
            // outfit.
            _exilioDaLembranca = Instantiate(_cenaDaEjecao, DestroyableSingleton<HudManager>.Instance.transform);
            _exilioDaLembranca.transform.localPosition = new Vector3(0f, 0f, -60f);
            // Empty hat, skin or visor fall back to the empty-item ids. Pet and nameplate are
            // always empty.
            _exilioDaLembranca.BeginForTesting(new NetworkedPlayerInfo.PlayerOutfit
            {
                PlayerName = quem.Nome,
                ColorId = Mathf.Clamp(quem.Cor, 0, Palette.PlayerColors.Length - 1),
                HatId = string.IsNullOrEmpty(quem.Chapeu) ? "hat_NoHat" : quem.Chapeu,
                SkinId = string.IsNullOrEmpty(quem.Roupa) ? "skin_None" : quem.Roupa,
                VisorId = string.IsNullOrEmpty(quem.Visor) ? "visor_EmptyVisor" : quem.Visor,
                PetId = "pet_EmptyPet",
                NamePlateId = "nameplate_NoPlate",
            }, false, quem.Impostor, true, 1, 0);
            // The cutscene's impostor text is hidden by disabling its mesh renderer.
            if (_exilioDaLembranca.ImpostorText)
            {
                var malha = _exilioDaLembranca.ImpostorText.GetComponent<MeshRenderer>();
                if (malha)
                {
                    malha.enabled = false;
                }
            }
        }
        catch (System.Exception e)
        {
            // If the cutscene can't be set up, the replay is closed at once.
            Log.LogWarning($"[fila] ejeção da lembrança: {e.GetType().Name}: {e.Message}");
            FecharLembranca(true);
        }
    }

    /// <summary>
    /// Ends the replay when the cutscene object is gone, or once `_cenaT` passes its `Duration`
    /// plus 2. Skipping during the ejection sets `_cenaT` to 99, which trips this check whenever
    /// `Duration` + 2 is below 99.
    /// </summary>
    private void PassoDaEjecao(float dt)
    {
        if (!_exilioDaLembranca)
        {
            FecharLembranca(true);
            return;
        }
        if (_cenaT > _exilioDaLembranca!.Duration + 2f)
        {
            FecharLembranca(true);
        }
    }

    /// A barra da lembrança: parar, velocidade, pular, sair e o trilho
    /// com as mortes marcadas. Só refaz quando algo visível mudou.
    private void BarraDaLembranca()
    {
        // Nothing is drawn until the stage is past `Carregando` in the enum's order.
        if (_lem == null || _cena <= Cena.Carregando)
        {
            return;
        }
        var camDoHud = CamDoHud();
        // Half the visible width is 3 times the aspect of the HUD camera, or of `_cam` if there is
        // none. At 16:9 that is 5.33, so `largura` = min(8.8, 9.67) = 8.8 and the track is 3.6
        // wide.
        var meiaLargura = 3f * (camDoHud ? camDoHud!.aspect : _cam!.aspect);
        var largura = Mathf.Min(8.8f, meiaLargura * 2f - 1f);
        var trilho = largura - 5.2f;
        // Progress is a 0..1 fraction during the steps stage and full in later stages. `Max(1, …)`
        // avoids a division by zero.
        var andou = _cena == Cena.Passos ? Mathf.Clamp01(_cenaT / Mathf.Max(1, _lem.DuracaoMs)) : 1f;
        // Seconds left are rounded up. With `DuracaoMs` 10000 and `_cenaT` 2500, that gives 7.5,
        // shown as 8.
        var seg = _cena == Cena.Passos
            ? (int)System.Math.Ceiling((_lem.DuracaoMs - Mathf.Min(_cenaT, _lem.DuracaoMs)) / 1000f)
            : 0;
        // Progress is quantized to 90 steps, so the bar is rebuilt at most about 90 times from
        // progress. It is also rebuilt when the seconds, pause, speed, stage or screen width
        // change.
        var chave = $"{_cena}|{_cenaParada}{_cenaVel}|{(int)(andou * 90f)}|{seg}|" +
            meiaLargura.ToString("F2", CultureInfo.InvariantCulture);
        // The bar is also rebuilt if its object was destroyed, even when the key matches.
        if (chave == _barraFeitaDaCena && _barraDaLembranca)
        {
            return;
        }
        _barraFeitaDaCena = chave;
        Apagar(ref _barraDaLembranca);
        var lem = _lem;
        // `lem` is captured so the deferred builder uses the same replay data.
        NaOrdem(660, () =>
        {
            _barraDaLembranca = Filho(_ui, "Lembranca", new Vector3(0f, -2.72f, -0.2f));
            Texto(_barraDaLembranca, new Vector3(0f, 5.42f, 0f), "LEMBRANÇA DE " + lem.Gente[lem.Ejetado].Nome.ToUpperInvariant(),
                2.2f, new Color(0.85f, 0.92f, 1f), TextAlignmentOptions.Center, new Vector2(7f, 0.36f), true, true)
                .enableWordWrapping = false;
            // The buttons only flip state. The changed key makes the next call redraw the labels.
            BotaoDaNave(_barraDaLembranca, _cenaParada ? "TOCAR" : "PARAR", new Vector3(-largura / 2f + 0.68f, 0f, 0f),
                new Vector2(1.1f, 0.38f), BotaoNeutro, () => _cenaParada = !_cenaParada, 1.5f);
            BotaoDaNave(_barraDaLembranca, _cenaVel > 1f ? "2x" : "1x", new Vector3(-largura / 2f + 1.62f, 0f, 0f),
                new Vector2(0.6f, 0.38f), BotaoNeutro, () => _cenaVel = _cenaVel > 1f ? 1f : 2f, 1.5f);
            BotaoDaNave(_barraDaLembranca, "PULAR", new Vector3(largura / 2f - 1.85f, 0f, 0f),
                new Vector2(0.95f, 0.38f), BotaoNeutro, PularNaLembranca, 1.5f);
            BotaoDaNave(_barraDaLembranca, "SAIR", new Vector3(largura / 2f - 0.72f, 0f, 0f),
                new Vector2(1.1f, 0.38f), BotaoForte, () => FecharLembranca(true), 1.5f);
            // The track starts 2.1 right of the left edge. `_ordem` goes from 672 to 674 so the
            // progress fill draws over the track.
            var inicio = -largura / 2f + 2.1f;
            _ordem = 672;
            Placa(_barraDaLembranca, "Trilho", new Vector3(inicio + trilho / 2f, -0.1f, 0f), new Vector2(trilho, 0.14f),
                new Color(0.25f, 0.28f, 0.36f));
            _ordem = 674;
            // The fill appears only past 2% progress. It is centred at half its length, with a
            // minimum width of 0.14.
            if (andou > 0.02f)
            {
                Placa(_barraDaLembranca, "Andou", new Vector3(inicio + trilho * andou / 2f, -0.1f, 0f),
                    new Vector2(Mathf.Max(0.14f, trilho * andou), 0.14f), Ouro);
            }
            foreach (var morte in lem.Mortes)
            {
                // quando is a time in ms, placed on the track as a fraction of the duration and
                // clamped to its ends.
                Placa(_barraDaLembranca, "Morte",
                    new Vector3(inicio + trilho * Mathf.Clamp01((float)morte.quando / System.Math.Max(1, lem.DuracaoMs)), -0.1f, 0f),
                    new Vector2(0.1f, 0.22f), Vermelho);
            }
            var legenda = _cena == Cena.Passos ? $"{seg} s antes da reunião"
                : _cena == Cena.Ejecao ? "A ejeção"
                : "A reunião";
            Texto(_barraDaLembranca, new Vector3(inicio + trilho / 2f, 0.12f, 0f), legenda, 1.4f, Branco,
                TextAlignmentOptions.Center, new Vector2(trilho, 0.24f), true, false).enableWordWrapping = false;
            if (_cena == Cena.Passos)
            {
                // Twenty-four click zones cover the track, and each jumps to its own centre. Zone
                // 0 is at 0.5/24 ≈ 0.021, so with `DuracaoMs` 12000 a click sets `_cenaT` to 250.
                for (var n = 0; n < 24; n++)
                {
                    var fatia = (n + 0.5f) / 24f;
                    AoClicar(Filho(_barraDaLembranca, "Fatia", new Vector3(inicio + trilho * fatia, -0.06f, 0f)),
                        new Vector2(trilho / 24f, 0.4f), () => _cenaT = fatia * lem.DuracaoMs, 19, false, true);
                }
            }
        });
    }

    private void PularNaLembranca()
    {
        // Each stage jumps to the next one: steps to the report, report to the meeting, meeting to
        // the ejection, and the ejection to its end. Other stages do nothing.
        switch (_cena)
        {
            case Cena.Passos:
                IrParaAReuniao();
                break;
            case Cena.Reportado:
                MontarReuniao();
                break;
            case Cena.Reuniao:
                ComecarEjecao();
                break;
            case Cena.Ejecao:
                _cenaT = 99f;
                break;
        }
    }

    /// O primeiro clique arma; o segundo, em até 4 s, encerra a live.
    private void ConfirmarEncerrar()
    {
        // A second click inside the 4 s window confirms. Clearing `_encerrarAte` means a later
        // click only re-arms the window.
        if (Time.unscaledTime < _encerrarAte)
        {
            _encerrarAte = 0f;
            // While a request is in flight, further confirmations are ignored.
            if (_pedAcao)
            {
                return;
            }
            _pedAcao = true;
            Log.LogInfo("[fila] ação: encerrar a live");
            // The callback always clears `_pedAcao` and zeroes `_proxLives`. On 200 it reads the
            // returned list into `_dono`; otherwise it shows the server's problem or a generic
            // retry message.
            FilaApi.Encerrar(r =>
            {
                _pedAcao = false;
                if (r.Codigo == 200)
                {
                    _dono = FilaApi.LerLista(r.Corpo);
                    Avisar("Live encerrada: a fila foi esvaziada.");
                }
                else
                {
                    Avisar(r.Problema ?? "Não deu agora. Tente de novo.");
                }
                _proxLives = 0f;
            });
            return;
        }
        // The first click arms a 4 s window. `_encerrarAte` is part of the live panel's key, so
        // the panel redraws to show the armed state.
        _encerrarAte = Time.unscaledTime + 4f;
        _olhar = 0f;
    }

    private bool TemLive()
    {
        // `_lives` must already be loaded; it is true if any live is open.
        return _lives!.Exists(l => l.Aberta);
    }

    /// Uma cópia de um botão do menu principal, estreitada quando pede
    /// menos largura que o original, com texto, ícone e ação próprios.
    private GameObject CopiaDoBotaoDoMenu(PassiveButton original, string nome, Vector3 posLocal, float largura, string texto,
        Action acao, Sprite icone)
    {
        // The copy is a sibling of the original, so it shares the same parent layout.
        var copia = Instantiate(original.gameObject, original.transform.parent);
        copia.name = nome;
        copia.SetActive(true);
        foreach (var tradutor in copia.GetComponentsInChildren<TextTranslatorTMP>(true))
        {
            DestroyImmediate(tradutor);
        }
        // Animators are found by their IL2CPP type name and disabled rather than removed.
        foreach (var comp in copia.GetComponentsInChildren<Behaviour>(true))
        {
            if (comp && comp.GetIl2CppType().Name == "Animator")
            {
                comp.enabled = false;
            }
        }
        copia.transform.localPosition = posLocal;
        copia.transform.localScale = original.transform.localScale;
        // The scale is the requested width over the menu button's width. Half the width gives 0.5.
        // Only narrowing (below 0.99) changes the layout, so a wider request keeps the original
        // size.
        var escala = largura / LarguraDoBotaoDoMenu;
        if (escala < 0.99f)
        {
            foreach (var sr in copia.GetComponentsInChildren<SpriteRenderer>(true))
            {
                var pos = sr.transform.localPosition;
                // Sliced or tiled sprites shrink horizontally. A simple "Icon" is moved in
                // proportion and shrunk to 0.8, and "Shine" is moved and scaled on x.
                if (sr.drawMode != SpriteDrawMode.Simple)
                {
                    sr.size = new Vector2(sr.size.x * escala, sr.size.y);
                }
                else if (sr.name == "Icon")
                {
                    sr.transform.localPosition = new Vector3(pos.x * escala - 0.06f, pos.y, pos.z);
                    sr.transform.localScale *= 0.8f;
                }
                else if (sr.name == "Shine")
                {
                    sr.transform.localPosition = new Vector3(pos.x * escala, pos.y, pos.z);
                    var tam = sr.transform.localScale;
                    sr.transform.localScale = new Vector3(tam.x * escala, tam.y, tam.z);
                }
            }
            // Colliders shrink the same way so the clickable area matches the narrower look.
            foreach (var caixa in copia.GetComponentsInChildren<BoxCollider2D>(true))
            {
                caixa.size = new Vector2(caixa.size.x * escala, caixa.size.y);
                caixa.offset = new Vector2(caixa.offset.x * escala, caixa.offset.y);
            }
            var novidade = copia.transform.Find("NewItem");
            if (novidade)
            {
                novidade.localPosition = new Vector3(novidade.localPosition.x * escala, novidade.localPosition.y,
                    novidade.localPosition.z);
            }
        }
        // A null `texto` leaves the copied label as it was.
        var rotulo = copia.transform.Find("FontPlacer/Text_TMP")?.GetComponent<TextMeshPro>();
        if (rotulo && texto != null)
        {
            rotulo!.text = texto;
        }
        // In a narrow copy, every "Icon" sprite is hidden. A single new icon, the given one or
        // else the first one under "Inactive", is placed at the left edge.
        if (escala < 0.99f)
        {
            Sprite? iconeInativo = null;
            foreach (var sr in copia.GetComponentsInChildren<SpriteRenderer>(true))
            {
                if (sr.name != "Icon")
                {
                    continue;
                }
                if (!iconeInativo && sr.transform.parent && sr.transform.parent.name == "Inactive")
                {
                    iconeInativo = sr.sprite;
                }
                sr.enabled = false;
            }
            if (iconeInativo)
            {
                // The replacement icon sits 0.42 in from the left edge, at half scale.
                var novoIcone = new GameObject("BelreRenFila_Icone") { layer = copia.layer };
                novoIcone.transform.SetParent(copia.transform, false);
                novoIcone.transform.localPosition = new Vector3(-largura / 2f + 0.42f, 0.04f, -1.5f);
                novoIcone.transform.localScale = Vector3.one * 0.5f;
                novoIcone.AddComponent<SpriteRenderer>().sprite = icone ? icone : iconeInativo;
            }
            // The original label is hidden and replaced with an uppercase, right-aligned text
            // `largura` - 0.95 wide. It is drawn with `_ordem` at 0, and the `finally` restores
            // the caller's counter even if drawing throws.
            var textoAtual = rotulo ? rotulo!.text : "";
            var cor = rotulo ? rotulo!.color : Color.black;
            if (rotulo)
            {
                rotulo!.gameObject.SetActive(false);
            }
            var ordem = _ordem;
            _ordem = 0;
            try
            {
                var novoTexto = Texto(copia.transform, new Vector3(0.28f, 0f, -2f), textoAtual.ToUpperInvariant(), 4.6f, cor,
                    TextAlignmentOptions.Right, new Vector2(largura - 0.95f, 0.6f), false, true);
                if (novoTexto)
                {
                    var malha = novoTexto.GetComponent<MeshRenderer>();
                    if (malha is not null)
                    {
                        malha.sortingOrder = 0;
                    }
                }
            }
            finally
            {
                _ordem = ordem;
            }
        }
        // When an icon is given, every "Icon" sprite gets it, including those hidden above. It is
        // rescaled to keep the old height: an old height of 1.0 with a new height of 0.5 doubles
        // the scale.
        if (icone)
        {
            foreach (var sr in copia.GetComponentsInChildren<SpriteRenderer>(true))
            {
                if (sr.name != "Icon")
                {
                    continue;
                }
                var alturaAntes = sr.sprite ? sr.sprite.bounds.size.y : 0f;
                sr.sprite = icone;
                var alturaNova = icone.bounds.size.y;
                if (alturaAntes > 0.01f && alturaNova > 0.01f && System.Math.Abs(alturaAntes - alturaNova) > 0.01f)
                {
                    sr.transform.localScale *= alturaAntes / alturaNova;
                }
            }
        }
        var botao = copia.GetComponent<PassiveButton>();
        if (botao)
        {
            // A new click event replaces the original's listeners, so only `acao` runs.
            botao.OnClick = new Button.ButtonClickedEvent();
            botao.OnClick.AddListener((Action)(() => acao()));
        }
        return copia;
    }

    /// O selo "AO VIVO": a bolinha da fila quando há, senão uma placa
    /// vermelha com o texto.
    private void SeloAoVivo(Transform alvo)
    {
        // `_ordem` is held at 0 while the badge is drawn and restored in `finally`.
        var ordem = _ordem;
        _ordem = 0;
        try
        {
            var bolinha = ImagensDaFila.Bolinha();
            if (bolinha)
            {
                Imagem(alvo, "SeloAoVivo", bolinha, new Vector3(1.22f, 0.36f, -3f), new Vector2(1.1f, 0.34f), 0, true);
            }
            else
            {
                Placa(alvo, "SeloAoVivo", new Vector3(1.22f, 0.36f, -3f), new Vector2(1.1f, 0.3f), Vermelho);
            }
            // With the dot image, the label is shifted right of the dot. The plate fallback
            // instead centres a wider label that includes its own bullet.
            var rotulo = bolinha
                ? Texto(alvo, new Vector3(1.43f, 0.36f, -3.1f), "AO VIVO", 2.1f, Color.white, TextAlignmentOptions.Center,
                    new Vector2(0.64f, 0.26f), true, true)
                : Texto(alvo, new Vector3(1.22f, 0.36f, -3.1f), "● AO VIVO", 1.6f, Color.white, TextAlignmentOptions.Center,
                    new Vector2(1.04f, 0.26f), true, true);
            if (rotulo)
            {
                var malha = rotulo.GetComponent<MeshRenderer>();
                if (malha is not null)
                {
                    malha.sortingOrder = 0;
                }
            }
        }
        finally
        {
            _ordem = ordem;
        }
    }

    private void AbrirPainelLive(MainMenuManager m)
    {
        try
        {
            // `ResetScreen` runs only when the menu isn't already on the initial screen, and a
            // failure there is logged without stopping the panel from opening.
            if (!TelaInicial(m))
            {
                m.ResetScreen();
            }
        }
        catch (System.Exception e)
        {
            Log.LogWarning("[fila] painel da live: ResetScreen: " + e.GetType().Name);
        }
        _painelLive = true;
        _painelAbertoEm = Time.unscaledTime;
        _janelaAberta = false;
        _olhar = 0f;
    }

    private void PulsarBotaoLive()
    {
        if (!_botaoLive)
        {
            return;
        }
        // The scale oscillates between 0.965 and 1.035, with one cycle every 2π/4 ≈ 1.57 s of
        // unscaled time.
        var escala = 1f + 0.035f * Mathf.Sin(Time.unscaledTime * 4f);
        _botaoLive!.transform.localScale = new Vector3(escala, escala, 1f);
    }

    /// O painel da live aberta (de preferência a de outra pessoa), só
    /// redesenhado quando algo que ele mostra mudou.
    private void DesenharPainelLive(MainMenuManager m)
    {
        // An open live belonging to someone else is preferred. The user's own open live is used
        // only if there is no other.
        var live = _lives!.Find(l => l.Aberta && !MinhaLive(l)) ?? _lives.Find(l => l.Aberta);
        var area = live != null ? PainelDaDireita(m) : null;
        // With no open live, no right-hand area or no main camera, the panel is turned off and
        // hidden.
        if (live == null || area == null || !Camera.main)
        {
            _painelLive = false;
            Sumir(_painelLiveTela);
            return;
        }
        var vez = _eu?.Vez;
        var minha = MinhaLive(live);
        // The key holds everything the panel shows. The two confirmation windows enter it as
        // booleans, so the panel also redraws when a window expires.
        var chave = $"{live.Id}|{live.NaFila}|{live.AoVivo}|{minha}|" +
            (vez != null ? $"{vez.Estado}{vez.Posicao}{vez.Chance}{vez.Pontos}" : "-") +
            $"|{_eu?.TwitchLigada}|{_dono?.Aberta}|{_dono?.Total}|{_dono?.Telao != null}" +
            $"|{Time.unscaledTime < _confirmarAte}|{Time.unscaledTime < _encerrarAte}|{_aviso}";
        // When `Refazer` returns false nothing is drawn and the existing panel stays.
        if (!Refazer(_painelLiveTela, m.transform, "BelreRenFila_PainelLive", chave))
        {
            return;
        }
        // Panel drawing runs with `_ordem` at 300. The `finally` sets it to 200 afterwards, even
        // after an error.
        _ordem = 300;
        try
        {
            DesenharPainelLiveDentro(m, area.Value, live, vez, minha);
        }
        catch (System.Exception e)
        {
            Log.LogWarning($"[fila] painel da live: {e.GetType().Name}: {e.Message}");
        }
        finally
        {
            _ordem = 200;
        }
    }
}
