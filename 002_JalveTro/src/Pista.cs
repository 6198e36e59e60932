/*
 * Builds and runs the claw course. Montar creates the meshes and the 2D colliders section by
 * section and publishes the result as Atual. Ground coordinates are the ship's 2D plane, and 3D
 * positions keep that plane's y in z, as Marcas and the cable range check read them. Player and
 * claw code query floors, walls and hit targets. Quadro, once per frame, charges scanners and
 * opens doors, animates them, recolours every target light, moves the seesaw and lever, rebuilds
 * the cable mesh and sets progress flags. Sabotar breaks finished steps, and ConferirSabotagens
 * clears each sabotage once its step is restored. Missoes and MapaPista read these flags.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace JalveTro;

/// <summary>
/// A pista da garra no freeplay: o gerador com a alavanca que liga a rede, os buracos com alcas
/// e a gangorra, os portoes com scanner, o reator com o cabo e as estacoes das maos.
/// </summary>
internal sealed class Pista
{
    /// <summary>
    /// Most recently mounted track; Destruir clears it only when it still points at that instance.
    /// </summary>
    public static Pista Atual;
    public static bool TesteSemPista;
    /// <summary>
    /// Whether a track should exist now. False when the test switch is set or when any of the
    /// checks throws.
    /// </summary>
    public static bool Quer()
    {
        if (TesteSemPista) return false;
        try { return Ajustes.Garra.Value && Acoes.NoFreeplay && (!BracosFP.ArmsCarregado || Garra.PedidaNaSessao); }
        catch { return false; }
    }

    static readonly CultureInfo Ci = CultureInfo.InvariantCulture;

    /// <summary>
    /// Ground rectangles given as min/max corners; both are also returned by Retangulos as floor
    /// for the minigame arena.
    /// </summary>
    static readonly Rect BuracoAlcas = Rect.MinMaxRect(-13.6f, -0.06f, -11.2f, 1.96f);
    static readonly Rect BuracoGangorra = Rect.MinMaxRect(1.5f, -13.5f, 3.9f, -11.75f);

    public static readonly Color Metal = new(0.42f, 0.45f, 0.50f);
    public static readonly Color MetalEscuro = new(0.20f, 0.22f, 0.25f);
    public static readonly Color Ferrugem = new(0.45f, 0.30f, 0.20f);
    public static readonly Color Amarelo = new(0.95f, 0.78f, 0.12f);
    public static readonly Color Ciano = new(0.30f, 0.95f, 1.00f);
    public static readonly Color Verde = new(0.30f, 1.00f, 0.40f);
    public static readonly Color Morto = new(0.18f, 0.18f, 0.20f);
    public static readonly Color Vermelho = new(1.00f, 0.22f, 0.15f);

    public readonly List<BuracoPista> Buracos = new();
    public readonly List<BarreiraPista> Barreiras = new();
    public readonly List<PortaPista> Portas = new();
    public readonly List<Alvo> Alvos = new();
    public Gangorra Gang;
    public bool Rede;
    /// <summary>
    /// One-way progress flags read by Missoes; in this class they are cleared only by Recomecar.
    /// </summary>
    public bool GangorraCruzada, BarreiraPassada, PainelLigado, SaltoPego, ChoquePego;
    public Alvo Alavanca, EstacaoSalto, EstacaoChoque, PlugueAlvo, TomadaAlvo, PainelFinal;
    public PortaPista PortaScanner, PortaDupla, PortaEnergia;
    bool _pisouNaTabua;

    /// <summary>
    /// Coil position in 3D: the cable's anchor and the plug's home.
    /// </summary>
    public Vector3 Bobina;
    /// <summary>
    /// Longest horizontal distance the plug may travel from the coil before it snaps back.
    /// </summary>
    public const float CaboComp = 6.5f;
    public bool CaboLigado;
    public Transform Plugue;
    /// <summary>
    /// Home parent of the plug: any other parent means the plug is in the claw's hand.
    /// </summary>
    Transform _plugueCasa;
    Mesh _caboMalha;
    GameObject _caboGo;
    /// <summary>
    /// Cable centreline with 25 points, i.e. 24 segments, shared by all instances.
    /// </summary>
    static readonly Vector3[] _ptsCabo = new Vector3[25];

    /// <summary>
    /// Visual root under the 3D parent and a separate root for the 2D colliders.
    /// </summary>
    GameObject _obj, _cols;
    Collider2D _jogador;
    // A pista fica LIGADA nas areas do minijogo e DESLIGADA na nave: assim a nave
    // nao pisa no chao da pista, e nao tem portao na hora de comprar a pecinha
    bool _colisoesLigadas = true;
    /// <summary>
    /// Layer for the colliders, resolved in Montar.
    /// </summary>
    int _camadaNave = -1;

    /// <summary>
    /// Seconds accumulated in Quadro; drives every blink and the timed end of the gate sabotage.
    /// </summary>
    public float Relogio;
    /// <summary>
    /// Ceiling height: hanging handles reach up to it and doors are this tall.
    /// </summary>
    public float Teto = 1.32f;
    /// <summary>
    /// Cooldown that stops the seesaw creak from restarting every frame.
    /// </summary>
    float _rangidoHa;

    // ---------------------------------------------------------------- mapa para o mapa mundi

    public struct Marca { public string Tipo; public Rect Area; public Color Cor; }

    /// <summary>
    /// Rectangles in ground coordinates for the map overlay, with targets read from their x and z.
    /// </summary>
    public List<Marca> Marcas()
    {
        // Square of half-size r around a 3D point's ground position, e.g. r 0.3 at (1,2) gives x
        // 0.7..1.3, y 1.7..2.3.
        Rect Ponto(Vector3 w, float r) { var o = new Vector2(w.x, w.z); return new Rect(o.x - r, o.y - r, 2f * r, 2f * r); }
        var m = new List<Marca>();
        foreach (var b in Buracos) m.Add(new Marca { Tipo = "buraco", Area = b.Area, Cor = new Color(0.08f, 0.08f, 0.10f, 0.95f) });
        if (Gang != null)
        {
            // Seen from above the plank shrinks with its tilt: half-length 1 at 60° covers only
            // 0.5 each way. The rect assumes the plank runs along x.
            float meia = Gang.Meia * Mathf.Cos(Gang.Angulo * Mathf.Deg2Rad);
            m.Add(new Marca { Tipo = "tabua", Area = new Rect(Gang.Pivo.x - meia, Gang.Pivo.y - Gang.Largura * 0.5f, 2f * meia, Gang.Largura),
                Cor = Gang.Travada ? new Color(0.55f, 0.60f, 0.68f) : new Color(0.55f, 0.60f, 0.68f, 0.45f) });
        }
        foreach (var b in Barreiras) m.Add(new Marca { Tipo = "barreira", Area = b.Area, Cor = new Color(1f, 0.60f, 0.15f) });
        // Open doors are green, closed energy doors yellow, closed scanner doors red.
        foreach (var p in Portas) m.Add(new Marca { Tipo = "porta", Area = p.Area,
            Cor = p.Aberta ? new Color(0.30f, 1f, 0.40f, 0.8f) : p.Energia ? Amarelo : Vermelho });
        foreach (var a in Alvos)
        {
            // Inactive targets are skipped. The switch also skips the seesaw handle and the plug,
            // and the plug is always marked at the coil by the last Add.
            if (!a.Ativo && a.Tipo != TipoAlvo.Plugue) continue;
            Color cor; string icone = "ponto"; float r = 0.22f;
            switch (a.Tipo)
            {
                case TipoAlvo.Gangorra:
                case TipoAlvo.Plugue:
                    continue;
                case TipoAlvo.Alca: cor = Ciano; r = 0.16f; break;
                // Scanner is green with its door open, cyan with power, otherwise the dark grey
                // doubled.
                case TipoAlvo.Scanner: cor = a.Porta != null && a.Porta.Aberta ? Verde : Rede ? Ciano : Morto * 2f; icone = "botao"; r = 0.30f; break;
                case TipoAlvo.Fonte: cor = Amarelo; icone = "raio"; r = 0.30f; break;
                case TipoAlvo.Receptor: cor = a.Final ? (PainelLigado ? Verde : Amarelo) : (a.Porta != null && a.Porta.Aberta ? Verde : Amarelo); icone = a.Final ? "estrela" : "raio"; r = 0.30f; break;
                case TipoAlvo.Alavanca: cor = Rede ? Verde : Amarelo; icone = "raio"; r = 0.36f; break;
                case TipoAlvo.Tomada: cor = CaboLigado ? Verde : new Color(1f, 0.5f, 0.1f); icone = "plugue"; r = 0.30f; break;
                case TipoAlvo.Estacao: cor = a.Pego ? Morto * 2f : Garra.CorTipoPublica(a.Mao); icone = "mao"; r = 0.34f; break;
                default: cor = Color.white; break;
            }
            m.Add(new Marca { Tipo = icone, Area = Ponto(a.Pos, r), Cor = cor });
        }
        // The plug mark sits at the coil whether the plug is home, held or plugged in.
        m.Add(new Marca { Tipo = "plugue", Area = Ponto(Bobina, 0.30f), Cor = new Color(1f, 0.5f, 0.1f) });
        return m;
    }

    /// <summary>Retangulos da pista que valem como chao na arena do minijogo.</summary>
    public static List<Rect> Retangulos()
    {
        return new List<Rect> { BuracoAlcas, BuracoGangorra };
    }

    // ---------------------------------------------------------------- montagem

    /// <summary>Monta a pista inteira; cada parte que falhar so deixa um aviso no registro.</summary>
    public static Pista Montar(Transform pai3D, float teto)
    {
        // Visuals go under pai3D; the collider root is created at the scene root.
        var pista = new Pista { Teto = teto };
        pista._obj = Espaco.Objeto("JalveTro_Pista", pai3D);
        pista._cols = new GameObject("JalveTro_PistaColisores");
        // Colliders share the ship layer; layer 9 is used when no layer of that name exists.
        pista._camadaNave = LayerMask.NameToLayer("Ship");
        if (pista._camadaNave < 0) pista._camadaNave = 9;

        // Runs one section, logging and swallowing its exception so the following sections are
        // still built; a failed section may leave its fields null or half made.
        void Parte(string nome, Action montar)
        {
            try { montar(); }
            catch (Exception e) { Plugin.Registro.LogWarning("[fp] pista " + nome + ": " + e); }
        }
        Parte("seção 1", pista.Secao1);
        Parte("seção 2", pista.Secao2);
        Parte("seção 3", pista.Secao3);
        Parte("seção 4", pista.Secao4);
        Parte("elétrica", pista.Eletrica);
        Parte("reator", pista.Reator);

        // Published even if some sections failed.
        Atual = pista;
        Plugin.Registro.LogInfo("[fp] pista da garra: " + pista.Resumo());
        return pista;
    }

    /// <summary>
    /// Cavidade funda (um poco de metal) com paredes verticais e tracos dando profundidade,
    /// ponto de luz no fundo. Nada de poligono desembrulhado.
    /// </summary>
    void Poco(Rect r, string nome, bool ladosX, int semente)
    {
        // Builds one pit's meshes from a fixed seed, so the same seed gives the same scattered
        // details every mount.
        var f = new Formas();
        var rnd = new System.Random(semente);
        var topo = new Color(0.30f, 0.31f, 0.34f);
        var meio = new Color(0.10f, 0.10f, 0.12f);
        var preto = new Color(0.01f, 0.01f, 0.015f);
        // Uniform random value between de and ate.
        float R(float de, float ate) => de + (float)rnd.NextDouble() * (ate - de);

        // parede: faixa clara na borda escurecendo ate o fundo
        void Parede(Vector3 de, Vector3 ate)
        {
            // Each wall has two bands: the rim down to 0.8 below it fades from light to mid grey,
            // then down to Fundo fades to black.
            Vector3 deMeio = de + Vector3.up * -0.8f, ateMeio = ate + Vector3.up * -0.8f;
            Vector3 deFundo = new(de.x, Fundo, de.z), ateFundo = new(ate.x, Fundo, ate.z);
            f.Quadro(de, ate, ateMeio, deMeio, topo, topo, meio, meio);
            f.Quadro(deMeio, ateMeio, ateFundo, deFundo, meio, meio, preto, preto);
        }

        // beirada amassada: lascas de metal na borda e uma chapa pendendo para dentro
        void Beirada(Vector2 de, Vector2 ate, Vector2 dentro)
        {
            const int lascas = 7;
            for (int i = 0; i < lascas; i++)
            {
                Vector2 c = Vector2.Lerp(de, ate, (i + 0.5f) / lascas) + dentro * R(-0.02f, 0.12f);
                var tam = new Vector3(R(0.1f, 0.22f), R(0.02f, 0.04f), R(0.08f, 0.18f));
                var giro = Quaternion.Euler(R(-25f, 25f), R(0f, 90f), R(-30f, 30f));
                f.Caixa(new Vector3(c.x, R(-0.08f, 0f), c.y), tam, giro, i % 3 == 0 ? Ferrugem : Metal * 0.8f);
            }
            Vector2 chapa = Vector2.Lerp(de, ate, R(0.3f, 0.7f)) + dentro * 0.18f;
            f.Caixa(new Vector3(chapa.x, -0.2f, chapa.y), new Vector3(0.36f, 0.025f, 0.32f),
                Quaternion.Euler(dentro.y * 55f, 0f, -dentro.x * 55f), Metal * 0.9f);
        }

        float x0 = r.xMin, x1 = r.xMax, y0 = r.yMin, y1 = r.yMax;
        // Four walls around the rect, then the black floor at depth Fundo.
        Parede(new Vector3(x0, 0f, y0), new Vector3(x1, 0f, y0));
        Parede(new Vector3(x1, 0f, y1), new Vector3(x0, 0f, y1));
        Parede(new Vector3(x0, 0f, y1), new Vector3(x0, 0f, y0));
        Parede(new Vector3(x1, 0f, y0), new Vector3(x1, 0f, y1));
        f.Quadro(new Vector3(x0, Fundo, y0), new Vector3(x0, Fundo, y1), new Vector3(x1, Fundo, y1), new Vector3(x1, Fundo, y0),
            preto, preto, preto, preto);

        // vigas atravessando o poco, cada uma um pouco mais funda
        for (int i = 0; i < 3; i++)
        {
            // Three beams at 1/6, 1/2 and 5/6 of the span, 0.1 deeper each: -0.35, -0.45, -0.55.
            float k = (i + 0.5f) / 3;
            if (ladosX)
                f.Caixa(new Vector3(Mathf.Lerp(x0, x1, k), -0.35f - i * 0.1f, (y0 + y1) * 0.5f), new Vector3(0.08f, 0.12f, y1 - y0), MetalEscuro);
            else
                f.Caixa(new Vector3((x0 + x1) * 0.5f, -0.35f - i * 0.1f, Mathf.Lerp(y0, y1, k)), new Vector3(x1 - x0, 0.12f, 0.08f), MetalEscuro);
        }

        // cano enferrujado descendo por uma das paredes
        float zCano = ladosX ? Mathf.Lerp(y0, y1, 0.3f) : (y0 + y1) * 0.5f;
        // The pipe runs across the side that the beams do not span.
        float xCano = ladosX ? (x0 + x1) * 0.5f : Mathf.Lerp(x0, x1, 0.3f);
        if (ladosX)
            f.Cilindro(new Vector3(x0, -0.55f, zCano), new Vector3(Mathf.Lerp(x0, x1, 0.42f), -0.7f, zCano + 0.1f), 0.05f, Ferrugem, 8, true);
        else
            f.Cilindro(new Vector3(xCano, -0.55f, y0), new Vector3(xCano + 0.1f, -0.7f, Mathf.Lerp(y0, y1, 0.42f)), 0.05f, Ferrugem, 8, true);

        // ladosX puts the crumpled rims and warning stripes on the x = x0 and x = x1 sides;
        // otherwise they go on the y sides.
        if (ladosX)
        {
            Beirada(new Vector2(x0, y0), new Vector2(x0, y1), Vector2.right);
            Beirada(new Vector2(x1, y0), new Vector2(x1, y1), Vector2.left);
            f.Listras(new Vector2(x1 + 0.02f, y0), new Vector2(x1 + 0.2f, y1), 0.004f, false, 0.12f);
            f.Listras(new Vector2(x0 - 0.2f, y0), new Vector2(x0 - 0.02f, y1), 0.004f, false, 0.12f);
        }
        else
        {
            Beirada(new Vector2(x0, y0), new Vector2(x1, y0), Vector2.up);
            Beirada(new Vector2(x0, y1), new Vector2(x1, y1), Vector2.down);
            f.Listras(new Vector2(x0, y1 + 0.02f), new Vector2(x1, y1 + 0.2f), 0.004f, true, 0.12f);
            f.Listras(new Vector2(x0, y0 - 0.2f), new Vector2(x1, y0 - 0.02f), 0.004f, true, 0.12f);
        }
        // Vertices already hold world ground coordinates, so the object sits at the origin raised
        // by BaseY.
        f.Objeto("Poco_" + nome, _obj.transform, new Vector3(0f, Espaco.BaseY, 0f));

        // fios soltos pendurados na borda
        var fios = new Formas();
        // Three dangling wires (red, blue, yellow), each hanging 0.4 to 0.9 down from a random
        // point near the middle of the pit.
        for (int i = 0; i < 3; i++)
        {
            Vector3 de = ladosX
                ? new Vector3(Mathf.Lerp(x0, x1, R(0.2f, 0.8f)), -0.02f, R(y0 + 0.1f, y1 - 0.1f))
                : new Vector3(R(x0 + 0.1f, x1 - 0.1f), -0.02f, Mathf.Lerp(y0, y1, R(0.2f, 0.8f)));
            Vector3 ate = de + new Vector3(R(-0.15f, 0.15f), -R(0.4f, 0.9f), R(-0.15f, 0.15f));
            Color cor = i == 0 ? new Color(0.9f, 0.2f, 0.15f) : i == 1 ? new Color(0.2f, 0.5f, 0.95f) : Amarelo;
            fios.Cilindro(de, ate, 0.012f, cor, 5, false);
        }
        fios.Objeto("Fios_" + nome, _obj.transform, new Vector3(0f, Espaco.BaseY, 0f));

        // faisca que pisca na parede (acesa em Quadro)
        var faisca = new Formas();
        // Spark position inside one wall; Quadro switches the object on and off.
        Vector3 onde = ladosX
            ? new Vector3(Mathf.Lerp(x0, x1, 0.6f), -0.5f, y0 + 0.05f)
            : new Vector3(x0 + 0.05f, -0.5f, Mathf.Lerp(y0, y1, 0.6f));
        faisca.Caixa(onde, new Vector3(0.05f, 0.05f, 0.05f), Quaternion.Euler(45f, 45f, 0f), new Color(1f, 0.95f, 0.6f));
        faisca.Caixa(onde + new Vector3(0.04f, 0.03f, 0.02f), new Vector3(0.025f, 0.025f, 0.025f), Quaternion.Euler(20f, 10f, 30f), Color.white);
        // Stored so Quadro can blink each spark on its own schedule.
        _faiscas.Add(faisca.Objeto("Faisca_" + nome, _obj.transform, new Vector3(0f, Espaco.BaseY, 0f)));
    }

    // ---------------------------------------------------------------- chao por area (gangorra e portoes)

    public const float Fundo = -2.6f;

    /// <summary>
    /// Hole: a blocking 2D collider, the pit visuals, and registration in Buracos.
    /// </summary>
    BuracoPista Buraco(Rect r, string nome, bool ladosX, int semente)
    {
        var b = new BuracoPista { Area = r };
        b.Col = Colisor("Buraco" + nome, r, out b.ColGo);
        Poco(r, nome, ladosX, semente);
        Buracos.Add(b);
        return b;
    }

    /// <summary>Alca pendurada do teto, com a luz que acende quando a mao prende.</summary>
    Alvo Alca(string nome, Vector2 g, float h)
    {
        // The mount and rod start at Teto − h, the ceiling measured from the handle's own height
        // h, so the rod spans from the ceiling down to the grip.
        var f = new Formas();
        f.Caixa(new Vector3(0f, Teto - 0.012f - h, 0f), new Vector3(0.22f, 0.024f, 0.22f), MetalEscuro);
        f.Cilindro(new Vector3(0f, Teto - h, 0f), new Vector3(0f, 0.04f, 0f), 0.018f, Metal, 8, false);
        f.Cilindro(new Vector3(-0.15f, 0f, 0f), new Vector3(0.15f, 0f, 0f), 0.028f, MetalEscuro, 10, true);
        for (int i = 0; i < 4; i++)
            f.Cilindro(new Vector3(-0.12f + i * 0.06f, 0f, 0f), new Vector3(-0.09f + i * 0.06f, 0f, 0f), 0.032f,
                i % 2 == 0 ? Amarelo : new Color(0.08f, 0.08f, 0.09f), 10, false);
        // The grip is striped with four alternating yellow and black sleeves.
        var go = f.Objeto("Alca_" + nome, _obj.transform, Espaco.P(g, h));

        var luz = new Formas();
        luz.Cilindro(new Vector3(0f, Teto - h - 0.03f, 0f), new Vector3(0f, Teto - h - 0.045f, 0f), 0.06f, Ciano, 12, true);
        var luzGo = luz.Objeto("AlcaLuz_" + nome, go.transform, Vector3.zero);

        // Target faces down with hit radius 0.17; its light mesh is the one recoloured by Cor.
        var a = new Alvo { Nome = nome, Tipo = TipoAlvo.Alca, Pos = Espaco.P(g, h), Raio = 0.17f, Normal = Vector3.down,
            MalhaLuz = luzGo.GetComponent<MeshFilter>().sharedMesh };
        Alvos.Add(a);
        return a;
    }

    /// <summary>Painel na parede: scanner, fonte, receptor, tomada ou estacao de mao.</summary>
    Alvo Painel(string nome, TipoAlvo tipo, Vector2 g, float h, Vector2 normal)
    {
        // Scanners try the imported model first; a missing model or an exception falls through to
        // the code-built panel below.
        if (tipo == TipoAlvo.Scanner)
        {
            var modelo = ModeloBlender.Carregar("scanner");
            if (modelo != null)
            {
                try
                {
                    var frente = new Vector3(normal.x, 0f, normal.y);
                    var raiz = Espaco.Objeto("Painel_" + nome, _obj.transform);
                    raiz.transform.localPosition = Espaco.P(g, h);
                    // The model is turned to face the panel normal (ground y becomes 3D z).
                    var inst = modelo.Instanciar("Scanner3D", raiz.transform, false, MalhaCor.Material, null, 0f, true);
                    inst.Raiz.localRotation = Quaternion.LookRotation(frente, Vector3.up);
                    // Hit point 0.06 in front of the wall.
                    var s = new Alvo { Nome = nome, Tipo = tipo, Pos = Espaco.P(g, h) + frente * 0.06f, Raio = 0.17f, Normal = frente,
                        MalhaLuz = inst.MalhaEstado, Brilho = inst.BrilhoEstado, PrecisaRede = true };
                    // desenho da mao direita e da esquerda; o da esquerda comeca escondido
                    if (inst.Juntas.TryGetValue("EncaixeD", out var encaixeD) && inst.Juntas.TryGetValue("EncaixeE", out var encaixeE)
                        && inst.PecasGo.TryGetValue("DesenhoD", out var desenhoD) && inst.PecasGo.TryGetValue("DesenhoE", out var desenhoE)
                        && inst.LuzDe.TryGetValue("DesenhoD", out var luzD) && inst.LuzDe.TryGetValue("DesenhoE", out var luzE))
                    {
                        // Both hand drawings are used only when all six named parts exist;
                        // otherwise the scanner keeps just the model's state light.
                        s.EncaixeD = encaixeD;
                        s.EncaixeE = encaixeE;
                        s.DesenhoD = desenhoD;
                        s.DesenhoE = desenhoE;
                        s.LuzD = luzD.Item1;
                        s.BrilhoD = luzD.Item2;
                        s.LuzE = luzE.Item1;
                        s.BrilhoE = luzE.Item2;
                        s.MalhaLuz = luzD.Item1;
                        s.Brilho = luzD.Item2;
                        desenhoE.SetActive(false);
                    }
                    s.MolduraCentro = Espaco.P(g, h) + frente * 0.025f;
                    s.MolduraTam = new Vector2(0.34f, 0.42f);
                    Alvos.Add(s);
                    return s;
                }
                catch (Exception e)
                {
                    Plugin.Registro.LogWarning("[fp] scanner do Blender: " + e.Message + " (fica o de código)");
                }
            }
        }

        // n is the wall normal in 3D and lado the horizontal direction along the wall, used to lay
        // out side-by-side parts.
        var f = new Formas();
        var n = new Vector3(normal.x, 0f, normal.y);
        var lado = Vector3.Cross(Vector3.up, n).normalized;
        var giro = Quaternion.LookRotation(n, Vector3.up);
        if (tipo == TipoAlvo.Fonte)
        {
            // Generator box is lowered by h − 0.25 so it sits low while the target stays at height
            // h, e.g. 0.25 lower for h = 0.5.
            f.Caixa(n * 0.09f + Vector3.down * (h - 0.25f), new Vector3(0.42f, 0.5f, 0.18f), giro, MetalEscuro);
            f.Cilindro(n * 0.19f + Vector3.up * 0.02f - lado * 0.12f, n * 0.19f + Vector3.up * 0.02f + lado * 0.12f, 0.07f, Ferrugem, 12, true);
            f.Caixa(n * 0.19f + Vector3.down * 0.16f, new Vector3(0.3f, 0.05f, 0.04f), giro, Amarelo);
        }
        else if (tipo == TipoAlvo.Estacao)
        {
            // nicho aberto onde a mao de vitrine fica
            f.Caixa(n * 0.08f + Vector3.down * 0.27f, new Vector3(0.4f, 0.06f, 0.18f), giro, MetalEscuro);
            f.Caixa(n * 0.02f, new Vector3(0.42f, 0.56f, 0.04f), giro, MetalEscuro);
            f.Caixa(n * 0.08f + Vector3.up * 0.27f, new Vector3(0.4f, 0.04f, 0.18f), giro, MetalEscuro);
            f.Caixa(n * 0.08f - lado * 0.19f, new Vector3(0.03f, 0.56f, 0.16f), giro, MetalEscuro);
            f.Caixa(n * 0.08f + lado * 0.19f, new Vector3(0.03f, 0.56f, 0.16f), giro, MetalEscuro);
        }
        else
        {
            f.Caixa(n * 0.02f, new Vector3(0.3f, 0.38f, 0.04f), giro, MetalEscuro);
            f.Caixa(n * 0.035f, new Vector3(0.24f, 0.31f, 0.02f), giro, new Color(0.08f, 0.1f, 0.12f));
            if (tipo == TipoAlvo.Scanner)
            {
                // faixas zebradas em cima e embaixo do scanner
                for (int i = -2; i <= 2; i++)
                {
                    Color zebra = (i & 1) == 0 ? Amarelo : new Color(0.08f, 0.08f, 0.08f);
                    f.Caixa(n * 0.047f + lado * (i * 0.045f) + Vector3.up * 0.135f, new Vector3(0.045f, 0.025f, 0.006f), giro, zebra);
                    f.Caixa(n * 0.047f + lado * (i * 0.045f) - Vector3.up * 0.135f, new Vector3(0.045f, 0.025f, 0.006f), giro, zebra);
                }
            }
            if (tipo == TipoAlvo.Receptor || tipo == TipoAlvo.Tomada)
            {
                // Round socket face with a coloured strip below; the socket also gets two dark pin
                // holes.
                f.Cilindro(n * 0.04f, n * 0.09f, 0.07f, Metal, 12, true);
                f.Caixa(n * 0.05f + Vector3.down * 0.16f, new Vector3(0.22f, 0.03f, 0.02f), giro,
                    tipo == TipoAlvo.Tomada ? new Color(0.9f, 0.45f, 0.1f) : Amarelo);
                if (tipo == TipoAlvo.Tomada)
                {
                    f.Caixa(n * 0.095f + lado * 0.022f, new Vector3(0.012f, 0.04f, 0.01f), giro, new Color(0.05f, 0.05f, 0.05f));
                    f.Caixa(n * 0.095f - lado * 0.022f, new Vector3(0.012f, 0.04f, 0.01f), giro, new Color(0.05f, 0.05f, 0.05f));
                }
            }
        }
        var go = f.Objeto("Painel_" + nome, _obj.transform, Espaco.P(g, h));

        var luz = new Formas();
        Color cor = tipo == TipoAlvo.Scanner ? Ciano : Amarelo;
        if (tipo == TipoAlvo.Scanner)
        {
            f = null;
            // Four white stacked discs of shrinking radius; their vertex red channel is read below
            // as brightness.
            luz.Cilindro(n * 0.036f, n * 0.044f, 0.112f, Color.white, 28, true);
            luz.Cilindro(n * 0.044f, n * 0.07f, 0.088f, Color.white, 28, true);
            luz.Cilindro(n * 0.07f, n * 0.086f, 0.074f, Color.white, 28, true);
            luz.Cilindro(n * 0.086f, n * 0.095f, 0.052f, Color.white, 28, true);
        }
        else if (tipo == TipoAlvo.Fonte)
            luz.Cilindro(n * 0.19f + Vector3.up * 0.02f - lado * 0.08f, n * 0.19f + Vector3.up * 0.02f + lado * 0.08f, 0.075f, cor, 12, false);
        else if (tipo == TipoAlvo.Estacao)
            luz.Caixa(n * 0.05f + Vector3.down * 0.235f, new Vector3(0.34f, 0.012f, 0.1f), giro, cor);
        else
            luz.Cilindro(n * 0.09f, n * 0.095f, 0.05f, cor, 12, true);
        var luzGo = luz.Objeto("PainelLuz_" + nome, go.transform, Vector3.zero);

        var a = new Alvo
        {
            Nome = nome, Tipo = tipo, Pos = Espaco.P(g, h) + n * 0.06f,
            Raio = tipo == TipoAlvo.Fonte || tipo == TipoAlvo.Estacao ? 0.22f : 0.17f,
            Normal = n,
            MalhaLuz = luzGo.GetComponent<MeshFilter>().sharedMesh,
            PrecisaRede = tipo != TipoAlvo.Tomada,
        };
        if (tipo == TipoAlvo.Scanner)
        {
            // o vermelho de cada vertice guarda o quanto ele brilha
            try
            {
                // Per-vertex brightness from the red channel. If reading fails, Brilho stays null
                // and Cor tints the whole mesh with Formas.Recolorir instead.
                var cores = a.MalhaLuz.colors32;
                a.Brilho = new float[cores.Length];
                for (int i = 0; i < cores.Length; i++) a.Brilho[i] = cores[i].r / 255f;
            }
            catch { }
        }
        // For stations this is replaced by the display stand in MaoDeVitrine.
        if (tipo == TipoAlvo.Estacao) a.Enfeite = go;
        if (tipo == TipoAlvo.Fonte)
        {
            // The generator's highlight frame follows the lowered box.
            a.MolduraCentro = Espaco.P(g, h) + n * 0.09f + Vector3.down * (h - 0.25f);
            a.MolduraTam = new Vector2(0.46f, 0.54f);
        }
        else if (tipo == TipoAlvo.Estacao)
        {
            a.MolduraCentro = Espaco.P(g, h) + n * 0.04f;
            a.MolduraTam = new Vector2(0.46f, 0.6f);
        }
        else
        {
            a.MolduraCentro = Espaco.P(g, h) + n * 0.025f;
            a.MolduraTam = new Vector2(0.34f, 0.42f);
        }
        Alvos.Add(a);
        return a;
    }

    /// <summary>Portao que sobe ao abrir; o de energia leva um raio pintado.</summary>
    PortaPista Porta(string nome, Rect r, bool energia)
    {
        // Door collider blocks passage until Abrir disables it.
        var p = new PortaPista { Nome = nome, Area = r, Energia = energia, Teto = Teto };
        p.Col = Colisor("Porta" + nome, r, out p.ColGo);
        // aoLongoX tells whether the door's long side runs along x; the helpers swap axes, so
        // Tam(comp, h, d) becomes (d, h, comp) for a door along z.
        bool aoLongoX = r.width > r.height;
        Vector3 Tam(float longo, float alto, float fundo) => aoLongoX ? new Vector3(longo, alto, fundo) : new Vector3(fundo, alto, longo);
        Quaternion Gira(float ang) => aoLongoX ? Quaternion.Euler(0f, 0f, ang) : Quaternion.Euler(ang, 0f, 0f);
        Vector3 Em(float ao, float alt) => aoLongoX ? new Vector3(ao, alt, 0f) : new Vector3(0f, alt, ao);

        var f = new Formas();
        float comp = aoLongoX ? r.width : r.height;
        float esp = aoLongoX ? r.height : r.width;
        f.Caixa(new Vector3(0f, Teto * 0.5f, 0f), Tam(comp, Teto, esp * 0.6f), Metal * 0.85f);
        for (int i = 1; i < 4; i++)
            f.Caixa(new Vector3(0f, Teto * i / 4f, 0f), Tam(comp, 0.03f, esp * 0.7f), MetalEscuro);
        // faixa zebrada no pe da folha
        int faixas = Mathf.Max(4, Mathf.RoundToInt(comp / 0.16f));
        for (int i = 0; i < faixas; i++)
        {
            float ao = -comp * 0.5f + (i + 0.5f) * comp / faixas;
            f.Caixa(aoLongoX ? new Vector3(ao, 0.09f, 0f) : new Vector3(0f, 0.09f, ao), Tam(comp / faixas, 0.14f, esp * 0.72f),
                i % 2 == 0 ? Amarelo : new Color(0.07f, 0.07f, 0.08f));
        }
        if (energia)
        {
            // Three tilted bars painted on the leaf form the energy bolt.
            f.Caixa(Em(0.03f, Teto * 0.72f), Tam(0.07f, 0.26f, esp * 0.75f), Gira(-28f), Amarelo);
            f.Caixa(Em(0f, Teto * 0.56f), Tam(0.16f, 0.06f, esp * 0.76f), Gira(-10f), Amarelo);
            f.Caixa(Em(-0.03f, Teto * 0.4f), Tam(0.07f, 0.26f, esp * 0.75f), Gira(-28f), Amarelo);
        }
        // Leaf starts on the floor; Quadro raises it as Abre grows.
        var folha = f.Objeto("Porta_" + nome, _obj.transform, Espaco.P(r.center, 0f));
        p.Folha = folha.transform;

        var batente = new Formas();
        batente.Caixa(new Vector3(0f, Teto - 0.04f, 0f), Tam(comp + 0.1f, 0.08f, esp + 0.12f), MetalEscuro);
        batente.Caixa(aoLongoX ? new Vector3(-comp * 0.5f, Teto * 0.5f, 0f) : new Vector3(0f, Teto * 0.5f, -comp * 0.5f),
            Tam(0.08f, Teto, esp + 0.14f), MetalEscuro);
        batente.Caixa(aoLongoX ? new Vector3(comp * 0.5f, Teto * 0.5f, 0f) : new Vector3(0f, Teto * 0.5f, comp * 0.5f),
            Tam(0.08f, Teto, esp + 0.14f), MetalEscuro);
        batente.Objeto("Batente_" + nome, _obj.transform, Espaco.P(r.center, 0f));
        Portas.Add(p);
        return p;
    }

    BarreiraPista Barreira(string nome, Rect r, float topo)
    {
        var b = new BarreiraPista { Area = r, Topo = topo };
        b.Col = Colisor("Barreira" + nome, r, out b.ColGo);
        var f = new Formas();
        bool ladosX = r.width > r.height;
        float longo = ladosX ? r.width : r.height;
        // Enough pipe rows to reach the top, e.g. topo 0.75 gives ceil(0.73/0.165) = 5 rows, with
        // the top one centred at 0.09 + 4*0.155 = 0.71.
        int camadas = Mathf.Max(3, Mathf.CeilToInt((topo - 0.02f) / 0.165f));
        for (int i = 0; i < camadas; i++)
        {
            float alt = 0.09f + i * 0.155f;
            // Rows shift by -0.04, 0, 0.04 across the barrier in turn.
            float cruz = (i % 3 - 1) * 0.04f;
            Vector3 p1 = ladosX ? new Vector3(-longo * 0.5f, alt, cruz) : new Vector3(cruz, alt, -longo * 0.5f);
            Vector3 p2 = ladosX ? new Vector3(longo * 0.5f, alt, cruz) : new Vector3(cruz, alt, longo * 0.5f);
            f.Cilindro(p1, p2, 0.085f, i % 2 == 1 ? Ferrugem : Metal, 12, true);
        }
        // placas de aviso amarelas dando a ideia de altura
        for (int i = 0; i < 3; i++)
        {
            // Signs at -30%, 0 and +30% of the length, each as tall as the barrier.
            float pos = -longo * 0.3f + i * longo * 0.3f;
            f.Caixa(ladosX ? new Vector3(pos, topo * 0.5f, 0f) : new Vector3(0f, topo * 0.5f, pos),
                ladosX ? new Vector3(0.05f, topo + 0.02f, 0.26f) : new Vector3(0.26f, topo + 0.02f, 0.05f), Amarelo);
        }
        f.Objeto("Barreira_" + nome, _obj.transform, Espaco.P(r.center, 0f));
        Barreiras.Add(b);
        return b;
    }

    /// <summary>Mao de enfeite dentro da estacao, com a pulseira na cor do tipo.</summary>
    void MaoDeVitrine(Alvo est, Color cor)
    {
        var f = new Formas();
        Vector3 n = est.Normal;
        f.Cilindro(Vector3.down * 0.14f, Vector3.down * 0.19f, 0.05f, MetalEscuro, 10, true);
        var suporte = f.Objeto("Vitrine_" + est.Nome, _obj.transform, est.Pos);

        // A full claw hand tinted light grey, with its wristband in the type colour brightened by
        // 10%.
        var mao = Garra.MaoInteira("JalveTro_Vitrine_" + est.Nome, false, out float[] tomMao);
        Garra.Tingir(mao, tomMao, new Color(0.82f, 0.84f, 0.88f));
        var maoGo = MalhaCor.Objeto("VitrineMao_" + est.Nome, suporte.transform, mao);
        var pulseira = Garra.PulseiraInteira("JalveTro_VitrinePulseira_" + est.Nome, out float[] tomPulseira);
        Garra.Tingir(pulseira, tomPulseira, cor * 1.1f);
        MalhaCor.Objeto("pulseira", maoGo.transform, pulseira);

        // Hand hangs below the stand and 0.05 back toward the wall, turned to face out along the
        // normal, at 1.5 times size.
        maoGo.transform.localPosition = Vector3.down * 0.07f - n * 0.05f;
        maoGo.transform.rotation = Quaternion.LookRotation(n, Vector3.up);
        maoGo.transform.localScale = Vector3.one * 1.5f;
        // The hand is a child of the stand, so toggling Enfeite shows or hides both; Recomecar
        // reactivates it.
        est.Enfeite = suporte;
    }

    // ---------------------------------------------------------------- secoes

    /// <summary>Secao 1: porta de um scanner, buraco com alcas, estacao do salto e a barreira de canos.</summary>
    void Secao1()
    {
        // Scanner door that one charged scanner opens.
        PortaScanner = Porta("Scanner1", Rect.MinMaxRect(-10.45f, -0.12f, -10.25f, 2.02f), false);
        var scanner = Painel("Scanner1", TipoAlvo.Scanner, new Vector2(-9.85f, 1.94f), 0.62f, Vector2.down);
        scanner.Porta = PortaScanner;
        PortaScanner.Scanners.Add(scanner);
        PortaScanner.Precisa = 1;
        // Hole crossed by hanging from the two handles.
        Buraco(BuracoAlcas, "Alcas", true, 11);
        Alca("Meio", new Vector2(-12.4f, 0.95f), 1.08f);
        Alca("Longe", new Vector2(-13.95f, 0.95f), 1.08f);
        EstacaoSalto = Painel("EstacaoSalto", TipoAlvo.Estacao, new Vector2(-14.12f, 1.92f), 0.6f, Vector2.down);
        EstacaoSalto.Mao = TipoMao.Salto;
        MaoDeVitrine(EstacaoSalto, Garra.CorTipoPublica(TipoMao.Salto));
        Barreira("Canos", Rect.MinMaxRect(-14.78f, -0.12f, -14.45f, 2.02f), 0.75f);
    }

    /// <summary>Secao 2: porta que precisa das duas maos nos dois scanners.</summary>
    void Secao2()
    {
        // Door that needs both scanners charged in the same frame; since a released scanner
        // drains, both hands must be on them together.
        PortaDupla = Porta("Duplo", Rect.MinMaxRect(-1.7f, -5.85f, 0.08f, -5.65f), false);
        var esquerdo = Painel("DuploE", TipoAlvo.Scanner, new Vector2(-1.56f, -6.15f), 0.62f, Vector2.right);
        var direito = Painel("DuploD", TipoAlvo.Scanner, new Vector2(-0.04f, -6.15f), 0.62f, Vector2.left);
        esquerdo.Porta = PortaDupla;
        direito.Porta = PortaDupla;
        PortaDupla.Scanners.Add(esquerdo);
        PortaDupla.Scanners.Add(direito);
        PortaDupla.Precisa = 2;
    }

    /// <summary>Secao 3: o buraco com a gangorra que vira ponte.</summary>
    void Secao3()
    {
        // Seesaw pit with its pivot at the pit centre.
        var buraco = Buraco(BuracoGangorra, "Gangorra", true, 23);
        var g = new Gangorra { Buraco = buraco, Pivo = BuracoGangorra.center, Eixo = Vector2.left };
        g.Giro = Quaternion.Euler(0f, 180f, 0f);
        buraco.Gangorra = g;

        var poste = new Formas();
        // Post from the pit floor up to just under the pivot, with a cross axle.
        poste.Cilindro(new Vector3(0f, Fundo, 0f), new Vector3(0f, g.AlturaPivo - 0.05f, 0f), 0.07f, MetalEscuro, 10, true);
        poste.Cilindro(new Vector3(0f, g.AlturaPivo - 0.03f, -0.55f), new Vector3(0f, g.AlturaPivo - 0.03f, 0.55f), 0.04f, Metal, 10, true);
        poste.Objeto("GangorraPoste", _obj.transform, Espaco.P(g.Pivo, 0f));

        var pivo = Espaco.Objeto("GangorraPivo", _obj.transform);
        pivo.transform.localPosition = Espaco.P(g.Pivo, g.AlturaPivo);

        var tabua = new Formas();
        tabua.Caixa(new Vector3(0f, -0.03f, 0f), new Vector3(g.Meia * 2f, 0.06f, g.Largura), new Color(0.38f, 0.4f, 0.44f));
        tabua.Caixa(new Vector3(0f, 0.012f, -g.Largura * 0.5f + 0.02f), new Vector3(g.Meia * 2f, 0.03f, 0.04f), MetalEscuro);
        tabua.Caixa(new Vector3(0f, 0.012f, g.Largura * 0.5f - 0.02f), new Vector3(g.Meia * 2f, 0.03f, 0.04f), MetalEscuro);
        // frisos antiderrapantes
        for (int i = -6; i <= 6; i++)
            tabua.Caixa(new Vector3(i * 0.2f, 0.002f, 0f), new Vector3(0.025f, 0.008f, g.Largura * 0.9f), new Color(0.5f, 0.53f, 0.58f));
        tabua.Caixa(new Vector3(0f, -0.075f, -0.3f), new Vector3(g.Meia * 1.9f, 0.05f, 0.05f), MetalEscuro);
        tabua.Caixa(new Vector3(0f, -0.075f, 0.3f), new Vector3(g.Meia * 1.9f, 0.05f, 0.05f), MetalEscuro);
        tabua.Caixa(new Vector3(-g.Meia + 0.06f, 0f, 0f), new Vector3(0.12f, 0.012f, g.Largura), Amarelo);
        tabua.Caixa(new Vector3(g.Meia - 0.06f, 0f, 0f), new Vector3(0.12f, 0.012f, g.Largura), Amarelo);
        // a alca na ponta que a garra puxa
        tabua.Cilindro(new Vector3(-g.Meia + 0.04f, 0f, -0.12f), new Vector3(-g.Meia + 0.04f, 0.08f, -0.12f), 0.014f, Metal, 6, false);
        tabua.Cilindro(new Vector3(-g.Meia + 0.04f, 0f, 0.12f), new Vector3(-g.Meia + 0.04f, 0.08f, 0.12f), 0.014f, Metal, 6, false);
        tabua.Cilindro(new Vector3(-g.Meia + 0.04f, 0.08f, -0.13f), new Vector3(-g.Meia + 0.04f, 0.08f, 0.13f), 0.022f, Amarelo, 8, true);
        tabua.Objeto("GangorraTabua", pivo.transform, Vector3.zero);
        // Turning the pivot transform tilts the plank and its handle together.
        g.Tabua = pivo.transform;

        var luz = new Formas();
        luz.Cilindro(new Vector3(-g.Meia + 0.04f, 0.08f, -0.06f), new Vector3(-g.Meia + 0.04f, 0.08f, 0.06f), 0.03f, Ciano, 8, true);
        var luzGo = luz.Objeto("GangorraLuz", pivo.transform, Vector3.zero);

        // Pull handle target; its position is refreshed from PontaA every update.
        g.AlcaA = new Alvo { Nome = "Gangorra", Tipo = TipoAlvo.Gangorra, Pos = g.PontaA(), Raio = 0.2f, Normal = Vector3.up,
            Gangorra = g, MalhaLuz = luzGo.GetComponent<MeshFilter>().sharedMesh };
        Alvos.Add(g.AlcaA);
        Gang = g;
        // With dt 0 the angle is not moved and no creak plays; the call only applies the current
        // angle to the plank and handle.
        AtualizarGangorra(0f, Vector2.zero, false);
    }

    /// <summary>Secao 4: portao de energia, gerador, receptor e o painel final.</summary>
    void Secao4()
    {
        // Energy door: it has no scanners, so the scanner loop in Quadro never opens it and it
        // opens only through Abrir.
        PortaEnergia = Porta("Energia", Rect.MinMaxRect(14.9f, -6.15f, 15.1f, -3.75f), true);
        Painel("Gerador", TipoAlvo.Fonte, new Vector2(13.3f, -5.95f), 0.5f, Vector2.up);
        // Receiver tied to the energy door: its light turns green once that door is open.
        Painel("Receptor", TipoAlvo.Receptor, new Vector2(14.5f, -3.93f), 0.62f, Vector2.down).Porta = PortaEnergia;

        var pe = new Formas();
        pe.Caixa(new Vector3(0.05f, 0.27f, 0f), new Vector3(0.16f, 0.54f, 0.3f), MetalEscuro);
        pe.Caixa(new Vector3(0.05f, 0.01f, 0f), new Vector3(0.34f, 0.02f, 0.46f), Metal);
        pe.Objeto("PainelFinalPe", _obj.transform, Espaco.P(15.75f, -4.95f, 0f));
        // The final panel is a receiver flagged Final, which switches its icon and colour rules.
        PainelFinal = Painel("PainelFinal", TipoAlvo.Receptor, new Vector2(15.66f, -4.95f), 0.66f, Vector2.left);
        PainelFinal.Final = true;

        // cabo no chao mostrando o caminho do gerador ate o receptor
        var cabo = new Formas();
        // Decorative floor cable tracing the route from the generator to the receiver.
        var p1 = new Vector3(13.3f, 0.03f, -5.85f);
        var p2 = new Vector3(13.9f, 0.03f, -5f);
        var p3 = new Vector3(14.3f, 0.03f, -4.1f);
        var p4 = new Vector3(14.5f, 0.03f, -3.98f);
        var p5 = new Vector3(14.5f, 0.3f, -3.95f);
        cabo.Cilindro(p1, p2, 0.025f, MetalEscuro, 6, false);
        cabo.Cilindro(p2, p3, 0.025f, MetalEscuro, 6, false);
        cabo.Cilindro(p3, p4, 0.025f, MetalEscuro, 6, false);
        cabo.Cilindro(p4, p5, 0.025f, MetalEscuro, 6, false);
        cabo.Objeto("CaboDica", _obj.transform, new Vector3(0f, Espaco.BaseY, 0f));
    }

    /// <summary>O gerador principal na Eletrica, com a alavanca que liga a rede.</summary>
    void Eletrica()
    {
        var onde = new Vector2(-10.28f, -8.7f);
        var f = new Formas();
        f.Caixa(new Vector3(0f, 0.42f, 0f), new Vector3(0.5f, 0.84f, 1f), MetalEscuro);
        for (int i = 0; i < 4; i++)
            f.Caixa(new Vector3(0.26f, 0.18f + i * 0.17f, 0f), new Vector3(0.02f, 0.03f, 0.9f), Metal);
        f.Cilindro(new Vector3(0.26f, 0.62f, -0.28f), new Vector3(0.29f, 0.62f, -0.28f), 0.11f, Metal, 16, true);
        f.Cilindro(new Vector3(0f, 0.84f, -0.3f), new Vector3(0f, 1.05f, -0.3f), 0.06f, Ferrugem, 10, true);
        f.Cilindro(new Vector3(0f, 0.84f, 0.3f), new Vector3(0f, 1.05f, 0.3f), 0.06f, Ferrugem, 10, true);
        f.Listras(new Vector2(0.27f, -0.5f), new Vector2(0.45f, 0.5f), 0.004f, false, 0.12f);
        f.Objeto("GeradorPrincipal", _obj.transform, Espaco.P(onde, 0f));

        // Lever base on the generator's side, 0.55 above the floor.
        Vector3 baseAlavanca = Espaco.P(onde.x + 0.27f, onde.y + 0.18f, 0.55f);
        var suporte = new Formas();
        suporte.Caixa(new Vector3(0.02f, 0f, 0f), new Vector3(0.04f, 0.22f, 0.14f), Metal);
        suporte.Objeto("AlavancaBase", _obj.transform, baseAlavanca);

        var braco = Espaco.Objeto("AlavancaBraco", _obj.transform);
        // The arm pivots about its local z in AtualizarAlavanca.
        braco.transform.localPosition = baseAlavanca + new Vector3(0.05f, 0f, 0f);
        var haste = new Formas();
        haste.Cilindro(Vector3.zero, new Vector3(0f, 0.26f, 0f), 0.018f, Metal, 8, true);
        haste.Cilindro(new Vector3(0f, 0.26f, -0.07f), new Vector3(0f, 0.26f, 0.07f), 0.03f, Vermelho, 10, true);
        haste.Objeto("AlavancaBracoMalha", braco.transform, Vector3.zero);
        var luz = new Formas();
        luz.Cilindro(new Vector3(0f, 0.26f, -0.03f), new Vector3(0f, 0.26f, 0.03f), 0.034f, Amarelo, 10, true);
        var luzGo = luz.Objeto("AlavancaLuz", braco.transform, Vector3.zero);

        Alavanca = new Alvo { Nome = "Alavanca", Tipo = TipoAlvo.Alavanca, Raio = 0.2f, Normal = Vector3.right,
            Braco = braco.transform, MalhaLuz = luzGo.GetComponent<MeshFilter>().sharedMesh };
        Alvos.Add(Alavanca);
        // Sets the arm's starting angle and the target position at its knob.
        AtualizarAlavanca(0f);
    }

    /// <summary>O reator: a bobina com o plugue, a tomada e a estacao do choque.</summary>
    void Reator()
    {
        var onde = new Vector2(-21.6f, -2.4f);
        // Coil centre at height 0.32, used as the cable anchor and plug home.
        Bobina = Espaco.P(onde, 0.32f);
        var f = new Formas();
        f.Cilindro(new Vector3(0f, 0.32f, -0.2f), new Vector3(0f, 0.32f, 0.2f), 0.3f, Metal * 0.9f, 18, true);
        f.Cilindro(new Vector3(0f, 0.32f, -0.17f), new Vector3(0f, 0.32f, 0.17f), 0.24f, new Color(0.9f, 0.45f, 0.1f), 18, false);
        f.Caixa(new Vector3(0f, 0.04f, 0f), new Vector3(0.5f, 0.08f, 0.5f), MetalEscuro);
        f.Caixa(new Vector3(0f, 0.18f, -0.23f), new Vector3(0.08f, 0.3f, 0.04f), MetalEscuro);
        f.Caixa(new Vector3(0f, 0.18f, 0.23f), new Vector3(0.08f, 0.3f, 0.04f), MetalEscuro);
        f.Objeto("Bobina", _obj.transform, Espaco.P(onde, 0f));

        // Home parent for the plug; the plug is placed in world space under it.
        var casa = Espaco.Objeto("PlugueCasa", _obj.transform);
        _plugueCasa = casa.transform;
        var plugue = Espaco.Objeto("Plugue", _plugueCasa);
        var malha = new Formas();
        malha.Caixa(Vector3.zero, new Vector3(0.07f, 0.06f, 0.1f), new Color(0.9f, 0.45f, 0.1f));
        malha.Caixa(new Vector3(0.018f, 0f, 0.07f), new Vector3(0.012f, 0.012f, 0.05f), Metal);
        malha.Caixa(new Vector3(-0.018f, 0f, 0.07f), new Vector3(0.012f, 0.012f, 0.05f), Metal);
        malha.Objeto("PlugueMalha", plugue.transform, Vector3.zero);
        Plugue = plugue.transform;
        // Plug target position is set by VoltarPlugue.
        PlugueAlvo = new Alvo { Nome = "Plugue", Tipo = TipoAlvo.Plugue, Raio = 0.2f, Normal = Vector3.up };
        Alvos.Add(PlugueAlvo);

        TomadaAlvo = Painel("Tomada", TipoAlvo.Tomada, new Vector2(-19.93f, -7.2f), 0.45f, Vector2.left);
        EstacaoChoque = Painel("EstacaoChoque", TipoAlvo.Estacao, new Vector2(-19.93f, -3.4f), 0.6f, Vector2.left);
        EstacaoChoque.Mao = TipoMao.Choque;
        // Shock station starts locked; Quadro recomputes it every frame from CaboLigado.
        EstacaoChoque.Liberada = false;
        MaoDeVitrine(EstacaoChoque, Garra.CorTipoPublica(TipoMao.Choque));

        _caboGo = Espaco.Objeto("CaboPlugue", _obj.transform);
        // Mesh flagged dynamic because DesenharCabo rebuilds it every frame.
        _caboMalha = new Mesh { name = "JalveTro_CaboPlugue", hideFlags = HideFlags.HideAndDontSave };
        _caboMalha.MarkDynamic();
        _caboGo.AddComponent<MeshFilter>().sharedMesh = _caboMalha;
        var rend = _caboGo.AddComponent<MeshRenderer>();
        rend.sharedMaterial = MalhaCor.Material;
        rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        rend.receiveShadows = false;
        // Silent first placement of the plug at the coil.
        VoltarPlugue(false);
    }

    /// <summary>
    /// 2D box centred on the rect with its size, in the ship plane, under the collider root.
    /// </summary>
    BoxCollider2D Colisor(string nome, Rect r, out GameObject go)
    {
        go = new GameObject("JalveTro_Pista_" + nome);
        go.layer = _camadaNave; // o jogador e a mao ficam na camada da nave: sem um pise no outro
        go.transform.SetParent(_cols.transform, false);
        go.transform.position = new Vector3(r.center.x, r.center.y, 0f);
        var c = go.AddComponent<BoxCollider2D>();
        c.size = r.size;
        return c;
    }

    /// <summary>
    /// O que tem de chao sob os pes, e a altura de cada pedaco.
    /// Se cair em um buraco devolve false (vai para o fundo). Nas barreiras sobe.
    /// </summary>
    public bool ChaoEm(Vector2 p, out float h)
    {
        // Barriers raise the floor to the highest top containing p. Then the first hole containing
        // p decides: a locked bridge plank gives its height (not below 0) and true, anything else
        // gives false. Outside holes the result is true.
        h = 0f;
        foreach (var b in Barreiras) if (b.Area.Contains(p)) h = Mathf.Max(h, b.Topo);
        foreach (var b in Buracos)
        {
            if (!b.Area.Contains(p)) continue;
            // a gangorra mora no buraco: so vale chao em cima da propria tabua, quando ela e ponte
            var g = b.Gangorra;
            if (g != null && g.Ponte && g.NaTabua(p))
            {
                h = Mathf.Max(0f, g.AlturaEm(p));
                return true;
            }
            return false;
        }
        return true;
    }

    /// <summary>Chao de uma MAO (que desce a borda), ou o fundo se nao tem apoio nenhum.</summary>
    public float ChaoDaMao(Vector2 p)
    {
        // A hand may rest on the plank even when it is not yet a bridge; with no support at all it
        // drops to the pit floor.
        if (ChaoEm(p, out float h)) return h;
        var g = Gang;
        if (g != null && g.NaTabua(p)) return g.AlturaEm(p);
        return Fundo;
    }

    /// <summary>Se o alvo esta longe de qualquer perigo (espera do demo).</summary>
    public bool LongeDosPerigos(Vector2 p, float folga)
    {
        // A rect enlarged by folga on every side counts as near: with folga 0.5, the hole starting
        // at x -13.6 excludes any x above -14.1.
        foreach (var b in Buracos)
        {
            var a = b.Area;
            if (p.x > a.xMin - folga && p.x < a.xMax + folga && p.y > a.yMin - folga && p.y < a.yMax + folga) return false;
        }
        foreach (var b in Barreiras)
        {
            var a = b.Area;
            if (p.x > a.xMin - folga && p.x < a.xMax + folga && p.y > a.yMin - folga && p.y < a.yMax + folga) return false;
        }
        return true;
    }

    /// <summary>
    /// A MAO bate na parede da pista? O buraco nao (a mao desce a borda); as barreiras e os
    /// portoes fechados so ate a altura deles.
    /// </summary>
    public bool ParedeParaMao(Collider2D c, float h)
    {
        // A null collider counts as a wall. Colliders are matched by native pointer, not by
        // wrapper reference.
        if (c == null) return true;
        var ptr = c.Pointer;
        foreach (var b in Buracos) if (b.Col != null && b.Col.Pointer == ptr) return false;
        foreach (var b in Barreiras) if (b.Col != null && b.Col.Pointer == ptr) return h < b.Topo;
        // A closed door blocks only below its lifted bottom edge: Teto 1.32 with Abre 0.5 blocks
        // heights under 0.66.
        foreach (var p in Portas) if (p.Col != null && p.Col.Pointer == ptr) return !p.Aberta && h < p.Teto * (1f - p.Abre);
        return true;
    }

    public Alvo Atingir(Vector3 a, Vector3 b, out float t)
    {
        // Closest point on segment a→b to each active target: the target is hit when within its
        // radius. The hit nearest to a (smallest t) wins and t stays 1 when nothing is hit.
        t = 1f;
        Alvo melhor = null;
        Vector3 d = b - a;
        float len2 = d.sqrMagnitude;
        foreach (var al in Alvos)
        {
            if (!al.Ativo) continue;
            // A zero-length segment is tested at a.
            float tt = len2 > 1e-8f ? Mathf.Clamp01(Vector3.Dot(al.Pos - a, d) / len2) : 0f;
            if ((a + d * tt - al.Pos).sqrMagnitude <= al.Raio * al.Raio && tt <= t) { t = tt; melhor = al; }
        }
        return melhor;
    }

    /// <summary>
    /// A pista so existe como chao e portao DENTRO do minijogo. Na nave ela fica
    /// escondida e sem colisor.
    /// </summary>
    public void Colisoes(bool ligadas)
    {
        // The stored state starts true, so a first call with true does nothing.
        if (_colisoesLigadas == ligadas) return;
        _colisoesLigadas = ligadas;
        if (_cols != null) _cols.SetActive(ligadas);
        if (_obj != null) _obj.SetActive(ligadas);
    }

    /// <summary>
    /// Todo quadro do corpo: o jogador passa por cima dos buracos no ar ou pendurado (no chao eles
    /// seguram como parede) e por cima das barreiras quando os pes estao acima do topo delas.
    /// </summary>
    public void AtualizarColisoes(Collider2D jogador, Vector2 pes, float h, bool noChao, bool pendurado)
    {
        // Each frame, collision with every hole is ignored while the player is airborne, hanging
        // or more than 0.05 up. Collision with a barrier is ignored once the feet are within 0.02
        // of its top.
        if (jogador == null) return;
        // Outro colisor (outro boneco): os estados lembrados eram do antigo.
        if (_jogador == null || _jogador.Pointer != jogador.Pointer)
        {
            _jogador = jogador;
            // Flags go false so the next Ignorar calls issue IgnoreCollision again for the new
            // collider.
            foreach (var b in Buracos) b.Ignorando = false;
            foreach (var b in Barreiras) b.Ignorando = false;
        }
        bool voando = !noChao || pendurado || h > 0.05f;
        foreach (var b in Buracos) Ignorar(jogador, b.Col, voando, ref b.Ignorando);
        foreach (var b in Barreiras) Ignorar(jogador, b.Col, h >= b.Topo - 0.02f, ref b.Ignorando);
    }

    /// <summary>Liga/desliga a colisao entre dois colisores, lembrando o estado atual.</summary>
    static void Ignorar(Collider2D eu, Collider2D c, bool ign, ref bool estado)
    {
        // State is stored only after the call succeeds, so a failed call is retried on the next
        // frame.
        if (c == null || eu == null || estado == ign) return;
        try { Compat12.IgnoreCollision(eu, c, ign); estado = ign; } catch { }
    }

    // ---------------------------------------------------------------- update

    public void Quadro(float dt, Vector2 pes, bool emCimaDoChao)
    {
        // Frame order: scanners and doors, target lights, seesaw, lever, cable, cable range,
        // progress flags, sparks, creak cooldown, sabotage check.
        Relogio += dt;
        foreach (var p in Portas)
        {
            // scanner: as maos presas carregam e abrem a porta. Sem rede nao responde
            if (!p.Aberta && !p.Energia && p.Scanners.Count > 0)
            {
                // Charge rises to 1 in 0.8 s while held with power and drains at 2 per second
                // otherwise, so a scanner released at 0.6 is empty 0.3 s later.
                int prontos = 0;
                foreach (var s in p.Scanners)
                {
                    // a carga so sobe enquanto a mao esta presa; soltar desfaz
                    s.Progresso = s.Preso && Rede ? Mathf.Min(1f, s.Progresso + dt / 0.8f) : Mathf.Max(0f, s.Progresso - dt * 2f);
                    if (s.Progresso >= 1f) prontos++;
                }
                // Opens once at least Precisa scanners are full in the same frame.
                if (prontos >= p.Precisa) Abrir(p);
            }
            float antes = p.Abre;
            // Full travel takes 0.7 s. The leaf height eases with SmoothStep up to 98% of the door
            // height, and the transform is touched only when Abre changed.
            p.Abre = Mathf.MoveTowards(p.Abre, p.Aberta ? 1f : 0f, dt / 0.7f);
            if (p.Folha != null && p.Abre != antes)
                p.Folha.localPosition = Espaco.P(p.Area.center, Mathf.SmoothStep(0f, 1f, p.Abre) * p.Teto * 0.98f);
        }

        bool alguemPreso = false;
        foreach (var al in Alvos)
        {
            // Targets that need power all show their dark colour while the network is off.
            bool semRede = al.PrecisaRede && !Rede;
            switch (al.Tipo)
            {
                case TipoAlvo.Scanner:
                    if (semRede) al.Cor(new Color(0.42f, 0.44f, 0.48f));
                    else if (al.Porta != null && al.Porta.Aberta) al.Cor(Verde);
                    else if (al.Preso) { alguemPreso = true; al.Cor(Color.Lerp(Ciano, Verde, al.Progresso) * (0.75f + 0.25f * Mathf.Sin(Relogio * 25f))); }
                    else al.Cor(Ciano * (0.7f + 0.3f * Mathf.Sin(Relogio * 3f)));
                    break;
                case TipoAlvo.Fonte:
                    al.Cor(semRede ? Morto : Amarelo * (0.75f + 0.25f * Mathf.Abs(Mathf.Sin(Relogio * 9f))));
                    break;
                case TipoAlvo.Receptor:
                    if (semRede) al.Cor(Morto);
                    else if (al.Pisca > 0)
                    {
                        al.Pisca -= dt;
                        // Blinks with a 0.2 s period: red for the first 0.1 s of each cycle, dark
                        // red for the rest.
                        al.Cor(Mathf.Repeat(al.Pisca, 0.2f) < 0.1f ? Vermelho : new Color(0.25f, 0.05f, 0.05f));
                    }
                    else if (al.Final) al.Cor(PainelLigado ? Verde : Amarelo * (0.6f + 0.4f * Mathf.Sin(Relogio * 4f)));
                    else al.Cor(al.Porta != null && al.Porta.Aberta ? Verde : new Color(0.45f, 0.40f, 0.20f));
                    break;
                case TipoAlvo.Alca:
                    al.Cor(al.Preso ? Verde : Ciano * (0.65f + 0.35f * Mathf.Sin(Relogio * 3f)));
                    break;
                case TipoAlvo.Gangorra:
                    al.Cor(al.Gangorra != null && al.Gangorra.Travada ? Verde : al.Preso ? Amarelo : Ciano);
                    break;
                case TipoAlvo.Alavanca:
                    al.Cor(Rede ? Verde : Amarelo * (0.7f + 0.3f * Mathf.Sin(Relogio * 5f)));
                    break;
                case TipoAlvo.Tomada:
                    al.Cor(CaboLigado ? Verde : new Color(0.9f, 0.45f, 0.1f) * (0.7f + 0.3f * Mathf.Sin(Relogio * 4f)));
                    break;
                case TipoAlvo.Estacao:
                    // choque so aparece depois que ligaram o cabo da bobina
                    al.Liberada = al.Mao != TipoMao.Choque || CaboLigado;
                    // A taken station stays dark; one without power or still locked shows dim red.
                    if (al.Pego) al.Cor(Morto);
                    else if (semRede || !al.Liberada) al.Cor(Vermelho * 0.7f);
                    else al.Cor(Garra.CorTipoPublica(al.Mao) * (0.7f + 0.3f * Mathf.Sin(Relogio * 5f)));
                    break;
            }
        }
        // Scanner hum loops only while some scanner is held and powered.
        Sons.Laco("scanner", alguemPreso && Rede, 0.45f);

        // gangorra: vai pra onde deve e PARA ao encostar
        AtualizarGangorra(dt, pes, emCimaDoChao);
        AtualizarAlavanca(dt);
        DesenharCabo();

        // cabo da BOBINA: passou do alcance, o plugue volta pra bobina (igual ao arremesso)
        if (Plugue != null && !CaboLigado && Plugue.parent != _plugueCasa)
        {
            // Plug out of its home and not plugged in: once its horizontal distance to the coil
            // exceeds CaboComp it is dropped and returns with sound.
            var pp = Plugue.position;
            if ((new Vector2(pp.x, pp.z) - new Vector2(Bobina.x, Bobina.z)).magnitude > CaboComp)
            {
                Garra.PerdeuPlugue();
                VoltarPlugue(true);
                Aviso.Mostrar("O cabo nao alcanca! O plugue voltou pra bobina");
            }
        }

        if (Gang != null)
        {
            // Crossing counts only after standing on the plank while it is a bridge. The feet must
            // then be 0.15 past the hole's edge (x below 1.35) and within 1.2 of the pivot's y.
            if (emCimaDoChao && Gang.Ponte && Gang.NaTabua(pes)) _pisouNaTabua = true;
            if (_pisouNaTabua && !GangorraCruzada && pes.x < BuracoGangorra.xMin - 0.15f && Mathf.Abs(pes.y - Gang.Pivo.y) < 1.2f)
            {
                GangorraCruzada = true;
                Plugin.Registro.LogInfo("[fp] pista: gangorra cruzada");
            }
        }
        // Passing the pipes means standing beyond x -14.9, outside the barrier's min x of -14.78,
        // within that corridor's y range.
        if (!BarreiraPassada && emCimaDoChao && pes.x < -14.9f && pes.y > -0.2f && pes.y < 2.1f)
        {
            BarreiraPassada = true;
            Plugin.Registro.LogInfo("[fp] pista: barreira passada");
        }
        for (int i = 0; i < _faiscas.Count; i++)
        {
            var g = _faiscas[i];
            if (g == null) continue;
            // Each spark has its own rate (1.3 + 0.4i per second) and phase and is lit for 12% of
            // each cycle: spark 0 shows about 0.09 s every 0.77 s.
            bool acende = Mathf.Repeat(Relogio * (1.3f + i * 0.4f) + i * 0.37f, 1f) < 0.12f;
            if (g.activeSelf != acende) g.SetActive(acende);
        }
        if (_rangidoHa > 0f) _rangidoHa -= dt;
        // Sabotages are checked after this frame's changes, so a repair clears them in the same
        // frame.
        ConferirSabotagens();
    }

    /// <summary>Desenha o cabo pendurado entre a bobina e o plugue, com barriga conforme a folga.</summary>
    void DesenharCabo()
    {
        // Cable runs from 0.12 above the coil to the plug. It is hidden when the plug is within
        // 0.5, and otherwise rebuilt from scratch every frame.
        if (_caboMalha == null || Plugue == null) return;
        Vector3 de = Bobina + new Vector3(0f, 0.12f, 0f);
        Vector3 ate = Plugue.position;
        float dist = (ate - de).magnitude;
        bool enrolado = dist < 0.5f;
        if (_caboGo.activeSelf == enrolado) _caboGo.SetActive(!enrolado);
        if (enrolado) return;

        // Slack sags the cable: sag = (6.5 − distance)*0.12 and the curve 4t(1−t) reaches it at
        // the middle, so at 2.5 apart the midpoint hangs 0.48 lower.
        float barriga = Mathf.Max(0f, CaboComp - dist) * 0.12f;
        for (int i = 0; i <= 24; i++)
        {
            float t = i / 24f;
            Vector3 p = Vector3.Lerp(de, ate, t) + Vector3.down * (barriga * 4f * t * (1f - t));
            if (p.y < -4999.98f) p.y = -4999.98f; // nao afunda no chao
            _ptsCabo[i] = p;
        }

        var verts = new List<Vector3>(125);
        var cores = new List<Color32>(125);
        var tris = new List<int>(720);
        Color32 claro = new Color(0.85f, 0.42f, 0.1f);
        Color32 escuro = new Color(0.55f, 0.27f, 0.07f);
        for (int i = 0; i <= 24; i++)
        {
            // Each point gets a frame from its segment direction; a vertical direction falls back
            // to world right as the side vector.
            Vector3 dir = (i < 24 ? _ptsCabo[i + 1] - _ptsCabo[i] : _ptsCabo[i] - _ptsCabo[i - 1]).normalized;
            Vector3 lado = Vector3.Cross(dir, Vector3.up);
            if (lado.sqrMagnitude < 0.0001f) lado = Vector3.right;
            lado.Normalize();
            Vector3 cima = Vector3.Cross(dir, lado).normalized;
            for (int k = 0; k < 5; k++)
            {
                float ang = k * Mathf.PI * 2f / 5f;
                verts.Add(_ptsCabo[i] + (lado * Mathf.Cos(ang) + cima * Mathf.Sin(ang)) * 0.018f);
                // Two of the five ring vertices are lighter, striping the cable along its length.
                cores.Add(k < 2 ? claro : escuro);
            }
        }
        // Joins ring i to ring i+1 with two triangles per side: 24*5*2 = 240 triangles, 720
        // indices over 125 vertices.
        for (int i = 0; i < 24; i++)
        {
            for (int k = 0; k < 5; k++)
            {
                int a = i * 5 + k;
                int b = i * 5 + (k + 1) % 5;
                tris.Add(a); tris.Add(a + 5); tris.Add(b);
                tris.Add(b); tris.Add(a + 5); tris.Add(b + 5);
            }
        }
        // Cleared first so the new triangles are never checked against the previous vertex array.
        _caboMalha.Clear();
        _caboMalha.vertices = Espaco.Arr(verts);
        _caboMalha.colors32 = Espaco.Arr(cores);
        _caboMalha.triangles = Espaco.Arr(tris);
        _caboMalha.RecalculateBounds();
    }

    // ---------------------------------------------------------------- gangorra (encaixe na posicao de parada)

    void AtualizarGangorra(float dt, Vector2 pes, bool emCima)
    {
        var g = Gang;
        if (g == null) return;
        // Target angle: standing on the bridge tips it toward the side the feet are on; pulling
        // drives it to Min; locked holds its current angle within range; otherwise it returns to
        // rest.
        float alvo;
        // pisando na ponte, a tabua pende para o lado em que estao os pes;
        // puxando pela alca ela desce ate travar; travada fica onde esta
        if (emCima && g.Ponte && g.NaTabua(pes, 0.05f)) alvo = g.S(pes) < 0f ? g.Min : g.Max;
        else if (g.Puxando) alvo = g.Min;
        else if (g.Travada) alvo = Mathf.Clamp(g.Angulo, g.Min, g.Max);
        else alvo = Gangorra.Repouso;

        // Speed in degrees per second: 75 when pulled, 55 with the player on it, 45 otherwise.
        float vel = g.Puxando ? 75f : emCima ? 55f : 45f;
        float antes = g.Angulo;
        g.Angulo = Mathf.MoveTowards(g.Angulo, alvo, vel * dt);
        // Creaks on real movement at most every 0.45 s, pitched by tilt: 0.9 + 30/120 = 1.15 at
        // 30°.
        if (Mathf.Abs(g.Angulo - antes) > 0.01f && _rangidoHa <= 0f && dt > 0f)
        {
            Sons.Tocar("rangido", 0.55f, 0.9f + Mathf.Abs(g.Angulo) / 120f);
            _rangidoHa = 0.45f;
        }
        // Locks once within 0.5° of Min. In this class only Sabotar and Recomecar unlock it.
        if (!g.Travada && g.Angulo <= g.Min + 0.5f)
        {
            g.Travada = true;
            Sons.Tocar("trava", 0.9f, 1f);
            Aviso.Mostrar("Gangorra travada: vira ponte");
        }
        // Base yaw first, then the tilt about the plank's forward axis.
        if (g.Tabua != null) g.Tabua.localRotation = g.Giro * Quaternion.AngleAxis(-g.Angulo, Vector3.forward);
        // The handle target follows the tilted tip.
        if (g.AlcaA != null) g.AlcaA.Pos = g.PontaA();
    }

    // ---------------------------------------------------------------- alavanca

    void AtualizarAlavanca(float dt)
    {
        // With power the lever settles at 1 (3 per second). While held it climbs at 1/0.9 per
        // second, a full pull in 0.9 s. When released it springs back at 2.5 per second.
        var a = Alavanca;
        if (a == null || a.Braco == null) return;
        if (Rede) a.Puxado = Mathf.MoveTowards(a.Puxado, 1f, dt * 3f);
        else if (a.Preso) a.Puxado = Mathf.MoveTowards(a.Puxado, 1f, dt / 0.9f);
        else a.Puxado = Mathf.MoveTowards(a.Puxado, 0f, dt * 2.5f);
        // puxou ate o fim: liga a rede
        if (!Rede && a.Puxado >= 1f) LigarRede();

        // Arm angle goes from -20° to -150° along a SmoothStep: halfway pulled gives -85°.
        float ang = Mathf.Lerp(-20f, -150f, Mathf.SmoothStep(0f, 1f, a.Puxado));
        a.Braco.localRotation = Quaternion.AngleAxis(ang, Vector3.forward);
        // The target follows the knob 0.26 up the arm.
        a.Pos = a.Braco.position + a.Braco.rotation * new Vector3(0f, 0.26f, 0f);
    }

    /// <summary>So pra poder testar o minijogo sem precisar puxar a alavanca toda hora.</summary>
    public void TesteLigarRede()
    {
        // Turns the power on without the lever.
        if (!Rede) LigarRede();
    }

    /// <summary>
    /// Sets the power flag without checking it first; both callers check it.
    /// </summary>
    void LigarRede()
    {
        Rede = true;
        Sons.Tocar("alavanca", 0.9f, 1f);
        Sons.Tocar("gerador", 0.9f, 1f);
        Aviso.Mostrar("GERADOR LIGADO: a rede de energia voltou");
        Plugin.Registro.LogInfo("[fp] pista: rede ligada (alavanca)");
    }

    public void Abrir(PortaPista p)
    {
        // Opening an open door does nothing. Otherwise the collider is switched off and scanner
        // doors also play a success sound.
        if (p.Aberta) return;
        p.Aberta = true;
        if (p.Col != null) p.Col.enabled = false;
        Sons.PortaAbrindo();
        if (!p.Energia) Sons.Tocar("sucesso", 0.7f, 1f);
        Aviso.Mostrar(p.Energia ? "Energia ligada: o portao abriu" : p.Precisa > 1 ? "As duas maos escaneadas: porta aberta" : "Mao escaneada: porta aberta");
        Plugin.Registro.LogInfo($"[fp] pista: porta {p.Nome} aberta");
    }

    void Fechar(PortaPista p)
    {
        // Closing also empties the scanners' charge, so a closed scanner door must be charged
        // again from zero.
        if (!p.Aberta) return;
        p.Aberta = false;
        if (p.Col != null) p.Col.enabled = true;
        foreach (var s in p.Scanners) s.Progresso = 0f;
    }

    public void LigarPainelFinal()
    {
        if (PainelLigado) return;
        PainelLigado = true;
        Sons.Tocar("liga", 1f, 1f);
        Sons.Tocar("ganhou", 0.9f, 1f);
        Aviso.Mostrar("NAVE LIGADA! Todas as energias voltaram");
        Plugin.Registro.LogInfo("[fp] pista: PAINEL FINAL ligado");
    }

    // ---------------------------------------------------------------- sabotagem

    /// <summary>Tipos de sabotagem, na ordem em que acontecem.</summary>
    public static readonly string[] Sabotagens = { "rede", "gangorra", "portoes", "cabo" };

    /// <summary>
    /// Sabotages currently in effect. The names are fixed in Sabotagens, in the order the map shows
    /// its buttons, and the map only allows a sabotage when SabotagemFazSentido finds its step
    /// done.
    /// </summary>
    readonly HashSet<string> _sabotadas = new();

    public static string NomeSabotagem(string s) => s switch
    {
        "rede" => "Apagar a rede", "gangorra" => "Soltar a gangorra",
        "portoes" => "Travar os portoes", _ => "Desligar o cabo",
    };

    /// <summary>Onde desfazer: o ponto COMUM da pista, para o jogador achar.</summary>
    public Vector2 OndeSabotagem(string s) => s switch
    {
        "rede" => new Vector2(-9.9f, -8f),          // a alavanca do gerador
        "gangorra" => Gang != null ? Gang.Pivo : BuracoGangorra.center,
        "portoes" => new Vector2(-10.35f, 0.95f),   // o scanner da primeira porta
        _ => new Vector2(-21.6f, -2.4f),            // o reator
    };

    /// <summary>So sabota o que ja esta feito (senao nada muda).</summary>
    public bool SabotagemFazSentido(string s) => s switch
    {
        "rede" => Rede,
        "gangorra" => Gang != null && Gang.Travada,
        "portoes" => Portas.Exists(p => p.Aberta),
        _ => CaboLigado || (Plugue != null && Plugue.parent != _plugueCasa),
    };

    /// <summary>
    /// Missoes uses this to decide which alerts to show.
    /// </summary>
    public bool Sabotada(string s) => _sabotadas.Contains(s);

    /// <summary>Desfez: alguem religou o que tinham desligado.</summary>
    void ConferirSabotagens()
    {
        // Each sabotage clears once its step is restored. The gates clear when any door is open
        // again or when their 30 s run out.
        if (_sabotadas.Count == 0) return;
        if (Rede) _sabotadas.Remove("rede");
        if (Gang != null && Gang.Travada) _sabotadas.Remove("gangorra");
        if (CaboLigado) _sabotadas.Remove("cabo");
        if (_sabotadas.Contains("portoes"))
        {
            bool algumAberto = false;
            foreach (var p in Portas) if (p.Aberta) algumAberto = true;
            if (algumAberto || Relogio > _portoesAte) _sabotadas.Remove("portoes");
        }
    }

    /// <summary>
    /// Relogio time at which the gate sabotage expires.
    /// </summary>
    float _portoesAte; // os portoes so travam por um tempo (a pessoa abre com as maos)

    public void Sabotar(string s)
    {
        // The set ignores duplicates, but repeating the gates sabotage restarts its 30 s.
        _sabotadas.Add(s);
        if (s == "portoes") _portoesAte = Relogio + 30f;
        switch (s)
        {
            case "rede":
                // sem rede a alavanca volta e as portas de scanner fecham
                Rede = false;
                if (Alavanca != null) Alavanca.Puxado = 0f;
                // Power loss closes scanner doors only; the energy door stays open.
                foreach (var p in Portas) if (p.Aberta && !p.Energia) Fechar(p);
                Sons.Tocar("apagou", 1f, 1f);
                Aviso.Mostrar("SABOTAGEM: a rede caiu! Puxe a alavanca da Eletrica de novo");
                break;
            case "gangorra":
                if (Gang != null) { Gang.Travada = false; Gang.Puxando = false; }
                // Forgets that the plank was stepped on.
                _pisouNaTabua = false;
                Sons.Tocar("trava", 0.9f, 0.7f);
                Aviso.Mostrar("SABOTAGEM: a gangorra soltou!");
                break;
            case "portoes":
                // Unlike the power sabotage this closes every open door, the energy door included,
                // and resets scanner charge.
                foreach (var p in Portas) if (p.Aberta) Fechar(p);
                Sons.Tocar("falha", 0.9f, 1f);
                Aviso.Mostrar("SABOTAGEM: os portoes travaram!");
                break;
            default:
                // Any other name unplugs the cable and sends the plug back to the coil.
                Garra.PerdeuPlugue();
                VoltarPlugue(true);
                Sons.Tocar("apagou", 0.8f, 1.3f);
                Aviso.Mostrar("SABOTAGEM: o cabo do Reator foi desligado!");
                break;
        }
        Plugin.Registro.LogInfo("[fp] pista: SABOTAGEM " + s);
    }
    // ---------------------------------------------------------------- passadas

    /// <summary>Recomeca a pista do zero.</summary>
    public void Recomecar()
    {
        // Doors snap shut without animation. The seesaw goes back to rest, and power, flags,
        // sabotages and stations reset. Relogio keeps running.
        foreach (var p in Portas)
        {
            p.Aberta = false;
            p.Abre = 0f;
            if (p.Folha != null) p.Folha.localPosition = Espaco.P(p.Area.center, 0f);
            if (p.Col != null) p.Col.enabled = true;
            foreach (var s in p.Scanners) s.Progresso = 0f;
        }
        if (Gang != null) { Gang.Travada = false; Gang.Puxando = false; Gang.Angulo = Gangorra.Repouso; }
        Rede = false;
        if (Alavanca != null) Alavanca.Puxado = 0f;
        GangorraCruzada = BarreiraPassada = PainelLigado = SaltoPego = ChoquePego = false;
        _pisouNaTabua = false;
        _sabotadas.Clear();
        // Stations become available again and their display hand reappears.
        foreach (var a in Alvos) if (a.Tipo == TipoAlvo.Estacao) { a.Pego = false; if (a.Enfeite != null) a.Enfeite.SetActive(true); }
        Garra.PerdeuPlugue();
        // recomecou: o plugue volta pra bobina, sem som
        VoltarPlugue(false);
    }

    /// <summary>Liga o cabo na tomada da pista: Reator armado, estacao do choque liberada.</summary>
    public void LigarCabo()
    {
        // Plug returns to its home parent and sits 0.03 out from the socket, pointing into it. Its
        // target is left as it was, so a plugged-in plug is not a pickup target.
        if (Plugue == null) return;
        Plugue.SetParent(_plugueCasa, false);
        Garra.CamadaPublica(Plugue, Espaco.Camada);
        Plugue.localScale = Vector3.one;
        Plugue.position = TomadaAlvo.Pos + TomadaAlvo.Normal * 0.03f;
        Plugue.rotation = Quaternion.LookRotation(-TomadaAlvo.Normal, Vector3.up);
        CaboLigado = true;
        Sons.Tocar("plugue", 0.9f, 1f);
        Aviso.Mostrar("Cabo ligado! A estacao da mao de CHOQUE abriu");
        Plugin.Registro.LogInfo("[fp] pista: cabo ligado na tomada");
    }

    /// <summary>Volta o plugue pra bobina.</summary>
    public void VoltarPlugue(bool comSom)
    {
        // The flag drops even when no plug exists.
        CaboLigado = false;
        if (Plugue == null) return;
        Plugue.SetParent(_plugueCasa, false);
        Garra.CamadaPublica(Plugue, Espaco.Camada);
        // Home spot beside the coil; the pickup target moves there and is active again.
        Plugue.position = Bobina + new Vector3(0.12f, 0.3f, 0f);
        Plugue.rotation = Quaternion.LookRotation(Vector3.right, Vector3.up);
        Plugue.localScale = Vector3.one;
        PlugueAlvo.Pos = Plugue.position;
        PlugueAlvo.Ativo = true;
        if (comSom) Sons.Tocar("recolhe", 0.7f, 0.8f);
    }

    /// <summary>O plugue foi pra mao da garra.</summary>
    public void PlugueNaMao(Transform mao)
    {
        if (Plugue == null) return;
        // a mao troca de tamanho conforme o estado: a escala dela e desfeita no plugue
        CaboLigado = false;
        PlugueAlvo.Ativo = false;
        Plugue.SetParent(mao, false);
        Plugue.localPosition = Garra.CentroPegada;
        Plugue.localRotation = Quaternion.Euler(0f, 90f, 0f);
        // Undoes the hand's scale: a hand at scale 2 gives the plug 0.5, keeping its world size;
        // the divisor is floored at 0.01.
        Plugue.localScale = Vector3.one / Mathf.Max(0.01f, mao.lossyScale.x);
    }

    /// <summary>Estado da pista numa linha, para o registro.</summary>
    public string Resumo()
    {
        // Invariant-culture formatting keeps the decimal point stable in the log.
        string s = "rede=" + (Rede ? "LIGADA" : "desligada")
            + (Alavanca != null ? " alavanca=" + Alavanca.Puxado.ToString("0.00", Ci) + (Alavanca.Preso ? "(presa)" : "") : "")
            + " buracos=" + Buracos.Count + " barreiras=" + Barreiras.Count + " portas=" + Portas.Count + " alvos=" + Alvos.Count;
        foreach (var p in Portas) s += " " + p.Nome + "=" + (p.Aberta ? "aberta" : "fechada");
        if (Gang != null)
            s += " gangorra=" + Gang.Angulo.ToString("0.0", Ci) + "°" + (Gang.Travada ? " travada" : "") + (Gang.Puxando ? " puxando" : "");
        // Cable state: plugged in, in the hand (plug away from home), or at the coil.
        s += " cabo=" + (CaboLigado ? "ligado" : Plugue != null && Plugue.parent != _plugueCasa ? "na mao" : "na bobina");
        s += " salto=" + SaltoPego + " choque=" + ChoquePego + " cruzou=" + GangorraCruzada + " barreira=" + BarreiraPassada + " final=" + PainelLigado;
        foreach (var b in Barreiras) s += " barreiraIgnorada=" + b.Ignorando;
        return s;
    }

    public void Destruir()
    {
        // Stops sound loops, destroys both roots and empties the lists. Single references such as
        // Gang and Plugue keep pointing at the destroyed objects.
        if (Atual == this) Atual = null;
        Sons.PararLacos();
        Espaco.Destruir(_cols);
        Espaco.Destruir(_obj);
        Buracos.Clear();
        Barreiras.Clear();
        Portas.Clear();
        Alvos.Clear();
        _faiscas.Clear();
    }

    /// <summary>
    /// Spark objects built in Poco, blinked in Quadro.
    /// </summary>
    readonly List<GameObject> _faiscas = new();
}
