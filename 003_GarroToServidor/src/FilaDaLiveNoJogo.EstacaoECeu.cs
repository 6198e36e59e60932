/*
 * Builds and animates several world-space sprite layers under the ship object: a heat-map sprite
 * with route markers, a decorative menu window with clickable buttons and drifting figures, a
 * loading overlay shown while a code is pending, and a per-map sky of clouds, planets and rings.
 * MontarCalor and MontarJanelaDoMenu create objects once and fill the lists and fields that
 * MoverEstacao and other frame updates read back. CeuDoMapa adds a new sky set to _astros while
 * flagging the previous one as leaving. DesenharCarregando rebuilds its overlay through Refazer
 * and temporarily raises the shared _ordem while drawing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static GarroTo.Servidor.FilaApi;
using HarmonyLib;
using TMPro;
#pragma warning disable IDE0060

namespace GarroTo.Servidor
{
internal sealed partial class FilaDaLiveNoJogo : MonoBehaviour
{
    private void MontarCalor(RotaDoPerdido.Calor c)
    {
        // The old heat texture, sprite and object are destroyed explicitly before rebuilding, so
        // repeated calls don't pile up hidden textures created with HideAndDontSave.
        if (_calor != null)
        {
            if (_calor.sprite != null) { Destroy(_calor.sprite.texture); Destroy(_calor.sprite); }
            Destroy(_calor.gameObject);
        }
        foreach (SpriteRenderer d in _pontosDaRota)
        {
            if (d != null) { Destroy(d.gameObject); }
        }
        _pontosDaRota.Clear();

        var tex = new Texture2D(RotaDoPerdido.Larg, RotaDoPerdido.Alt, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        tex.SetPixels32(c.Px);
        // Apply with makeNoLongerReadable true uploads the pixels and frees the CPU copy, so this
        // texture can't be read or written with SetPixels again; a new heat map always builds a
        // new texture.
        tex.Apply(false, true);
        // The pivot is the bottom-left corner and pixelsPerUnit is 1/Celula, so each pixel covers
        // Celula world units; with Celula 2 a 40-pixel-wide texture spans 80 units starting at X0.
        Sprite s = Sprite.Create(tex, new Rect(0f, 0f, RotaDoPerdido.Larg, RotaDoPerdido.Alt), Vector2.zero, 1f / RotaDoPerdido.Celula);
        s.hideFlags = HideFlags.HideAndDontSave;
        // Both the heat sprite and the route markers below start fully transparent (alpha 0).
        _calor = Peca(_nave.transform, s, new Vector3(RotaDoPerdido.X0, RotaDoPerdido.Y0, 30f), Vector3.one, new Color(1f, 1f, 1f, 0f));
        _calor.sortingOrder = -18;

        // Points in Antes get a warm gold tint and points in Depois white; both go through
        // PorPontoDaRota.
        foreach ((float x, float y) in c.Antes) { PorPontoDaRota((x, y), new Color(1f, .82f, .25f, 0f)); }
        foreach ((float x, float y) in c.Depois) { PorPontoDaRota((x, y), new Color(1f, 1f, 1f, 0f)); }
    }

    /// <summary>
    /// Resets the heat-map state without calling Destroy, so a later MontarCalor finds no old
    /// sprite or route points to remove.
    /// </summary>
    private void SoltarCalor()
    {
        _calor = null;
        _pontosDaRota.Clear();
        _rotaDe = _calorDe = _calorFeito = null;
        _calorA = 0f;
    }

    private void MontarJanelaDoMenu()
    {
        _bonecosDaEstacao.Clear();
        _luzesDaEstacao.Clear();
        // The window root is kept in _estacao, which MoverEstacao checks and repositions every
        // frame.
        Transform raiz = _estacao = Filho(_nave.transform, "JanelaDoMenu", new Vector3(LugarDoMenu.x, LugarDoMenu.y, 22f));
        var estacao = new Estacao { raiz = raiz, tela = this };
        SpriteRenderer Bloco(Vector3 p, Vector3 e, Color c, int o) => estacao.PorPeca(p, e, c, o);
        void Chapa(int o, Vector3 p, Vector2 t, Color c) => estacao.PorPlaca(o, p, t, c);

        // Half-width and half-height of the monitor area; the stars, the figures' travel band and
        // the frame plates below are all sized from these.
        float ladoDaPlaca = TamanhoDoMenu.x / 2f;
        float altura = TamanhoDoMenu.y / 2f;
        foreach (float tx in new[] { -9.4f, 3.6f })   // um motor embaixo de cada lado
        {
            Motor(raiz, new Vector3(tx, -altura - 1f, 1f), 1.5f);
        }
        // a antena, em cima, com a luzinha que pulsa
        Bloco(new Vector3(4.6f, altura + 1.9f, 1f), new Vector3(0.16f, 2.2f, 1f), new Color(0.16f, 0.20f, 0.20f, 1f), -17);
        Bloco(new Vector3(4.6f, altura + 2.2f, 1f), new Vector3(1.2f, 0.12f, 1f), new Color(0.16f, 0.20f, 0.20f, 1f), -17);
        // The lamp must be the first entry in _luzesDaEstacao: MoverEstacao makes index 0 blink on
        // and off, while every later light only fades smoothly.
        SpriteRenderer lampada = Peca(raiz, ArteDaNave.Brilho(), new Vector3(4.6f, altura + 3.05f, .9f), Vector3.one * 1.3f, new Color(1f, .2f, .2f, 1f));
        lampada.sortingOrder = -16; _luzesDaEstacao.Add(lampada);
        // dois hangares, um de cada lado da placa
        foreach (float lado in new[] { -1f, 1f })
        {
            // Hangar centre x is -14.2 on the left and 9.2 on the right; each holds a 2×4 grid of
            // windows 1.44 apart horizontally and 1.28 vertically, tinted bluer toward the top.
            float t = lado < 0 ? -14.2f : 9.2f;
            Bloco(new Vector3(lado < 0 ? -12.2f : 7.3f, .3f, 1.2f), new Vector3(1.6f, .3f, 1f), new Color(0.20f, 0.24f, 0.24f, 1f), -17);
            Chapa(-17, new Vector3(t, .3f, 1.1f), new Vector2(3.2f, 5.6f), new Color(0.06f, 0.09f, 0.12f, 1f));
            for (int hx = 0; hx < 2; hx++)
            {
                for (int hy = 0; hy < 4; hy++)
                {
                    Bloco(new Vector3(t - .72f + hx * 1.44f, -1.62f + hy * 1.28f, 1f), new Vector3(1.28f, 1.12f, 1f), new Color(0.10f + .03f * hy, 0.28f + .03f * hx, 0.55f + .04f * hy, 1f), -16);
                }
            }
        }
        // Nested plates stacked by rising sorting order (-15 to -12) and shrinking size form the
        // outer frame and top bar of the window.
        Chapa(-15, new Vector3(-2.6f, .35f, .9f), new Vector2(20.2f, 9.9f), new Color(0.04f, 0.07f, 0.07f, 1f));
        Chapa(-14, new Vector3(-2.6f, .35f, .8f), new Vector2(19.8f, 9.5f), new Color(0.17f, 0.31f, 0.29f, 1f));
        Chapa(-13, new Vector3(-2.6f, 4.35f, .7f), new Vector2(19f, 0.85f), new Color(0.09f, 0.11f, 0.11f, 1f));
        Chapa(-12, new Vector3(4.6f, 4.35f, .65f), new Vector2(3.8f, 0.62f), new Color(0.32f, 0.53f, 0.5f, 1f));
        Chapa(-13, new Vector3(-9.5f, -.75f, .7f), new Vector2(4.9f, 6.3f), new Color(0.05f, 0.09f, 0.09f, 1f));
        Chapa(-12, new Vector3(-9.5f, -.75f, .65f), new Vector2(4.6f, 6f), new Color(0.12f, 0.20f, 0.19f, 1f));

        // o painel de comando, à esquerda da janela
        string[] botões = { "JOGAR", "INVENTÁRIO", "JOGAR NA LIVE", "NOTÍCIAS", "A MINHA CONTA", "DEFINIÇÕES" };
        // Buttons step down by 0.92 from y 1.55, so the sixth sits at 1.55 - 5×0.92 = -3.05; only
        // the first three get the bright fill.
        for (int i = 0; i < botões.Length; i++)
        {
            float y = 1.55f - i * .92f;
            bool forte = i < 3;
            Chapa(-11, new Vector3(-9.5f, y, .6f), new Vector2(4.2f, 0.78f), new Color(0.03f, 0.05f, 0.05f, 1f));
            Chapa(-10, new Vector3(-9.5f, y, .55f), new Vector2(4.1f, 0.68f), forte ? new Color(0.16f, 0.93f, 0.8f, 1f) : new Color(0.28f, 0.48f, 0.45f, 1f));
            // The label is copied into a per-iteration local so each click lambda keeps its own
            // name instead of sharing the loop counter.
            string nome = botões[i];
            NaOrdem(-9, () => AoClicar(raiz, new Vector2(4.1f, 0.68f), () => Ajudante.Abrir(nome), ordemAcima: -9, ecoar: false));
        }
        NaOrdem(-9, () => AoClicar(raiz, new Vector2(4.1f, 0.68f), () => Ajudante.Abrir("FRENTE"), ordemAcima: -9, ecoar: false));

        // o monitor
        Chapa(-13, new Vector3(0f, 0f, .7f), new Vector2(2 * ladoDaPlaca + 1.1f, 2 * altura + 1.1f), new Color(0.05f, 0.07f, 0.07f, 1f));
        Chapa(-12, new Vector3(0f, 0f, .65f), new Vector2(2 * ladoDaPlaca + 0.9f, 2 * altura + 0.9f), new Color(0.52f, 0.56f, 0.57f, 1f));
        Chapa(-11, new Vector3(0f, 0f, .6f), new Vector2(2 * ladoDaPlaca + 0.4f, 2 * altura + 0.4f), new Color(0.23f, 0.26f, 0.27f, 1f));
        Chapa(-10, new Vector3(0f, 0f, .55f), new Vector2(2 * ladoDaPlaca, 2 * altura), new Color(0.005f, 0.008f, 0.02f, 1f));
        // a estrelada desta janela: poeirinhas miúdas e espaçadas
        for (int i = 0; i < 46; i++)
        {
            // Separate keys (i, 100+i, 200+i) give each star independent x, y and size; the .6
            // margin keeps a star at least .3 inside the screen edge.
            SpriteRenderer n = Peca(raiz, ArteDaNave.Brilho(),
                new Vector3((Sorte01("estacao", i) - .5f) * (2f * ladoDaPlaca - .6f), (Sorte01("estacao", 100 + i) - .5f) * (2f * altura - .6f), .5f),
                Vector3.one * Mathf.Lerp(.1f, .26f, Sorte01("estacao", 200 + i)), new Color(1f, 1f, 1f, .9f));
            n.sortingOrder = -9;
            // Every fourth star (12 of the 46) joins the light list so it pulses in MoverEstacao.
            if (i % 4 == 0) { _luzesDaEstacao.Add(n); }
        }
        // Two faint tilted strips (alpha .05, sorting 6) lie above the screen contents as a glass
        // glare.
        foreach (float largura in new[] { 1.8f, 3.6f }) { Bloco(new Vector3(largura, 0f, .2f), new Vector3(largura < 3f ? 1.5f : .6f, 2f * altura * .96f, 1f), new Color(1f, 1f, 1f, .05f), 6).transform.localRotation = Quaternion.Euler(0f, 0f, -22f); }

        // os bonecos que flutuam na janela
        for (int i = 0; i < 6; i++)
        {
            Transform b = Filho(raiz, "Flutua", Vector3.zero);
            int cor = (i * 3 + 1) % 18;
            NaOrdem(-7, () => Boneco(b, new Vector3(0f, 0f, 0.4f), new Linha(), EscalaDoBoneco, false));
            // The second value, i×17.3 (0, 17.3, 34.6 …), is the per-figure seed MoverEstacao uses
            // for speed, side, height and spin.
            _bonecosDaEstacao.Add((b, i * 17.3f));
        }
        // A 20×9.6 click area at sorting order 1 opens the news page.
        AoClicar(raiz, new Vector2(20f, 9.6f), () => Ajudante.Abrir("NOTÍCIAS"), 1, false, false);
    }

    private void MoverEstacao()
    {
        if (_estacao == null || !_estacao.gameObject.activeSelf) { return; }
        double agora = HoraDoEspaco();
        float ladoDaPlaca = TamanhoDoMenu.x / 2f, altura = TamanhoDoMenu.y / 2f;
        // The position is reapplied every frame, so the window always follows LugarDoMenu.
        _estacao.localPosition = new Vector3(LugarDoMenu.x, LugarDoMenu.y, 22f);

        for (int i = 0; i < _luzesDaEstacao.Count; i++)
        {
            SpriteRenderer p = _luzesDaEstacao[i];
            if (p == null) { continue; }
            Color cor = p.color;
            // A luzinha da antena pisca; as outras só respiram.
            cor.a = i == 0 ? (Mathf.Sin(_faseDaNave * 4f) > .2f ? 1f : .15f) : (.4f + .5f * Mathf.Abs(Mathf.Sin(_faseDaNave * 1.3f + i)));
            p.color = cor;
        }
        // Lost players currently inside the window cost two figures each; the count never drops
        // below 2, so with 6 figures one intruder leaves 4 and two or more leave 2.
        int fora = 0; foreach (PerdidoNaTela f in _perdidos.Values) if (f.Raiz != null && NaJanela(f.Raiz.localPosition, .30f)) fora++;
        int quantidade = Math.Max(2, _bonecosDaEstacao.Count - fora * 2);
        int emJogo = 0;
        foreach (var (b, i) in _bonecosDaEstacao)
        {
            if (b == null) { continue; }
            // Only the first quantidade non-null figures count as in use; an unused figure stays
            // visible until it leaves the visible band and is then never reactivated, so figures
            // vanish at the edge instead of popping out mid-screen.
            bool bonecoUsado = emJogo++ < quantidade;
            float v = .14f + .16f * Sorte01("flutua", (int)i);
            float faixa = 2f * ladoDaPlaca + 4f;
            // x wraps across a band 4 units wider than the screen, so figures enter and leave
            // off-screen; about half mirror x and travel the other way.
            float x = (float)((agora * v + i * 3.1) % faixa) - faixa / 2f;
            if (Sorte01("lado", (int)i) < .5f) { x = -x; }
            // Height is a fixed per-figure offset plus a slow bob of ±.35.
            float y = (Sorte01("alto", (int)i) - .5f) * (2f * altura - 2f) + .35f * Mathf.Sin((float)(agora * .23 + i) % 6.2832f);
            // The .55 margin hides a figure before it crosses the screen edge.
            bool ativo = Math.Abs(x) < ladoDaPlaca - .55f && (bonecoUsado || b.gameObject.activeSelf);
            if (b.gameObject.activeSelf != ativo) { b.gameObject.SetActive(ativo); }
            b.localPosition = new Vector3(x, y, 0.4f);
            b.localRotation = Quaternion.Euler(0f, 0f, (float)((agora * (14 + i % 20)) % 360.0));
        }
    }

    private bool Carregando() => _codigoPendente != null;

    private void DesenharCarregando()
    {
        Transform pai = null;
        // The menu is preferred as parent; in game the HUD is used, and with neither present the
        // overlay is hidden.
        if (NoMenu() && _menu != null) { pai = _menu.transform; }
        else if (DestroyableSingleton<HudManager>.InstanceExists) { pai = DestroyableSingleton<HudManager>.Instance.transform; }
        if (pai == null)
        {
            Sumir(_carregando);
            return;
        }
        // pontos cycles 0,1,2,3 every 0.4 s of unscaled time, so the dots keep moving while the
        // game is paused.
        int pontos = (int)(Time.unscaledTime / .4f) % 4;
        Live live = _lives.Find(l => l.Aberta && !MinhaLive(l));
        string nick = live != null && !string.IsNullOrEmpty(live.Nick) ? live.Nick : "BelreRen";
        // The key joins the nick and the dot count, and nothing below runs when Refazer returns
        // false.
        if (!Refazer(_carregando, pai, "BelreRenFila_Carregando", nick + "|" + pontos)) { return; }
        int ordemAntes = _ordem;
        // _ordem is raised to 500 so the overlay's pieces draw above the rest, and the finally
        // block puts the previous value back even if building throws.
        _ordem = 500;
        try
        {
            Transform raiz = _carregando.Raiz.transform;
            Placa(raiz, "Fundo", new Vector3(0f, 0f, .02f), new Vector2(40f, 24f), new Color(0.02f, 0.03f, 0.05f, 0.92f));
            Moldura(raiz, Vector3.zero, new Vector2(6.6f, 3.9f));
            Texto(raiz, new Vector3(0f, 1.4000001f, -.01f), "SUA VEZ!", 5f, Ouro, TextAlignmentOptions.Center, new Vector2(6f, .7f), true, true);
            // The figure moves up or down by .04 on each dot step, giving a small hop.
            Boneco(raiz, new Vector3(0f, .05f + (pontos % 2 == 0 ? .04f : -.04f), -.02f), new Linha(), .42f, true);
            Texto(raiz, new Vector3(0f, -.95f, -.01f), "Entrando na sala da live de " + nick + new string('.', pontos), 2.4f, Branco, TextAlignmentOptions.Center, new Vector2(6.1f, .42f), true, true);
            Texto(raiz, new Vector3(0f, -1.36f, -.01f), "ENTRA QUEM CHEGAR PRIMEIRO · NÃO FECHE O JOGO", 1.6f, Cinza, TextAlignmentOptions.Center, new Vector2(6.1f, .3f), false, true);
            Vez vez = _eu?.Vez;
            // The deadline bar appears only while this player's turn is in the "chamado" state.
            if (vez != null && vez.Estado == "chamado")
            {
                BarraDoPrazo(raiz, new Vector3(0f, -1.66f, -.01f), 5.3999996f, vez);
            }
            Ancorar(_carregando.Raiz, AspectPosition.EdgeAlignments.Center, new Vector3(0f, 0f, -90f));
        }
        finally
        {
            _ordem = ordemAntes;
        }
    }

    internal static List<(int r, int v, Color p, Color c)> PlanetasDoCeu()
    {
        var planetas = new List<(int, int, Color, Color)>();
        // Map 3 isn't listed; it would fall to TemaDoCeu's default arm and repeat map 0's planets.
        // The five maps give 2+2+3+2+2 = 11 entries.
        foreach (int mapa in new[] { 0, 1, 2, 4, 5 })
        {
            foreach (var (r, v, p, c, _, _, _) in TemaDoCeu(mapa).orbitados) { planetas.Add((r, v, p, c)); }
        }
        return planetas;
    }

    /// <summary>
    /// Colour shorthand whose alpha defaults to opaque.
    /// </summary>
    private static Color C(float r, float g, float b, float a = 1f) => new(r, g, b, a);

    /// <summary>
    /// Returns sky background, cloud tint, star tint and the planets (art ids, two colours,
    /// position m, diameter d, ring flag); any map other than 1, 2, 4 or 5 gets the default theme,
    /// and each theme's largest planet sits at (-58, 27).
    /// </summary>
    private static (Color fundo, Color nuvens, Color estrelas, (int r, int v, Color p, Color c, Vector2 m, float d, bool anel)[] orbitados) TemaDoCeu(int mapa) => mapa switch
    {
        1 => (new Color(0.02f, 0.05f, 0.13f), new Color(0.2f, 0.55f, 1f, 0.55f), new Color(0.75f, 0.92f, 1f, 0.3f), new[] { (1, 11, new Color(0.08f, 0.3f, 0.75f), new Color(0.2f, 0.58f, 0.28f), new Vector2(-58f, 27f), 26f, false), (2, 12, new Color(0.55f, 0.57f, 0.62f), new Color(0.82f, 0.84f, 0.88f), new Vector2(52f, 30f), 6f, false) }),
        2 => (new Color(0.04f, 0.015f, 0.09f), new Color(0.6f, 0.25f, 0.95f, 0.6f), new Color(0.25f, 0.95f, 0.75f, 0.32f), new[] { (2, 21, new Color(0.35f, 0.24f, 0.62f), new Color(0.93f, 0.9f, 1f), new Vector2(-58f, 27f), 22f, false), (2, 22, new Color(0.45f, 0.35f, 0.6f), new Color(0.75f, 0.68f, 0.9f), new Vector2(-34f, 37f), 5f, false), (2, 23, new Color(0.3f, 0.5f, 0.55f), new Color(0.7f, 0.95f, 0.95f), new Vector2(54f, -20f), 9f, false) }),
        4 => (new Color(0.10f, 0.03f, 0.02f), new Color(1f, 0.42f, 0.14f, 0.6f), new Color(1f, 0.78f, 0.35f, 0.36f), new[] { (0, 41, new Color(0.62f, 0.22f, 0.12f), new Color(1f, 0.74f, 0.42f), new Vector2(-58f, 27f), 27f, true), (2, 42, new Color(0.5f, 0.3f, 0.22f), new Color(0.85f, 0.62f, 0.45f), new Vector2(54f, -18f), 7f, false) }),
        5 => (new Color(0f, 0.055f, 0.06f), new Color(0.1f, 0.85f, 0.6f, 0.5f), new Color(1f, 0.35f, 0.75f, 0.42f), new[] { (1, 51, new Color(0.04f, 0.42f, 0.52f), new Color(0.28f, 0.62f, 0.2f), new Vector2(-58f, 27f), 23f, false), (0, 52, new Color(0.85f, 0.3f, 0.6f), new Color(1f, 0.75f, 0.88f), new Vector2(53f, -19f), 11f, true) }),
        _ => (new Color(0.008f, 0.014f, 0.05f), new Color(0.22f, 0.32f, 0.95f, 0.55f), new Color(0.65f, 0.25f, 0.85f, 0.34f), new[] { (0, 1, new Color(0.2f, 0.28f, 0.5f), new Color(0.62f, 0.74f, 0.98f), new Vector2(-58f, 27f), 22f, true), (2, 2, new Color(0.42f, 0.42f, .46f), new Color(0.75f, 0.75f, 0.8f), new Vector2(52f, -18f), 7f, false) }),
    };

    private void LimparCeu()
    {
        _astros.Clear();
        _riscos.Clear();
        // _ceuT = 1 is the opposite of the 0 that CeuDoMapa sets when a sky change starts.
        _ceuT = 1f;
    }

    private void CeuDoMapa(int mapa)
    {
        // Without the ship or the sky root nothing is built and _ceuDe keeps its old value.
        if (_nave == null || _ceuRaiz == null) { return; }
        _ceuDe = mapa;
        // Old pieces are flagged instead of destroyed, so both skies exist at once while the new
        // one appears.
        foreach (Astro a in _astros) { a.Saindo = true; } // o mapa antigo evaporando, o NOVO já brilha desde o 1º quadro
        (Color fundo, Color nuvens, Color estrelas, var orbitados) = TemaDoCeu(mapa);
        // Começa onde o céu está de fato.
        _fundoDe = _cam != null ? _cam.backgroundColor : fundo;
        _fundoPara = fundo;
        _ceuT = 0f;
        // Nuvens atrás, planetas na frente, com um paralaxe sutil.
        var nuv = new (Vector2 m, float d, Color c)[15];
        for (int i = 0; i < nuv.Length; i++)
        {
            // Clouds lie on a 5×3 grid: column i%5 - 2 and row i/5 - 1, each jittered by up to ±15
            // in x and ±13 in y; i = 7 lands at column 0, row 0, near the centre.
            float x = (i % 5 - 2) * VoltaDoCeu.x / 5f + (Sorte01("nuvem", i) - .5f) * 30f;
            float y = (i / 5 - 1) * VoltaDoCeu.y / 3f + (Sorte01("nuvem", i + 50) - .5f) * 26f;
            // Diameter is 54 to 84; even clouds take the cloud tint, odd ones the star tint.
            nuv[i] = (new(x, y), Mathf.Lerp(54f, 84f, Sorte01("nuvem", i + 90)), i % 2 == 0 ? nuvens : estrelas);
        }
        for (int i = 0; i < nuv.Length; i++)
        {
            (Vector2 m, float d, Color c) = nuv[i];
            // Clouds are created transparent; their target alpha is kept in Alfa on the Astro.
            SpriteRenderer n = Peca(_ceuRaiz, ArteDoCeu.Nuvem(), new Vector3(m.x, m.y, 47f), new Vector3(d, d * 0.75f, 1f), new Color(c.r, c.g, c.b, 0f));
            n.transform.localRotation = Quaternion.Euler(0f, 0f, i * 67f);
            n.sortingOrder = -34;
            // Clouds share a parallax of .72 and alternate spin direction (±.35).
            _astros.Add(new Astro { Sr = n, Base = n.transform.localPosition, Paralaxe = .72f, Giro = (i % 2 == 0 ? 1f : -1f) * .35f, Alfa = c.a });
        }
        foreach ((int r, int v, Color p, Color c, Vector2 m, float d, bool anel) in orbitados)
        {
            // Planets larger than 15 units get parallax .5 and smaller ones .35, and any rings
            // reuse their planet's value so they move together.
            float paralaxe = d > 15f ? .5f : .35f;
            SpriteRenderer pl = Peca(_ceuRaiz, ArteDoCeu.Planeta(r, v, p, c), new Vector3(m.x, m.y, 44f), Vector3.one * d, new Color(1f, 1f, 1f, 0f));
            pl.sortingOrder = -28;
            _astros.Add(new Astro { Sr = pl, Base = pl.transform.localPosition, Paralaxe = paralaxe, Alfa = 1f });
            if (anel)
            {
                foreach (bool frente in new[] { false, true })
                {
                    SpriteRenderer an = Peca(_ceuRaiz, ArteDoCeu.Anel(frente), new Vector3(m.x, m.y, 44f), new Vector3(d * 1.9f, d * 1.9f, 1f), new Color(c.r, c.g, c.b, 0f));
                    an.transform.localRotation = Quaternion.Euler(0f, 0f, 14f);
                    // Anel(true), the front piece, sorts at -27, just above the planet's -28, and
                    // Anel(false), the back piece, at -29, just below it. The planet sits between
                    // the two ring pieces, which are 1.9× its size.
                    an.sortingOrder = frente ? -27 : -29;
                    _astros.Add(new Astro { Sr = an, Base = an.transform.localPosition, Paralaxe = paralaxe, Alfa = .85f });
                }
            }
        }
    }

}

}
