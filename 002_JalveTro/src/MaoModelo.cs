using System;
using UnityEngine;

namespace JalveTro;

// Uma mão: palma, punho e 4 dedos em 3 gomos cada, com o polegar em 2 gomos a parte
// (15 juntas). Se o modelo do Blender carrega, a mão vem dele; se não, é montada por
// código.
internal sealed class MaoModelo
{
    /// <summary>
    /// Thumb segments sit at 0 and 1, and index 2 stays null. Finger d (1 to 4) uses indices d*3,
    /// d*3+1 and d*3+2, from the palm outward.
    /// </summary>
    public readonly Transform[] Juntas = new Transform[15];
    public Transform Raiz;
    public bool Esquerda;
    public bool DoBlender => _inst != null;
    private readonly System.Collections.Generic.List<(Mesh m, float[] freio)> _coloridas = new();
    private readonly System.Collections.Generic.List<GameObject> _pecas = new();
    public readonly float[] Curva = new float[5];
    public float Abre = 0.5f;
    /// <summary>
    /// The red channel of -1 never equals a caller's colour, so the first Colorir always writes
    /// colours.
    /// </summary>
    private Color _cor = new Color(-1, 0, 0), _sombra;
    private ModeloBlender.Instancia _inst;
    private Quaternion[] _descanso;            // pose de repouso das juntas do modelo
    public float[] LequeFixo;                  // leque fixo por dedo — sobrepõe o Abre

    // Os dados, em metros. Cada dedo é declarado com o seu comprimento TOTAL, dividido em
    // 3 gomos de 42/33/25 % dele — o gomo junto à palma o mais comprido.
    private static readonly float[] Xs = { -0.039f, -0.013f, 0.013f, 0.039f };
    private static readonly float[] Comp = { 0.074f, 0.082f, 0.077f, 0.062f };
    private static readonly float[] Raio = { 0.0158f, 0.0164f, 0.0156f, 0.0138f };
    private static readonly float[] Fatia = { 0.42f, 0.33f, 0.25f };
    private static readonly float[] Polegar = { 0.038f, 0.032f };
    // O nome das juntas no modelo: dois gomos do polegar e três por dedo.
    private static readonly string[] NomesJuntas =
        { "p_0", "p_1", null, "d1_0", "d1_1", "d1_2", "d2_0", "d2_1", "d2_2", "d3_0", "d3_1", "d3_2", "d4_0", "d4_1", "d4_2" };

    // O leque medido, em graus, por dedo.
    public static readonly float[] LequeDoScanner = { -12f, -16f, -5f, 6f, 18f };

    public MaoModelo() { }

    public static readonly float[] Aberta = { 0.05f, 0.03f, 0.03f, 0.05f, 0.08f };
    public static readonly float[] Relaxada = { 0.18f, 0.2f, 0.26f, 0.32f, 0.38f };
    public static readonly float[] Punho = { 0.65f, 1.0f, 1.0f, 1.0f, 1.0f };
    /// <summary>
    /// A negative thumb value turns into abduction in Posar. At -0.25, flex is 0 and abd is 1, so
    /// the thumb stands out sideways.
    /// </summary>
    public static readonly float[] Joinha = { -0.25f, 1.0f, 1.0f, 1.0f, 1.0f };
    public static readonly float[] Apontar = { 0.7f, 0f, 1f, 1f, 1f };  // Curva[0] é o polegar

    private static MaoModelo DoModelo(ModeloBlender mb, string nome, Transform pai, bool esquerda,
        int camada, Material mat, Material contorno, float casca)
    {
        var inst = mb.Instanciar(nome, pai, esquerda, mat, contorno, casca, separarEstado: false);
        var m = new MaoModelo { Esquerda = esquerda, Raiz = inst.Raiz, _inst = inst };
        for (int i = 0; i < NomesJuntas.Length; i++)
            if (NomesJuntas[i] != null)
            {
                // If any joint is missing, the whole instance is destroyed and null is returned,
                // so Criar builds the code hand instead.
                if (!inst.Juntas.TryGetValue(NomesJuntas[i], out var j))
                {
                    Espaco.Destruir(inst.Raiz.gameObject);   // modelo velho — mão por código
                    Plugin.Registro.LogWarning("[fp] mão do Blender sem a junta " + NomesJuntas[i]);
                    return null;
                }
                m.Juntas[i] = j;
            }
        // A pose de repouso: cada junta de base dos dedos começa na rotação que o modelo
        // lhe marcou.
        m._descanso = new Quaternion[5];
        // Only fingers 1 to 4 get a rest pose. Entry 0 stays at its default because the thumb
        // never reads _descanso.
        for (int d = 1; d <= 4; d++) m._descanso[d] = m.Juntas[d * 3].localRotation;
        m.PorCamada(camada);
        // A dt of 1 snaps straight to the pose, so the hand does not blend in from all-zero
        // curves.
        m.Posar(Relaxada, 0f, 1f);
        return m;
    }

    public static MaoModelo Criar(string nome, Transform pai, bool esquerda, int camada,
        Material mat, Material contorno, float casca, bool leve, string modelo = "mao")
    {
        // A named model that fails to load falls back to the default "mao" model.
        var mb = ModeloBlender.Carregar(modelo) ?? ModeloBlender.Carregar("mao");  // cada um pode trazer as suas
        if (mb != null)
            try { var m0 = DoModelo(mb, nome, pai, esquerda, camada, mat, contorno, casca); if (m0 != null) return m0; }
            catch (Exception e)
            { Plugin.Registro.LogWarning("[fp] mão do Blender: " + e.Message + " (fica a mão de código)"); }

        var m = new MaoModelo { Esquerda = esquerda };
        // The sign mirrors both the X offsets and the yaw angles for the left hand.
        float s = esquerda ? -1f : 1f;
        var raiz = Espaco.Objeto(nome, pai);
        m.Raiz = raiz.transform;

        // Detalhe ADAPTATIVO: a versão leve gasta menos gomos.
        int a = leve ? 16 : 22, u = leve ? 8 : 12, an = leve ? 10 : 14, ts = leve ? 6 : 8;

        var palma = new Maos.MalhaDeGomos();
        palma.Gomo(new Vector3(0, 0f, 0.05f), new Vector3(0.058f, 0.029f, 0.056f), a, u, 1);        // carpo
        palma.Gomo(new Vector3(-0.027f, -0.006f, 0.032f), new Vector3(0.033f, 0.025f, 0.037f), a, u, 1);  // polpa do polegar
        palma.Gomo(new Vector3(0, 0.003f, 0.092f), new Vector3(0.056f, 0.025f, 0.023f), a, u, 1);  // pé dos dedos
        m.Peca(palma, m.Raiz, nome + "_palma", esquerda, mat, contorno, casca, 1f);

        var punho = new Maos.MalhaDeGomos();
        punho.Gomo(new Vector3(0, -0.001f, -0.006f), new Vector3(0.050f, 0.036f, 0.024f), a, u, 1);
        m.Peca(punho, m.Raiz, nome + "_punho", esquerda, mat, contorno, casca, 0.6f);   // na sombra

        // Os quatro dedos: 3 gomos cada.
        for (int i = 0; i < 4; i++)
        {
            var raízA = m.Raiz;
            Vector3 junta = new Vector3(Xs[i] * s, 0.003f, 0.096f);     // o dedo nasce no pé dos dedos
            for (int g = 0; g < 3; g++)
            {
                var ju = Espaco.Objeto("dedo" + (i + 1) + "_" + g, raízA);
                ju.transform.localPosition = junta;
                // Comp[1] = 0.082 gives segments of about 0.0344, 0.0271 and 0.0205 m.
                float fim = Comp[i] * Fatia[g];
                // The radius shrinks by 7% of the base per segment: r, 0.93r, 0.86r.
                float r = Raio[i] * (1f - 0.07f * g);
                var pe = new Maos.MalhaDeGomos();
                // Each shape reaches r*0.55 past both ends of its segment, so neighbouring
                // segments overlap at the joint.
                pe.Gomo(new Vector3(0, 0, fim * 0.5f), new Vector3(r, r * 1.04f, fim * 0.5f + r * 0.55f), an, ts, 1);
                m.Peca(pe, ju.transform, nome + "_d" + (i + 1) + g, esquerda, mat, contorno, casca, 1f);
                m.Juntas[(i + 1) * 3 + g] = ju.transform;
                raízA = ju.transform;
                // The next joint is placed at the tip of this one, in this joint's local space.
                junta = new Vector3(0, 0, fim);
            }
        }

        // O polegar que nasce a meio da palma e abre para o lado, oposto aos outros
        var raízP = m.Raiz;
        Vector3 jp = new Vector3(s * -0.047f, -0.008f, 0.030f);
        for (int g = 0; g < 2; g++)
        {
            var ju = Espaco.Objeto("polegar_" + g, raízP);
            ju.transform.localPosition = jp;
            float fim = Polegar[g];
            float r = g == 0 ? 0.0196f : 0.0176f;
            var pe = new Maos.MalhaDeGomos();
            pe.Gomo(new Vector3(0, 0, fim * 0.5f), new Vector3(r, r * 0.95f, fim * 0.5f + r * 0.55f), an, ts, 1);
            m.Peca(pe, ju.transform, nome + "_p" + g, esquerda, mat, contorno, casca, 1f);
            m.Juntas[g] = ju.transform;
            raízP = ju.transform;
            jp = new Vector3(0, 0, fim);
        }

        m.PorCamada(camada);
        m.Posar(Relaxada, 0f, 1f);
        return m;
    }

    private void Peca(Maos.MalhaDeGomos b, Transform pai, string nome, bool espelha, Material mat,
        Material contorno, float casca, float escuro)
    {
        var o = Espaco.Objeto(nome, pai);
        var mesh = b.Malha("JalveTro_" + nome, espelha);
        var fr = b.L.ToArray();
        // The factor scales each vertex's blend toward the shade colour. The wrist uses 0.6, so it
        // sits darker.
        if (escuro != 1f)
            for (int i = 0; i < fr.Length; i++) fr[i] = fr[i] * escuro;
        _coloridas.Add((mesh, fr));
        o.AddComponent<MeshFilter>().sharedMesh = mesh;
        var mr = o.AddComponent<MeshRenderer>();
        mr.sharedMaterial = mat;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;
        _pecas.Add(o);
        // Without an outline material, no outline shell is built.
        if (contorno == null) return;
        var c = Espaco.Objeto("contorno", o.transform);
        c.AddComponent<MeshFilter>().sharedMesh = b.Casca("JalveTro_" + nome + "_contorno", espelha, casca);
        var mrc = c.AddComponent<MeshRenderer>();
        mrc.sharedMaterial = contorno;
        mrc.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mrc.receiveShadows = false;
        _pecas.Add(c);
    }

    private int _camada = -1;
    public void PorCamada(int camada)
    {
        // Starting from -1 makes sure the first call always applies the layer.
        if (_camada == camada) return;   // só muda a layer quando muda — e não a cada fotograma
        _camada = camada;
        if (_inst != null) { _inst.PorCamada(camada); return; }
        Raiz.gameObject.layer = camada;
        foreach (var o in _pecas) o.layer = camada;
    }

    public void Colorir(Color cor, Color sombra)
    {
        if (cor == _cor && sombra == _sombra) return;
        _cor = cor; _sombra = sombra;
        // The Blender hand colours itself. Only the code hand uses the stored factors below.
        if (_inst != null) { _inst.Colorir(cor, sombra, Color.white); return; }
        float cr = cor.r, cg = cor.g, cb = cor.b, sr = sombra.r, sg = sombra.g, sb = sombra.b;
        foreach (var (mesh, fr) in _coloridas)
        {
            var cs = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32>(fr.Length);
            for (int i = 0; i < fr.Length; i++)
            {
                float f = fr[i];
                // Each channel is sombra + (cor - sombra) * f, so f = 0 gives the shade colour and
                // f = 1 gives the full colour.
                cs[i] = new Color32(Byte(sr + (cr - sr) * f), Byte(sg + (cg - sg) * f),
                                    Byte(sb + (cb - sb) * f), 255);
            }
            mesh.colors32 = cs;
        }
    }

    /// <summary>
    /// Values are clamped to 0..1 and rounded, so 0.5 becomes 128.
    /// </summary>
    private static byte Byte(float v) => v <= 0 ? (byte)0 : v >= 1 ? (byte)255 : (byte)(v * 255 + 0.5f);

    public void Posar(float[] curva, float onda, float dt)
    {
        // A curva segue o alvo a liso; dt >= 1 salta direto para ele.
        float k = dt >= 1f ? 1f : Mathf.Clamp01(dt * 16f);
        // A abertura do leque vem da média dos quatro dedos (sem o polegar).
        float media = (curva[1] + curva[2] + curva[3] + curva[4]) * 0.25f;
        // If the finger average is 0.25, the target is 0.6. At 0.625 or above (a fist), the target
        // is 0.
        Abre += (Mathf.Clamp01(1f - media * 1.6f) - Abre) * k;
        float s = Esquerda ? -1f : 1f;
        for (int i = 0; i < 5; i++)
        {
            Curva[i] += (curva[i] - Curva[i]) * k;
            float v = Curva[i];
            // When onda is 0, the spring lookup is skipped entirely.
            float f = onda != 0f ? MolaDasMaos.Dedo(Esquerda, i) * onda : 0f;

            if (i == 0)
            {
                float flex = v > 0 ? v : 0;
                float abd = Mathf.Clamp01(-v * 4);
                // A fixed thumb fan applies only to the Blender hand and needs LequeFixo to hold
                // five entries.
                float yaw = LequeFixo != null && _descanso != null
                    ? (-40f + LequeFixo[0]) * s
                    : -s * (34 + 12 * Abre - 60 * flex + 46 * abd);
                Juntas[0].localRotation = Quaternion.Euler(flex * 55 - 8 * abd + f * 0.5f, yaw, 0);
                Juntas[1].localRotation = Quaternion.Euler(flex * 60 + f * 0.3f, 0, 0);
                continue;
            }

            if (_descanso != null)
            {
                // O leque fixo tem precedência sobre o Abre
                float yaw = LequeFixo != null ? LequeFixo[i] * s : (i - 2.5f) * 5f * (Abre - 0.45f) * s;
                Juntas[i * 3].localRotation = _descanso[i] * Quaternion.Euler(v * 78 + f, yaw, 0);
            }
            else
            {
                // a mão de código: o leque abre com o Abre
                float yaw = (i - 2.5f) * 7 * Abre * s;
                Juntas[i * 3].localRotation = Quaternion.Euler(v * 78 + f, yaw, 0);
            }
            Juntas[i * 3 + 1].localRotation = Quaternion.Euler(v * 95 + f * 0.6f, 0, 0);
            Juntas[i * 3 + 2].localRotation = Quaternion.Euler(v * 62 + f * 0.4f, 0, 0);
        }
    }
}
