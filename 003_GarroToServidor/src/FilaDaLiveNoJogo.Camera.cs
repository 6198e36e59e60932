/*
 * Builds and animates a lobby scene made of ships. It copies ship hulls and engines, keeps
 * signboards up to date, runs a jump animation that moves map previews into slots, and flies an
 * orthographic camera between an outside view and each ship's scaled interior. NavePasso is the
 * per-frame driver: it calls MoverCamera before ArrumarMapas and Voar. Viajar only records a
 * camera tween, and MoverCamera plays it and fires its arrival action once. Voar uses _voo and
 * _faseDaViagem, which ArrumarMapas resets. _dentro and _entrandoEm track which ship the camera is
 * in or diving into.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GarroTo.Servidor;

internal sealed partial class FilaDaLiveNoJogo : MonoBehaviour
{
    /// <summary>O casco de uma nave da frota: copia o modelo, deixa os motores brancos e tira os móveis e os enfeites pequenos do meio.</summary>
    private void CascoDaFila(Transform nave, ModeloDaFrota modelo, float s)
    {
        // The hull sits 10 units deeper in z than the ship root, and the model's hull is copied
        // into it before any pruning.
        Transform casco = Filho(nave, "Casco", new Vector3(0f, 0f, 10f));
        CopiarNave(casco, modelo.Casco);
        // Walks children from last to first, looking at each one once.
        for (int i = casco.childCount - 1; i >= 0; i--)
        {
            Transform filho = casco.GetChild(i);
            string nome = filho.name.ToLowerInvariant();
            SpriteRenderer sr = filho.GetComponent<SpriteRenderer>();
            // Engine-like sprites are tinted white before the size test, so a small central engine
            // is still destroyed afterwards.
            if (sr != null && (nome.Contains("engine") || nome.Contains("fire") || nome.Contains("jet") || nome.Contains("flame")))
                sr.color = Color.white;
            // Children with furniture-like names are destroyed whatever their size or position.
            bool movel = nome.Contains("box") || nome.Contains("panel") || nome.Contains("wardrobe") || nome.Contains("barrel") || nome.Contains("laptop");
            if (!movel)
            {
                if (sr == null || sr.sprite == null) continue;
                Vector3 tam = sr.bounds.size;
                // Only small central pieces are removed: both world-bound sides under 3.2, |x|
                // under 3.6 and y under 2.2, with any negative y passing. A 2×1 sprite at (1, -5)
                // is destroyed, but the same sprite at (4, 0) is kept.
                if (!(tam.x < 3.2f && tam.y < 3.2f && Math.Abs(filho.localPosition.x) < 3.6f && filho.localPosition.y < 2.2f)) continue;
            }
            Destroy(filho.gameObject);
        }
        // Scaling comes last, so the size thresholds above are measured before s is applied.
        casco.localScale = new Vector3(s, s, 1f);
    }

    /// <summary>Os letreiros das naves: a próxima partida e o tamanho da fila. Só redesenha o que mudou.</summary>
    private void Letreiros(FilaApi.Lista lista)
    {
        // Rows with a Posicao count as queued, and the rest count as the next match. With 5 rows
        // and 3 positioned, that gives naFila 3 and naPartida 2.
        int naFila = lista.Linhas.FindAll(l => l.Posicao.HasValue).Count;
        int naPartida = lista.Linhas.Count - naFila;
        for (int i = 0; i < _titulos.Count; i++)
        {
            // Each entry holds the sign root, the text last drawn on it and its kind: 0 is the
            // next-match sign, and anything else is the queue sign.
            var (t, antes, qual) = _titulos[i];
            if (t == null) continue;
            string texto = qual == 0 ? "PRÓXIMA PARTIDA  ·  " + naPartida
                : naFila == 0 ? "FILA VAZIA"
                : "FILA  ·  " + naFila + (naFila == 1 ? " PESSOA" : " PESSOAS");
            // An unchanged text leaves the sign's children as they are, so nothing is rebuilt.
            if (texto == antes) continue;
            for (int j = t.childCount - 1; j >= 0; j--) Destroy(t.GetChild(j).gameObject);
            // Copies the index for the closure. The scale below depends on the list index (1.9,
            // 2.6, then 1), not on the sign's kind.
            int n = i;
            NaOrdem(3, () =>
            {
                t.localScale = Vector3.one * (n == 0 ? 1.9f : n == 1 ? 2.6f : 1f);
                Placa(t, "Placa", Vector3.zero, new Vector2(7.2f, 1f), new Color(0.03f, 0.05f, 0.09f, 0.92f));
                Texto(t, new Vector3(0f, 0f, -0.1f), texto, 6.8f, qual == 0 ? Verde : Ciano, TextAlignmentOptions.Center, new Vector2(7.2f, 1f), true, true).enableWordWrapping = false;
            });
            // Stores the new text so the next call can compare against it.
            _titulos[i] = (t, texto, qual);
        }
    }

    /// <summary>Copia o motor de verdade do lobby (o esquerdo ou o direito, conforme <paramref name="lado"/>).</summary>
    private static void MotorReal(Transform pai, Vector3 pos, float escala, float lado)
    {
        // A negative lado picks the left engine, and zero or positive picks the right one.
        string nome = lado < 0f ? "LeftEngine" : "RightEngine";
        // Only the first matching lobby sprite is copied, and the return stops the search. If
        // nothing matches, nothing is added.
        foreach (SpriteRenderer d in DesenhosDoLobby())
        {
            if (d == null || d.sprite == null || d.name != nome) continue;
            SpriteRenderer copia = CopiarDesenho(d, pai, d.transform.position, 0, Color.white);
            copia.transform.localPosition = pos;
            // The copy's size comes from the original's world scale times 1.5·escala, and it is
            // drawn just behind sorting order 0.
            copia.transform.localScale = d.transform.lossyScale * (1.5f * escala);
            copia.sortingOrder = -1;
            return;
        }
    }

    /// <summary>
    /// Adds a flame under a new "Motor" child and registers it in _motores, where Voar stretches it
    /// every frame.
    /// </summary>
    private void Motor(Transform pai, Vector3 pos, float escala)
    {
        Transform motor = Filho(pai, "Motor", pos);
        SpriteRenderer fogo = Peca(motor, ArteDaNave.De("fogo"), new Vector3(0f, -1.35f, 0f), new Vector3(0.9f, 0.95f, 1f) * escala, Color.white);
        fogo.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
        fogo.sortingOrder = -10;
        _motores.Add(motor);
    }

    /// <summary>Põe o mapa da sala na vaga do centro e os outros nas de lado. Com <paramref name="jaLa"/> eles já ficam no lugar; senão começa a viagem até lá.</summary>
    private void ArrumarMapas(bool jaLa)
    {
        // Map index 3 is handled as map 0.
        int atual = MapaDaSala();
        if (atual == 3) atual = 0;
        // If the map is unchanged, the call does nothing, unless jaLa asks for a snap.
        if (atual == _mapaPerto && !jaLa) return;
        _mapaPerto = atual;
        int vaga = 1;
        bool naFila = Array.Exists(MapasDaFila, m => m.m == atual);
        for (int i = 0; i < MapasDaFila.Length; i++)
        {
            _deMapa[i] = _ondeMapa[i];
            // The current map takes Vagas[0], and the other maps take Vagas[1], Vagas[2]… in
            // order. With m = {0,1,2} and atual 1, entry 1 goes to the centre, entry 0 to slot 1
            // and entry 2 to slot 2. If atual is not in the list, entry 0 takes the centre.
            _paraMapa[i] = MapasDaFila[i].m != atual && (naFila || i != 0) ? Vagas[vaga++] : Vagas[0];
            if (jaLa)
            {
                _ondeMapa[i] = _paraMapa[i];
                _tamMapa[i] = 1f;
            }
        }
        if (jaLa)
        {
            _voo = 1f;
            // The sky is rebuilt only when it shows another map or has no stars.
            if (_ceuDe != atual || _astros.Count == 0) CeuDoMapa(atual);
            return;
        }
        // Setting _voo to 0 and the phase to 0 restarts Voar's timeline from the launch.
        _voo = 0f;
        _faseDaViagem = 0;
        _mapaVisto = -1;
        FecharCartaoDaNave();
        SomDaNave.Tocar("carregar", 0.8f);
        Viajar(new Vector3(0f, -0.6f, 0f), 7.5f, 0.9f, null);
    }

    /// <summary>
    /// Runs a timeline over TempoDaViagem seconds while _voo &lt; 1. Phase 0 lasts until Disparo,
    /// phase 1 until Clarao and phase 2 to the end. Each phase switch fires once, with a flash, a
    /// sound and a new camera tween.
    /// </summary>
    private void Voar(float dt)
    {
        // A viagem: disparo, dobra com o clarão, e o mapa da sala pousando na vaga do centro.
        float a;
        if (_voo < 1f)
        {
            _voo = Mathf.Min(1f, _voo + dt / TempoDaViagem);
            float t = _voo * TempoDaViagem;
            if (_faseDaViagem == 0 && t >= Disparo)
            {
                _faseDaViagem = 1; _clarao = 0.55f;
                SomDaNave.Tocar("dobra", 0.8f);
                Viajar(new Vector3(0f, 4.5f, 0f), 14f, 0.8f, null);
            }
            if (_faseDaViagem == 1 && t >= Clarao)
            {
                _faseDaViagem = 2; _clarao = 1f; CeuDoMapa(_mapaPerto);
                SomDaNave.Tocar("viagem", 0.8f);
                Viajar(new Vector3(0.5f, 17f, 0f), 26f, 1.6f, null);
            }
            float amai = Mathf.Clamp01(t / Disparo);
            // a is the warp strength. It rises 0→0.12 until Disparo, then goes 0.5→1.6 over 1.2 s,
            // then decays from 1.1 to 0 over 2 s along a square curve.
            a = t < Disparo ? 0.12f * amai
                : t < Clarao ? Mathf.Lerp(0.5f, 1.6f, Mathf.Clamp01((t - Disparo) / 1.2f))
                : 1.1f * Mathf.Pow(1f - Mathf.Clamp01((t - Clarao) / 2f), 2f);
            // vai runs 0→1 over one Disparo length after launch. sobe runs 0→1 from Clarao to the
            // end of the trip.
            float vai = Mathf.Clamp01((t - Disparo) / Disparo);
            float sobe = Mathf.Clamp01((t - Clarao) / (TempoDaViagem - Clarao));
            for (int i = 0; i < _ondeMapa.Length; i++)
            {
                // A map is treated as centre-bound when its target is within √0.1 of the centre
                // slot.
                bool bateu = (_paraMapa[i] - Vagas[0]).sqrMagnitude < 0.1f;
                if (t < Clarao)
                {
                    // Before the flash, every map falls up to 75 units on a cubic curve and
                    // shrinks to 0.4 of its size.
                    _ondeMapa[i] = _deMapa[i] + new Vector3(0f, -75f * vai * vai * vai, 0f);
                    _tamMapa[i] = 1f - 0.6f * vai;
                }
                else if (bateu)
                {
                    // The centre map eases out cubically from 9 units above the slot while growing
                    // 0.03→1, peaking about 5% larger halfway through.
                    float u = 1f - Mathf.Pow(1f - sobe, 3f);
                    _ondeMapa[i] = Vector3.Lerp(Vagas[0] + new Vector3(0f, 9f, 0f), Vagas[0], u);
                    _tamMapa[i] = Mathf.Lerp(0.03f, 1f, u) * (1f + 0.05f * Mathf.Sin(sobe * Mathf.PI));
                }
                else
                {
                    // Os outros sobem um atrás do outro quando a nave pousa.
                    float n = Suave(Mathf.Clamp01((sobe - 0.45f - 0.06f * i) / 0.3f));
                    // Side map i starts rising at sobe = 0.45 + 0.06·i and finishes 0.3 later. For
                    // i = 2 that is 0.57 to 0.87, dropping in from 6 units above its slot.
                    _ondeMapa[i] = _paraMapa[i] + new Vector3(0f, 6f * (1f - n), 0f);
                    _tamMapa[i] = n;
                }
            }
            float tremer = t < Disparo ? 0.05f * amai : t < Clarao ? 0.13f : 0.08f * (1f - sobe);
            _tremor = new Vector2(Mathf.Sin(_faseDaNave * 71f), Mathf.Sin(_faseDaNave * 83f + 1f)) * tremer;
            // Plays the landing sound on the frame _voo reaches 1 and clears the shake.
            if (_voo >= 1f) { SomDaNave.Tocar("pouso", 0.6f); _tremor = Vector2.zero; }
        }
        else
        {
            // Once the trip is over, a idles at 0.03, or at 1 while departing with a light shake.
            a = _partindo ? 1f : 0.03f;
            _tremor = _partindo ? new Vector2(Mathf.Sin(_faseDaNave * 71f), Mathf.Sin(_faseDaNave * 83f)) * 0.04f : Vector2.zero;
        }
        // The flash fades at 1.3 per second in every case. The veil's alpha is the flash squared,
        // and the veil is hidden below 0.01.
        _clarao = Mathf.MoveTowards(_clarao, 0f, dt * 1.3f);
        if (_veu != null && !NaLembranca)
        {
            _veu.color = new Color(0.85f, 0.95f, 1f, _clarao * _clarao);
            _veu.enabled = _clarao > 0.01f;
        }
        // O céu: devagar, um quarto dos astros por quadro; na dobra, todos e esticados.
        float mover = 0.35f + 26f * a;
        // veloz is true in the calm case (a < 0.1). Then only every fourth star moves each frame,
        // by 4× the step, and _quartoDoCeu rotates which quarter moves.
        bool veloz = a < 0.1f;
        _quartoDoCeu = (_quartoDoCeu + 1) & 3;
        for (int i = veloz ? _quartoDoCeu : 0; i < _ceus.Count; i += veloz ? 4 : 1)
        {
            if (_ceus[i] == null) continue;
            float te = _ceuTam[i];
            Vector3 p = _ceus[i].localPosition;
            p.y -= (veloz ? 4f : 1f) * dt * (0.4f + 3.2f * te) * mover;
            // A star that passes -60 wraps upward by 125.
            if (p.y < -60f) p.y += 125f;
            _ceus[i].localPosition = p;
            // Stars stretch vertically up to 1 + 16a and narrow by up to 35%.
            _ceus[i].localScale = new Vector3(te * (1f - 0.35f * Mathf.Min(1f, a)), te * (1f + a * 16f), 1f);
        }
        // os riscos clarinhos na dobra.
        float riscos = Mathf.Clamp01((a - 0.35f) / 0.8f);
        for (int i = 0; i < _riscosDaDobra.Count; i++)
        {
            SpriteRenderer f = _riscosDaDobra[i];
            if (f == null) continue;
            f.enabled = riscos > 0.01f;
            if (riscos <= 0.01f) continue;
            Vector3 q = f.transform.localPosition;
            // The speed, length and alpha factors come from i·37, i·53 and i·29 mod 100, so they
            // stay fixed for each index.
            q.y -= dt * (60f + 130f * ((i * 37 % 100) / 100f)) * (0.4f + riscos);
            // A streak that drops below -32 respawns at y 42 at a random x.
            if (q.y < -32f) { q.y = 42f; q.x = UnityEngine.Random.Range(-34f, 34f); }
            f.transform.localPosition = q;
            f.transform.localScale = new Vector3(0.09f + 0.09f * (i % 3), (4f + 9f * ((i * 53 % 100) / 100f)) * riscos, 1f);
            Color c = f.color; c.a = riscos * (0.35f + 0.5f * ((i * 29 % 100) / 100f));
            f.color = c;
        }
        // Maps are placed 20 units deeper in z than their slot positions.
        for (int i = 0; i < _mapas.Length; i++) _mapas[i]?.Mover(_ondeMapa[i] + new Vector3(0f, 0f, 20f), _tamMapa[i]);
        _motores.RemoveAll(m => m == null);
        // Destroyed engines are pruned first. Each flame is 0.75 + 0.35·min(a, 1.4) wide and 0.3 +
        // 1.5a tall, with a flicker offset by its index.
        for (int i = 0; i < _motores.Count; i++)
            _motores[i].localScale = new Vector3(0.75f + 0.35f * Mathf.Min(1.4f, a), 0.3f + 1.5f * a + (0.06f + 0.1f * a) * Mathf.Sin(_faseDaNave * 31f + i * 2f), 1f);
    }

    private static Transform Filho(Transform pai, string nome, Vector3 pos)
    {
        // The object takes the parent's layer, and worldPositionStays false makes pos a local
        // position.
        var o = new GameObject("BelreRenNave_" + nome) { layer = pai.gameObject.layer };
        o.transform.SetParent(pai, false);
        o.transform.localPosition = pos;
        return o.transform;
    }

    private void Rotulo(Transform pai, Vector3 pos, string titulo, Color cor)
    {
        // Ship labels are drawn with order 30.
        NaOrdem(30, () => Texto(pai, pos, titulo, 14f, cor, TextAlignmentOptions.Center, new Vector2(18f, 1.8f), true, true).enableWordWrapping = false);
    }

    /// <summary>Usa esta ordem de desenho enquanto <paramref name="desenhar"/> roda.</summary>
    private static void NaOrdem(int ordem, Action desenhar)
    {
        int antes = _ordem;
        _ordem = ordem;
        // The finally block restores the previous order even if desenhar throws, so nested calls
        // unwind correctly.
        try { desenhar(); } finally { _ordem = antes; }
    }

    private AlvoDoClique AoClicar(Transform t, Vector2 tam, Action acao, int prioridade, bool cresce, bool tela = false)
    {
        // Stores the current localScale as the base scale that Balancar enlarges on hover.
        var a = new AlvoDoClique { T = t, Tam = tam, Acao = acao, Prioridade = prioridade, Cresce = cresce, Tela = tela, Escala = t.localScale };
        _alvos.Add(a);
        return a;
    }

    private void Viajar(Vector3 para, float altura, float segundos, Action chegou, int curva = 0)
    {
        _curva = curva;
        if (curva != 1) _entrandoEm = -1;
        // The start point has the current shake removed, so the tween begins from the unshaken
        // camera position.
        _deP = _cam.transform.position - (Vector3)_tremorPosto; _deH = _cam.orthographicSize;
        // Resetting _viagem restarts MoverCamera's tween. _chegou runs once, when that tween ends.
        _paraP = new Vector3(para.x, para.y, _deP.z); _paraH = altura; _duracao = segundos; _viagem = 0f; _chegou = chegou;
    }

    /// <summary>A fila: vai à nave dela.</summary>
    private void IrAFila() { IrANave(1); }

    /// <summary>Vai a uma nave: de outra nave, entra direto; de fora, a câmera mergulha até a porta e continua por dentro.</summary>
    private void IrANave(int qual)
    {
        // The map view, route and card are cleared even when the camera is already in this ship.
        _mapaVisto = -1; _rotaDe = null; FecharCartaoDaNave();

        if (_dentro == qual) return;
        SomDaNave.Tocar("viagem", 0.8f);
        // Going from one ship to another skips the dive and enters directly.
        if (_dentro >= 0) { EntrarNaNave(qual); return; }

        Vector3 dentro = MeioDeDentro(qual);
        float fator = FatorDeDentro(qual);
        // porta is the outside height at which the view switches inside, capped at 97% of the
        // current height so the camera always zooms in. fim is the final inside height. seg grows
        // with the log of the zoom ratio and is clamped to 0.35–0.9 s.
        float de = _cam.orthographicSize, porta = Mathf.Min(AlturaDeDentro * 1.7f / fator, de * 0.97f),
            fim = Mathf.Min(AlturaDeDentro, porta * fator * 0.97f),
            seg = Mathf.Clamp(0.35f + 0.25f * Mathf.Log(de / porta), 0.35f, 0.9f);
        float fora = Mathf.Log(de / porta), resto = Mathf.Log(porta * fator / fim);
        // The inside duration is scaled by the ratio of inside to outside log-zoom, so both legs
        // zoom at the same rate. For de 20 and porta 10, fora ≈ 0.69 and seg ≈ 0.52.
        float segDentro = fora > 0.01f ? Mathf.Clamp(seg * resto / fora, 0.3f, 0.9f) : 0.5f;
        _entrandoEm = qual;
        // Curve 1 accelerates into the door, and the arrival action continues the zoom inside.
        Viajar(ForaDe(qual, dentro), porta, seg, () => EntrarNaNaveCom(qual, fim, segDentro, false), 1);
    }

    private Vector3 PortaDaNave(int qual) =>
        qual != 0
            ? LugarDaNave(1) + new Vector3(0f, 1.9f, 0f)
            : (_ovni != null ? _ovni.localPosition : CasaDoOvni) + new Vector3(0f, 0.3f, 0f);

    /// <summary>
    /// ForaDe divides by this factor and DentroDe multiplies by it, so the two mappings invert each
    /// other for the same ship.
    /// </summary>
    private float FatorDeDentro(int qual) => qual != 0 ? 2.5f : 2.2727275f;

    private Vector3 CentroDeFora(int qual) =>
        qual != 0 ? LugarDaNave(1) : _ovni != null ? _ovni.localPosition : CasaDoOvni;

    private Vector3 MeioDeDentro(int qual) => Dentro(qual) + new Vector3(0f, qual == 0 ? -0.4f : 2.5f, 0f);

    private Vector3 ForaDe(int qual, Vector3 dentro)
    {
        // Shrinks the offset from the interior origin by the factor around the ship's outside
        // centre, then drops z.
        Vector3 p = CentroDeFora(qual) + (dentro - Dentro(qual)) / FatorDeDentro(qual);
        p.z = 0f;
        return p;
    }

    private Vector3 DentroDe(int qual, Vector3 fora)
    {
        Vector3 p = Dentro(qual) + (fora - CentroDeFora(qual)) * FatorDeDentro(qual);
        p.z = 0f;
        return p;
    }

    /// <summary>
    /// A ship-to-ship jump ends at AlturaDeDentro after 0.9 s.
    /// </summary>
    private void EntrarNaNave(int qual) { EntrarNaNaveCom(qual, AlturaDeDentro, 0.9f, true); }

    private void EntrarNaNaveCom(int qual, float fim, float segundos, bool deOutra)
    {
        _entrandoEm = -1;
        _dentro = qual;
        Vector3 meio = MeioDeDentro(qual);
        Transform cam = _cam.transform;
        // From another ship, the camera jumps to the middle at height 2.2 under a full flash. From
        // outside, the position is mapped inward and the size is multiplied by the factor, so the
        // framing matches across the switch.
        if (deOutra)
        {
            _clarao = 1f;
            cam.position = new Vector3(meio.x, meio.y, cam.position.z);
            _cam.orthographicSize = 2.2f;
        }
        else
        {
            Vector3 d = DentroDe(qual, cam.position);
            cam.position = new Vector3(d.x, d.y, cam.position.z);
            _cam.orthographicSize *= FatorDeDentro(qual);
            _clarao = Mathf.Max(_clarao, 0.25f);
        }
        SoOQueSeVeJa();
        SomDaNave.Tocar("chegou", 0.7f);
        // Curve 2 decelerates the inside leg of a dive, and a ship-to-ship jump uses the ease
        // curve.
        Viajar(meio, fim, segundos, null, deOutra ? 0 : 2);
    }

    private void SairDaNave(float altura, float segundos)
    {
        if (_dentro < 0) return;
        int qual = _dentro;
        _dentro = -1;
        FecharCartaoDaNave();
        Transform cam = _cam.transform;
        // Mirrors EntrarNaNaveCom: the position maps outward and the size shrinks by the factor.
        Vector3 fora = ForaDe(qual, cam.position);
        cam.position = new Vector3(fora.x, fora.y, cam.position.z);
        _cam.orthographicSize /= FatorDeDentro(qual);
        // Zeroing the roof lets TetoNoMergulho fade it back in at 0.8 per second.
        _tetoVisivel = 0f;
        _clarao = Mathf.Max(_clarao, 0.2f);
        SoOQueSeVeJa();
        SomDaNave.Tocar("descer", 0.6f);
        Vector3 porta = PortaDaNave(qual);
        // The target height is at least 1.3× the current one, so leaving always zooms out.
        Viajar(new Vector3(porta.x, porta.y, 0f), Mathf.Max(altura, _cam.orthographicSize * 1.3f), segundos, null, 2);
    }

    private void SoOQueSeVeJa()
    {
        _proxOlhar = 0f;
        SoOQueSeVe();
    }

    /// <summary>O teto das naves some durante o mergulho para dentro e volta devagar.</summary>
    private void TetoNoMergulho(float dt)
    {
        float alvo = 1f;
        // While diving, the roof alpha falls 1→0 as _viagem goes from 0.35 to 0.95.
        if (_entrandoEm >= 0 && _viagem < 1f)
            alvo = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.35f, 0.95f, _viagem));
        // Alpha drops at once but rises only gradually.
        _tetoVisivel = alvo < _tetoVisivel ? alvo : Mathf.MoveTowards(_tetoVisivel, alvo, dt * 0.8f);
        float v = _tetoVisivel;
        // Colors are written only when the alpha actually differs.
        if (_tetoDoOvni != null && _tetoDoOvni.color.a != v)
        {
            Color c = _tetoDoOvni.color; c.a = v;
            _tetoDoOvni.color = c;
        }
        foreach (SpriteRenderer sr in _tetoDaFila)
            if (sr != null && sr.color.a != v)
            {
                Color c = sr.color; c.a = v;
                sr.color = c;
            }
    }

    /// <summary>O centro e a altura da câmera que mostram todas as naves feitas.</summary>
    private (Vector3, float) VistaDeTudo()
    {
        // The box runs from ship 1's x minus 12 (ship 0 if only one ship is made) to 59, and from
        // 43 down to the lower of -10 and the last ship's y minus 10. With esquerda -20 and baixo
        // -10, the centre is (19.5, 16.5) and the size is max(26.5, 39.5/aspect), which is 26.5 at
        // 16:9.
        float esquerda = LugarDaNave(_navesFeitas > 1 ? 1 : 0).x - 12f;
        float baixo = Mathf.Min(-10f, LugarDaNave(Math.Max(0, _navesFeitas - 1)).y - 10f);
        return (new Vector3((esquerda + 59f) / 2f, (43f + baixo) / 2f, 0f),
            Mathf.Max((43f - baixo) / 2f, (59f - esquerda) / 2f / Mathf.Max(1f, _cam.aspect)));
    }

    private void IrAoEspaco()
    {
        // The second Viajar below replaces this exit tween and keeps only the outside
        // repositioning done by SairDaNave.
        if (_dentro >= 0) SairDaNave(12f, 0.5f);
        _mapaVisto = -1; _rotaDe = null; FecharCartaoDaNave();
        SomDaNave.Tocar("viagem", 0.8f);
        (Vector3 ponto, float tam) = VistaDeTudo();
        Viajar(ponto, tam, 1.4f, null);
    }

    private void IrAoMapa(int qual)
    {
        // A repeated request for the map already in view is ignored.
        if (_mapaVisto == qual) return;
        _mapaVisto = qual; FecharCartaoDaNave();
        SomDaNave.Tocar("viagem", 0.8f);
        var (_, _, lugar, _, _) = MapasDaFila[qual];
        // The height is 62% of the map's scaled rect height, with a floor of 7.7/aspect, where
        // aspect is taken as at least 1.
        Viajar(_ondeMapa[qual],
            Mathf.Max(lugar.height * EscalaDoMapa(qual) * 0.62f, 7.7000003f / Mathf.Max(1f, _cam.aspect)), 1.4f, null);
    }

    /// <summary>
    /// Cubic ease-in-out: Suave(0.25) = 0.0625 and Suave(0.75) = 0.9375.
    /// </summary>
    private static float Suave(float t) => t < 0.5f ? 4f * t * t * t : 1f - Mathf.Pow(-2f * t + 2f, 3f) / 2f;

    private static bool Contando() =>
        DestroyableSingleton<GameStartManager>.InstanceExists
        && GameStartManager.Instance.startState != GameStartManager.StartingStates.NotStarting;

    /// <summary>Quando a contagem começa na sala da fila, a nave abre (se preciso) e parte.</summary>
    private void Partida()
    {
        // The launch happens once, and _partindo blocks repeats until NavePasso clears it when the
        // countdown stops.
        if (!NoLobby() || LobbyBehaviour.Instance == null || !Contando() || _partindo || _lugar == Lugar.Nossa) return;

        if (!SalaDaFila()) return;

        // The first call tries to open the ship. If it is still closed, nothing happens this
        // frame.
        if (!NaveAberta) NaveAbrir();
        if (!NaveAberta) return;

        _partindo = true;
        FecharCartaoDaNave();
        SomDaNave.Tocar("subir", 0.8f);
        Viajar(new Vector3(0.5f, 8f, 0f), 16f, 2.2f, null);
    }

    /// <summary>Esta sala é a da fila: somos o dono com a fila aberta, estamos na sala da live, ou a fila diz que a nossa vez já está na sala.</summary>
    private bool SalaDaFila() =>
        (SouHostNoLobby() && _souDono == true && _dono != null && _dono.Aberta)
        || (_salaDaLive != 0 && AmongUsClient.Instance.GameId == _salaDaLive)
        || _eu?.Vez?.Estado == "nasala";

    /// <summary>Avança a animação da nave — rodado todo quadro.</summary>
    private void NavePasso()
    {
        // Partida runs before the open check, so it can open the ship.
        Partida();
        if (!NaveAberta) return;
        try
        {
            if (PrecisaFechar()) { NaveFechar(); return; }
            // A contagem parou sem a partida começar: a nave desce.
            if (_partindo && !Contando()) { _partindo = false; NaveDescer(); }
            // Unscaled time capped at 0.12 s keeps a long frame from making animations jump.
            float dt = Mathf.Min(0.12f, Time.unscaledDeltaTime);
            _faseDaNave += dt;
            if (PlayerControl.LocalPlayer != null && !_modoMenu) PlayerControl.LocalPlayer.moveable = false;
            if (!_modoMenu) Painel(false);
            MoverCamera(dt);
            // MoverCamera's arrival action may close the ship, so this is checked again.
            if (!NaveAberta) return;

            ArrumarMapas(false);
            Voar(dt);
            SoOQueSeVe();
            if (_dentro < 0) MoverCeu(dt);
            PassoDaLembranca(dt);

            Balancar(); AtualizarTripulacao(dt);

            bool lembrando = NaLembranca;
            for (int i = 0; i < _mapas.Length; i++)
                if (_raizDoMapa[i] != null && _raizDoMapa[i].gameObject.activeSelf)
                    _mapas[i]?.Aspecto(_cam, _faseDaNave);

            int perto = MapaPerto();
            PassoDoCalor(dt);
            if (_modoMenu) PedirUniverso();
            MoverEstacao();
            // While no memory is shown, a map is active only if it is viewed or nearest and the
            // camera has stopped. The second argument is true when no other map is Ocupado.
            if (!lembrando) for (int i = 0; i < _mapas.Length; i++)
                _mapas[i]?.Passo((i == _mapaVisto || i == perto) && _viagem >= 1f && !NaLembranca,
                    Array.TrueForAll(_mapas, x => x == null || x == _mapas[i] || !x.Ocupado));
            // The bar redraws at most every 0.2 s.
            if (Time.unscaledTime >= _proxNave) { _proxNave = Time.unscaledTime + 0.2f; DesenharBarra(); }
            EntradaDaNave(dt);
        }
        catch (Exception ex)
        {
            // The error is logged only once, but the ship is closed on every failure.
            if (!_avisouNave) { _avisouNave = true; Log.LogWarning($"[fila] nave: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}"); }
            NaveFechar();
        }
    }

    /// <summary>A câmera: tira o tremor do quadro anterior, anda a viagem em curso e põe o tremor de novo.</summary>
    private void MoverCamera(float dt)
    {
        // The last frame's shake is removed first, so tween math uses the clean position.
        _cam.transform.position -= (Vector3)_tremorPosto;
        _tremorPosto = Vector2.zero;
        TetoNoMergulho(dt);
        if (_viagem < 1f)
        {
            _viagem = Mathf.Min(1f, _viagem + dt / _duracao);
            float t = _curva == 1   // Acelera no começo
                ? _viagem * _viagem
                : _curva == 2      // Freia no final
                    ? 1f - (1f - _viagem) * (1f - _viagem)
                    : Suave(_viagem);
            // O zoom interpola em logaritmo, e a posição acompanha o zoom.
            float altura = Mathf.Exp(Mathf.Lerp(Mathf.Log(_deH), Mathf.Log(_paraH), t));
            // When the heights differ by more than 0.5, the position follows the zoom's progress.
            // From 4 to 16 at t = 0.5, the height is 8, so t2 = 4/12 ≈ 0.33.
            float t2 = Mathf.Abs(_paraH - _deH) > 0.5f ? Mathf.Clamp01((altura - _deH) / (_paraH - _deH)) : t;
            _cam.transform.position = Vector3.Lerp(_deP, _paraP, t2);
            _cam.orthographicSize = altura;
            if (_viagem >= 1f)
            {
                // _chegou is cleared before invoking it, so an action that starts a new Viajar
                // keeps its own callback.
                Action ch = _chegou; _chegou = null; ch?.Invoke();
                if (!NaveAberta) return;  // A chegada pode ter fechado a nave
            }
        }
        _tremorPosto = _tremor;
        _cam.transform.position += (Vector3)_tremor;

        bool longe = _cam.orthographicSize > 9f;
        // The label for our ship shows only when the camera height exceeds 9.
        if (_rotuloDaNossa != null) _rotuloDaNossa.gameObject.SetActive(longe);
    }

    private void Balancar()
    {
        foreach (AlvoDoClique a in _alvos)
            if (a.Cresce && a.T != null)
            {
                // The highlight moves at 6 per second toward 1 for the hovered target, enlarging
                // it by up to 8% on the eased curve.
                a.Realce = Mathf.MoveTowards(a.Realce, ReferenceEquals(a, _sobre) ? 1f : 0f, Time.unscaledDeltaTime * 6f);
                a.T.localScale = a.Escala * (1f + 0.08f * Suave(a.Realce));
            }
    }

    /// <summary>Chave da posição na fila — o próprio identificador, ou o nome para quem não tem.</summary>
    private static string ChaveDe(FilaApi.Linha l) => l.Id ?? ("n:" + l.Nome);
}
