using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace JalveTro;

/// <summary>Malha low-poly da galinha do tripulante: corpo de revolução do perfil (polido por
/// Catmull-Rom) com visor e mochila, perna em duas peças (coxa e canela) e o morto cortado
/// na cintura com o osso à mostra. Cada malha guarda parte, luz e brilho por vértice, e
/// `Cores` pinta tudo a cada quadro com as cores do traje.</summary>
internal static class MoldeTripulante
{
    // altura do corte: o morto termina aqui e a peça de cima começa aqui
    public const float Corte = 0.420f;
    // Perfil de revolução y → raio, da base (fechada) ao topo da cabeça (fechado).
    public static readonly (float y, float r)[] Perfil =
    {
        (0.17f, 0.000f), (0.17f, 0.170f), (0.18f, 0.230f),
        (0.21f, 0.265f), (0.27f, 0.280f),
        (0.56f, 0.285f), (0.64f, 0.272f), (0.71f, 0.240f), (0.765f, 0.190f), (0.80f, 0.120f), (0.82f, 0f),
    };

    public static Mesh Cima;             // parte do corpo acima do Corte, com visor e mochila
    public static Mesh ContornoCima;
    public static int[] ParteCima;
    public static float[] LuzCima;
    public static float[] BrilhoCima;
    public static Mesh Corpo;            // corpo inteiro, incl. mochila
    public static Mesh Coxa;
    public static Mesh Canela;
    public static Mesh Morto;            // corpo cortado no Corte, com o osso e as pernas
    public static Mesh ContornoCorpo;
    public static Mesh ContornoCoxa;
    public static Mesh ContornoCanela;
    public static Mesh ContornoMorto;
    public static int[] ParteCorpo;     // 0: corpo 1: sombra (costas, mochila) 2: visor
    public static int[] ParteCoxa;
    public static int[] ParteCanela;
    public static int[] ParteMorto;     // 0: corpo 1: sombra 4: carne do corte 5: osso
    // luz/brilho por vértice: fixados ao criar a malha e reaproveitados a cada quadro da
    // pintura do traje
    public static float[] LuzCorpo, LuzCoxa, LuzCanela, LuzMorto;
    public static float[] BrilhoCorpo, BrilhoCoxa, BrilhoCanela, BrilhoMorto;

    public const float Quadril = 0.213f;
    public const float QuadrilX = 0.115f;  // semi-distância do quadril
    public const float CoxaL = 0.085f;
    public const float CanelaL = 0.128f;

    private static bool _feito;

    /// <summary>Raio do perfil na altura y, por interpolação linear entre os nós.</summary>
    private static float RaioEm((float y, float r)[] p, float y)
    {
        // Zero-height segments such as the flat base and top are skipped, which avoids a division
        // by zero.
        for (var i = 0; i + 1 < p.Length; i++)
            if (y >= p[i].y && y <= p[i + 1].y && p[i + 1].y > p[i].y)
                return p[i].r + (p[i + 1].r - p[i].r)
                    * (y - p[i].y) / (p[i + 1].y - p[i].y);
        // This is reached when no rising segment contains y, e.g. y below 0.17 or above 0.82.
        return 0.284f;
    }

    public static void PrepararCima()
    {
        // Preparar runs first so the shared meshes exist. Cima's triangles are added after
        // Preparar has logged its count.
        if (Cima != null) return;
        Preparar();
        var tronco = new M();
        var liso = PerfilLiso(Perfil, 2);
        float RaioCorte = RaioEm(liso, Corte);
        // tampa do corte
        Torno(tronco, new[] { (Corte, 0f), (Corte, RaioCorte) }, 24, 0, -Corte, 0, (_, _) => 4);
        var LaterCima = new List<(float y, float r)> { (Corte, RaioCorte) };
        // The 0.005 margin stops a smoothed point lying almost on the cut from forming a
        // near-zero-height ring above the cut ring.
        foreach (var ponto in liso) if (ponto.y > Corte + 0.005f) LaterCima.Add(ponto);
        // cos(th) < −0.25 marks the back side (z < 0), beyond about 104° from the front, as part
        // 1.
        Torno(tronco, LaterCima.ToArray(), 24, 0, -Corte, 0, (y, th) => MathF.Cos(th) < -0.25f ? 1 : 0);
        Elipsoide(tronco, new Vector3(0f, 0.588f - Corte, 0.204f), new Vector3(0.192f, 0.11f, 0.094f), 20, 12,
            _ => 2, BrilhoVisor);
        Gomo(tronco, new Vector3(0f, 0.53f - Corte, -0.25f), new Vector3(0.175f, 0.1f, 0.095f), 0.42f, 16, 8, 1);

        Cima = Fazer(tronco, "JalveTro_TripCima");
        ContornoCima = Contorno(tronco, 0.016f, "JalveTro_TripCimaContorno");
        // The Parte, Luz and Brilho arrays follow the mesh vertex order one to one.
        ParteCima = tronco.P.ToArray();
        LuzCima = Luz(tronco);
        BrilhoCima = Brilho(tronco, 0.42f);
    }
    public static Mesh Perna => Coxa;
    public static Mesh ContornoPerna => ContornoCoxa;
    public static int Triangulos { get; private set; }

    /// <summary>Cada segmento longitudinal do perfil vira uma Catmull-Rom com n pontos; o
    /// primeiro segmento (a base) fica reto.</summary>
    private static (float y, float r)[] PerfilLiso((float y, float r)[] p, int n)
    {
        var saida = new List<(float y, float r)>();
        for (int i = 0; i + 1 < p.Length; i++)
        {
            (float y, float r) ant = p[Math.Max(0, i - 1)], ini = p[i], fim = p[i + 1],
                               pos = p[Math.Min(p.Length - 1, i + 2)];
            for (int k = 0; k < n; k++)
            {
                // t stops at (n−1)/n, so each segment leaves out its end point, which is the next
                // segment's start. The final node is appended after the loop. With n = 2 and 11
                // nodes this gives 10×2+1 = 21 levels.
                float t = (float)k / n, t2 = t * t, t3 = t2 * t;
                float Cr(float a, float b, float c, float d) => 0.5f * (2 * b
                    + (-a + c) * t + (2 * a - 5 * b + 4 * c - d) * t2
                    + (-a + 3 * b - 3 * c + d) * t3);
                // o raio nunca é negativo
                saida.Add((i == 0 ? ini.y + (fim.y - ini.y) * t : Cr(ant.y, ini.y, fim.y, pos.y),
                           i == 0 ? ini.r + (fim.r - ini.r) * t : Math.Max(0, Cr(ant.r, ini.r, fim.r, pos.r))));
            }
        }
        saida.Add(p[p.Length - 1]);
        return saida.ToArray();
    }

    /// <summary>Torno: anel de vértices por nível do perfil, tira de triângulos entre os anéis.
    /// `parte(y, th)` diz de que tecido é cada vértice.</summary>
    private static void Torno(M m, (float y, float r)[] perfil, int seg, float cx, float cy, float cz,
                              Func<float, float, int> parte)
    {
        int inicio = m.V.Count;
        for (int i = 0; i < perfil.Length; i++)
        {
            var (y, r) = perfil[i];
            // tangente ao perfil (dy, dr) → normal no plano (r, y); sem tangente o primeiro
            // nível aponta para baixo e os outros para cima
            var (ya, ra) = perfil[Math.Max(0, i - 1)];
            var (yb, rb) = perfil[Math.Min(perfil.Length - 1, i + 1)];
            // (dy, −dr) is perpendicular to the profile tangent and points outward while the
            // profile climbs. Inner levels use both neighbours, and end levels use themselves as
            // one neighbour.
            float nr = yb - ya, ni = -(rb - ra);
            float tam = MathF.Sqrt(nr * nr + ni * ni);
            if (tam < 1e-6f) { nr = 0; ni = i == 0 ? -1 : 1; }
            else { nr /= tam; ni /= tam; }
            // j runs up to seg inclusive, so the seam vertex is duplicated and each ring has seg+1
            // vertices, matching `por` below.
            for (int j = 0; j <= seg; j++)
            {
                float a = j * MathF.PI * 2 / seg;
                float si = MathF.Sin(a), co = MathF.Cos(a);
                var V = new Vector3(cx + r * si, cy + y, cz + r * 0.88f * co);
                // Positions squash z by 0.88, so the normals divide z by 0.88 to stay
                // perpendicular. M.Add renormalises them.
                var N = new Vector3(nr * si, ni, nr * co / 0.88f);
                m.Add(V, N, parte(y, a));
            }
        }
        int por = seg + 1;
        for (int i = 0; i + 1 < perfil.Length; i++)
            for (int j = 0; j < seg; j++)
            {
                int a = inicio + i * por + j, b = a + 1, c = a + por, d = c + 1;
                m.Tri(a, b, c); m.Tri(b, d, c);
            }
    }

    /// <summary>Elipsoide inteira (o visor e as pontas do osso).</summary>
    private static void Elipsoide(M m, Vector3 c, Vector3 r, int seg, int an, Func<Vector3, int> parte,
                                  Func<Vector3, float>? brilho = null)
    {
        int inicio = m.V.Count;
        for (int i = 0; i <= an; i++)
        {
            // Rows run from the bottom pole to the top. The first and last rows collapse to one
            // point and give zero-area triangles there.
            float p2 = -MathF.PI / 2 + MathF.PI * i / an;
            for (int j = 0; j <= seg; j++)
            {
                float a = j * MathF.PI * 2 / seg;
                var u = new Vector3(MathF.Cos(p2) * MathF.Sin(a), MathF.Sin(p2), MathF.Cos(p2) * MathF.Cos(a));
                // u/r is the ellipsoid gradient direction. Without a brilho function the vertex
                // gets −1, meaning its shine is computed later.
                m.Add(new Vector3(c.x + u.x * r.x, c.y + u.y * r.y, c.z + u.z * r.z),
                      new Vector3(u.x / r.x, u.y / r.y, u.z / r.z), parte(u), brilho?.Invoke(u) ?? -1f);
            }
        }
        int por = seg + 1;
        for (int i = 0; i < an; i++)
            for (int j = 0; j < seg; j++)
            {
                int a = inicio + i * por + j, b = a + 1, c2 = a + por, d = c2 + 1;
                m.Tri(a, b, c2); m.Tri(b, d, c2);
            }
    }

    /// <summary>Superelipsóide (gomo): cada componente da esfera unitária é elevada a `exp`,
    /// o que deixa a peça mais quadrada quanto menor o expoente.</summary>
    public static void Gomo(M m, Vector3 c, Vector3 r, float exp, int seg, int an, int parte)
    {
        // The sign is handled separately because Pow of a negative base with a fractional exponent
        // yields NaN. With exp 0.72, 0.5 becomes about 0.61, which pushes points toward the box
        // corners.
        float S(float v) => MathF.Sign(v) * MathF.Pow(MathF.Abs(v), exp);
        int inicio = m.V.Count;
        for (int i = 0; i <= an; i++)
        {
            float p2 = -MathF.PI / 2 + MathF.PI * i / an;
            float cp = MathF.Cos(p2), sp = MathF.Sin(p2);
            for (int j = 0; j <= seg; j++)
            {
                float a = j * MathF.PI * 2 / seg;
                float ca = MathF.Cos(a), sa = MathF.Sin(a);
                var u = new Vector3(S(cp) * S(sa), S(sp), S(cp) * S(ca));
                // Normals come from the unwarped sphere direction, scaled as for an ellipsoid.
                var n = new Vector3(cp * sa / r.x, sp / r.y, cp * ca / r.z);
                m.Add(new Vector3(c.x + u.x * r.x, c.y + u.y * r.y, c.z + u.z * r.z), n, parte);
            }
        }
        int por = seg + 1;
        for (int i = 0; i < an; i++)
            for (int j = 0; j < seg; j++)
            {
                int a = inicio + i * por + j, b = a + 1, c2 = a + por, d = c2 + 1;
                m.Tri(a, b, c2); m.Tri(b, d, c2);
            }
    }

    /// <summary>Peças da perna mecânica, penduradas abaixo da origem `o`.</summary>
    public static void PecaCoxa(M m, Vector3 o, float inflar, int parte)
        => Gomo(m, new Vector3(o.x, o.y - 0.036f, o.z + 0.004f),
            new Vector3(0.088f + inflar, 0.074f + inflar, 0.098f + inflar), 0.72f, 12, 8, parte);

    public static void PecaCanela(M m, Vector3 o, float inflar, int parte)
        => Gomo(m, new Vector3(o.x, o.y - 0.063f, o.z + 0.020f),
            new Vector3(0.091f + inflar, 0.065f + inflar, 0.120f + inflar), 0.60f, 12, 8, parte);

    /// <summary>Mochila atrás do corpo.</summary>
    public static void PecaMochila(M m, float inflar, int parte)
        => Gomo(m, new Vector3(0f, 0.45f, -0.25f),
            new Vector3(0.175f + inflar, 0.17f + inflar, 0.095f + inflar), 0.42f, 16, 8, parte);

    /// <summary>Fecha a malha e soma os triângulos dela.</summary>
    private static Mesh Fazer(M m, string nome)
    {
        // HideAndDontSave keeps the mesh out of the hierarchy, scene saving and asset unloading,
        // so the static references stay valid.
        var me = new Mesh { name = nome, hideFlags = HideFlags.HideAndDontSave, vertices = Espaco.Arr(m.V), normals = Espaco.Arr(m.N), triangles = Espaco.Arr(m.T) };
        me.RecalculateBounds();
        // Triangulos counts every mesh and shell built, including Cima.
        Triangulos += m.T.Count / 3;
        return me;
    }

    /// <summary>Casca do contorno: cada vértice sai `grossura` ao longo da normal média da
    /// sua posição (as costuras andam juntas e a casca não racha) e os triângulos são
    /// virados, para só o lado de dentro aparecer em volta do corpo.</summary>
    private static Mesh Contorno(M m, float grossura, string nome)
    {
        (int, int, int) K(Vector3 v) => ((int)MathF.Round(v.x * 2000f), (int)MathF.Round(v.y * 2000f), (int)MathF.Round(v.z * 2000f));
        // Normals are summed per position rounded to 1/2000. The duplicated seam and pole vertices
        // of Torno, Elipsoide and Gomo therefore share one direction and move out together.
        var soma = new Dictionary<(int, int, int), Vector3>();
        for (int i = 0; i < m.V.Count; i++)
        {
            var k = K(m.V[i]);
            var s = soma.TryGetValue(k, out var achada) ? achada : Vector3.zero;
            var n = m.N[i];
            soma[k] = new Vector3(s.x + n.x, s.y + n.y, s.z + n.z);
        }
        var vertices = new List<Vector3>();
        var triangulos = new List<int>();
        for (int i = 0; i < m.V.Count; i++)
        {
            var n = soma[K(m.V[i])];
            float tam = MathF.Sqrt(n.x * n.x + n.y * n.y + n.z * n.z);
            // Opposite normals at one position can cancel. The vertex then stays almost in place
            // instead of dividing by zero.
            if (tam < 1e-6f) tam = 1f;
            var v = m.V[i];
            vertices.Add(new Vector3(v.x + n.x / tam * grossura, v.y + n.y / tam * grossura, v.z + n.z / tam * grossura));
        }
        for (int i = 0; i < m.T.Count; i += 3)
        {
            // The order 0, 2, 1 reverses each triangle's winding. The shell keeps the source
            // vertex order, so the indices need no remapping.
            triangulos.Add(m.T[i]);
            triangulos.Add(m.T[i + 2]);
            triangulos.Add(m.T[i + 1]);
        }
        var casca = new Mesh { name = nome, hideFlags = HideFlags.HideAndDontSave,
            vertices = Espaco.Arr(vertices), triangles = Espaco.Arr(triangulos) };
        casca.RecalculateBounds();
        Triangulos += triangulos.Count / 3;
        return casca;
    }

    private static Vector3 Norm(Vector3 v)
    {
        float tam = MathF.Sqrt(v.x * v.x + v.y * v.y + v.z * v.z);
        return new Vector3(v.x / tam, v.y / tam, v.z / tam);
    }

    private static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

    /// <summary>Luz por vértice: cosseno da normal com a direção fixa da luz.</summary>
    private static float[] Luz(M m)
    {
        var l = new float[m.V.Count];
        for (int i = 0; i < l.Length; i++)
            l[i] = Math.Clamp(0.42f + 0.62f * Dot(m.N[i], DirLuz), 0f, 1f);
        return l;
    }

    /// <summary>Brilho especular por vértice na direção fixa do brilho. Vértices com brilho
    /// próprio (o visor) passam inteiros.</summary>
    private static float[] Brilho(M m, float forca)
    {
        var b = new float[m.V.Count];
        for (int i = 0; i < b.Length; i++)
        {
            // Vertices with their own value (the visor, including its zero back half) skip the
            // computed highlight.
            if (m.B[i] >= 0) { b[i] = m.B[i]; continue; }
            float c = Math.Max(0f, Dot(m.N[i], DirBrilho));
            // The power of 10 keeps the highlight narrow: c = 0.9 gives 0.35, which times 0.42 is
            // about 0.15.
            b[i] = forca * MathF.Pow(c, 10f);
        }
        return b;
    }

    /// <summary>Reflexos pintados no visor: uma mancha larga e outra menor na frente, mais um
    /// reflexo fraco embaixo. Nada na metade de trás.</summary>
    private static float BrilhoVisor(Vector3 u)
    {
        // u is the unit direction on the visor ellipsoid, so u.z < 0.10 covers the back and sides.
        if (u.z < 0.10f) return 0f;
        float ax = (u.x + 0.22f) / 0.36f, ay = (u.y - 0.45f) / 0.2f;
        float grande = 0.92f * MathF.Exp(-(ax * ax + ay * ay));
        float bx = (u.x - 0.42f) / 0.14f, by = (u.y - 0.38f) / 0.13f;
        float pequeno = 0.7f * MathF.Exp(-(bx * bx + by * by));
        float baixo = u.y < -0.25f ? 0.22f * Math.Clamp((-0.25f - u.y) / 0.5f, 0f, 1f) * u.z : 0f;
        return Math.Clamp(grande + pequeno + baixo, 0f, 1f);
    }

    public static void Preparar()
    {
        // The flag is set before building, and Triangulos resets only here, so the logged count
        // covers this build alone.
        if (_feito) return;
        _feito = true;
        Triangulos = 0;

        var corpo = new M();
        Torno(corpo, PerfilLiso(Perfil, 2), 24, 0, 0, 0, (y, th) => MathF.Cos(th) < -0.25f ? 1 : 0);
        Elipsoide(corpo, new Vector3(0f, 0.588f, 0.204f), new Vector3(0.192f, 0.11f, 0.094f), 20, 12,
            _ => 2, BrilhoVisor);
        PecaMochila(corpo, 0f, 1);
        Corpo = Fazer(corpo, "JalveTro_TripCorpo");
        ContornoCorpo = Contorno(corpo, 0.016f, "JalveTro_TripCorpoContorno");
        ParteCorpo = corpo.P.ToArray();
        LuzCorpo = Luz(corpo);
        BrilhoCorpo = Brilho(corpo, 0.42f);

        var coxa = new M();
        PecaCoxa(coxa, Vector3.zero, 0f, 0);
        Coxa = Fazer(coxa, "JalveTro_TripCoxa");
        ContornoCoxa = Contorno(coxa, 0.014f, "JalveTro_TripCoxaContorno");
        ParteCoxa = coxa.P.ToArray();
        LuzCoxa = Luz(coxa);
        BrilhoCoxa = Brilho(coxa, 0.3f);

        var canela = new M();
        PecaCanela(canela, Vector3.zero, 0f, 0);
        Canela = Fazer(canela, "JalveTro_TripCanela");
        ContornoCanela = Contorno(canela, 0.014f, "JalveTro_TripCanelaContorno");
        ParteCanela = canela.P.ToArray();
        LuzCanela = Luz(canela);
        BrilhoCanela = Brilho(canela, 0.3f);

        // um boneco usa duas pernas: a segunda coxa e canela, com os contornos, entram de novo
        int antesMorto = Triangulos;
        // Triangles for one figure are everything built so far (body, thigh and shin with their
        // shells) plus a second thigh and shin. Each shell has as many triangles as its mesh,
        // hence the ×2. A 12×8 Gomo has 192 triangles, so this adds (192+192)×2 = 768.
        int porBoneco = antesMorto + (coxa.T.Count + canela.T.Count) / 3 * 2;

        // morto: o corpo até o Corte, tampado com a carne, o osso saindo e as pernas
        var morto = new M();
        var perfilMorto = new (float y, float r)[]
        {
            (0.17f, 0f), (0.17f, 0.17f), (0.18f, 0.23f), (0.21f, 0.265f), (0.27f, 0.28f),
            (Corte, 0.284f), (Corte, 0f),
        };
        // The 0.415 threshold sits just under Corte, so the top rim ring and the cap, both at
        // Corte, become flesh.
        Torno(morto, perfilMorto, 24, 0, 0, 0, (y, th) => y > 0.415f ? 4 : MathF.Cos(th) < -0.25f ? 1 : 0);
        var osso = new (float y, float r)[] { (0.4f, 0f), (0.4f, 0.035f), (0.55f, 0.035f), (0.55f, 0f) };
        // The bone runs from 0.4, below the cut, to 0.55, which is 0.13 above it. The knobs at x
        // −0.02 and 0.06 flank its axis at 0.02.
        Torno(morto, osso, 10, 0.02f, 0, 0.02f, (_, _) => 5);
        Elipsoide(morto, new Vector3(-0.02f, 0.57f, 0.02f), new Vector3(0.05f, 0.04f, 0.04f), 10, 6, _ => 5);
        Elipsoide(morto, new Vector3(0.06f, 0.57f, 0.02f), new Vector3(0.05f, 0.04f, 0.04f), 10, 6, _ => 5);
        foreach (var lado in new[] { -1f, 1f })
        {
            var quadril = new Vector3(lado * QuadrilX, Quadril, 0f);
            PecaCoxa(morto, quadril, 0f, 0);
            // The shin hangs CoxaL below the hip, where the thigh ends.
            PecaCanela(morto, new Vector3(quadril.x, quadril.y - CoxaL, quadril.z), 0f, 0);
        }
        Morto = Fazer(morto, "JalveTro_TripMorto");
        ContornoMorto = Contorno(morto, 0.016f, "JalveTro_TripMortoContorno");
        ParteMorto = morto.P.ToArray();
        LuzMorto = Luz(morto);
        BrilhoMorto = Brilho(morto, 0.3f);

        Plugin.Registro.LogInfo("[fp] tripulante 3D low poly: " + porBoneco
            + " triângulos por boneco (com o contorno), morto " + (Triangulos - antesMorto));
    }

    /// <summary>Cores por vértice a partir da parte, da luz e do brilho de cada vértice, nas
    /// cores do traje (corpo, sombra, visor) e com a transparência `alfa`.</summary>
    public static Il2CppStructArray<Color32> Cores(int[] parte, float[] luz, float[] brilho, Color corpo, Color sombra, Color visor, float alfa)
    {
        Color L(Color a, Color b, float t) => new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, 1f);
        Color Esc(Color c, float k) => new Color(c.r * k, c.g * k, c.b * k, 1f);
        // Rounds to the nearest value and clamps, so out-of-range channels saturate.
        byte A(float v) => (byte)Math.Clamp((int)(v * 255f + 0.5f), 0, 255);

        var carne = new Color(0.78f, 0.25f, 0.27f);
        var osso = new Color(0.96f, 0.95f, 0.9f);
        var visorEscuro = new Color(visor.r * 0.5f, visor.g * 0.55f, visor.b * 0.62f, 1f);
        var visorClaro = new Color(visor.r + (1f - visor.r) * 0.14f, visor.g + (1f - visor.g) * 0.14f, visor.b + (1f - visor.b) * 0.14f, 1f);
        // luz, and brilho when not null, must have at least as many entries as parte, all indexed
        // by the same mesh vertex.
        var cores = new Il2CppStructArray<Color32>(parte.Length);
        for (int i = 0; i < parte.Length; i++)
        {
            float l = luz[i];
            Color c;
            switch (parte[i])
            {
                case 1: c = L(Esc(sombra, 0.82f), sombra, l); break;
                // This is a smoothstep: l = 0.25 gives 0.156, and l = 0.5 stays 0.5.
                case 2: c = L(visorEscuro, visorClaro, l * l * (3f - 2f * l)); break;
                case 3: c = L(visor, Color.white, 0.75f); break;
                case 4: c = L(Esc(carne, 0.7f), carne, l); break;
                case 5: c = L(Esc(osso, 0.75f), osso, l); break;
                // Part 0, and any part not listed, runs from a darkened shadow colour up to the
                // body colour.
                default: c = L(Esc(sombra, 0.92f), corpo, l * l * (3f - 2f * l)); break;
            }
            float b = brilho != null ? brilho[i] : 0f;
            // Shine blends toward white by b. A null brilho gives no shine.
            if (b > 0.001f) c = L(c, Color.white, b);
            cores[i] = new Color32(A(c.r), A(c.g), A(c.b), A(alfa));
        }
        return cores;
    }

    /// <summary>Direção fixa da luz e do brilho.</summary>
    private static readonly Vector3 DirLuz = Norm(new Vector3(-0.45f, 0.8f, 0.55f));
    private static readonly Vector3 DirBrilho = Norm(new Vector3(-0.5f, 0.72f, 0.75f));

    /// <summary>Malha em construção: vértices, normais, triângulos, parte e brilho fixo.</summary>
    internal sealed class M
    {
        public readonly List<Vector3> V = new List<Vector3>();
        public readonly List<Vector3> N = new List<Vector3>();
        public readonly List<int> T = new List<int>();
        public readonly List<int> P = new List<int>();
        public readonly List<float> B = new List<float>();

        public int Add(Vector3 v, Vector3 n, int parte, float brilho = -1f)
        {
            V.Add(v);
            // Normals are normalised here, so callers may pass raw gradients.
            N.Add(n.normalized);
            P.Add(parte);
            B.Add(brilho);
            return V.Count - 1;
        }

        public void Tri(int a, int b, int c)
        {
            T.Add(a);
            T.Add(b);
            T.Add(c);
        }
    }
}
