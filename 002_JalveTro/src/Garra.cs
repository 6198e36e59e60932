/*
 * Runs a pair of first-person grapple hands. Preparar builds their meshes, a second camera and a
 * fade quad once. After that, each frame fires, flies, attaches and retracts each hand through a
 * four-state machine, then poses, tints and cables it. Antes runs first in a frame: it decides
 * whether the hands are active and prepares resources. Quadro then follows the player camera,
 * reads the mouse buttons, aims, advances each Lado through Lado1, and calls Pose and Cabo in that
 * order. Trajeto is the shared sweep for aiming and flight. All state is static, including the two
 * Lado instances _e and _d, so Escrever, LargarTudo, Esconder and Soltar act on that single shared
 * pair.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace JalveTro;

internal static class Garra
{
    /// <summary>
    /// Invariant culture is used for every number formatted into log and console strings, so the
    /// decimal separator does not depend on the machine's locale.
    /// </summary>
    static readonly CultureInfo Ci = CultureInfo.InvariantCulture;

    /// <summary>
    /// Maximum reach in world units. It is the aim length in Mirar and the flight cutoff in Lado1,
    /// and a held hand returns once it is more than Alcance + 0.4 = 7.4 from its launcher tip.
    /// </summary>
    public const float Alcance = 7f;
    /// <summary>
    /// Outgoing speed in units per second; each flight frame advances VelIda * dt, e.g. 30 * 0.016
    /// = 0.48 units at about 60 fps.
    /// </summary>
    public const float VelIda = 30f;
    public const float VelVolta = 34f;
    /// <summary>
    /// Seconds of shock charge granted at a Fonte; Lado1 counts it down by dt and announces when it
    /// reaches zero.
    /// </summary>
    public const float CargaDura = 8f;
    /// <summary>
    /// Extra distance, in world units, that Trajeto keeps searching for track targets past a wall
    /// it struck; it is divided by the segment length to become a fraction.
    /// </summary>
    const float FolgaParede = 0.6f;
    /// <summary>
    /// Set by Antes when Quer allows the hands and Preparar succeeded, cleared by Antes or Soltar;
    /// Quadro and Escrever do nothing while it is false.
    /// </summary>
    public static bool Ativa { get; private set; }

    // Pedido de fora para usar a garra nesta sessão.
    public static bool PedidaNaSessao;

    // Segura as mãos sem o mouse, para testar a lógica da garra.
    public static readonly bool[] TesteSegurar = new bool[2];

    // De onde veio o último acerto (lido pelo resumo do console).
    public static string UltimoAcerto = "";

    /// <summary>
    /// _vm carries the view camera and the stowed hands and follows the eye; _mundo carries the
    /// cables and any hand in flight; _escuro is the fade quad.
    /// </summary>
    static GameObject _vm, _mundo, _escuro;
    static Camera _cam;
    /// <summary>
    /// Together these make Preparar succeed at most once; after a failure it returns false on every
    /// later call without retrying.
    /// </summary>
    static bool _pronto, _falhou;
    /// <summary>
    /// Accumulated seconds, advanced even when the hands are inactive; it drives the shock pulse
    /// and the cable wave.
    /// </summary>
    static float _relogio;

    /// <summary>
    /// Per-hand state. Estado selects the branch in Lado1, and Pose and Cabo read the same fields
    /// later in the frame.
    /// </summary>
    sealed class Lado
    {
        public bool Esquerda;
        public EstadoMao Estado;
        public TipoMao Tipo;
        public Transform Punho;     // gira livre, só seguindo a mira
        public Transform Ponta;     // gira preso ao Punho
        public Transform Mao;       // a garra
        public Mesh Anel;
        public Mesh Luz;
        public Mesh Tinta;
        public Mesh Pulseira;
        public float[] PulseiraLuz;
        public float[] Brilho;
        /// <summary>
        /// Hand openness between 0 and 1, eased in Pose toward 0, 0.6, 0.8, 0.85 or 1 depending on
        /// state.
        /// </summary>
        public float Abre;
        /// <summary>
        /// Unit flight direction set by Atirar; Pegar and Preso also use it to orient the hand once
        /// attached.
        /// </summary>
        public Vector3 Dir;
        /// <summary>
        /// Distance actually flown since firing, compared with Alcance to give up on a miss.
        /// </summary>
        public float Percorrido;
        /// <summary>
        /// Seconds spent attached, reset to zero on entering Presa; many targets wait on it before
        /// sending the hand back.
        /// </summary>
        public float Tempo;
        /// <summary>
        /// Remaining shock charge in seconds, set to CargaDura at a Fonte and spent at a Receptor.
        /// </summary>
        public float Carga;
        /// <summary>
        /// Both timers count down to zero in Lado1, and Pose turns each into a half-sine offset of
        /// the rest position.
        /// </summary>
        public float Soco;          // pulo da mão de salto
        public float Tranco;        // recuo leve do pulso ao disparar, pousar, receber energia
        public Alvo Alvo;           // o que está presa agora
        public Corpo.Corda Corda;

        public MaoModelo M;                     // a mão do Blender, quando carregada
        public ModeloBlender.Instancia Lancador; // lançador do Blender
        public readonly List<(Mesh, float[])> Coloridas = new List<(Mesh, float[])>();
        /// <summary>
        /// Index 0 is the thumb pivot and 1 to 4 the finger pivots. They stay null when the loaded
        /// hand model is used, and Pose skips null entries.
        /// </summary>
        public Transform[] Dedos = new Transform[5];     // polegar + indicador + médio + anelar + mínimo
        public Quaternion[] BaseDedos = new Quaternion[3];
        /// <summary>
        /// Current bend per finger, eased each frame toward the chosen shape array.
        /// </summary>
        public float[] Curva = new float[5];
        /// <summary>
        /// A negative red sentinel that no read colour matches, so the first Pose comparison
        /// differs and forces the initial tint.
        /// </summary>
        public Color CorPulseira = new Color(-1, 0, 0);
        public Color CorCabo = new Color(-1, 0, 0), CorAtual = new Color(-1, 0, 0), CorAnel = new Color(-1, 0, 0);
        /// <summary>
        /// Primeira is true only during the first Presa frame: Lado1 sets it on attach and clears
        /// it right after the first Preso call, so one-shot messages fire once.
        /// </summary>
        public bool Segura, SeguraAntes, Plugue, Primeira;       // Plugue: carrega o plugue; Primeira: 1º quadro presa
        public GameObject Cabo;     // fio do punho até a mão
        public Mesh CaboMalha, Mangueira, Tubo, Faixa;
        public float[] TuboLuz, FaixaLuz;
    }

    /// <summary>
    /// _e is the left hand (Esquerda true) and _d the right; only _d can change type or hold charge
    /// through Trocar, TrocarPara and Ganhar.
    /// </summary>
    static readonly Lado _e = new Lado { Esquerda = true };
    static readonly Lado _d = new Lado { Esquerda = false };
    /// <summary>
    /// Scratch buffer of kN + 1 = 19 cable points, reused by Cabo for both hands one after the
    /// other.
    /// </summary>
    static readonly Vector3[] _pts = new Vector3[19];

    public static Color CorTipoPublica(TipoMao t) => CorTipo(t);

    /// <summary>
    /// Any type other than Salto or Choque falls to the ice-white default.
    /// </summary>
    static Color CorTipo(TipoMao t) => t switch
    {
        TipoMao.Salto => new Color(0.18f, 0.85f, 1f),   // azul-ciano
        TipoMao.Choque => new Color(1f, 0.82f, 0.12f),  // amarelo
        _ => new Color(0.95f, 0.96f, 0.98f),            // branco-gelo
    };

    // Cor do traje do tripulante: tinge a mão e o cabo.
    static Color _corTraje = new Color(0.8f, 0.15f, 0.15f), _sombraTraje = new(0.4f, 0.05f, 0.08f);

    /// <summary>
    /// Returns the suit colour unchanged whatever side and type are passed.
    /// </summary>
    public static Color CorDaMao(bool esquerda, TipoMao tipo, Color traje) => traje;
    /// <summary>
    /// The left ring always shows the Normal colour, because only the right hand changes type.
    /// </summary>
    public static Color CorDoAnel(bool esquerda, TipoMao tipo) => CorTipo(esquerda ? TipoMao.Normal : tipo);

    // Formas da mão: curva de cada dedo (polegar primeiro).
    static readonly float[] Aberta = { -0.15f, -0.06f, -0.06f, -0.06f, -0.06f };
    static readonly float[] Relaxada = { 0.02f, 0.00f, 0.01f, 0.02f, 0.03f };
    /// <summary>
    /// Pose multiplies these bends by 60 degrees for the thumb and 100 degrees for the fingers;
    /// Punho's 1.05 curls each finger 105 degrees, and negative values bend them back.
    /// </summary>
    static readonly float[] Punho = { 0.70f, 1.05f, 1.05f, 1.05f, 1.05f };
    static readonly float[] Pegada = { 0.30f, 0.45f, 0.45f, 0.45f, 0.45f }; // travada numa superfície: agarra
    static readonly float[] Reta = { 0.00f, 0.00f, 0.00f, 0.00f, 0.00f };   // encaixe de scanner: dedos retos
    static readonly float[] Espalmada = { -0.1f, -0.05f, -0.05f, -0.05f, -0.05f }; // pousa a mão

    // Onde fica o centro da pegada no espaço da mão:
    // x>0 é o polegar, y é a boca dos dedos, z>0 é o pulso.
    public static readonly Vector3 CentroPegada = new(0f, -0.035f, 0.103f);

    /// <summary>
    /// Any type other than Salto or Choque prints as NORMAL.
    /// </summary>
    public static string NomeTipo(TipoMao t) => t switch { TipoMao.Salto => "SALTO", TipoMao.Choque => "CHOQUE", _ => "NORMAL" };

    // O tipo escolhido na mão direita.
    public static TipoMao TipoDireita => _d.Tipo;

    public static bool Tem(TipoMao t)
    {
        // Normal is always owned. A failure reading the unlock setting is ignored and the track
        // check follows; with no current track every type is allowed.
        if (t == TipoMao.Normal) return true;
        try { if (Ajustes.MaosLiberadas.Value) return true; } catch { }
        var pa = Pista.Atual;
        if (pa == null) return true;
        return t == TipoMao.Salto ? pa.SaltoPego : pa.ChoquePego;
    }

    static Material _mat;         // garra inteira, pintada por vértice
    static Material _matContorno; // contorno escuro (Unlit)
    static Material _matTela;     // escuro da vista

    // Peça da garra feita de Gomos, com a casca do contorno por cima.
    static void Peca(Lado l, Transform pai, Maos.MalhaDeGomos b, string nome, bool espelha)
    {
        // Each piece becomes a child on the hands layer. Its mesh and a copy of the builder's L
        // array go into Coloridas, so Pose can repaint the piece when the suit colour changes.
        var go = Espaco.Objeto(nome, pai); go.layer = Espaco.CamadaMaos;
        var m = b.Malha("JalveTro_Garra_" + nome, espelha);
        l.Coloridas.Add((m, b.L.ToArray()));
        go.AddComponent<MeshFilter>().sharedMesh = m;
        var r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = _mat; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false;
        // The outline shell exists only when Preparar found the Unlit/Color shader; it is built
        // 0.004 out from the piece with the same mirroring.
        if (_matContorno != null)
        {
            var co = Espaco.Objeto("contorno", go.transform); co.layer = Espaco.CamadaMaos;
            var c = b.Casca("JalveTro_GarraContorno_" + nome, espelha, 0.004f);
            co.AddComponent<MeshFilter>().sharedMesh = c;
            var rc = co.AddComponent<MeshRenderer>();
            rc.sharedMaterial = _matContorno; rc.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; rc.receiveShadows = false;
        }
    }

    static GameObject NaVista(Formas f, string nome, Transform pai)
    {
        var g = f.Objeto(nome, pai, Vector3.zero);
        g.layer = Espaco.CamadaMaos;
        return g;
    }

    // Mão do Blender, se houver; senão a mão de código, com os dedos num pivô cada.
    static void CriarMao(Lado l)
    {
        // S mirrors x offsets and angles for the left hand.
        float S = l.Esquerda ? -1f : 1f;
        // When a loaded model reports DoBlender, its root becomes Mao and no code pieces, finger
        // pivots or wrist band are built. An incomplete model is destroyed and the code hand
        // follows.
        if (ModeloBlender.Carregar("mao") != null)
        {
            l.M = MaoModelo.Criar(l.Esquerda ? "MaoE" : "MaoD", _vm.transform, l.Esquerda, Espaco.CamadaMaos, _mat, _matContorno, 0.0045f, false, "mao_garra");
            if (l.M != null && l.M.DoBlender) { l.Mao = l.M.Raiz; l.Pulseira = null; return; } // a mão e o punho são do Blender: não cria à mão
            if (l.M != null) { Espaco.Destruir(l.M.Raiz.gameObject); l.M = null; } // modelo incompleto: fica a garra de código
        }
        // Code-built hand, parented under the view root until Guardar moves it to the launcher
        // tip.
        var oMao = Espaco.Objeto(l.Esquerda ? "MaoE" : "MaoD", _vm.transform); oMao.layer = Espaco.CamadaMaos;
        l.Mao = oMao.transform;

        // Palma de três gomos.
        var bm = new Maos.MalhaDeGomos();
        // Three overlapping lobes span z from the wrist toward 0.09; finger pivots start just past
        // them at z 0.096.
        bm.Gomo(new(0f, 0f, 0.048f), new(0.062f, 0.026f, 0.058f), 24, 14, 1f);
        bm.Gomo(new(0f, 0.002f, 0.09f), new(0.058f, 0.024f, 0.022f), 22, 10, 1f);
        bm.Gomo(new(0f, -0.003f, 0f), new(0.045f, 0.032f, 0.032f), 20, 12, 1f);
        Peca(l, l.Mao, bm, "palma", l.Esquerda);

        // Pulseira na altura do pulso.
        var bp = new Maos.MalhaDeGomos();
        bp.Gomo(new(0f, 0f, 0.008f), new(0.05f, 0.04f, 0.013f), 24, 8, 1f);
        var op = Espaco.Objeto("pulseira", l.Mao); op.layer = Espaco.CamadaMaos;
        // The wrist band is kept out of Coloridas because Pose tints it with the ring colour, not
        // the suit.
        l.Pulseira = bp.Malha("JalveTro_Pulseira", l.Esquerda); l.PulseiraLuz = bp.L.ToArray();
        op.AddComponent<MeshFilter>().sharedMesh = l.Pulseira;
        var pr = op.AddComponent<MeshRenderer>();
        pr.sharedMaterial = _mat; pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; pr.receiveShadows = false;

        // Quatro dedos de gomos, cada um num pivô da palma.
        float[] dx = { -0.041f, -0.0138f, 0.0138f, 0.041f };
        // Each finger has three lobes centred at 0.38, 0.78 and 1.06 of its length; for length
        // 0.080 that is z 0.0304, 0.0624 and 0.0848 from its pivot.
        float[] comp = { 0.068f, 0.080f, 0.075f, 0.058f };
        for (int i = 0; i < 4; i++)
        {
            var od = Espaco.Objeto("dedo" + (i + 1), l.Mao);
            od.layer = Espaco.CamadaMaos;
            od.transform.localPosition = new Vector3(dx[i] * S, 0.003f, 0.096f);
            var bd = new Maos.MalhaDeGomos();
            bd.Gomo(new(0f, 0f, comp[i] * 0.38f), new(0.0152f, 0.0158f, comp[i] * 0.42f), 16, 10, 1f);
            bd.Gomo(new(0f, 0.0005f, comp[i] * 0.78f), new(0.0141f, 0.0147f, comp[i] * 0.36f), 16, 10, 1f);
            bd.Gomo(new(0f, 0.001f, comp[i] * 1.06f), new(0.0128f, 0.0134f, comp[i] * 0.3f), 16, 10, 1f);
            Peca(l, od.transform, bd, "dedo" + (i + 1), l.Esquerda);
            // Fingers fill slots 1 to 4 and the thumb slot 0; Pose bends each around its pivot's x
            // axis.
            l.Dedos[i + 1] = od.transform;
        }

        // Polegar: girado p/ dentro da palma.
        var opolI = Espaco.Objeto("polegar", l.Mao);
        opolI.layer = Espaco.CamadaMaos;
        // The thumb pivot sits low and back on the palm, turned inward about y by 40 degrees,
        // mirrored by S.
        opolI.transform.localPosition = new Vector3(-0.054f * S, -0.006f, 0.026f);
        opolI.transform.localRotation = Quaternion.Euler(0f, -40f * S, 0f);
        var bpol = new Maos.MalhaDeGomos();
        bpol.Gomo(new(0f, 0f, 0.024f), new(0.0185f, 0.0175f, 0.032f), 16, 10, 1f);
        bpol.Gomo(new(0f, 0f, 0.06f), new(0.016f, 0.0155f, 0.028f), 16, 10, 1f);
        bpol.Gomo(new(0f, 0.0005f, 0.084f), new(0.0136f, 0.013f, 0.017f), 16, 10, 1f);
        Peca(l, opolI.transform, bpol, "polegar", l.Esquerda);
        l.Dedos[0] = opolI.transform;
    }

    // A mão inteira numa malha só: palma, quatro dedos e polegar.
    public static Mesh MaoInteira(string nome, bool esquerda, out float[] luz)
    {
        // Same palm and finger layout as CriarMao, but merged into one mesh at lower resolution,
        // so nothing can bend. The light values come back through luz for later tinting with
        // Tingir.
        var b = new Maos.MalhaDeGomos();
        b.Gomo(new Vector3(0f, 0f, +0.048f), new Vector3(0.0620f, 0.0260f, 0.0580f), 18, 12, 1f); // palma
        b.Gomo(new Vector3(0f, 0.002f, +0.090f), new Vector3(0.0580f, 0.0240f, 0.0220f), 16, 8, 1f); // região dos dedos
        b.Gomo(new Vector3(0f, -0.003f, +0.000f), new Vector3(0.0450f, 0.0320f, 0.0320f), 16, 10, 1f); // base do polegar
        // Dedos: três gomos ao longo de cada um, afinando na ponta.
        float[] dx = { -0.041f, -0.0138f, 0.0138f, 0.041f };
        float[] dn = { 0.068f, 0.080f, 0.075f, 0.058f };
        for (int i = 0; i < 4; i++)
        {
            var z = new Vector3(dx[i], 0.003f, 0.096f);
            b.Gomo(z + new Vector3(0, 0, dn[i] * 0.38f), new Vector3(0.0152f, 0.0158f, dn[i] * 0.42f), 12, 8, 1f);
            b.Gomo(z + new Vector3(0, 0.0005f, dn[i] * 0.78f), new Vector3(0.0141f, 0.0147f, dn[i] * 0.36f), 12, 8, 1f);
            b.Gomo(z + new Vector3(0, 0.001f, dn[i] * 1.06f), new Vector3(0.0128f, 0.0134f, dn[i] * 0.30f), 12, 8, 1f);
        }
        // Polegar: dois gomos, virado para os dedos.
        var vol = new Vector3(Mathf.Sin(-0.6981317f), 0f, Mathf.Cos(-0.6981317f));
        var orig = new Vector3(-0.0520f, -0.0040f, +0.030f);
        b.Gomo(orig + vol * 0.026f, new Vector3(0.0200f, 0.0180f, 0.028f), 12, 8, 1f);
        b.Gomo(orig + vol * 0.064f, new Vector3(0.0175f, 0.0165f, 0.026f), 12, 8, 1f);

        luz = b.L.ToArray();
        return b.Malha(nome, esquerda);
    }

    // A pulseira numa malha só.
    public static Mesh PulseiraInteira(string nome, out float[] luz)
    {
        var b = new Maos.MalhaDeGomos();
        // Same dimensions as the wrist band in CriarMao at lower resolution, and never mirrored.
        b.Gomo(new(0f, 0f, 0.008f), new(0.050f, 0.040f, 0.013f), 18, 6, 1f);
        luz = b.L.ToArray(); return b.Malha(nome, false);
    }


    // Pinta a malha com a cor, escurecida onde a luz é menor.
    public static void Tingir(Mesh m, float[] luz, Color cor)
    {
        // Does nothing without a mesh or light array. luz must have one value per vertex, since
        // its length sizes the colour array.
        if (m == null || luz == null) return;
        var cs = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32>(luz.Length);
        var sombra = cor * 0.55f;
        // Each vertex blends from 55% of the colour to the full colour by its light value. For
        // colour (1, 0.8, 0.2) and light 0.5 the result is (0.775, 0.62, 0.155). The conversion to
        // Color32 clamps channels above 1.
        for (int i = 0; i < luz.Length; i++) { var x = Color.Lerp(sombra, cor, luz[i]); x.a = 1f; cs[i] = x; }
        m.colors32 = cs;
    }

    static void CriarPunho(Lado l)
    {
        // The wrist root hangs under the view root, so it follows the camera; Pose moves and turns
        // it every frame.
        var opunho = Espaco.Objeto(l.Esquerda ? "GarraPunhoE" : "GarraPunhoD", _vm.transform);
        opunho.layer = Espaco.CamadaMaos;
        l.Punho = opunho.transform;
        // Lançador feito no Blender, se carregar; senão o de código.
        var bl = ModeloBlender.Carregar("lancador");
        bool doBlender = false;
        if (bl != null)
        {
            try
            {
                l.Lancador = bl.Instanciar("lancador", opunho.transform, false, _mat, null, 0f, false);
                l.Lancador.PorCamada(Espaco.CamadaMaos);
                // With the loaded launcher, the barrel, band and hose meshes stay null, so Pose's
                // tint steps find nothing to repaint and recolour through Lancador.Colorir
                // instead.
                l.Tubo = null; l.Faixa = null; l.Anel = null; // o Blender já tem tudo
                l.Mangueira = null;
                // A ponta é o ponto de saída, onde a mão pousa quando guardada.
                var opnt = Espaco.Objeto("ponta", opunho.transform);
                opnt.layer = Espaco.CamadaMaos;
                // The exit point where the stowed hand sits is set slightly behind the pivot for
                // the loaded launcher, and 0.004 ahead of it for the code launcher below.
                opnt.transform.localPosition = new Vector3(0f, 0f, -0.006f);
                l.Ponta = opnt.transform;
                doBlender = true;
            }
            catch (Exception e) { Plugin.Registro.LogWarning("[fp] lançador do Blender: " + e.Message + " (fica o de código)"); l.Lancador = null; }
        }
        if (!doBlender)
        {
            // Cano do lançador.
            var cano = new Maos.MalhaDeGomos();
            cano.Gomo(new Vector3(0f, 0f, -0.22f), new Vector3(0.070f, 0.070f, 0.220f), 28, 12, 0.72f);
            l.Tubo = cano.Malha("JalveTro_Lancador", false);
            // Barrel mesh and light array are kept on the Lado so Pose can repaint them in suit
            // colours through TingirSombra.
            l.TuboLuz = cano.L.ToArray();
            var otubo = Espaco.Objeto("tubo", opunho.transform);
            otubo.layer = Espaco.CamadaMaos;
            otubo.AddComponent<MeshFilter>().sharedMesh = l.Tubo;
            var mrtb = otubo.AddComponent<MeshRenderer>();
            mrtb.sharedMaterial = _mat; mrtb.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; mrtb.receiveShadows = false;

            // Faixa em volta do cano.
            var faixa = new Maos.MalhaDeGomos();
            faixa.Gomo(new Vector3(0f, 0f, -0.16f), new Vector3(0.0725f, 0.0725f, 0.013f), 28, 6, 0.6f);
            l.Faixa = faixa.Malha("JalveTro_LancadorFaixa", false);
            l.FaixaLuz = faixa.L.ToArray();
            var ofaixa = Espaco.Objeto("faixa", opunho.transform);
            ofaixa.layer = Espaco.CamadaMaos;
            ofaixa.AddComponent<MeshFilter>().sharedMesh = l.Faixa;
            var mfai = ofaixa.AddComponent<MeshRenderer>();
            mfai.sharedMaterial = _mat; mfai.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; mfai.receiveShadows = false;

            // Gola prata na ponta do cano.
            var f = new Formas();
            // The collar has a fixed silver colour and is not stored on the Lado, so no later step
            // repaints it.
            f.Cilindro(new Vector3(0f, 0f, -0.03f), new Vector3(0f, 0f, -0.006f), 0.066f, new Color(0.84f, 0.86f, 0.90f), 28, true);
            f.Objeto("gola", opunho.transform, Vector3.zero).layer = Espaco.CamadaMaos;
            l.Anel = null; l.Mangueira = null;

            // Ponta de saída.
            var ponta = Espaco.Objeto("ponta", opunho.transform);
            ponta.layer = Espaco.CamadaMaos;
            // Guardar parents the hand to this point, so it marks where the stowed hand rests.
            ponta.transform.localPosition = new Vector3(0f, 0f, 0.004f);
            l.Ponta = ponta.transform;
        }
    }

    // Cabo: tubo de 19 anéis de 6 vértices, com uma faixa clara a cada 6 anéis.
    static void CriarCabo(Lado l)
    {
        // The cable lives under the world root, not the view, because it must reach a hand flying
        // in the world.
        l.Cabo = Espaco.Objeto(l.Esquerda ? "GarraCaboE" : "GarraCaboD", _mundo.transform);
        var m = new Mesh { name = "JalveTro_GarraCabo", hideFlags = HideFlags.HideAndDontSave };
        // 19 rings of 6 vertices gives 114 vertices, all starting at the origin; Cabo rewrites
        // them every frame the cable is visible.
        var vs = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(19 * 6);
        var cs = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32>(19 * 6);
        for (int i = 0; i <= 18; i++)
            for (int k = 0; k < 6; k++)
            {
                // Light per side k is 0.55 + 0.45 * max(0, cos(k * 60°)): 1.0 for k = 0, 0.775 for
                // k = 1 and 5, and 0.55 for k = 2 to 4.
                float luz = 0.55f + 0.45f * Mathf.Max(0f, Mathf.Cos(k * Mathf.PI * 2f / 6));
                // Rings 0, 6, 12 and 18 start light grey and the rest dark. CoresDoCabo replaces
                // these colours once Pose sees the suit colour.
                var x = (i % 6 == 0 ? new Color(0.55f, 0.55f, 0.58f) : new Color(0.16f, 0.16f, 0.18f)) * luz;
                x.a = 1f;
                cs[i * 6 + k] = x;
            }
        // 18 segments × 6 sides × 2 triangles × 3 indices = 648 indices.
        var ts = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<int>(18 * 6 * 6);
        int w = 0;
        for (int i = 0; i < 18; i++)
            for (int k = 0; k < 6; k++)
            {
                // b wraps with % 6 so the last side closes onto the first; c and d are the same
                // two sides on the next ring.
                int a = i * 6 + k, b = i * 6 + (k + 1) % 6, c = a + 6, d = b + 6;
                ts[w++] = a; ts[w++] = c; ts[w++] = b;
                ts[w++] = b; ts[w++] = c; ts[w++] = d;
            }
        // Marked dynamic because the vertex positions are replaced on every visible frame.
        m.vertices = vs; m.colors32 = cs; m.triangles = ts; m.MarkDynamic();
        l.CaboMalha = m;
        l.Cabo.AddComponent<MeshFilter>().sharedMesh = m;
        var r = l.Cabo.AddComponent<MeshRenderer>();
        r.sharedMaterial = MalhaCor.Material;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        // The cable stays hidden until a hand leaves the launcher.
        l.Cabo.SetActive(false);
    }

    static bool Preparar()
    {
        // Returns the cached result; once _falhou is set, later calls fail at once.
        if (_pronto) return true;
        if (_falhou) return false;
        try
        {
            var sh = Materiais.Achar("ProBuilder/UnlitVertexColor");
            // Without the vertex-colour shader nothing can be drawn, so this failure is permanent.
            if (sh == null) { _falhou = true; Plugin.Registro.LogWarning("[fp] garra: sem o shader de cor por vértice"); return false; }
            // A garra é pintada por vértice; o contorno é uma casca de cor escura.
            _mat = new Material(sh)
            {
                name = "JalveTro_Garra",
                hideFlags = HideFlags.HideAndDontSave,
                renderQueue = 2000,
            };
            // The outline material is optional; when Unlit/Color is missing, Peca simply builds no
            // outline shells.
            var shU = Materiais.Achar("Unlit/Color");
            if (shU != null)
            {
                _matContorno = new Material(shU) { name = "JalveTro_GarraContorno", hideFlags = HideFlags.HideAndDontSave };
                _matContorno.color = new Color(0.03f, 0.03f, 0.04f);
            }

            _vm = new GameObject("JalveTro_GarraVista") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(_vm);
            _vm.layer = Espaco.CamadaMaos;
            // The view camera clears only depth, so it draws the hands over the main camera's
            // image. Its 0.01–3 clip range and single-layer mask keep it to the hands. It stays
            // disabled until Quadro enables it.
            _cam = _vm.AddComponent<Camera>();
            _cam.clearFlags = CameraClearFlags.Depth;
            _cam.nearClipPlane = 0.01f;
            _cam.farClipPlane = 3f;
            _cam.cullingMask = 1 << Espaco.CamadaMaos;
            _cam.allowHDR = false;
            _cam.useOcclusionCulling = false;
            _cam.enabled = false;

            // The world root uses the world layer, so the main camera draws the cables and flying
            // hands.
            _mundo = new GameObject("JalveTro_GarraMundo") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(_mundo);
            _mundo.layer = Espaco.Camada;

            // For each side the launcher comes before Guardar because Guardar needs Ponta. The
            // cable also comes before it, so Guardar can hide the cable.
            foreach (var l in new[] { _e, _d })
            {
                CriarPunho(l);
                CriarMao(l);
                CriarCabo(l);
                Guardar(l, false);
            }

            // Quadro escuro diante da vista.
            var ft = new Formas();
            var preto = new Color(0f, 0f, 0f, 1f);
            // A black quad from -1 to 1, scaled to 0.2 and placed 0.05 in front of the view
            // camera, which covers the near view.
            ft.Quadro(new(-1f, -1f, 0), new(-1f, 1f, 0), new(1f, 1f, 0), new(1f, -1f, 0), preto, preto, preto, preto);
            _escuro = Espaco.Objeto("GarraEscuro", _vm.transform);
            _escuro.layer = Espaco.CamadaMaos;
            _escuro.AddComponent<MeshFilter>().sharedMesh = ft.Fazer("JalveTro_GarraEscuro");
            var mr2 = _escuro.AddComponent<MeshRenderer>();
            // The fade material starts fully transparent; Quadro sets its alpha from Corpo.Escuro.
            _matTela = Materiais.Sprite(new Color(0f, 0f, 0f, 0f), "JalveTro_GarraEscuro");
            mr2.sharedMaterial = _matTela;
            _escuro.transform.localPosition = new Vector3(0f, 0f, 0.05f);
            _escuro.transform.localScale = new Vector3(0.2f, 0.2f, 1f);
            _escuro.SetActive(false);

            _pronto = true;
            Plugin.Registro.LogInfo("[fp] garra pronta (camada da vista " + Espaco.CamadaMaos + ", mundo " + Espaco.Camada + ")");
            return true;
        }
        catch (Exception e)
        {
            // Any exception during setup counts as a permanent failure, and the exception is
            // logged in full.
            _falhou = true;
            Plugin.Registro.LogWarning("[fp] garra: " + e);
            return false;
        }
    }

    // Põe o objeto e todos os filhos numa camada.
    public static void CamadaPublica(Transform t, int c) => Camada(t, c);

    /// <summary>
    /// Recursive walk that sets the layer on the object and every descendant, depth first.
    /// </summary>
    static void Camada(Transform t, int c)
    {
        t.gameObject.layer = c;
        for (int i = 0; i < t.childCount; i++) Camada(t.GetChild(i), c);
    }

    static void Guardar(Lado l, bool comSom)
    {
        // Parents the hand to the launcher tip at zero offset and 1.25 view scale, hides its cable
        // and clears its target. Any rope is left alone; Voltar and LargarTudo release ropes
        // before calling this.
        l.Estado = EstadoMao.Guardada;
        l.Mao.SetParent(l.Ponta, false);
        Camada(l.Mao, Espaco.CamadaMaos);
        l.Mao.localPosition = Vector3.zero; l.Mao.localRotation = Quaternion.identity;
        l.Mao.localScale = Vector3.one * 1.25f; // escala da vista
        if (l.Cabo != null) l.Cabo.SetActive(false);
        l.Alvo = null;
        // The right hand plays slightly higher so the two hands sound distinct; the sound also
        // sets a 0.12 s recoil.
        if (comSom) { Sons.Tocar("encaixe", 0.7f, l.Esquerda ? 1f : 1.06f); l.Tranco = 0.12f; }
    }

    /// <summary>
    /// Remembered only to log a change in interface state once, not every frame.
    /// </summary>
    static bool _uiAntes;

    static bool Quer(PlayerControl eu)
    {
        // Mobile platforms and the simulated phone mode never get the hands.
        if (Application.isMobilePlatform || Entrada.SimularCelular) return false;
        bool nosala = !Acoes.NoFreeplay && SalaBelrerenBr.GarraNaSala;
        // Outside a room that has the grapple, the hands also need the setting on, freeplay, and,
        // when BracosFP.ArmsCarregado is set, an explicit PedidaNaSessao request. A failure
        // reading the setting counts as off.
        if (!nosala)
        {
            // Fora da sala com garra, vale o ajuste e só no freeplay.
            try { if (!Ajustes.Garra.Value) return false; } catch { return false; }
            if (!Acoes.NoFreeplay && !nosala) return false;
            if (BracosFP.ArmsCarregado && !PedidaNaSessao) return false;
        }
        // Morto não usa a garra.
        try { if (eu.Data != null && eu.Data.IsDead) return false; } catch { }

        if (DutoFP.NoDuto(eu)) return false;

        return true;
    }

    public static void Antes(PlayerControl eu, bool ui, float dt)
    {
        // When the hands are not wanted, the teardown runs only on the frame Ativa drops; track
        // collisions are switched off on every such frame.
        bool quer = eu != null && Quer(eu);
        if (!quer)
        {
            if (Ativa) { Ativa = false; LargarTudo(); Esconder(); Corpo.Soltar(); Sons.PararLacos(); }
            Pista.Atual?.Colisoes(false);
            return;
        }
        // Setup is lazy. If it fails this frame, Ativa stays unchanged, so Quadro keeps skipping
        // while it is still false.
        if (!_pronto && !Preparar()) return;

        Ativa = true;
        if (ui != _uiAntes) { _uiAntes = ui; Plugin.Registro.LogInfo("[fp] garra: interface " + (ui ? "ABERTA (" + PrimeiraPessoa.PorQueUi + ")" : "fechada")); }
        // An open interface stows both hands every frame but keeps the hands active and the body
        // updated.
        if (ui)
        {
            LargarTudo(); // sem disparo voando em tela de menu
        }

        Pista.Atual?.Colisoes(true);
        Sons.Aquecer();
        Corpo.Quadro(eu, ui, dt);
    }

    static float _yawAntes, _pitchAntes;
    static Vector2 _balanco;
    const float EscalaVista = 1.25f;
    const float EscalaMundo = 1f;

    public static void Quadro(Camera olho, PlayerControl eu, bool ui, float fase, float bob, float dt)
    {
        // The clock advances before the early exit, so the pulse and cable wave keep their phase
        // while the hands are inactive.
        _relogio += dt; // antes do corte: os brilhos pulsam mesmo no menu
        if (!Ativa || olho == null || eu == null) return;
        // Roots are re-enabled here because Esconder may have disabled them.
        if (!_vm.activeSelf) _vm.SetActive(true);
        if (!_mundo.activeSelf) _mundo.SetActive(true);
        // The view camera copies the eye's pose, FOV, target and MSAA. Its depth is 0.1 above the
        // eye, so it renders after it.
        _vm.transform.SetPositionAndRotation(olho.transform.position, olho.transform.rotation);
        _cam.fieldOfView = olho.fieldOfView;
        _cam.depth = olho.depth + 0.1f;
        if (_cam.targetTexture != olho.targetTexture) _cam.targetTexture = olho.targetTexture;
        _cam.allowMSAA = olho.allowMSAA;
        _cam.cullingMask = 1 << Espaco.CamadaMaos;
        // Sem camada própria das mãos, a segunda câmera não é preciso.
        bool ativa = Espaco.CamadaMaos != Espaco.Camada;
        if (_cam.enabled != ativa) _cam.enabled = ativa;

        // Cor do traje do tripulante.
        try
        {
            // Suit and shade colours come from the body sprite; if reading fails, the previous
            // colours stay.
            if (Tripulante3D.LerCores(eu.cosmetics.currentBodySprite.BodySprite, out var corpo, out var tras, out _, out _, out _))
            { _corTraje = corpo; _sombraTraje = tras; }
        }
        catch { }

        if (!ui && Input.GetKeyDown(Ajustes.TeclaTrocarMao.Value)) Trocar();

        // Botão esquerdo segura a mão esquerda, o direito a direita.
        bool mira = !ui && Entrada.MiraLivre;
        // Mouse button 0 holds the left hand and 1 the right, only while the aim is free;
        // TesteSegurar forces a hold without the mouse, and an open interface forces both off.
        _e.Segura = !ui && ((mira && Input.GetMouseButton(0)) || TesteSegurar[0]);
        _d.Segura = !ui && ((mira && Input.GetMouseButton(1)) || TesteSegurar[1]);

        var pista = Pista.Atual;
        // Alvos e gangorra soltos antes de mirar.
        if (pista != null) { foreach (var a in pista.Alvos) a.Preso = false; if (pista.Gang != null) pista.Gang.Puxando = false; }

        // One aim point is computed per frame and shared by both hands.
        Mirar(olho, eu, out Alvo alvo, out Vector3 ponto);

        // Balanço das mãos com o giro da câmera.
        float dyaw = Compat12.DeltaAngle(_yawAntes, PrimeiraPessoa.Yaw), dp = PrimeiraPessoa.Pitch - _pitchAntes;
        _yawAntes = PrimeiraPessoa.Yaw; _pitchAntes = PrimeiraPessoa.Pitch;
        var mola = new Vector2(Mathf.Clamp(-dyaw * 0.0012f, -0.03f, 0.03f), Mathf.Clamp(-dp * 0.0012f, -0.03f, 0.03f));
        _balanco = Vector2.Lerp(_balanco, mola, Mathf.Clamp01(dt * 10f));

        // Both hands update state before any posing, so Pose and Cabo see this frame's state; Cabo
        // runs after Pose because the cable runs between the posed tip and hand.
        foreach (var l in new[] { _e, _d })
        {
            Lado1(l, eu, ponto, dt);
        }

        Pose(_e, fase, bob, dt);
        Pose(_d, fase, bob, dt);
        foreach (var l in new[] { _e, _d }) Cabo(l);

        // Laços: o cabo zune enquanto está esticado; a carga zune enquanto dura.
        bool esticado = Corpo.Estado == EstadoCorpo.Pendurado && Corpo.Cordas.Count > 0 && Corpo.Cordas[0].L > 0.45f;
        Sons.Laco("cabo", esticado, 0.55f, 1f + (Corpo.Cordas.Count > 0 ? (1.5f - Mathf.Min(1.5f, Corpo.Cordas[0].L)) * 0.2f : 0f));
        Sons.Laco("zumbido", _d.Carga > 0f, 0.35f, 1f);

        if (pista != null) pista.Quadro(dt, Corpo.Pes(eu), Corpo.NoChao);

        // The HUD gets whether a target is under the aim, which hands are stowed, the right hand's
        // type colour and whether it is charged.
        Mira.Quadro(ui, alvo != null, _e.Estado == EstadoMao.Guardada, _d.Estado == EstadoMao.Guardada, CorTipo(_d.Tipo), _d.Carga > 0f, dt);

        Missoes.Quadro(ui, dt);

        MapaPista.Quadro(dt);

        // Escuro da vista.
        float esc = Corpo.Escuro;
        if (_escuro != null)
        {
            // The fade quad is enabled only above 1% darkness, and its alpha is updated only while
            // enabled.
            bool on = esc > 0.01f;
            if (_escuro.activeSelf != on) _escuro.SetActive(on);
            if (on) _matTela.color = new Color(0f, 0f, 0f, esc);
        }

        // Saved last so Lado1 can detect a fresh press next frame by comparing Segura with
        // SeguraAntes.
        _e.SeguraAntes = _e.Segura;
        _d.SeguraAntes = _d.Segura;
    }

    static void Trocar()
    {
        // Switching works only while the right hand is stowed and not carrying the plug.
        if (_d.Estado != EstadoMao.Guardada || _d.Plugue) return;
        var seq = new[] { TipoMao.Normal, TipoMao.Salto, TipoMao.Choque };
        int i = Array.IndexOf(seq, _d.Tipo);
        // Tries the next types in the cycle Normal, Salto, Choque. Since Normal always passes Tem,
        // the loop comes back to the current type only when it is Normal and neither other hand is
        // owned. Example: from Normal with only Choque owned, k = 1 rejects Salto and k = 2 picks
        // Choque.
        for (int k = 1; k <= seq.Length; k++)
        {
            var t = seq[(i + k) % seq.Length];
            if (Tem(t)) { if (t == _d.Tipo) { Aviso.Mostrar("Ainda nao tem outra mao: procure as estacoes"); return; } _d.Tipo = t; if (t != TipoMao.Choque) _d.Carga = 0f; _d.Tranco = 0.15f; Sons.Tocar("encaixe", 0.8f, 0.8f); Aviso.Mostrar("Mao direita: " + NomeTipo(t) + " (" + Ajustes.TeclaTrocarMao.Value + " troca)"); return; }
        }
    }

    // Troca pedida por fora.
    public static void TrocarPara(TipoMao t)
    {
        // An external switch has no ownership check. It stows both hands if the right one is out,
        // and keeps the charge only for Choque.
        if (_d.Estado != EstadoMao.Guardada) LargarTudo();
        _d.Tipo = t;
        if (t != TipoMao.Choque) _d.Carga = 0f;
    }

    // A mira parte do olho e vai até o alcance; um alvo perto da linha também vale.
    static void Mirar(Camera olho, PlayerControl eu, out Alvo alvo, out Vector3 ponto)
    {
        var origem = olho.transform.position;
        var dir = olho.transform.forward;
        var fim = origem + dir * Alcance;

        // The aim ray runs from the eye along its forward axis for Alcance; ponto is where Trajeto
        // stopped it, and a target hit directly wins outright.
        float corta = Trajeto(origem, fim, eu, out alvo);
        ponto = Vector3.Lerp(origem, fim, corta);
        if (alvo != null) { ponto = alvo.Pos; return; }

        // Alvo de menor ângulo com a mira, se o caminho até ele estiver livre.
        var pistaMira = Pista.Atual;
        if (pistaMira == null) return;
        Alvo melhor = null;
        // The best angle starts at 7, and Vector3.Angle is in degrees. So a near-miss
        // target counts only within 7 degrees of the aim line.
        float melhorAngulo = 7f;
        foreach (var a in pistaMira.Alvos)
        {
            if (!a.Ativo) continue;
            var pra = a.Pos - origem;
            // Targets beyond reach or within 0.05 of the eye are skipped.
            if (pra.magnitude > Alcance || pra.magnitude < 0.05f) continue;
            float ang = Vector3.Angle(dir, pra);
            if (ang >= melhorAngulo) continue;
            // The check traces to 0.05 beyond the target, and the candidate counts only if that
            // trace returns this same target; anything else in between rejects it.
            Trajeto(origem, a.Pos + pra.normalized * 0.05f, eu, out var ali);
            if (ali != a) continue; // algo no caminho
            melhor = a; melhorAngulo = ang;
        }
        if (melhor != null) { alvo = melhor; ponto = melhor.Pos; }
    }

    /// <summary>
    /// -1 means not yet computed; the mask is computed once and reused for every trace.
    /// </summary>
    static int _mascara = -1;

    // Por que o último trajeto parou. Só existe para o console.
    static string _porque = "";

    // A máscara de física do ambiente.
    static int Mascara(PlayerControl eu)
    {
        if (_mascara != -1) return _mascara;
        try { if (eu.Collider != null) _mascara = Compat12.MascaraDe(eu.Collider.gameObject.layer); } catch { }
        // A zero mask from the player's layer also falls back, first to the game's
        // ship-and-objects constant, then to a mask built from layer names.
        if (_mascara == -1 || _mascara == 0)
            try { _mascara = Constants.ShipAndAllObjectsMask; } catch { _mascara = LayerMask.GetMask("Ship", "Objects", "ShortObjects"); }
        return _mascara;
    }

    // Altura do teto: a da pista, senão a do mapa, senão um padrão.
    static float Teto => Pista.Atual != null ? Pista.Atual.Teto
        : PrimeiraPessoa.Mundo != null ? PrimeiraPessoa.Mundo.AlturaParede
        : 1.32f;

    // Objetos baixos só barram a mão perto do chão.
    static int _camadaBaixa = -2;
    /// <summary>
    /// -2 marks not yet looked up, because NameToLayer returns -1 for a missing layer; the result,
    /// possibly -1, is cached after the first read.
    /// </summary>
    static int CamadaBaixa => _camadaBaixa == -2 ? (_camadaBaixa = LayerMask.NameToLayer("ShortObjects")) : _camadaBaixa;

    // Para no ponto de cruzar uma parede, o chão ou o teto. Distância relativa ao comprimento.
    static float Trajeto(Vector3 a, Vector3 b, PlayerControl eu, out Alvo alvo)
    {
        // Returns the fraction of the segment a→b that is free, from 0 to 1, with 1 meaning clear;
        // alvo is set only when a track target stops it. The walls, the floor/ceiling steps and
        // the target search run in that order, each able to shorten the result.
        alvo = null;
        _porque = "";
        var pista = Pista.Atual;
        float corta = 1f;
        // Heights are measured from Espaco.BaseY, so floor, ceiling and short-object checks use
        // heights above the base.
        float e2 = a.y - Espaco.BaseY, h2 = b.y - Espaco.BaseY;
        float comp3d = (b - a).magnitude;
        Vector2 pa = new(a.x, a.z), pb = new(b.x, b.z);
        float comp = (pb - pa).magnitude;
        // Walls are tested with a ray over the horizontal x–z projection, so a purely vertical
        // segment skips this test.
        if (comp > 1e-5f)
        {
            try
            {
                // O menor acerto numa superfície física, na máscara do ambiente.
                var hits = Compat12.RaycastAll(pa, (pb - pa) / comp, comp, Mascara(eu));
                for (int k = 0; k < hits.Length; k++)
                {
                    var h = hits[k];
                    var c = h.collider;
                    // Triggers and any collider belonging to a player are ignored.
                    if (c == null || c.isTrigger || c.GetComponentInParent<PlayerControl>() != null) continue;
                    // A fraction of the horizontal length equals the same fraction of the 3D
                    // segment, so the height at the hit is interpolated: e.g. heights 1.0 and 0.4
                    // at f = 0.5 give 0.7.
                    float f = h.distance / comp;
                    if (f >= corta) continue;
                    float hit = Mathf.Lerp(e2, h2, f); // altura do ponto que acertou
                    // The track may exclude a collider at that height, the hand passes over
                    // anything hit above the ceiling, and short objects block only up to height
                    // 0.5.
                    if (pista != null && !pista.ParedeParaMao(c, hit)) continue;
                    if (hit > Teto) continue;
                    if (CamadaBaixa >= 0 && c.gameObject.layer == CamadaBaixa && hit > 0.5f) continue;
                    // Only hits closer than the current cut replace it, so the nearest qualifying
                    // hit wins in any hit order.
                    corta = f;
                    string nome = "?"; try { nome = c.gameObject.name + "/" + Compat12.LayerToName(c.gameObject.layer); } catch { }
                    _porque = "parede " + nome + " a " + h.distance.ToString("0.00", Ci) + " h=" + hit.ToString("0.00", Ci);
                }
            }
            catch { }
        }
        bool bateu = corta < 1f;
        // Teto e chão, em passos ao longo do trajeto.
        int passos = Mathf.Clamp(Mathf.CeilToInt(comp3d / 0.15f), 1, 60);
        for (int i = 1; i <= passos; i++)
        {
            float f = (float)i / passos;
            // Sampling stops at a wall cut, so floor or ceiling only replace it when they come
            // earlier.
            if (f >= corta) break;
            var p = Vector3.Lerp(a, b, f);
            float z = p.y - Espaco.BaseY;
            float ch = pista != null ? pista.ChaoDaMao(new Vector2(p.x, p.z)) : 0f;
            // A sample is clear strictly between the floor height (the track's, or 0) and 0.01
            // below the ceiling. A floor or ceiling stop clears bateu, so the target search does
            // not look past it.
            if (z > ch && z < Teto - 0.01f) continue;
            corta = f; bateu = false;
            _porque = (z <= ch ? "chao " + ch.ToString("0.00", Ci) : "teto " + Teto.ToString("0.00", Ci)) + " h=" + z.ToString("0.00", Ci);
            break;
        }
        // Alvos da pista: procura um pouco além da parede batida.
        if (pista != null && comp3d > 1e-5f)
        {
            // After a wall the search extends FolgaParede past it, e.g. 0.6 / 7 ≈ 0.086 of a
            // 7-unit segment, and may exceed the segment end; otherwise it extends 0.02, capped at
            // 1.
            float folga = bateu ? FolgaParede / comp3d : 0.02f;
            float ate = corta + folga;
            if (!bateu) ate = Mathf.Min(ate, 1f);
            var fim = a + (b - a) * ate;
            var n = pista.Atingir(a, fim, out float fr);
            if (n != null)
            {
                // fr is a fraction of the shortened segment, so it is scaled back: fr 0.5 with ate
                // 0.6 gives 0.3 of the full segment.
                float real = fr * ate; // fr é do trecho até "ate"
                // A target before the cut always counts. After a wall hit, one inside the slack
                // also counts, so a target just behind the struck wall surface can still be
                // caught.
                if (real <= corta || bateu)
                {
                    alvo = n; corta = Mathf.Min(real, 1f); _porque = "alvo " + n.Nome;
                }
            }
        }
        return corta;
    }

    // O corpo pousou: som e tranco nas duas mãos.
    public static void Pousou()
    {
        Sons.Tocar("pouso", 0.6f, 1f);
        _e.Tranco = 0.1f; _d.Tranco = 0.1f;
    }

    static void Lado1(Lado l, PlayerControl eu, Vector3 pontoMira, float dt)
    {
        // True only on the frame the hold begins.
        bool apertou = l.Segura && !l.SeguraAntes;

        // Recoil timers decay toward zero independently of hand state.
        if (l.Soco > 0f) l.Soco = Mathf.Max(0f, l.Soco - dt);
        if (l.Tranco > 0f) l.Tranco = Mathf.Max(0f, l.Tranco - dt);

        // A carga de choque acaba sozinha.
        if (l.Carga > 0f)
        {
            // When charge runs out, it is clamped to zero with a failure sound and a message,
            // once.
            l.Carga -= dt;
            if (l.Carga <= 0f) { l.Carga = 0f; Sons.Tocar("falha", 0.5f, 1.4f); Aviso.Mostrar("A energia da mao acabou"); }
        }

        switch (l.Estado)
        {
            case EstadoMao.Guardada:
                if (apertou)
                {
                    // The right Salto hand without a plug never leaves the launcher; a press jumps
                    // only while on the ground and otherwise does nothing. The left hand always
                    // fires.
                    if (!l.Esquerda && l.Tipo == TipoMao.Salto && !l.Plugue)
                    {
                        // Mão de salto: clicou, pula (só no chão).
                        if (Corpo.NoChao) { Corpo.Pular(0.9f); l.Soco = 0.18f; UltimoAcerto = "salto"; Sons.Tocar("salto", 0.9f, 1f); }
                    }
                    else Atirar(l, pontoMira);
                }
                break;

            case EstadoMao.Indo:
                {
                    var origem = l.Mao.position;
                    var avanco = VelIda * dt;
                    var destino = origem + l.Dir * avanco;
                    // Each frame sweeps from the hand's current position one step ahead; the hand
                    // moves only to the free fraction, and Percorrido grows by the distance
                    // actually covered.
                    float corta = Trajeto(origem, destino, eu, out Alvo novo);
                    l.Mao.position = Vector3.Lerp(origem, destino, corta);
                    l.Percorrido += avanco * corta;
                    if (corta < 1f)
                    {
                        // Any cut attaches, and Alvo stays null when a wall, floor or ceiling
                        // stopped the hand. UltimoAcerto records the side and what was hit for the
                        // console summary.
                        l.Estado = EstadoMao.Presa; l.Tempo = 0f; l.Alvo = novo; l.Primeira = true;
                        UltimoAcerto = (l.Esquerda ? "E:" : "D:") + (novo != null ? novo.Tipo + ":" + novo.Nome : "superficie(" + _porque + ")");
                        Plugin.Registro.LogInfo("[fp] garra: " + UltimoAcerto + " a " + l.Percorrido.ToString("0.00", Ci) + " u");
                        if (novo == null) Sons.Tocar("batida", 0.75f, l.Esquerda ? 1f : 1.05f);
                        else Sons.Tocar("agarra", 0.85f, l.Esquerda ? 1f : 1.07f);
                    }
                    else if (l.Percorrido >= Alcance) Voltar(l);
                    break;
                }

            case EstadoMao.Presa:
                {
                    l.Tempo += dt;
                    // Preso may send the hand back, so the drift check runs only if it is still
                    // attached.
                    Preso(l, eu);
                    l.Primeira = false;
                    if (l.Estado == EstadoMao.Presa)
                    {
                        float encurt = (l.Mao.position - l.Ponta.position).magnitude;
                        // Walking the launcher more than 7.4 units from the attached hand breaks
                        // the hold.
                        if (encurt > Alcance + 0.4f) Voltar(l);
                    }
                    break;
                }

            case EstadoMao.Voltando:
                {
                    var falta = l.Ponta.position - l.Mao.position;
                    var avanco = VelVolta * dt;
                    // The hand travels straight at VelVolta toward the tip, easing its rotation,
                    // and snaps into the stowed pose once within one step plus 0.05.
                    if (falta.magnitude <= avanco + 0.05f) { Guardar(l, true); }
                    else
                    {
                        l.Mao.position += falta.normalized * avanco;
                        l.Mao.rotation = Compat12.Slerp(l.Mao.rotation, l.Ponta.rotation, dt * 12f);
                    }
                    break;
                }
        }
    }

    static void Atirar(Lado l, Vector3 pontoMira)
    {
        var origem = l.Mao.position;
        // The hand flies from its current point toward the aim point; when that point is within
        // 0.01 of the hand, the tip's forward axis is used instead.
        l.Dir = ((pontoMira - origem).sqrMagnitude > 0.0001f ? (pontoMira - origem).normalized : l.Ponta.forward);
        // The hand is reparented to the world root keeping its world position, switched to the
        // world layer and scaled from 1.25 to 1.
        l.Mao.SetParent(_mundo.transform, true);
        Camada(l.Mao, Espaco.Camada);     // a garra voa no mundo, na escala dele
        l.Mao.localScale = Vector3.one * EscalaMundo;
        l.Mao.rotation = OlhandoPra(l.Dir);
        l.Estado = EstadoMao.Indo; l.Percorrido = 0f; l.Alvo = null;
        l.Cabo.SetActive(true);
        l.Tranco = 0.16f;
        Sons.Tocar("tiro", 0.85f, l.Esquerda ? 1f : 1.06f);
        Sons.Tocar("zunido", 0.45f, l.Esquerda ? 1f : 1.1f);
    }

    static Quaternion OlhandoPra(Vector3 dir)
    {
        // O eixo y da mão aponta para -dir; z fica o mais perto possível de cima.
        var zl = -dir;
        // The component of up along zl is removed, leaving y perpendicular to the flight. For a
        // vertical flight that leaves nothing, and y falls back to world forward.
        var y = Vector3.up - Vector3.Dot(Vector3.up, zl) * zl;
        if (y.sqrMagnitude < 1e-4f) y = Vector3.forward;
        return Quaternion.LookRotation(y.normalized, zl);
    }

    static void Voltar(Lado l)
    {
        // Any rope is released first, even when the hand is already stowed.
        if (l.Corda != null) { Corpo.Largar(l.Corda); l.Corda = null; }
        if (l.Estado == EstadoMao.Guardada) return;
        // Repeated calls are harmless: the return sound plays only on the transition into
        // Voltando.
        if (l.Estado != EstadoMao.Voltando) Sons.Tocar("recolhe", 0.6f, l.Esquerda ? 1f : 1.08f); // só na 1ª vez
        l.Estado = EstadoMao.Voltando;
        l.Alvo = null;
    }

    static float _avisoAte;

    static void AvisoCurto(string s)
    {
        // Messages arriving within 2.5 unscaled seconds of the last shown one are dropped, not
        // queued.
        if (Time.unscaledTime < _avisoAte) return;
        _avisoAte = Time.unscaledTime + 2.5f;
        Aviso.Mostrar(s);
    }

    // Agarra em volta de um eixo: os dedos cercam o eixo e o centro da pegada fica no ponto.
    static void Pegar(Lado l, Vector3 centro, Vector3 eixo)
    {
        // The thumb side is world up with its grip-axis component removed; for a near-vertical
        // grip axis the flight direction is used instead.
        eixo.Normalize();
        var aponta = l.Dir.sqrMagnitude > 1e-6f ? l.Dir.normalized : Vector3.forward;
        var polegar = Compat12.ProjectOnPlane(Vector3.up, eixo);
        if (polegar.sqrMagnitude < 1e-3f) polegar = Compat12.ProjectOnPlane(aponta, eixo);
        polegar.Normalize();
        // The wrist side is the reverse flight direction, made perpendicular to both the grip axis
        // and the thumb side, with a cross-product fallback when that vanishes.
        var pulso = Compat12.ProjectOnPlane(Compat12.ProjectOnPlane(-aponta, eixo), polegar);
        if (pulso.sqrMagnitude < 1e-4f) pulso = Vector3.Cross(eixo, polegar);
        pulso.Normalize();
        // The hand's local z follows the thumb side and local y the wrist side.
        var olhar = Quaternion.LookRotation(polegar, pulso);
        l.Mao.rotation = olhar;
        // The grip centre is moved onto centro, scaled by the hand's world scale, which is 1 in
        // flight.
        l.Mao.position = centro - olhar * (CentroPegada * l.Mao.lossyScale.x);
    }

    static void Preso(Lado l, PlayerControl eu)
    {
        var pa = Pista.Atual;
        var alvoP = l.Alvo;
        if (alvoP == null)
        {
            // A bare surface hit without a track becomes a rope point while held above height 0.2;
            // Corpo.Agarrar gets x, z and the height in that order. Otherwise the hand returns
            // after 0.1 s.
            float z = l.Mao.position.y - Espaco.BaseY;
            if (pa == null && l.Segura && z > 0.2f)
            {
                // Sem pista: a mão presa no ar segura uma corda no ponto.
                if (l.Corda == null) l.Corda = Corpo.Agarrar(new Vector3(l.Mao.position.x, l.Mao.position.z, z));
                return;
            }
            if (l.Tempo > 0.1f) Voltar(l);
            return;
        }
        // A scanner snaps to its socket on this side only with the loaded hand model; the check
        // looks only at the right socket, then reads the one for this side.
        if (alvoP.Tipo == TipoAlvo.Scanner && alvoP.EncaixeD != null && l.M != null && l.M.DoBlender)
        {
            // Mão plantada no encaixe do scanner, do seu lado.
            alvoP.LadoDoScanner(l.Esquerda);
            var enc = l.Esquerda ? alvoP.EncaixeE : alvoP.EncaixeD;
            l.Mao.SetPositionAndRotation(enc.position, enc.rotation);
            l.Mao.localScale = enc.lossyScale;
        }
        else if (alvoP.Tipo == TipoAlvo.Alca) Pegar(l, alvoP.Pos, Vector3.right);
        else if (alvoP.Tipo == TipoAlvo.Alavanca && alvoP.Braco != null)
            Pegar(l, alvoP.Pos, alvoP.Braco.rotation * Vector3.forward);
        else if (alvoP.Tipo == TipoAlvo.Gangorra && alvoP.Gangorra != null && alvoP.Gangorra.Tabua != null)
            // Gangorra: agarra a tábua perto da ponta.
            Pegar(l, alvoP.Gangorra.Tabua.TransformPoint(new Vector3(-alvoP.Gangorra.Meia + 0.04f, 0.08f, 0f)),
                alvoP.Gangorra.Tabua.TransformDirection(Vector3.forward));
        else if (alvoP.Tipo == TipoAlvo.Alca || alvoP.Tipo == TipoAlvo.Gangorra || alvoP.Tipo == TipoAlvo.Alavanca
            || alvoP.Tipo == TipoAlvo.Plugue)
        {
            // A mão fica reta, na direção do disparo, pouco abaixo do alvo.
            l.Mao.position = alvoP.Pos + Vector3.down * 0.02f;
            var yaw = l.Dir; yaw.y = 0f;
            if (yaw.sqrMagnitude < 1e-4f) yaw = Vector3.forward;
            l.Mao.rotation = Quaternion.LookRotation(yaw.normalized, Vector3.up);
        }
        else
        {
            // Encostada na superfície, ao longo da normal.
            l.Mao.position = alvoP.Pos + alvoP.Normal * 0.02f;
            l.Mao.rotation = Quaternion.LookRotation(Vector3.up, alvoP.Normal);
        }

        // Alvos que precisam da rede de energia ligada.
        if (pa != null && alvoP.PrecisaRede && !pa.Rede)
        {
            if (l.Primeira) { Sons.Tocar("falha", 0.6f, 1f); AvisoCurto("Sem energia: puxe a alavanca do gerador na Eletrica"); }
            if (l.Tempo > 0.2f) Voltar(l);
            return;
        }

        switch (alvoP.Tipo)
        {
            case TipoAlvo.Alca:
                // Alça: segura para se pendurar.
                if (!l.Segura) { Voltar(l); break; }
                alvoP.Preso = true;
                if (l.Corda == null) l.Corda = Corpo.Agarrar(new Vector3(alvoP.Pos.x, alvoP.Pos.z, alvoP.Pos.y - Espaco.BaseY));
                break;
            case TipoAlvo.Scanner:
                // A mão fica presa enquanto segura; solta quando a porta abre.
                if (!l.Segura) { Voltar(l); break; }
                alvoP.Preso = true;
                // The hold lasts until the linked door opens, and at least 0.3 s.
                if (alvoP.Porta != null && alvoP.Porta.Aberta && l.Tempo > 0.3f) Voltar(l);
                break;
            case TipoAlvo.Gangorra:
                // Segurando, puxa a gangorra; travada, a mão volta.
                if (!l.Segura) { Voltar(l); break; }
                alvoP.Preso = true;
                if (alvoP.Gangorra != null)
                {
                    // A locked seesaw sends the hand back after 0.2 s; otherwise it is pulled
                    // while held.
                    if (alvoP.Gangorra.Travada) { if (l.Tempo > 0.2f) Voltar(l); }
                    else alvoP.Gangorra.Puxando = true;
                }
                break;
            case TipoAlvo.Alavanca:
                // Alavanca: segura a puxada até a rede ligar.
                if (!l.Segura) { Voltar(l); break; }
                alvoP.Preso = true;
                // The lever is held until the network comes on, at least 0.2 s.
                if (pa != null && pa.Rede && l.Tempo > 0.2f) Voltar(l);
                break;
            case TipoAlvo.Plugue:
                // Pega o plugue, se nenhuma mão já o tem, e volta com ele.
                if (pa != null && !l.Plugue && !_e.Plugue && !_d.Plugue) { pa.PlugueNaMao(l.Mao); l.Plugue = true; Sons.Tocar("agarra", 0.8f, 0.85f); AvisoCurto("Pegou o plugue: atire a mao na tomada"); }
                Voltar(l);
                break;
            case TipoAlvo.Tomada:
                // Com o plugue, liga o cabo.
                if (pa != null && l.Plugue) { l.Plugue = false; pa.LigarCabo(); }
                else if (l.Primeira) { Sons.Tocar("falha", 0.5f, 1f); AvisoCurto("Precisa trazer o plugue da bobina"); }
                if (l.Tempo > 0.15f || !l.Plugue) Voltar(l);
                break;
            case TipoAlvo.Estacao:
                // Estação liberada dá uma nova mão.
                if (l.Primeira)
                {
                    if (alvoP.Pego) AvisoCurto("Essa estacao ja esta vazia");
                    else if (!alvoP.Liberada) { Sons.Tocar("falha", 0.6f, 1f); AvisoCurto("A estacao esta trancada: ligue o cabo do Reator"); }
                    else Ganhar(alvoP);
                }
                if (l.Tempo > 0.2f) Voltar(l);
                break;
            case TipoAlvo.Fonte:
                // Fonte: só a mão direita de choque carrega.
                alvoP.Preso = true;
                // Any other hand is refused after 0.2 s, with a message that depends on whether
                // Choque is owned. The right Choque hand charges to CargaDura after 0.35 s.
                if (l.Esquerda || l.Tipo != TipoMao.Choque)
                {
                    if (l.Tempo > 0.2f) { Sons.Tocar("falha", 0.5f, 1f); AvisoCurto(Tem(TipoMao.Choque) ? "So a mao de CHOQUE pega energia (" + Ajustes.TeclaTrocarMao.Value + " troca a direita)" : "Precisa da mao de CHOQUE (estacao no Reator)"); Voltar(l); }
                }
                else if (l.Tempo > 0.35f) { l.Carga = CargaDura; Sons.Tocar("choque", 0.9f, 1f); Aviso.Mostrar("Mao de CHOQUE carregada! Leve ate o receptor"); Voltar(l); }
                break;
            case TipoAlvo.Receptor:
                // Receptor: com carga, abre a porta ou liga o painel final.
                alvoP.Preso = true;
                // After 0.15 s: with charge and a door or final panel, it opens the door or lights
                // the panel. The panel lights only if the energy door is open or absent, and the
                // charge is spent in both cases. Otherwise it flashes if the door is still closed
                // or the panel unlit. The hand always returns.
                if (l.Tempo < 0.15f) break;
                if (l.Carga > 0f && (alvoP.Porta != null || alvoP.Final))
                {
                    if (alvoP.Final) { if (pa != null && pa.PortaEnergia != null && !pa.PortaEnergia.Aberta) { alvoP.Pisca = 0.8f; Sons.Tocar("falha", 0.6f, 1f); } else pa?.LigarPainelFinal(); }
                    else { Sons.Tocar("liga", 0.9f, 1f); pa?.Abrir(alvoP.Porta); }
                    l.Carga = 0f;
                }
                else if (!alvoP.Final && (alvoP.Porta == null || !alvoP.Porta.Aberta)) { alvoP.Pisca = 0.8f; Sons.Tocar("falha", 0.6f, 1f); }
                else if (alvoP.Final && (pa == null || !pa.PainelLigado)) { alvoP.Pisca = 0.8f; Sons.Tocar("falha", 0.6f, 1f); }
                Voltar(l);
                break;
        }
    }

    // Ganha a mão da estação: marca na pista e já a põe na direita.
    static void Ganhar(Alvo est)
    {
        var pa = Pista.Atual;
        // Marks the station taken, hides its decoration, sets the track's ownership flag and
        // equips the right hand directly, even while that hand is out; the charge is untouched.
        est.Pego = true;
        if (est.Enfeite != null) est.Enfeite.SetActive(false);
        if (pa != null) { if (est.Mao == TipoMao.Salto) pa.SaltoPego = true; else if (est.Mao == TipoMao.Choque) pa.ChoquePego = true; }
        _d.Tipo = est.Mao;
        Sons.Tocar("ganhou", 1f, 1f);
        Aviso.Mostrar("Nova mao: " + NomeTipo(est.Mao) + "! Ja esta na direita (" + Ajustes.TeclaTrocarMao.Value + " troca)");
        Plugin.Registro.LogInfo("[fp] garra: ganhou a garra " + NomeTipo(est.Mao));
    }

    // O plugue foi perdido: nenhuma mão o carrega mais.
    public static void PerdeuPlugue() { _e.Plugue = false; _d.Plugue = false; }

    // Posição do punho, giro da ponta, curva dos dedos e cores de cada mão.
    static void Pose(Lado l, float fase, float bob, float dt)
    {
        float S = l.Esquerda ? -1f : 1f;
        // The rest position in view space is ±0.35 sideways, 0.24 down (0.03 more while in the
        // air) and 0.42 forward, plus the spring offset from MolaDasMaos.
        var hm = MolaDasMaos.Pos(l.Esquerda);
        var rm = MolaDasMaos.Rot(l.Esquerda);

        bool noAr = Corpo.Estado == EstadoCorpo.Ar || Corpo.Estado == EstadoCorpo.Caindo;
        float subida = noAr ? 1f : 0f; // no ar a mão desce um pouco
        var descanso = new Vector3(0.35f * S, -0.24f - subida * 0.03f, 0.42f) + hm;
        var frente = new Vector3(0.05f * S, 1f, 0.08f);
        var cima = new Vector3(-descanso.x * 0.8f, -0.2f, -1f);
        // By default the wrist points from a point farther out and lower toward the rest position.
        var olhar = (descanso - new Vector3(0.74f * S, -0.45f, 0.3f)).normalized;
        // Fora do pulso, o punho vira para onde está a mão.
        if (l.Estado != EstadoMao.Guardada && l.Mao != null)
        {
            // While the hand is out and in front of the view (z > 0.1), the wrist turns 75% of the
            // way toward it.
            var naVista = _vm.transform.InverseTransformPoint(l.Mao.position);
            if (naVista.z > 0.1f) olhar = Vector3.Lerp(olhar, (naVista - descanso).normalized, 0.75f).normalized;
        }
        // Soco counts from 0.18 to 0, so sin(Soco / 0.18 · π) rises and falls once, peaking at
        // 0.09 with an offset of (0, −0.06, 0.05). Tranco uses 0.16, so a start of 0.12 begins at
        // sin(0.75π) ≈ 0.71.
        if (l.Soco > 0f) descanso += new Vector3(0f, -0.06f, 0.05f) * Mathf.Sin(l.Soco / 0.18f * Mathf.PI);
        // Tranco do tiro, do choque e do pouso: a mão recua no pulso e volta.
        if (l.Tranco > 0f) descanso += new Vector3(0f, -0.025f, -0.035f) * Mathf.Sin(l.Tranco / 0.16f * Mathf.PI);
        // Com o plugue guardado, a mão fica mais perto do peito.
        if (l.Plugue && l.Estado == EstadoMao.Guardada) descanso += new Vector3(-0.03f * S, 0.03f, 0f);
        // A wrist still at the origin snaps straight to rest; after that it eases at 30 × dt per
        // frame.
        l.Punho.localPosition = Vector3.Lerp(l.Punho.localPosition == Vector3.zero ? descanso : l.Punho.localPosition, descanso, Mathf.Clamp01(dt * 30f));
        var qPunho = Quaternion.LookRotation(olhar, Vector3.up);
        l.Punho.localRotation = Compat12.Slerp(l.Punho.localRotation, qPunho, Mathf.Clamp01(dt * 14f));

        // Cancels the wrist's own rotation, so the tip's rotation in view space stays the spring
        // rotation times the fixed frente/cima frame while the wrist turns.
        l.Ponta.localRotation = Quaternion.Inverse(l.Punho.localRotation) * (rm * Quaternion.LookRotation(frente.normalized, cima.normalized));

        float[] alvoDedos = Relaxada; float abreD = 0.85f;
        if (l.Estado == EstadoMao.Indo) { alvoDedos = Aberta; abreD = 1f; }
        else if (l.Estado == EstadoMao.Presa)
        {
            // Bare surfaces held by a rope make a fist, and handle-like targets a grip. A socketed
            // scanner straightens the fingers, and anything else lays the hand flat.
            bool pega = (l.Alvo == null && l.Corda != null) || (l.Alvo != null && (l.Alvo.Tipo == TipoAlvo.Alca || l.Alvo.Tipo == TipoAlvo.Gangorra || l.Alvo.Tipo == TipoAlvo.Alavanca || l.Alvo.Tipo == TipoAlvo.Plugue));
            // No encaixe do scanner os dedos vão retos.
            bool scanner = l.Alvo?.Tipo == TipoAlvo.Scanner && l.Alvo.EncaixeD != null && l.M != null && l.M.DoBlender;
            alvoDedos = pega ? (l.Alvo != null ? Pegada : Punho) : scanner ? Reta : Espalmada;
            abreD = pega ? 0f : 0.8f;
            // LequeFixo on M is set to the scanner value only while attached to a socketed
            // scanner, and cleared in every other state.
            if (l.M != null) l.M.LequeFixo = scanner ? MaoModelo.LequeDoScanner : null;
        }
        else if (l.Estado == EstadoMao.Voltando) { alvoDedos = Relaxada; abreD = 0.6f; }
        if (l.Estado != EstadoMao.Presa && l.M != null) l.M.LequeFixo = null;
        // Carrying the plug overrides every state with a closed fist.
        if (l.Plugue) { alvoDedos = Punho; abreD = 0f; } // segurando o plugue: punho fechado
        l.Abre = Mathf.Lerp(l.Abre, abreD, Mathf.Clamp01(dt * 14f));
        if (l.M != null) l.M.Posar(alvoDedos, l.Estado == EstadoMao.Guardada ? 1f : 0f, dt);

        // Cada dedo curva no pivô da base; o polegar gira para dentro conforme a mão abre.
        for (int i = 0; i < 5; i++)
        {
            // Bends ease at 16 × dt. The thumb turns Curva × 60 degrees about x and 28 + 18 × Abre
            // degrees inward. Fingers turn Curva × 100 degrees and spread by (i − 2.5) × 7 × Abre:
            // −10.5, −3.5, 3.5 and 10.5 degrees when fully open.
            l.Curva[i] = Mathf.Lerp(l.Curva[i], alvoDedos[i], Mathf.Clamp01(dt * 16f));
            if (l.Dedos[i] == null) continue;
            float mola = l.Estado == EstadoMao.Guardada ? MolaDasMaos.Dedo(l.Esquerda, i) : 0f;
            if (i == 0)
                l.Dedos[0].localRotation = Quaternion.Euler(l.Curva[0] * 60f + mola * 0.6f, (l.Esquerda ? 1f : -1f) * (28f + 18f * l.Abre), 0f);
            else
            {
                float leque = (i - 2.5f) * 7f * l.Abre * S;
                l.Dedos[i].localRotation = Quaternion.Euler(l.Curva[i] * 100f + mola, leque, 0f);
            }
        }

        // Cores: o traje na mão, o tipo na pulseira; a mão de choque carregada pisca.
        var traje = _corTraje;
        var sombra = _sombraTraje;
        var anel = CorDoAnel(l.Esquerda, l.Tipo);
        // A charged right Choque hand blends its ring toward white with 0.5 + 0.5 sin(18t), which
        // changes every frame and so retints the band every frame.
        if (!l.Esquerda && l.Tipo == TipoMao.Choque && l.Carga > 0f)
        {
            float pisca = 0.5f + 0.5f * Mathf.Sin(_relogio * 18f);
            anel = Color.Lerp(CorTipo(TipoMao.Choque), Color.white, pisca);
        }
        traje.a = 1f; sombra.a = 1f; anel.a = 1f;
        if (anel != l.CorPulseira && l.Pulseira != null)
        {
            l.CorPulseira = anel;
            // The band is tinted 1.25 times brighter; channels above 1 clamp when converted to
            // Color32.
            Tingir(l.Pulseira, l.PulseiraLuz, anel * EscalaVista);
        }
        if (l.Lancador != null) l.Lancador.Colorir(_corTraje, _sombraTraje, anel);
        anel = _sombraTraje * 1.15f;
        anel.a = 1f;
        // Suit tints are rewritten only when the suit colour changes; Coloridas holds the
        // code-hand pieces, and a loaded model is recoloured by its own call.
        if (traje != l.CorAtual)
        {
            l.CorAtual = traje;
            if (l.M != null) l.M.Colorir(traje, sombra);
            foreach (var (m, luz) in l.Coloridas)
            {
                var cs = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32>(luz.Length);
                for (int i = 0; i < luz.Length; i++) { var x = Color.Lerp(sombra, traje, luz[i]); x.a = 1f; cs[i] = x; }
                m.colors32 = cs;
            }
        }
        if (anel != l.CorAnel) { l.CorAnel = anel; Formas.Recolorir(l.Anel, anel); }
        // Barrel, band and cable are repainted only on a suit change; CoresDoCabo with 18 and 6
        // matches the 19 × 6 vertices built in CriarCabo.
        if (_corTraje != l.CorCabo)
        {
            l.CorCabo = _corTraje;
            if (l.Tubo != null) TingirSombra(l.Tubo, l.TuboLuz, _corTraje, _sombraTraje);
            if (l.Faixa != null) TingirSombra(l.Faixa, l.FaixaLuz, _sombraTraje * 1.1f, _sombraTraje * 0.6f);
            if (l.CaboMalha != null)
                l.CaboMalha.colors32 = CoresDoCabo(_corTraje, _sombraTraje, 18, 6);
        }
    }

    // A parte clara leva a cor, a escura a sombra.
    static void TingirSombra(Mesh m, float[] luz, Color cor, Color sombra)
    {
        // Does nothing without a mesh or light array. Lit vertices get the colour raised by 8% and
        // dark ones the shade; alpha is forced to 1.
        if (m == null || luz == null) return;
        var cs = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32>(luz.Length);
        for (int i = 0; i < luz.Length; i++) { var x = Color.Lerp(sombra, cor * 1.08f, luz[i]); x.a = 1f; cs[i] = x; }
        m.colors32 = cs;
    }

    // Cores do cabo: anéis da cor do traje, a cada 6 um da sombra, com a luz caindo em volta.
    public static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32> CoresDoCabo(Color traje, Color sombra, int N, int S)
    {
        // Builds (N + 1) × S colours. Every sixth ring takes the shade whatever S is, and the
        // per-side light follows the same cosine falloff as CriarCabo.
        var cs = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32>((N + 1) * S);
        for (int i = 0; i <= N; i++)
            for (int k = 0; k < S; k++)
            {
                float luz = 0.55f + 0.45f * Mathf.Max(0f, Mathf.Cos(k * Mathf.PI * 2f / S));
                var cor = (i % 6 == 0 ? sombra : traje) * luz;
                cor.a = 1f;
                cs[i * S + k] = cor;
            }
        return cs;
    }

    // Cabo da ponta do lançador até a mão: cai um pouco e ondula enquanto a mão voa.
    static void Cabo(Lado l)
    {
        // Stowed hands hide their cable and skip the rebuild.
        if (l.Estado == EstadoMao.Guardada || l.CaboMalha == null)
        {
            if (l.Cabo != null && l.Cabo.activeSelf) l.Cabo.SetActive(false);
            return;
        }
        if (!l.Cabo.activeSelf) l.Cabo.SetActive(true);
        // The cable runs from the launcher tip to a point 0.01 behind the hand's origin.
        var a = l.Ponta.position; var b = l.Mao.TransformPoint(new Vector3(0, 0, -0.01f));
        float dist = (b - a).magnitude;
        const int kN = 18;
        // Sag is 0.008 while attached. While returning it is min(0.3, 0.08 × dist), e.g. 0.16 at 2
        // units; while flying it is min(0.12, 0.03 × dist), e.g. 0.12 at 5 units.
        float caim = l.Estado == EstadoMao.Presa ? 0.008f
            : l.Estado == EstadoMao.Voltando ? Mathf.Min(0.3f, dist * 0.08f)
            : Mathf.Min(0.12f, dist * 0.03f);
        float fol = l.Estado == EstadoMao.Indo ? 0.03f : l.Estado == EstadoMao.Voltando ? 0.02f : 0f;
        var eixo = Vector3.Cross((dist > 1e-4f ? (b - a) / dist : Vector3.forward), Vector3.up);
        if (eixo.sqrMagnitude < 1e-4f) eixo = Vector3.right; eixo.Normalize();
        for (int i = 0; i <= kN; i++)
        {
            float t = (float)i / kN;
            // 4t(1 − t) is 0 at both ends and 1 in the middle, so the midpoint sags by exactly
            // caim. A sideways wave along eixo travels with the clock and also vanishes at the
            // ends.
            _pts[i] = Vector3.Lerp(a, b, t) + Vector3.down * ((caim * 4f) * t * (1f - t)) + eixo * (fol * Mathf.Sin(t * 14f - _relogio * 34f) * t * (1f - t) * 4f);
        }
        // Tubo de 6 lados em volta da curva.
        const int kS = 6; float r = 0.012f;
        var malha = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>((kN + 1) * kS);
        for (int i = 0; i <= kN; i++)
        {
            // The tangent is the forward difference, and the backward one at the last point.
            var T = (i < kN ? _pts[i + 1] - _pts[i] : _pts[i] - _pts[i - 1]).normalized;
            // Each ring is laid in the plane spanned by u (tangent × up, or world right for a
            // vertical tangent) and v (tangent × u), at radius 0.012.
            var u = Vector3.Cross(T, Vector3.up); if (u.sqrMagnitude < 1e-4f) u = Vector3.right; u.Normalize();
            var v = Vector3.Cross(T, u).normalized;
            for (int k = 0; k < kS; k++)
            {
                float aa = k * Mathf.PI * 2f / kS;
                malha[i * kS + k] = _pts[i] + (u * Mathf.Cos(aa) + v * Mathf.Sin(aa)) * r;
            }
        }
        // Bounds are recalculated so culling follows the moved cable.
        l.CaboMalha.vertices = malha; l.CaboMalha.RecalculateBounds();
    }

    // Escreve o estado das mãos e do corpo em 16 bytes para a rede.
    public static bool Escrever(byte[] b)
    {
        // Writes nothing and returns false unless the hands are active, both exist and the buffer
        // holds at least RedeGarra.Tamanho bytes.
        if (!Ativa || (_e.Mao == null) || (_d.Mao == null) || b == null || b.Length < RedeGarra.Tamanho) return false;
        // States map to 0 Guardada, 1 Indo, 2 Presa and 3 Voltando.
        static int Est(Lado l) => l.Estado == EstadoMao.Guardada ? 0 : l.Estado == EstadoMao.Indo ? 1 : l.Estado == EstadoMao.Presa ? 2 : 3;
        b[0] = RedeGarra.Marca;
        // Bits 0–1 hold the left state, 2–3 the right state, 4–5 the low two bits of the right
        // type, and bit 6 the charge. Example: left Presa, right Indo, type value 2, charged gives
        // 2 | 4 | 32 | 64 = 102.
        b[1] = (byte)(Est(_e) | Est(_d) << 2 | ((int)_d.Tipo & 3) << 4 | (_d.Carga > 0f ? 0x40 : 0));
        // Positions start at offsets 2 and 8, which leaves six bytes for each before the body
        // bytes at 14 and 15.
        RedeGarra.PorPos(b, 2, _e.Mao.position);
        RedeGarra.PorPos(b, 8, _d.Mao.position);
        b[14] = (byte)Corpo.Estado;
        // Corpo.H × 50 is rounded, clamped to ±127 and stored as a signed byte: H = 1.3 gives 65,
        // and H = 3 saturates at 127.
        b[15] = (byte)(sbyte)Mathf.Clamp(Mathf.RoundToInt(Corpo.H * 50f), -127, 127);
        return true;
    }

    // Solta as cordas e guarda as duas mãos.
    public static void LargarTudo()
    {
        // Ropes are released for both hands even when stowed, and hands out of the launcher are
        // stowed silently; carried plugs are kept.
        foreach (var l in new[] { _e, _d })
        {
            if (l.Corda != null) { Corpo.Largar(l.Corda); l.Corda = null; }
            if (l.Mao != null && l.Estado != EstadoMao.Guardada) Guardar(l, false);
        }
    }

    public static void Esconder()
    {
        // Only hides roots, the camera and HUD pieces; hand state and Ativa stay as they are.
        if (_vm != null && _vm.activeSelf) _vm.SetActive(false);
        if (_mundo != null && _mundo.activeSelf) _mundo.SetActive(false);
        if (_cam != null && _cam.enabled) _cam.enabled = false;
        Mira.Esconder();
        Missoes.Esconder();
        MapaPista.Esconder();
    }

    public static void Soltar()
    {
        // Full teardown: hands stowed before hiding, body and sound loops released, the flag
        // cleared and track collisions switched off.
        LargarTudo();
        Esconder();
        Corpo.Soltar();
        Sons.PararLacos();
        Ativa = false;
        Pista.Atual?.Colisoes(false);
    }

    public static string Resumo()
    {
        // One line for the console covering both hands, the right type, body, last hit, sounds and
        // track; numbers use invariant formatting.
        string L(Lado l) => l.Estado + (l.Alvo != null ? "(" + l.Alvo.Nome + ")" : "") + (l.Carga > 0f ? " carga=" + l.Carga.ToString("0.0", Ci) : "") + (l.Plugue ? " +plugue" : "");
        return "garra=" + Ativa + " E=" + L(_e) + " D=" + L(_d) + "/" + NomeTipo(_d.Tipo) + " corpo=" + Corpo.Resumo() + " acerto=" + UltimoAcerto + " sons=" + Sons.Tocados + "(" + Sons.Ultimo + ")" + (Pista.Atual != null ? " pista[" + Pista.Atual.Resumo() + "]" : " sem pista");
    }
}
