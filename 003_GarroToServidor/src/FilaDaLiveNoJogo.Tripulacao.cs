using System;
using System.Collections.Generic;
using System.Text.Json;
using AmongUs.GameOptions;
using UnityEngine;

namespace GarroTo.Servidor;

/// <summary>
/// A fila da live dentro do jogo: cada um da lista aparece como um tripulante, no lugar dele na
/// fila ou no embarque dentro do ovni.
/// </summary>
internal sealed partial class FilaDaLiveNoJogo : MonoBehaviour
{
    /// <summary>
    /// Aonde a pessoa vai e de que tamanho: no lugar dela na fila, ou no embarque, dentro do ovni.
    /// </summary>
    private static (Vector3 Pos, float Tam) LugarDaPessoa(bool embarque, int n, int total)
    {
        // No embarque, com pouca gente cada um aparece maior; com mais gente a grade aperta.
        bool poucos = embarque && total <= 15;
        int colunas = embarque ? (poucos ? 5 : 8) : _colunasDaFila;
        int fileiras = embarque ? (poucos ? 3 : 5) : _fileirasDaFila;
        // Anyone past the last slot is stacked on the last slot. With 20 people boarding the grid
        // is 8×5, so n is capped at 39. With 15 or fewer it is 5×3, so n is capped at 14.
        int vaga = Math.Min(n, (colunas * fileiras) - 1);
        int fileira = vaga / colunas;
        int coluna = vaga % colunas;
        if (embarque)
        {
            float passoX = poucos ? 2.5f : 1.45f;
            float passoY = poucos ? 2.45f : 1.55f;
            float boneco = poucos ? 1.45f : 0.9f;
            // X is centred on the grid. With 5 columns, column 0 sits at (0 − 2) × 2.5 × 1.09 =
            // −5.45. Each lower row gets a slightly smaller z, so it is drawn in front of the row
            // above.
            return (DentroDoOvni + new Vector3(
                (coluna - ((colunas - 1) / 2f)) * passoX * 1.09f,
                (-0.75f + (((fileiras - 1) / 2f) - fileira) * passoY) * 1.09f,
                -0.5f - (fileira * 0.002f)), boneco * 1.09f);
        }
        // These step sizes depend on the queue grid's column and row counts. Any count other than
        // 10, 8, 6 or 5 falls back to the last value.
        float passo = colunas == 10 ? 1.16f : colunas == 8 ? 1.42f : 0.97f;
        float degrau = fileiras == 6 ? 1.38f : fileiras == 5 ? 1.64f : 0.83f;
        float encurtada = colunas == 10 ? 0.8f : colunas == 8 ? 0.97f : 0.55f;
        // As duas metades da fila se afastam, abrindo um corredor no meio.
        float lado = colunas == 8 ? 0.42f : 0.36f;
        float altura = MeioDoChao + (((fileiras - 1) / 2f) - fileira) * degrau;
        // Columns from colunas / 2 onward shift right by lado and the rest shift left. With 8
        // columns, the gap between columns 3 and 4 is 1.42 + 0.84. The z here uses the same rule
        // as the walking step below, so a person keeps the same depth on arrival.
        return (DentroDaFila + new Vector3(
               (coluna - ((colunas - 1) / 2f)) * passo  + (coluna >= colunas / 2 ? lado : -lado),
              altura,
              altura / 1000f - 0.5f), encurtada);
    }

    /// <summary>
    /// Põe os tripulantes da lista na nave: os novos entram um por volta, cada um anda até o seu
    /// lugar com um quique, e quem saiu da lista vai embora girando.
    /// </summary>
    private void AtualizarTripulacao(float dt)
    {
        FilaApi.Lista lista = ListaDaNave();
        if (lista == null)
        {
            if (NaveAberta)
            {
                MoverOvni(dt);
                AbrirNaves(dt);
            }
            return;
        }
        if (!NaveAberta) _faseDaNave += dt;

        // The list is reread every 0.2 s even when it is the same object, because MexerNaPessoa
        // refills _dono.Linhas in place and a reference check would miss that.
        bool mudou = lista != _ultimaLista || Time.unscaledTime >= _proxReler;
        if (mudou)
        {
            _ultimaLista = lista;
            _proxReler = Time.unscaledTime + 0.2f;
            MontarFila(NavesPara(lista));
            Letreiros(lista);
        }
        if (NaveAberta) { MoverOvni(dt); AbrirNaves(dt); }
        else SoOQueSeVe();

        HashSet<string> vistos = _vistosNaLista;
        // The seen set is rebuilt only on a reread. On other frames it keeps the last set, so the
        // removal pass does not mark everyone as leaving.
        if (mudou) vistos.Clear();
        int emEmbarque = 0, novos = 0;
        // The counts cover every line, including duplicates and lines past MaxTripulantes, so the
        // grid is sized for the whole list.
        int naFila = lista.Linhas.FindAll(x => x.Posicao != null).Count;
        int noEmbarque = lista.Linhas.Count - naFila;
        if (mudou) foreach (FilaApi.Linha l in lista.Linhas)
        {
                if (vistos.Count >= MaxTripulantes) break;
                string ch = ChaveDe(l);
                if (!vistos.Add(ch)) continue;   // mesmo nome em duas pessoas: um tripulante só
                bool naNave = l.Posicao is null;
                // The boarding order is taken before emEmbarque is incremented on the next line.
                int ordem = emEmbarque;
                (Vector3 alvo, float tam) = l.Posicao is int pos ? LugarDaPessoa(false, pos - 1, naFila) : LugarDaPessoa(true, emEmbarque++, noEmbarque);
                if (!_tripulantes.TryGetValue(ch, out Tripulante? t))
                {
                    if (novos >= 1) continue;   // os outros entram nas próximas voltas da checagem
                    novos++;
                    t = new Tripulante { L = l, Raiz = Filho(_filaRaiz, "Tripulante", alvo), Alvo = alvo, Nasceu = _faseDaNave };
                    _tripulantes[ch] = t;
                    // The arrival sound plays only after the first full fill, so the initial load
                    // stays silent.
                    if (_todosChegaram) SomDaNave.Tocar("chegou", 0.5f);
                    string chave = ch;
                    t.Clique = AoClicar(t.Raiz, new Vector2(1.1f, 1.25f), () => ClicarNoTripulante(chave), 5, true, false);
                }
                t.L = l;
                if (t.Tam != tam) { t.Tam = tam; t.Raiz.localScale = Vector3.one * tam; if (t.Clique != null) t.Clique.Escala = Vector3.one * tam; }
                // Someone already placed once who moves to boarding is marked Pegar. A brand new
                // person starts inside the UFO at once. The target is only updated while the
                // person is in the UFO.
                if (naNave) { t.OrdemNoOvni = ordem; t.LugarNoOvni = alvo; if (!t.NoOvni && !t.Pegar) { if (t.Feito) t.Pegar = true; else t.NoOvni = true; } if (t.NoOvni) t.Alvo = alvo; }
                else { t.NoOvni = t.Pegar = t.Subindo = false; t.Alvo = alvo; }
                t.Feito = true;
                if (t.Raiz.parent != _filaRaiz) t.Raiz.SetParent(_filaRaiz, true);
                string roupa = l.Cor + "|" + l.Chapeu + "|" + l.Roupa + "|" + l.Visor + "|" + l.Nome;
                if (t.Roupa != roupa)
                {
                    // Destroying the children also removes the label, so Etiqueta is cleared to
                    // force it to be rebuilt.
                    t.Roupa = roupa; t.Etiqueta = null;
                    for (int i = t.Raiz.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(t.Raiz.GetChild(i).gameObject);
                    NaOrdem(0, () => Boneco(t.Raiz, Vector3.zero, l, EscalaDoBoneco, false));
                }
                string etiqueta = l.Estado + l.Posicao + l.Vaga + l.Eu;
                if (t.Etiqueta != etiqueta)
                {
                    t.Etiqueta = etiqueta;
                    Transform velha = t.Raiz.Find("BelreRenNave_Etiqueta");
                    if (velha != null) UnityEngine.Object.Destroy(velha.gameObject);
                    Transform et = Filho(t.Raiz, "Etiqueta", Vector3.zero);
                    NomeDoJogo(et, (l.Vaga == "sorteada" ? "★ " : l.Posicao is int posicao ? posicao + "º " : "") + l.Nome, l);
                }
        }
        // Arrivals count as complete once a reread adds nobody new and the list is not empty.
        if (mudou && novos == 0 && lista.Linhas.Count > 0) _todosChegaram = true;
        if (novos > 0) _ultimaLista = null;

        _tirar.Clear();
        foreach (KeyValuePair<string, Tripulante> kv in _tripulantes)
        {
            Tripulante t = kv.Value;
            // The root was destroyed elsewhere, so the entry is dropped.
            if (t.Raiz == null) { _tirar.Add(kv.Key); continue; }
            if (!vistos.Contains(kv.Key) && !t.Saindo)
            {
                t.Saindo = true;       // a live saiu da fila: a pessoa some junto
                // Nasceu is reset so the leaving animation is timed from this moment.
                t.Nasceu = _faseDaNave;
                _alvos.RemoveAll(a => a.T == t.Raiz);
                if (_escolhido == kv.Key) FecharCartaoDaNave();
                SomDaNave.Tocar("saiu", 0.6f);
            }
            // Leaving and rising people always show. UFO people show only in view 0, and queue
            // people only in view 1.
            bool mostrar = t.Saindo || t.Subindo || (t.NoOvni ? _dentro == 0 : _dentro == 1);
            if (t.Raiz.gameObject.activeSelf != mostrar) t.Raiz.gameObject.SetActive(mostrar);
            // Hidden people are snapped to their target, so they are already in place when the
            // view switches.
            if (!mostrar) { if (!t.Parado) { t.Raiz.localPosition = t.Alvo; t.Raiz.localRotation = Quaternion.identity; t.Parado = true; t.AlvoParado = t.Alvo; } else if (t.AlvoParado != t.Alvo) { t.Raiz.localPosition = t.Alvo; t.AlvoParado = t.Alvo; } continue; }
            if (t.Subindo && !t.Saindo) continue;
            if (t.NoOvni && !t.Saindo)
            {
                if (t.SobeT > 0f) t.SobeT = Mathf.Max(0f, t.SobeT - dt);
                t.Parado = false;
                // The rise offset is SobeT² × 2.2. For example, SobeT 0.5 puts the person 0.55
                // units above their spot.
                t.Raiz.localPosition = t.Alvo + new Vector3(0, t.SobeT * t.SobeT * 2.2f, 0);
                t.Raiz.localRotation = Quaternion.identity;
                t.Raiz.localScale = Vector3.one * t.Tam;
                if (t.Raiz.childCount > 0)
                {
                    Transform body = t.Raiz.GetChild(0);
                    body.localPosition = Vector3.zero;
                    // This undoes a walking mirror flip so the person faces front.
                    if (body.localScale.x < 0) body.localScale = Vector3.one * EscalaDoBoneco;
                }
                continue;
            }
            // A parked person is skipped unless their target moved more than 0.01.
            if (t.Parado && !t.Saindo && (t.Alvo - t.AlvoParado).sqrMagnitude < 0.0001f) continue;
            t.Parado = false;
            Vector3 p = t.Raiz.localPosition;
            if (t.Saindo && t.NoOvni)
            {
                // _faseDaNave only advances while the ship is not open, so this 1.5-unit timer
                // stands still while it is.
                float sa = (_faseDaNave - t.Nasceu) / 1.5f;
                if (sa >= 1f) { UnityEngine.Object.Destroy(t.Raiz.gameObject); _tirar.Add(kv.Key); continue; }
                _ovniSacode = Math.Max(_ovniSacode, sa < 0.4f ? 0.9f : 0f);
                if (_dentro == 0)
                {
                    // The person spins 900° per unit and shrinks to zero at sa = 0.625.
                    t.Raiz.localPosition = Vector3.Lerp(t.LugarNoOvni, DentroDoOvni + new Vector3(0f, -0.8f, -3f), Mathf.Clamp01(sa * 1.6f));
                    t.Raiz.localRotation = Quaternion.Euler(0f, 0f, -sa * 900f);
                    t.Raiz.localScale = Vector3.one * t.Tam * Mathf.Clamp01(1.6f - sa * 1.6f);
                }
                else
                {
                    Vector3 boca = BocaAgora;
                    // The squared time starts slowly, then speeds the person from the mouth toward
                    // (0, 1.4), in front at z −3.
                    float u = sa * sa;
                    Vector3 na = Vector3.Lerp(boca, new Vector3(0f, 1.4f, 0f), u);
                    t.Raiz.localPosition = new Vector3(na.x, na.y, -3f);
                    t.Raiz.localRotation = Quaternion.Euler(0f, 0f, -sa * 760f);
                    t.Raiz.localScale = Vector3.one * Mathf.Lerp(0.55f, 0.85f, sa);
                }
            }
            else if (t.Saindo)
            {
                // Quem estava na fila sai voando pra cima, girando.
                float s = (_faseDaNave - t.Nasceu) / 2.6f;
                if (s >= 1f) { UnityEngine.Object.Destroy(t.Raiz.gameObject); _tirar.Add(kv.Key); continue; }
                // The speed grows from 0.6 to 2.6 times the base vector. During the first tenth,
                // the z term sets z to −2, in front of the queue at about −0.5.
                t.Raiz.localPosition = p + new Vector3(6f, 7f, 0f) * dt * (0.6f + (s * 2f)) + new Vector3(0f, 0f, -p.z - 2f) * (s < 0.1f ? 1f : 0f);
                t.Raiz.localRotation = Quaternion.Euler(0f, 0f, -s * 620f);
            }
            else
            {
                float velho = _faseDaNave - t.Nasceu;
                // The person parks only after 0.8 s and within 0.01 of the target on screen.
                if (velho > 0.8f && ((Vector2)(t.Alvo - p)).sqrMagnitude < 0.0001f) { t.Parado = true; t.AlvoParado = t.Alvo; }
                float falta = ((Vector2)(t.Alvo - p)).magnitude;
                // The speed is at least 2.4 per second, or twice the distance left. With 3 units
                // left, that is 6 per second.
                Vector3 vai = Vector3.MoveTowards(p, t.Alvo, dt * Math.Max(2.4f, falta * 2f));
                vai.z = vai.y / 1000f - 0.5f;          // quem está mais embaixo na tela manda em quem está em cima
                t.Raiz.localPosition = vai;
                // The walk bob is |sin(12t)| × 0.08, repeating about every 0.26 s.
                float anda = falta > 0.02f ? Math.Abs(Mathf.Sin(_faseDaNave * 12f)) * 0.08f : 0f;
                // For the first 0.6 s the person drops from a height of 1.1. Quique runs from 0 to
                // 1, so 1 − Quique lands at 0.
                float pula = velho < 0.6f ? (1f - Quique(velho / 0.6f)) * 1.1f : 0f;
                if (t.Raiz.childCount > 0)
                {
                    Transform body = t.Raiz.GetChild(0);
                    body.localPosition = new Vector3(0f, anda + pula, 0f);
                    // The body is mirrored to face the direction of walking.
                    if (falta > 0.05f) body.localScale = new Vector3(EscalaDoBoneco * (t.Alvo.x < p.x ? -1f : 1f), EscalaDoBoneco, EscalaDoBoneco);
                    else if (body.localScale.x < 0f) body.localScale = Vector3.one * EscalaDoBoneco;   // parado, de frente
                }
            }
        }
        // Removal happens after the loop because a Dictionary cannot change while it is being
        // enumerated.
        foreach (string ch in _tirar) _tripulantes.Remove(ch);
    }
    private static void NomeDoJogo(Transform pai, string nome, FilaApi.Linha l)
    {
        // Cada um com a cor do que é: o Eu, quem foi chamado, quem está perto de entrar.
        Color fundo = l.Eu ? new Color(0.55f, 0.4f, 0.02f) : l.Estado == "chamado" ? new Color(0.06f, 0.45f, 0.2f) : l.Estado == "embarque" ? new Color(0.1f, 0.25f, 0.16f) : new Color(0.05f, 0.08f, 0.14f);
        NaOrdem(60, () =>
        {
            Placa(pai, "Placa", new Vector3(0f, -0.56f, -0.3f), new Vector2(1.16f, 0.29f), fundo);
            TMPro.TMP_Text t = Texto(pai, new Vector3(0f, -0.56f, -0.4f), nome, 1.9f, Color.white, TMPro.TextAlignmentOptions.Center, new Vector2(1.06f, 0.26f), true, false);
            t.enableWordWrapping = false;
        });
    }
    /// <summary>A curva do quique: cai e quica até parar, de 0 a 1.</summary>
    private static float Quique(float t)
    {
        // The curve gives Quique(0) = 0 and Quique(1) = 0.015625 + 0.984375 = 1, with three
        // smaller rebounds in between.
        if (t < 1f / 2.75f) return 7.5625f * t * t;
        if (t < 2f / 2.75f) { t -= 1.5f / 2.75f; return (7.5625f * t * t) + 0.75f; }
        if (t < 2.5 / 2.75) { t -= 2.25f / 2.75f; return (7.5625f * t * t) + 0.9375f; }
        t -= 2.625f / 2.75f;
        return (7.5625f * t * t) + 0.984375f;
    }

    /// <summary>
    /// Clicar num tripulante abre o cartão dele; escolhendo pra onde mover alguém, o clique diz
    /// o lugar.
    /// </summary>
    private void ClicarNoTripulante(string ch)
    {
        if (_movendo != null)   // escolhendo pra onde essa pessoa vai
        {
            // The move mode is cleared first, so any click ends it. The target must be someone
            // else who holds a queue position.
            string a = _movendo; _movendo = null;
            if (a != ch && _tripulantes.TryGetValue(ch, out var alvo) && alvo.L.Posicao is int pa)
                MexerNaPessoa(a, "mover", pa);
            else Avisar("Escolha alguém que está esperando.");
            return;
        }
        SomDaNave.Tocar("clique", 0.8f);
        if (_escolhido == ch) { FecharCartaoDaNave(); return; }
        // From outside (_dentro < 0), the click opens the view that shows this person: 1 for the
        // queue, 0 for boarding.
        if (_dentro < 0 && _tripulantes.TryGetValue(ch, out var t))
            IrANave(t.L.Posicao is int ? 1 : 0);
        // Clearing these forces the card to be rebuilt for the new choice.
        _mapaVisto = -1; _perdidoVisto = null;
        _escolhido = ch; _confirmarTirarAte = 0f; _cartaoFeito = null;
    }

    /// <summary>Pede ao servidor pra chamar, mover ou tirar alguém da fila.</summary>
    private void MexerNaPessoa(string ch, string acao, int posicao = 0)
    {
        // Only one request runs at a time. A line without an Id cannot be acted on. _pedAcao is
        // cleared on every reply code.
        if (_pedAcao || !_tripulantes.TryGetValue(ch, out var t) || t.L.Id == null) return;
        _pedAcao = true;
        string nome = t.L.Nome;
        Log.LogInfo("[fila] ação: " + acao + " alguém na nave");
        SomDaNave.Tocar(acao == "chamar" ? "chegou" : "clique", 0.8f);
        FilaApi.MexerNaPessoa(t.L.Id, acao, posicao, r =>
        {
            _pedAcao = false; _proxDono = 0f;
            if (r.Codigo == 200)
            {
                FilaApi.Lista nova = FilaApi.LerLista(r.Corpo);
                // The reply is copied into the existing _dono rather than replacing it, because
                // DesenharBarra compares the shown list to _dono by reference.
                if (_dono != null) { _dono.Linhas.Clear(); _dono.Linhas.AddRange(nova.Linhas); _dono.Total = nova.Total; }
                Avisar(nova.Aviso ?? (acao == "tirar" ? nome + " saiu da fila." : acao == "chamar" ? nome + " foi chamado!" : nome + " mudou de lugar."));
                if (acao == "tirar") FecharCartaoDaNave();
                else _cartaoFeito = null;   // o cartão mostra a posição nova, sem fechar
            }
            else if (r.Codigo == 404) Avisar("O servidor ainda não tem isto.");
            else Avisar(r.Problema ?? "Não deu agora. Tente de novo.");
        });
    }

    /// <summary>O mapa que vai jogar, lido do que o host já configurou na sala.</summary>
    private static int MapaDaSala()
    {
        // This returns −1 when there are no options yet or reading them throws.
        try { return GameOptionsManager.Instance?.CurrentGameOptions?.MapId ?? -1; }
        catch { return -1; }
    }

    /// <summary>
    /// O dono da sala muda o mapa da partida aqui, no lobby: a opção muda na sala e o
    /// SyncOptions leva pro resto.
    /// </summary>
    private void EscolherMapa(int id)
    {
        // Com a nave já aberta e viajando, o mapa não muda.
        if (_voo < 1f && NaveAberta) { Avisar("A nave já está viajando."); return; }
        if (!SouHostNoLobby()) { Avisar("Só o dono da sala escolhe o mapa, no lobby."); return; }
        try
        {
            GameOptionsManager gom = GameOptionsManager.Instance;
            // SetByte na opção, GameHostOptions apontando pras opções da sala, e o SyncOptions
            // leva pro resto.
            gom.CurrentGameOptions.SetByte(ByteOptionNames.MapId, (byte)id);
            gom.GameHostOptions = gom.CurrentGameOptions;
            GameManager.Instance.LogicOptions.SyncOptions();
            SomDaNave.Tocar("chegou", 0.8f);
            Avisar("Mapa escolhido!");
            Log.LogInfo("[fila] nave: mapa " + id);
        }
        catch (Exception e) { Log.LogWarning("[fila] mapa: " + e.GetType().Name + ": " + e.Message); Avisar("Não deu para trocar o mapa agora."); }
        // This runs on failure too, so the card redraws either way.
        _cartaoFeito = null;
    }

    /// <summary>Um botão colorido da nave: a borda escura, o texto no meio, e o clique nele.</summary>
    private void BotaoDaNave(Transform pai, string rotulo, Vector3 pos, Vector2 tam, Color cor, Action acao, float letra = 1.7f)
    {
        Transform g = Filho(pai, "Botao", pos);
        Placa(g, "Borda", new Vector3(0f, 0f, 0.01f), tam + new Vector2(0.07f, 0.07f), new Color(0.04f, 0.05f, 0.08f, 1f));
        // The raised order draws the fill and label above the border and is restored afterwards.
        _ordem++;
        Placa(g, "Fundo", Vector3.zero, tam, cor);
        TMPro.TMP_Text t = Texto(g, new Vector3(0f, 0f, -0.01f), rotulo, letra, Branco, TMPro.TextAlignmentOptions.Center, new Vector2(tam.x - 0.12f, tam.y), true, true);
        _ordem--;
        t.enableWordWrapping = false;
        AoClicar(g, tam, () => { SomDaNave.Tocar("clique", 0.8f); acao(); }, 20, true, true);
    }
    private void Apagar(ref Transform? t)
    {
        if (t == null) return;
        Transform raiz = t;
        // Click targets inside the subtree, and any already destroyed, are removed before the
        // Destroy. A hover pointing there is cleared too.
        _alvos.RemoveAll(a => a.T == null || a.T.IsChildOf(raiz));
        if (_sobre != null && (_sobre.T == null || _sobre.T.IsChildOf(raiz))) _sobre = null;
        UnityEngine.Object.Destroy(t.gameObject);
        t = null;
    }
    private void FecharCartaoDaNave() { _escolhido = null; _movendo = null; _perdidoVisto = null; _cartaoFeito = null; Apagar(ref _cartaoNave); }
    private Camera? CamDoHud() => !_modoMenu
        ? (DestroyableSingleton<HudManager>.InstanceExists ? DestroyableSingleton<HudManager>.Instance.UICamera : null) : _uiDoMenu;
    /// <summary>A barra do topo: o resumo da fila e os botões. Só se refaz quando algo que ela mostra muda.</summary>
    private void DesenharBarra()
    {
        Camera? cam = CamDoHud();    // a barra é do HUD: largura e altura do topo são da câmera que desenha o HUD
        // Without a HUD camera, the main camera's aspect is used. At 16:9, meia comes to about
        // 5.33.
        float aspecto = cam != null ? cam.aspect : _cam.aspect;
        float meia = 3f * aspecto;
        // A assinatura do que a barra mostra: igual à última, a barra fica como está.
        FilaApi.Lista? lista = ListaDaNave();
        // Owner controls show only when the shown list is the very same object as _dono.
        bool soumDono = _souDono == true && lista != null && ReferenceEquals(lista, _dono);
        bool soueu = _eu?.Vez != null;
        // With no list, the remembered closed state applies. The owner never sees their own paused
        // list as closed.
        bool fechada = lista == null ? _filaFechada : (!lista.Aberta && !soumDono);
        // The signature holds everything the bar draws. meia uses the invariant culture so it is
        // the same on every machine. The time test rebuilds the bar when the confirm window ends.
        string assinatura =
            fechada + "|" + _dentro + "|" + _lugar + "|" + _partindo + NaLembranca
        + meia.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + "|"
        + lista?.Total + "|" + lista?.Aberta + "|" + lista?.Perdidos.Count
        + "|" + soumDono + soueu + "|" + _aviso + "|"
        + (UnityEngine.Time.unscaledTime < _confirmarAte)
        + "|" + _eu?.Vez?.Posicao + _eu?.Vez?.Estado + "|" + _movendo + "|" + _mapaVisto;
        // When nothing changed, only the card is redrawn.
        if (assinatura == _barraFeita && _barra != null) { DesenharCartaoDaNave(meia, soumDono); return; }
        // Mudou: monta tudo do zero.
        _barraFeita = assinatura;
        Apagar(ref _barra);
        _barra = Filho(_ui, "Barra", Vector3.zero);
        if (_lugar == Lugar.Livre && !_partindo && !NaLembranca) NaOrdem(600, () =>
        {
            string linha = _aviso ?? (_movendo != null ? "Clique em quem está no lugar para onde a pessoa vai"
                : lista != null ? lista.Linhas.FindAll(l => l.Posicao != null).Count + " na fila · "
                    + lista.Linhas.FindAll(l => l.Posicao == null).Count + " no embarque"
                    + (_eu?.Vez?.Posicao is int vez ? " · você é o " + vez + "º" : "")
                    + (lista.Perdidos.Count > 0 ? " · " + lista.Perdidos.Count + (lista.Perdidos.Count == 1 ? " perdido no espaço" : " perdidos no espaço") : "")
                    + (lista.Aberta ? "" : " · EM PAUSA")
                : fechada ? "Nenhuma fila aberta agora" : "Carregando a fila...");
            TMPro.TMP_Text tl = Texto(_barra, new Vector3(1.75f, 2.7f, 0f), linha, 2f, _aviso != null || _movendo != null ? Ouro : Branco, TMPro.TextAlignmentOptions.Center, new Vector2(meia * 1.05f, 0.34f), true, false);
            tl.enableWordWrapping = false;
            float esq = -meia + 0.62f;
            BotaoIcone(_barra, "voltar", _dentro >= 0 ? "SAIR" : "VOLTAR", new Vector3(esq, 2.5f, 0f), NaveDescer);
            BotaoIcone(_barra, "tudo", "VER TUDO", new Vector3(esq + 1.02f, 2.5f, 0f), IrAoEspaco);
            if (soumDono)
            {
                bool jaPergunta = UnityEngine.Time.unscaledTime < _confirmarAte;
                // While the confirm window is open, the pause button reads "DE NOVO".
                BotaoIcone(_barra, lista.Aberta ? (jaPergunta ? "confirmar" : "pausar") : "abrir", lista.Aberta ? (jaPergunta ? "DE NOVO" : "PAUSAR") : "ABRIR FILA",
                    new Vector3(esq + 2.04f, 2.5f, 0f), () =>
                {
                    if (_dono.Aberta) ConfirmarMinhaFila(false);
                    else AbrirMinhaFila(true);
                });
            }
            else if (lista != null)
            {
                if (soueu)
                    BotaoIcone(_barra, "sair", "SAIR DA FILA", new Vector3(esq + 2.04f, 2.5f, 0f), SairDaFila);
                else if (lista.Aberta)
                    BotaoIcone(_barra, "entrar", "ENTRAR", new Vector3(esq + 2.04f, 2.5f, 0f),
                               () => EntrarNaFila(lista.Id.Length > 0 ? lista.Id : null));
            }
            if (fechada) NaOrdem(605, () =>
            {
                Placa(_barra, "Fechada", new Vector3(0f, -2.45f, 0.05f), new Vector2(4.6f, 0.66f), new Color(0.03f, 0.04f, 0.07f, 0.92f));
                _ordem += 2;
                TMPro.TMP_Text tf = Texto(_barra, new Vector3(0f, -2.45f, 0f), "FILA FECHADA", 3.6f, Vermelho, TMPro.TextAlignmentOptions.Center, new Vector2(4.4f, 0.6f), true, true);
                tf.enableWordWrapping = false;
            });
        });
        DesenharCartaoDaNave(meia, soumDono);
    }}
