namespace RaldeVel.Nucleo {
    using System;

    /// <summary>
    /// MalhaDoBraco - a malha 2D de um braço: tubos, cápsulas e círculos em camadas.
    ///
    /// A topologia é fixa para cada qualidade: os vetores de posições, camadas e
    /// índices são alocados uma vez no construtor e Montar os preenche de novo a
    /// cada pose, sem alocar nada. Se a contagem de pontos ou de triângulos não
    /// bater com a alocada, Montar lança.
    /// </summary>
    public sealed class MalhaDoBraco
    {
        public const byte Contorno = 0;
        public const byte Cor = 1;     // o antebraço
        public const byte Sombra = 2;  // a faixa de sombra do antebraço
        public const byte MangaCor = 3;     // a manga
        public const byte MangaSombra = 4;  // a sombra da manga
        public const byte Punho = 5;      // o anel na ponta da manga
        public const byte MaoCor = 6;     // a palma da mão
        public const byte DedoCor = 7;    // os dedos
        public const byte MaoSombra = 8;  // a sombra da palma
        public const byte PunhoDaLuva = 9;  // o punho da luva

        public readonly int N;
        public readonly int C;
        public readonly int P;
        /// <summary>Número de vértices da malha.</summary>
        public int NumPontos { get { return X.Length; } }
        public readonly float[] X;
        public readonly float[] Y;
        public readonly byte[] Camada;
        public readonly int[] Tri;
        public readonly bool ComLuva;

        int _v, _t;
        readonly V2[] _centros;
        readonly V2[] _normais;
        readonly float[] _raios;
        int _nLinha;
        readonly V2[] _base = new V2[4];
        readonly V2[] _ponta = new V2[4];
        readonly float[] _raioDedo = new float[4];
        float[] _acum = new float[64];

        public MalhaDoBraco(Qualidade q, int amostras = 0, bool comLuva = false)  // 0 = padrão da qualidade
        {
            ComLuva = comLuva;
            switch (q)
            {
                case Qualidade.Baixa:
                    N = 14; C = 8; P = 14;
                    break;
                case Qualidade.Alta:
                    N = 32; C = 16; P = 28;
                    break;
                default:
                    N = 22; C = 12; P = 20;   // P = passo do círculo (vértices por circunferência)
                    break;
            }
            // A custom sample count replaces only N, so C and P still come from the quality.
            if (amostras > 0) N = amostras;

            // Each tube has two points per ring, a cap arc of C+1 points and a cap centre. A
            // capsule has a centre and two arcs of C/2+1 points. A circle has a centre and P rim
            // points. Montar must emit exactly these shapes in every pose.
            int ptsTubo = 2 * N + (C + 1) + 1;
            int ptsCapsula = 2 * (C / 2 + 1) + 1;
            int ptsCirc = P + 1;
            // With no glove there are 7 tubes, 12 capsules and 7 circles. The glove adds two wrist
            // tubes, four finger capsules and three seam capsules.
            int nTubos = comLuva ? 9 : 7;
            int nCapsulas = comLuva ? 19 : 12;
            // Worked example for the default quality (N=22, C=12, P=20), no glove: 7·58 + 12·15 +
            // 7·21 = 733 points and 7·54 + 12·14 + 7·20 = 686 triangles.
            int nVert = nTubos * ptsTubo + nCapsulas * ptsCapsula + 7 * ptsCirc;
            int triTubo = 2 * (N - 1) + C;
            int triCapsula = 2 * (C / 2 + 1);
            int triCirc = P;
            int nTriang = nTubos * triTubo + nCapsulas * triCapsula + 7 * triCirc;

            X = new float[nVert];
            Y = new float[nVert];
            Camada = new byte[nVert];
            Tri = new int[nTriang * 3];

            _centros = new V2[N];
            _normais = new V2[N];
            _raios = new float[N];
        }

        // Comprimento acumulado da linha desenhada pelo corpo; sem linha útil, _nLinha = 0.
        void MedirLinha(in PoseDesenho d)
        {
            _nLinha = d.Linha != null && d.Linha.Count >= 2 ? d.Linha.Count : 0;
            if (_nLinha == 0) return;
            // The buffer grows to twice what is needed, so a line that grows a little does not
            // reallocate every frame.
            if (_acum.Length < _nLinha) _acum = new float[_nLinha * 2];
            _acum[0] = 0f;
            for (int i = 1; i < _nLinha; i++)
                _acum[i] = _acum[i - 1] + V2.Dist(d.Linha[i - 1], d.Linha[i]);
            // A line whose total length is about zero falls back to the Bézier, which also keeps
            // the divisions in Curva away from zero.
            if (_acum[_nLinha - 1] < 1e-6f) _nLinha = 0;
        }

        /// <summary>
        /// Ponto do eixo do braço em t (0 = ombro, 1 = mão): pela linha do corpo,
        /// em Catmull-Rom medida por comprimento, ou pela Bézier quando não há linha.
        /// </summary>
        V2 Curva(in PoseDesenho d, float t)
        {
            if (_nLinha == 0) return BracoDeBorracha.Bezier(d.Ombro, d.C1, d.C2, d.Mao, t);

            // s is an arc length. The search finds lo and hi with _acum[lo] < s <= _acum[hi], so a
            // segment is chosen by distance and not by point index.
            float s = M.Clamp01(t) * _acum[_nLinha - 1];
            int lo = 0;
            int hi = _nLinha - 1;
            while (hi - lo > 1)
            {
                int meio = (lo + hi) >> 1;
                if (_acum[meio] < s) lo = meio;
                else hi = meio;
            }
            float trecho = _acum[hi] - _acum[lo];
            float u = trecho > 1e-7f ? (s - _acum[lo]) / trecho : 0f;
            // At the ends the outer control points are clamped to the first or last point, which
            // repeats it.
            V2 p0 = d.Linha[System.Math.Max(0, lo - 1)];
            V2 p1 = d.Linha[lo];
            V2 p2 = d.Linha[hi];
            V2 p3 = d.Linha[System.Math.Min(_nLinha - 1, hi + 1)];
            float u2 = u * u;
            float u3 = u2 * u;
            // This is the uniform Catmull-Rom polynomial. At u=0 it returns p1 and at u=1 it
            // returns p2, so the curve passes through every point of the line.
            return (p1 * 2f + (p2 - p0) * u + (p0 * 2f - p1 * 5f + p2 * 4f - p3) * u2 + (p1 * 3f - p0 - p2 * 3f + p3) * u3) * 0.5f;
        }

        V2 TangenteCurva(in PoseDesenho d, float t)
        {
            if (_nLinha == 0) return BracoDeBorracha.Tangente(d.Ombro, d.C1, d.C2, d.Mao, t);
            // This is a central difference. The step is at most 0.01 in t and shrinks on long
            // lines to about 0.03 units of length. The result is not normalized.
            float h = System.Math.Min(0.01f, 0.03f / System.Math.Max(0.001f, _acum[_nLinha - 1]));
            return Curva(d, System.Math.Min(1f, t + h)) - Curva(d, System.Math.Max(0f, t - h));
        }

        /// <summary>Preenche a malha inteira para a pose dada, na ordem fixa das camadas.</summary>
        public void Montar(PerfilDoBraco p, in PoseDesenho d)
        {
            _v = 0;
            _t = 0;
            // This must run before any Curva call, because Curva reads _nLinha and _acum from the
            // current pose.
            MedirLinha(d);

            float escala = System.Math.Max(d.Escala, 0.001f);
            float afina = 1f - 0.18f * M.Clamp01(d.Tensao);
            float raioOmbro = p.RaioOmbro * escala * afina;
            float raioPunho = p.RaioPunho * escala * afina;
            float contorno = p.Contorno * escala;

            // A mão: palma e quatro dedos, abertos, fechados ou apontando.
            V2 dirMao = d.DirMao.Norm(new V2(0f, -1f));
            // A negative Lado flips the lateral direction, which mirrors the hand for the other
            // arm.
            float lado = d.Lado < 0 ? 1f : -1f;
            float virada = M.Clamp(d.Virada, -1f, 1f);
            // The sign comes from Virada, but the magnitude never drops below 0.65, so the hand
            // never flattens to zero width. For example, Virada 0.2 gives 0.65 and Virada -0.9
            // gives -0.9.
            float giro = (virada >= 0f ? 1f : -1f) * System.Math.Max(0.65f, System.Math.Abs(virada));
            V2 lateral = dirMao.Perp * (lado * giro);
            float raioPalma = p.RaioPalma * escala * (1f + 0.07f * M.Clamp01(d.Fechamento));
            V2 palma = d.Mao + dirMao * (raioPalma * 0.35f);
            float fecha = M.Clamp01(d.Fechamento);
            // Pointing fades out as the hand closes, and a fully closed hand ignores Aponta.
            float aponta = M.Clamp01(d.Aponta) * (1f - fecha);
            float compDedo = p.ComprimentoDedo * escala;
            float raioDedo = p.RaioDedo * escala;
            // The finger positions are computed before anything is emitted, because the contour
            // layer drawn first already uses _base, _ponta and _raioDedo.
            for (int dedo = 0; dedo < 4; dedo++)
            {
                // Each finger blends open toward closed and then toward pointing, in degrees. The
                // constant converts degrees to radians.
                float ang = M.Lerp(M.Lerp(AngAberta[dedo], AngFechada[dedo], fecha), AngAponta[dedo], aponta) * 0.017453292f;
                float len = M.Lerp(M.Lerp(LenAberta[dedo], LenFechada[dedo], fecha), LenAponta[dedo], aponta);
                V2 dir = dirMao * (float)System.Math.Cos(ang) + lateral * (float)System.Math.Sin(ang);
                _base[dedo] = palma + dir * (raioPalma * 0.6f);
                _ponta[dedo] = _base[dedo] + dir * (len * compDedo);
                // The thumb is slightly thicker, and the index finger thickens by up to 18% while
                // pointing.
                float fator = dedo == 0 ? 1.05f : (dedo == 1 ? 1f + 0.18f * aponta : 1f);
                _raioDedo[dedo] = raioDedo * fator;
            }

            // Onde o eixo sai da elipse do corpo: o contorno só começa dali.
            float saidaCorpo = 0f;
            if (d.TemCorpo && d.CorpoRx > 0.0001f && d.CorpoRy > 0.0001f)
            {
                saidaCorpo = 1f;
                // There are 41 samples, 0.025 apart in t. The first one outside the ellipse is
                // backed off by one step. If the axis never leaves the body, saidaCorpo stays 1.
                for (int k = 0; k <= 40; k++)
                {
                    float t = k / 40f;
                    V2 rel = Curva(d, t) - d.CorpoCentro;
                    float ex = rel.X / d.CorpoRx;
                    float ey = rel.Y / d.CorpoRy;
                    if (ex * ex + ey * ey > 1f)
                    {
                        saidaCorpo = System.Math.Max(0f, t - 0.025f);
                        break;
                    }
                }
            }

            float fimSombra = 0.86f;
            float comprimento = _nLinha > 0 ? _acum[_nLinha - 1] : V2.Dist(d.Ombro, d.Mao);
            bool temManga = d.Manga > 0.0001f && comprimento > 0.0001f;
            // The sleeve end is a fraction of the arm length, between 0.04 and MangaMax, or 0.6
            // when MangaMax is unset. For example, Manga 0.5 on an arm of length 2 gives 0.25.
            float fimManga = temManga ? M.Clamp(d.Manga / comprimento, 0.04f, d.MangaMax > 0.01f ? d.MangaMax : 0.6f) : 0f;
            float folgaManga = temManga ? 1.12f : 1f;
            float raioOmbroManga = raioOmbro * folgaManga;
            float juntaNoCorpo = 0f;
            float inicioContorno = saidaCorpo;
            if (d.TemCorpo && d.CorpoRx > 0.0001f && d.CorpoRy > 0.0001f && saidaCorpo > 0f)
            {
                // Quando o braço sai em direção ao corpo, o contorno vai até a junta do ombro.
                float raioJunta = (raioOmbroManga + contorno) * 1.05f;
                float tJunta = 1f;
                for (int k = 1; k <= 40; k++)
                {
                    float t = k / 40f;
                    if (V2.Dist(Curva(d, t), d.Ombro) > raioJunta)
                    {
                        tJunta = t;
                        break;
                    }
                }
                V2 saida = Curva(d, tJunta) - d.Ombro;
                V2 paraCorpo = d.CorpoCentro - d.Ombro;
                if (saida.Len2 > 1e-10f && paraCorpo.Len2 > 1e-10f)
                    juntaNoCorpo = M.Suave((V2.Dot(saida.Norm(V2.Zero), paraCorpo.Norm(V2.Zero)) - 0.05f) / 0.45f);
                // The more the arm heads toward the body, the further the contour start moves back
                // toward the shoulder joint.
                inicioContorno = M.Lerp(saidaCorpo, System.Math.Min(saidaCorpo, tJunta), juntaNoCorpo);
            }
            // This keeps the sleeve contour from running backwards. When the two values are equal
            // the tube collapses but is still emitted.
            float fimContornoManga = System.Math.Max(inicioContorno, fimManga);

            // Contorno, por baixo de tudo.
            Tubo(d, inicioContorno, 1f, raioOmbro + contorno, raioPunho + contorno, Contorno, V2.Zero, 1f, false);
            Tubo(d, inicioContorno, fimContornoManga, raioOmbro * folgaManga + contorno, raioPunho * folgaManga + contorno, Contorno, V2.Zero, 1f, false);
            // The radius is scaled by juntaNoCorpo and may be zero. The circle is still emitted so
            // the point and triangle counts do not change.
            Circulo(d.Ombro, (raioOmbroManga + contorno) * juntaNoCorpo, Contorno);
            for (int i = 0; i < 4; i++)
                Capsula(_base[i], _ponta[i], _raioDedo[i] + contorno, Contorno);
            Circulo(palma, raioPalma + contorno, Contorno);

            // Antebraço, sombra e manga.
            Tubo(d, 0f, 1f, raioOmbro, raioPunho, Cor, V2.Zero, 1f, false);
            Circulo(d.Ombro, raioOmbro, Cor);
            Tubo(d, System.Math.Min(inicioContorno, fimSombra), fimSombra, raioOmbro, raioPunho, Sombra, d.SombraDir, 0.52f, true);
            Tubo(d, 0f, fimManga, temManga ? raioOmbro * folgaManga : 0f, temManga ? raioPunho * folgaManga : 0f, MangaCor, V2.Zero, 1f, false);
            Circulo(d.Ombro, temManga ? raioOmbroManga : 0f, MangaCor);
            Tubo(d, 0f, fimManga, temManga ? raioOmbro * folgaManga : 0f, temManga ? raioPunho * folgaManga : 0f, MangaSombra, d.SombraDir, 0.5f, true);
            // This is the ring at the end of the sleeve, covering the last 0.025 of t and 5%
            // wider. Without a sleeve it collapses to zero length.
            Tubo(d, System.Math.Max(0f, fimManga - 0.025f), fimManga, temManga ? raioOmbro * folgaManga * 1.05f : 0f, temManga ? raioPunho * folgaManga * 1.05f : 0f, Punho, V2.Zero, 1f, false);

            // Punho da luva, perto da mão, com largura por tipo de luva.
            float inicioLuva = 0f;
            float fimLuva = 0f;
            if (ComLuva)
            {
                float alarga = 1f;
                if (comprimento > 0.0001f)
                {
                    float recuo, largura;
                    switch (d.Luva)
                    {
                        case 1:
                            recuo = 0.035f; largura = 0.075f; alarga = 1.34f;
                            break;
                        case 2:
                            recuo = 0.03f; largura = 0.06f; alarga = 1.16f;
                            break;
                        case 3:
                            recuo = 0.03f; largura = 0.2f; alarga = 1.22f;
                            break;
                        case 4:
                            recuo = 0.02f; largura = 0.15f; alarga = 1.12f;
                            break;
                        case 5:
                            recuo = 0.075f; largura = 0.045f; alarga = 1.26f;
                            break;
                        default:
                            recuo = 0f; largura = 0f;
                            break;
                    }
                    if (largura > 0f)
                    {
                        // Recuo and largura are in scaled units, and dividing by comprimento turns
                        // them into t. For example, type 1 at scale 1 on length 2 gives a cuff
                        // from 0.945 to 0.9825.
                        fimLuva = M.Clamp01(1f - recuo * escala / comprimento);
                        inicioLuva = M.Clamp(1f - (recuo + largura) * escala / comprimento, 0f, fimLuva);
                    }
                }
                bool temPunhoLuva = fimLuva > inicioLuva + 0.0001f;
                float raioPunhoLuva = temPunhoLuva ? raioPunho * alarga : 0f;
                float raioContornoLuva = raioPunhoLuva + (temPunhoLuva ? contorno : 0f);
                // For an unknown glove type, or a zero length, the radius is 0. Both tubes are
                // still emitted to keep the fixed topology.
                Tubo(d, inicioLuva, fimLuva, raioContornoLuva, raioContornoLuva, Contorno, V2.Zero, 1f, false);
                Tubo(d, inicioLuva, fimLuva, raioPunhoLuva, raioPunhoLuva, PunhoDaLuva, V2.Zero, 1f, false);
            }

            // A mão.
            Circulo(palma, raioPalma, MaoCor);
            // The fingers are drawn from last to first, so finger 0 ends up on top. Each finger
            // carries its own thinner contour so it stays outlined over the fingers behind it.
            for (int i = 3; i >= 0; i--)
            {
                Capsula(_base[i], _ponta[i], _raioDedo[i] + contorno * 0.75f, Contorno);
                Capsula(_base[i], _ponta[i], _raioDedo[i], DedoCor);
                if (ComLuva)
                    Capsula(_base[i], V2.Lerp(_base[i], _ponta[i], 0.42f), d.Luva == 2 ? _raioDedo[i] : 0f, MaoCor);
            }
            Circulo(palma - dirMao * (raioPalma * 0.12f), raioPalma * 0.62f, MaoCor);
            Circulo(palma + d.SombraDir * (raioPalma * 0.42f), raioPalma * 0.5f, MaoSombra);

            // Costuras da luva: nas costas da mão (tipo 1) ou atravessando o punho (tipo 4).
            if (ComLuva)
            {
                for (int i = 0; i < 3; i++)
                {
                    V2 ini = palma;
                    V2 fim = palma;
                    float raio = 0f;
                    if (d.Luva == 1)
                    {
                        ini = palma + lateral * ((i - 1) * raioPalma * 0.36f) - dirMao * (raioPalma * 0.22f);
                        fim = ini + dirMao * (raioPalma * 0.5f);
                        raio = contorno * 0.26f;
                    }
                    else if (d.Luva == 4 && fimLuva > inicioLuva)
                    {
                        float t = M.Lerp(inicioLuva, fimLuva, 0.22f + 0.28f * i);
                        V2 centro = Curva(d, t);
                        V2 normal = TangenteCurva(d, t).Norm(new V2(0f, -1f)).Perp;
                        ini = centro + normal * (raioPunho * 0.98f);
                        fim = centro - normal * (raioPunho * 0.98f) + normal.Perp * (raioPunho * 0.35f);
                        raio = contorno * 0.22f;
                    }
                    // All three seams are always emitted. They have radius 0 unless the glove type
                    // is 1, or type 4 with a cuff.
                    Capsula(ini, fim, raio, Contorno);
                }
            }

            // Any branch that skips or adds a shape breaks the counts fixed in the constructor,
            // and this check catches it.
            if (_v != X.Length || _t != Tri.Length)
                throw new InvalidOperationException("malha do braço: topologia mudou (" + _v + "/" + X.Length + " pontos, " + _t + "/" + Tri.Length + ")");
        }

        // Um trecho do braço de ta a tb, com a calota arredondada na ponta.
        private void Tubo(in PoseDesenho d, float ta, float tb, float ra, float rb, byte camada,
                          V2 sombraDir, float fracRaio, bool crescente)
        {
            // Os anéis, de t=ta até t=tb, ao longo do eixo do braço.
            for (int i = 0; i < N; i++)
            {
                float u = N > 1 ? i / (float)(N - 1) : 0f;
                float t = M.Lerp(ta, tb, u);
                _centros[i] = Curva(d, t);
                // The radius follows the absolute t and not u. Ra and rb are the radii at t=0 and
                // t=1, so a partial stretch gets the same thickness as the full arm at that point.
                _raios[i] = M.Lerp(ra, rb, t);
            }

            for (int i = 0; i < N; i++)
            {
                V2 tangente = _centros[System.Math.Min(N - 1, i + 1)] - _centros[System.Math.Max(0, i - 1)];
                // When neighbouring centres coincide (a stretch of zero length), the tangent comes
                // from the curve so the normal does not fall back to the default.
                if (tangente.Len2 < 1e-12f) tangente = TangenteCurva(d, M.Lerp(ta, tb, i / (float)System.Math.Max(1, N - 1)));
                _normais[i] = tangente.Norm(new V2(0, -1)).Perp;
            }

            // Sombra: uma faixa mais fina, encostada no lado do tubo voltado para sombraDir.
            if (crescente)
            {
                for (int i = 0; i < N; i++)
                {
                    float lado = V2.Dot(_normais[i], sombraDir);
                    float peso = M.Suave(System.Math.Abs(lado) * 2.2f);
                    float r = _raios[i];
                    float rSombra = r * fracRaio * peso;
                    V2 para = lado >= 0f ? _normais[i] : -_normais[i];
                    // The band is shifted by r - rSombra, so its outer edge stays on the edge of
                    // the tube. The weight is zero where the normal is perpendicular to sombraDir,
                    // and full from |dot| ≈ 0.45 up.
                    _centros[i] = _centros[i] + para * (r - rSombra);
                    _raios[i] = rSombra;
                }
            }

            int ini = _v;
            for (int i = 0; i < N; i++)
            {
                Ponto(_centros[i] + _normais[i] * _raios[i], camada);
                Ponto(_centros[i] - _normais[i] * _raios[i], camada);
            }
            // Vertices v and v+1 are the two sides of ring i, and v+2 and v+3 are the two sides of
            // ring i+1. Two triangles make each quad.
            for (int i = 0; i < N - 1; i++)
            {
                int v = ini + 2 * i;
                Triangulo(v, v + 1, v + 2);
                Triangulo(v + 1, v + 3, v + 2);
            }

            // A calota que fecha a boca do tubo, do tamanho do último anel.
            V2 centro = _centros[N - 1];
            V2 normal = _normais[N - 1];
            // Since the normal is tangent.Perp, -normal.Perp is the tangent, so the cap bulges
            // forward along the axis. Only the far end is closed.
            V2 frente = -normal.Perp;
            float raio = _raios[N - 1];
            int p0 = Ponto(centro, camada);
            int arco = _v;
            for (int k = 0; k <= C; k++)
            {
                float lat = M.Pi / 2f - M.Pi * k / C;
                Ponto(centro + (frente * (float)System.Math.Cos(lat) + normal * (float)System.Math.Sin(lat)) * raio, camada);
            }
            for (int k = 0; k < C; k++) Triangulo(p0, arco + k, arco + k + 1);
        }

        // A cápsula do dedo: eixo A→B, arredondado nas duas pontas.
        void Capsula(V2 a, V2 b, float r, byte camada)
        {
            // When a and b coincide the direction falls back to (1,0), and the capsule becomes a
            // circle of radius r.
            V2 dir = (b - a).Norm(new V2(1, 0));
            V2 per = dir.Perp;
            int passos = C / 2;
            // The fan starts at the midpoint, with one arc around b and then one around a. The
            // modulo closes the last triangle back to the first point.
            int c0 = Ponto(V2.Lerp(a, b, 0.5f), camada);

            int arco = _v;
            for (int k = 0; k <= passos; k++)
            {
                float ang = -M.Pi / 2f + M.Pi * k / passos;
                V2 p = b + (dir * (float)System.Math.Cos(ang) + per * (float)System.Math.Sin(ang)) * r;
                Ponto(p, camada);
            }
            for (int k = 0; k <= passos; k++)
            {
                float ang = M.Pi / 2f + M.Pi * k / passos;
                V2 p = a + (dir * (float)System.Math.Cos(ang) + per * (float)System.Math.Sin(ang)) * r;
                Ponto(p, camada);
            }

            int total = 2 * (passos + 1);
            for (int k = 0; k < total; k++) Triangulo(c0, arco + k, arco + (k + 1) % total);
        }

        // Um círculo — a junta do ombro e as partes da palma.
        void Circulo(V2 c, float r, byte camada)
        {
            int centro = Ponto(c, camada);
            int arco = _v;
            for (int k = 0; k < P; k++)
            {
                float ang = 6.28318530f * k / P;
                Ponto(c + new V2((float)System.Math.Cos(ang), (float)System.Math.Sin(ang)) * r, camada);
            }
            for (int k = 0; k < P; k++) Triangulo(centro, arco + k, arco + (k + 1) % P);
        }

        int Ponto(V2 q, byte camada)
        {
            X[_v] = q.X; Y[_v] = q.Y; Camada[_v] = camada; return _v++;
        }

        void Triangulo(int a, int b, int c)
        {
            Tri[_t++] = a; Tri[_t++] = b; Tri[_t++] = c;
        }

        // Ângulo (graus) e comprimento (em comprimentos de dedo) de cada dedo por postura.
        static readonly float[] AngAberta = { 82f, 30f, 3f, -25f };
        static readonly float[] LenAberta = { 0.72f, 1f, 1.08f, 0.92f };
        static readonly float[] AngFechada = { 62f, 34f, 6f, -22f };
        static readonly float[] LenFechada = { 0.3f, 0.14f, 0.14f, 0.12f };
        static readonly float[] AngAponta = { 58f, 4f, -14f, -32f };
        static readonly float[] LenAponta = { 0.36f, 1.85f, 0.1f, 0.1f };
    }
}
namespace RaldeVel.Nucleo
{
    using System;
    using System.Globalization;

    /// <summary>
    /// V2 - vetores em duas dimensões com valor de cópia.
    /// Nada aqui sabe de Unity.
    /// </summary>
    public struct V2
    {
        public float X, Y;

        public V2(float x, float y) { X = x; Y = y; }

        public static V2 operator +(V2 a, V2 b) { return new V2(a.X + b.X, a.Y + b.Y); }
        public static V2 operator -(V2 a, V2 b) { return new V2(a.X - b.X, a.Y - b.Y); }
        public static V2 operator -(V2 a) { return new V2(-a.X, -a.Y); }
        public static V2 operator *(V2 a, float k) { return new V2(a.X * k, a.Y * k); }
        public static V2 operator *(float k, V2 a) { return new V2(a.X * k, a.Y * k); }
        public static V2 operator /(V2 a, float k) { return new V2(a.X / k, a.Y / k); }
        public static readonly V2 Zero = new V2(0, 0);

        public float Len2 { get { return X * X + Y * Y; } }
        public float Len { get { return (float)System.Math.Sqrt(X * X + Y * Y); } }

        /// <summary>Vetor unitário, ou a reserva quando ele vale zero. Nada de
        /// normalizar zero e receber NaN.</summary>
        public V2 Norm(V2 reserva)
        {
            float l = Len;
            return l > 1e-6f ? new V2(X / l, Y / l) : reserva;
        }

        /// <summary>Girado 90 graus no sentido anti-horário.</summary>
        public V2 Perp { get { return new V2(-Y, X); } }

        public static float Dot(V2 a, V2 b) { return a.X * b.X + a.Y * b.Y; }
        public static float Cross(V2 a, V2 b) { return a.X * b.Y - a.Y * b.X; }
        public static V2 Lerp(V2 a, V2 b, float t) { return new V2(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t); }
        public static float Dist(V2 a, V2 b) { return (a - b).Len; }
        public static V2 Ang(float rad) { return new V2((float)System.Math.Cos(rad), (float)System.Math.Sin(rad)); }

        /// <summary>O vetor girado de rad radianos no sentido anti-horário.</summary>
        public V2 Gira(float rad)
        {
            float c = (float)System.Math.Cos(rad), s = (float)System.Math.Sin(rad);
            return new V2(X * c - Y * s, X * s + Y * c);
        }

        public float Angulo { get { return (float)System.Math.Atan2(Y, X); } }

        public V2 Limita(float max)
        {
            float d2 = Len2;
            // The lower bound avoids dividing by the root of a vector that is almost zero.
            return d2 > max * max && d2 >= 1e-12f
                ? new V2(X * (max / (float)System.Math.Sqrt(d2)), Y * (max / (float)System.Math.Sqrt(d2)))
                : this;
        }

        public bool Valido { get { return !float.IsNaN(X) && !float.IsNaN(Y) && !float.IsInfinity(X) && !float.IsInfinity(Y); }
            
        }

        public override string ToString()
        {
            // The invariant culture keeps the decimal point, so the comma between the two
            // coordinates is never ambiguous.
            return X.ToString("0.###", CultureInfo.InvariantCulture) + "," + Y.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }

    internal static class M
    {
        public const float Pi = (float)System.Math.PI;

        public static float Clamp01(float v) { return v < 0 ? 0 : (v > 1 ? 1 : v); }
        public static float Clamp(float v, float a, float b) { return v < a ? a : (v > b ? b : v); }
        public static float Lerp(float a, float b, float t) { return a + (b - a) * t; }
        public static float Suave(float t) { t = Clamp01(t); return t * t * (3f - 2f * t); }

        /// <summary>Aproxima exponencialmente do alvo, independente da taxa de
        /// quadros: taxa em 1/s, dt em segundos.</summary>
        public static float Aproxima(float atual, float alvo, float taxa, float dt)
        {
            // For example, taxa 10 and dt 0.1 cover 1 - e^-1 ≈ 63% of the distance, whatever the
            // frame split.
            return atual + (alvo - atual) * (1f - (float)System.Math.Exp(-taxa * dt));
        }

        public static V2 Aproxima(V2 atual, V2 alvo, float taxa, float dt)
        {
            return V2.Lerp(atual, alvo, 1f - (float)System.Math.Exp(-taxa * dt));
        }

        /// <summary>Diferença entre dois ângulos, pelo caminho certo, no
        /// intervalo de -pi a +pi.</summary>
        public static float DifAng(float a, float b)
        {
            // C# % keeps the sign of the dividend, so d falls in (-2π, 2π), and the two
            // adjustments fold it into (-π, π].
            float d = (a - b) % (2f * Pi);
            if (d > Pi) d -= 2f * Pi;
            if (d <= -Pi) d += 2f * Pi;
            return d;
        }
    }
}

namespace RaldeVel.Nucleo.Rede
{
    using System;

    /// <summary>
    /// Estado dos dois braços, quantizado e empacotado em 7 bytes: dono,
    /// sequência, bits de estado e ângulo e alcance de cada braço.
    /// </summary>
    public struct EstadoCompacto
    {
        /// Dono do estado.
        public byte Jogador;
        /// Número de sequência do dono.
        public byte Seq;
        public BitsDoEstado Bits;
        /// Ângulo (1/256 de volta) e alcance quantizados de cada braço.
        public byte AnguloE, AlcanceE;
        public byte AnguloD, AlcanceD;

        public const int Tamanho = 7;
        public const float AlcanceTeto = 1.5f;   // até aqui a escala é linear
        public const float AlcanceLongo = 40f;   // o maior alcance representável
        const int Linear = 200; // acima, logarítmico

        /// <summary>Ângulo em 1/256 de volta.</summary>
        public static byte QuantAngulo(float rad)
        {
            float a = rad / (2f * M.Pi);
            // Subtracting the floor handles negative angles, so -π/2 gives 192. Rounding can reach
            // 256, and & 0xFF turns that back into 0.
            return (byte)((int)System.Math.Round((a - (float)System.Math.Floor(a)) * 256f) & 0xFF);
        }

        public static float Angulo(byte q) { return q * (2f * M.Pi / 256f); }

        /// <summary>Alcance em comprimentos: linear até 1,5 e logarítmico depois, até 40.</summary>
        public static byte QuantAlcance(float emComprimentos)
        {
            // This also catches NaN, since the comparison is false.
            if (!(emComprimentos > 0f)) return 0;
            // Values 0 to 200 are linear, so 1.5 gives 200.
            if (emComprimentos <= AlcanceTeto) return (byte)System.Math.Round(emComprimentos / AlcanceTeto * Linear);
            double meio = System.Math.Log(System.Math.Min(emComprimentos, AlcanceLongo) / AlcanceTeto) / System.Math.Log(AlcanceLongo / AlcanceTeto);
            // Values 201 to 255 are logarithmic up to 40, and anything above 40 saturates at 255.
            // For example, 3.0 gives 212, which decodes back to about 2.93.
            return (byte)(Linear + 1 + (int)System.Math.Round(meio * (255 - Linear - 1)));
        }

        public static float Alcance(byte q)
        {
            return q <= Linear ? q / (float)Linear * AlcanceTeto
                : (float)(AlcanceTeto * System.Math.Pow(AlcanceLongo / AlcanceTeto, (q - Linear - 1) / (double)(255 - Linear - 1)));
        }

        /// <summary>Grava os 7 bytes em b a partir de i.</summary>
        public void Escrever(byte[] b, int i)
        {
            b[i + 0] = Jogador; b[i + 1] = Seq; b[i + 2] = (byte)Bits;
            b[i + 3] = AnguloE; b[i + 4] = AlcanceE; b[i + 5] = AnguloD; b[i + 6] = AlcanceD;
        }

        /// <summary>Lê o estado do fio; falso se não couber.</summary>
        public static bool Ler(byte[] b, int i, int n, out EstadoCompacto e)
        {
            e = default(EstadoCompacto);
            // Here n is the end of the valid data in b, not a count from i.
            if (b == null || i < 0 || n - i < Tamanho) return false;
            e.Jogador = b[i + 0]; e.Seq = b[i + 1]; e.Bits = (BitsDoEstado)b[i + 2];
            e.AnguloE = b[i + 3]; e.AlcanceE = b[i + 4]; e.AnguloD = b[i + 5]; e.AlcanceD = b[i + 6];
            return true;
        }

        /// <summary>A mão de um braço a partir dos dois números.</summary>
        public static V2 Mao(V2 ombro, byte ang, byte alc, float comprimentoMundo)
        {
            return ombro + V2.Ang(Angulo(ang)) * (Alcance(alc) * comprimentoMundo);
        }

        /// <summary>Mesmo braço, dentro da tolerância da quantização, com os
        /// mesmos estados dos dois braços? Diferenças muito pequenas não
        /// merecem reenviar o pacote.</summary>
        public bool QuaseIgual(in EstadoCompacto o)
        {
            if (Bits != o.Bits) return false;
            // Angles are compared in a circle, with 2 steps ≈ 2.8°, so 255 and 1 count as close.
            // Reaches are compared linearly, within 3 steps. Jogador and Seq are not compared.
            return Perto(AnguloE, o.AnguloE, 2) && Perto(AnguloD, o.AnguloD, 2)
                && System.Math.Abs(AlcanceE - o.AlcanceE) <= 3 && System.Math.Abs(AlcanceD - o.AlcanceD) <= 3;
        }

        static bool Perto(byte a, byte b, int tol)
        {
            int d = System.Math.Abs(a - b);
            return System.Math.Min(d, 256 - d) <= tol;
        }
    }

    /// <summary>
    /// Um evento que não é o gesto, empacotado em 12 bytes: tipo, quem, alvo,
    /// detalhe, sequência e três valores curtos.
    /// </summary>
    public struct Evento
    {
        public TipoMensagem Tipo;
        public byte Alvo;
        public byte Quem;
        public ushort Seq;
        public byte Detalhe;
        public short A, B, C;

        public const int Tamanho = 12;

        public void Escrever(byte[] b, int i)
        {
            b[i + 0] = (byte)Tipo; b[i + 1] = Quem; b[i + 2] = Alvo; b[i + 3] = Detalhe;
            b[i + 4] = (byte)(Seq & 0xFF); b[i + 5] = (byte)(Seq >> 8);
            Short(b, i + 6, A); Short(b, i + 8, B); Short(b, i + 10, C);
        }

        /// <summary>
        /// Lê o evento do fio. Rejeita o que não couber ou não tiver tipo conhecido.
        /// </summary>
        public static bool Ler(byte[] b, int i, int n, out Evento e)
        {
            e = default(Evento);
            if (b == null || i < 0 || n - i < Tamanho) return false;
            // Only type bytes from ParaUm to Comeco, inclusive, are accepted.
            if (b[i] < (byte)TipoMensagem.ParaUm || b[i] > (byte)TipoMensagem.Comeco) return false;
            e.Tipo = (TipoMensagem)b[i]; e.Quem = b[i + 1]; e.Alvo = b[i + 2]; e.Detalhe = b[i + 3];
            // Seq and the shorts are little-endian: the low byte comes first.
            e.Seq = (ushort)(b[i + 4] | (b[i + 5] << 8));
            e.A = Short(b, i + 6); e.B = Short(b, i + 8); e.C = Short(b, i + 10);
            return true;
        }

        static void Short(byte[] b, int i, short v) { b[i] = (byte)(v & 0xFF); b[i + 1] = (byte)((v >> 8) & 0xFF); }
        /// <summary>
        /// The cast to short turns a set high bit back into the sign.
        /// </summary>
        static short Short(byte[] b, int i) { return (short)(b[i] | (b[i + 1] << 8)); }

        /// <summary>Centésimos (2 casas) num short: de -327,68 até 327,67.</summary>
        public static short Q(float v) { return (short)System.Math.Round(M.Clamp(v * 100f, short.MinValue, short.MaxValue)); }
        public static float DQ(short v) { return v / 100f; }
    }

    /// <summary>
    /// Transporte local, sem rede: guarda o último pacote enviado e conta os envios.
    /// </summary>
    public sealed class TransporteLocal : ITransporteBracos
    {
        public string Nome { get { return "local"; } }
        public bool Online { get { return false; } }
        /// Último pacote enviado.
        public byte[] Ultimo = new byte[0];
        public int Enviados;

        public void Enviar(byte[] dados, int n, bool confiavel)
        {
            Enviados++;
            // The buffer is reused while the size stays the same. Only the first n bytes of dados
            // are copied.
            if (Ultimo.Length != n) Ultimo = new byte[n];
            Array.Copy(dados, Ultimo, n);
        }
    }
}

namespace RaldeVel.Nucleo.Rede
{
    /// <summary>
    /// Validação do que chega de outros jogadores.
    /// </summary>
    public static class Validacao
    {
        /// <summary>A sequência nova vem depois da última, contando a volta do contador.</summary>
        public static bool SeqMaisNova(byte nova, byte ultima)
        {
            // The difference is taken modulo 256. A gap of 1 to 127 counts as newer. An equal
            // value, or one 128 or more ahead, does not. For example, 2 after 250 gives d=8, so it
            // is newer.
            int d = (nova - ultima) & 0xFF;
            return d != 0 && d < 128;
        }

        public static bool SeqMaisNova(ushort nova, ushort ultima)
        {
            int d = (nova - ultima) & 0xFFFF;
            return d != 0 && d < 32768;
        }

        /// <summary>
        /// O estado vem do próprio remetente e os dois alcances não passam do teto.
        /// </summary>
        public static bool EstadoValido(in EstadoCompacto e, byte remetente, float alcanceTetoEmComprimentos)
        {
            if (e.Jogador != remetente) return false;
            // The 0.01 margin absorbs the quantization error of the decoded reach.
            if (EstadoCompacto.Alcance(e.AlcanceE) > alcanceTetoEmComprimentos + 0.01f) return false;
            if (EstadoCompacto.Alcance(e.AlcanceD) > alcanceTetoEmComprimentos + 0.01f) return false;
            return true;
        }

        public enum Recusa : byte
        {
            Nenhuma, ForaDeAlcance, Parede, AlvoInvalido, Reuniao, Repetido, Velocidade, SemForca
        }

        /// <summary>O agarrão precisa de alvo válido, de reunião que o permita, de
        /// nenhuma parede entre os dois e da mão dentro do raio de agarrar.</summary>
        public static Recusa Agarrao(float distMaoAlvo, float raioDeAgarrar,
                                     bool paredeEntre, bool alvoValido,
                                     bool emReuniao, bool reuniaoPermite)
        {
            // The order of the checks decides which refusal is reported when more than one
            // applies.
            if (!alvoValido) return Recusa.AlvoInvalido;
            if (emReuniao && !reuniaoPermite) return Recusa.Reuniao;
            if (paredeEntre) return Recusa.Parede;
            // Written with ! so that a NaN distance counts as out of reach.
            if (!(distMaoAlvo <= raioDeAgarrar)) return Recusa.ForaDeAlcance;
            return Recusa.Nenhuma;
        }

        /// <summary>Impulso válido e no máximo 5% acima do teto.</summary>
        public static Recusa Impulso(V2 velocidade, float teto)
        {
            // A NaN or infinite vector is refused. For example, a ceiling of 10 still accepts
            // 10.5.
            return velocidade.Valido && !(velocidade.Len > teto * 1.05f) ? Recusa.Nenhuma : Recusa.Velocidade;
        }
    }

    /// <summary>
    /// Limitador de mensagens por jogador e tipo, com fichas que se repõem a
    /// uma taxa por segundo até o tamanho da rajada.
    /// </summary>
    public sealed class Limitador
    {
        readonly float _porSegundo, _rajada;
        readonly System.Collections.Generic.Dictionary<int, float> _fichas = new System.Collections.Generic.Dictionary<int, float>();
        readonly System.Collections.Generic.Dictionary<int, double> _quando = new System.Collections.Generic.Dictionary<int, double>();

        public Limitador(float porSegundo, float rajada)
        {
            _porSegundo = porSegundo; _rajada = rajada;
        }

        public bool Pode(byte jogador, TipoMensagem tipo, double agora)
        {
            // The type fits in a byte, so the key is unique per player and type.
            int chave = jogador * 256 + (byte)tipo;
            float f;
            f = _fichas.TryGetValue(chave, out f) ? f : _rajada;
            double t;
            // A key seen for the first time starts with a full burst and no elapsed time.
            t = _quando.TryGetValue(chave, out t) ? t : agora;
            f = System.Math.Min(_rajada, f + (float)(agora - t) * _porSegundo);
            // The time is recorded even on refusal, and the fractional tokens are kept, so accrued
            // refill is not lost.
            _quando[chave] = agora;
            if (f < 1f) { _fichas[chave] = f; return false; }
            _fichas[chave] = f - 1f; return true;
        }

        public void Esquecer(byte jogador)
        {
            var ruins = new System.Collections.Generic.List<int>();
            // The keys are collected first because removing from the dictionary while iterating
            // Keys throws.
            foreach (var chave in _fichas.Keys) if (chave / 256 == jogador) ruins.Add(chave);
            foreach (var chave in ruins) { _fichas.Remove(chave); _quando.Remove(chave); }
        }
    }
}
