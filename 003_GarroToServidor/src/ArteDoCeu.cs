/*
 * Paints sky pieces and ship parts as RGBA arrays from deterministic value noise and
 * signed-distance shapes, then turns them into Unity sprites. Preparar reads the planet list and
 * starts a background task that stores finished arrays in _pixels under fixed keys. Each sprite
 * getter asks Px for its key, which takes that array or paints it on demand. It then hands the
 * array to Fazer and caches the resulting sprite in a static field, so each is built once. A few
 * painters return raw arrays instead of sprites; callers can turn those into sprites through
 * FazerSprite.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GarroTo.Servidor
{
    // O céu e a nave, desenhados como pixels num bitmap. O custo está todo no desenhar, então
    // os pixels são escritos numa thread de fundo (Preparar()), sem API do Unity, que só se
    // toca desde a thread principal. O sprite nasce no primeiro pedido, na thread certa, a
    // partir dos pixels prontos.
    //
    // Tudo determinístico: os pixels só dependem das sementes fixas, então saem idênticos
    // entre sessões.
    internal static class ArteDoCeu
    {
        /// <summary>
        /// Lazily built sprites, one per field; each getter fills its field on first call and
        /// returns it afterwards. Unity's overloaded == treats a destroyed sprite as null, so a
        /// destroyed one is rebuilt on the next request.
        /// </summary>
        private static Sprite _nuvem;
        /// <summary>
        /// Index 0 holds the back half of the ring and index 1 the front half, matching Anel's
        /// frente flag.
        /// </summary>
        private static readonly Sprite[] _aneis = new Sprite[2];
        /// <summary>
        /// Keyed by tipo * 1000 + semente, the same number Preparar puts after "p" in its keys.
        /// Only the getters touch it, never the background task.
        /// </summary>
        private static readonly Dictionary<int, Sprite> _planetas = new Dictionary<int, Sprite>();
        /// <summary>
        /// Set before the task starts, so a second call to Preparar returns at once even while the
        /// first task is still running or after it failed.
        /// </summary>
        private static bool _preparou;
        private static Sprite _visao;
        private static Sprite _disco;
        private static Sprite _aro;
        private static Sprite _ovni;
        private static Sprite _cupula;
        private static Sprite _raio;
        /// <summary>
        /// Side of the ovni texture in pixels; PxOvni maps its 22-unit frame onto it, about 46.5 px
        /// per unit.
        /// </summary>
        private const int NOvni = 1024;
        private static Sprite _tetoOvni;
        private static Sprite _tetoFila;

        // Os pixels de cada sprite, escritos pela thread de fundo (Preparar()). Chave: o nome
        // do sprite. O primeiro pedido de cada um se serve disso e o remove; se a thread de
        // fundo não chegou a tempo, os pixels são feitos na hora.
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, UnityEngine.Color32[]> _pixels
            = new System.Collections.Concurrent.ConcurrentDictionary<string, UnityEngine.Color32[]>();

        // Dispara, uma só vez, a escrita de todos os pixels numa thread de fundo.
        internal static void Preparar()
        {
            if (_preparou) return;
            _preparou = true;
            // The planet list is read here, on the caller's thread, and the task only captures the
            // resulting tuples.
            var planetas = FilaDaLiveNoJogo.PlanetasDoCeu();
            // Only plain arrays are produced on the pool thread; Fazer, which touches Texture2D
            // and Sprite, runs later from the getters.
            System.Threading.Tasks.Task.Run(() =>
            {
                // One try covers the whole sequence, so an exception in one painter also skips
                // every painter after it; the skipped keys are painted on demand by Px.
                try
                {
                    // Arrays are stored one by one as they finish, so an early getter may find
                    // some keys ready and others not yet; a missing key just means Px paints it
                    // itself.
                    _pixels["nuvem"] = PxNuvem();
                    // The key must match the one Planeta builds: type 2 with seed 7 gives "p2007".
                    foreach (var (tipo, semente, cor, cor2) in planetas) _pixels["p" + (tipo * 1000 + semente)] = PxPlaneta(tipo, semente, cor, cor2);
                    _pixels["anel0"] = PxAnel(false);
                    _pixels["anel1"] = PxAnel(true);
                    _pixels["disco"] = PxDisco();
                    _pixels["aro"] = PxAro();
                    _pixels["visao"] = PxVisao();
                    _pixels["ovni"] = PxOvni();
                    _pixels["cupula"] = PxCupula();
                    _pixels["raio"] = PxRaio();
                    _pixels["tetoovni"] = PxTetoDoOvni();
                    _pixels["tetofila"] = PxTetoDaFila();
                }
                catch { /* preparação que falha: os sprites nascem na hora do pedido */ }
            });
        }

        // Os pixels prontos, ou feitos agora se a preparação não os deixou.
        private static UnityEngine.Color32[] Px(string id, System.Func<UnityEngine.Color32[]> fazer)
        {
            // TryRemove hands each prepared array out once and drops the dictionary's reference; a
            // later request for the same id paints afresh.
            if (_pixels.TryRemove(id, out var p)) return p;
            return fazer();
        }

        // --- ruído ---

        private static float Grao(int x, int y, int s)
        {
            // Integer hash of the lattice point and seed; the multiplications overflow and wrap,
            // the default unchecked behaviour in C#, and the uint casts make the right shifts
            // logical.
            int h = x * 374761393 + y * 668265263 + s * 974634777;
            h = (h ^ (int)((uint)h >> 13)) * 1274126177;
            // Keeps the low 16 bits and divides by 65535, so the result is in [0, 1] in steps of
            // 1/65535 and is the same for the same (x, y, s) on every run.
            return ((h ^ (int)((uint)h >> 16)) & 65535) / 65535f;
        }

        /// <summary>
        /// Value noise: Grao at the four corners of the unit cell around (x, y), blended bilinearly
        /// with smoothstep weights.
        /// </summary>
        private static float Suave(float x, float y, int s)
        {
            // Math.Floor rather than a cast, so negative coordinates pick the cell to their left:
            // x = -0.25 gives x0 = -1 and fx = 0.75.
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            // Smoothstep 3f² - 2f³ flattens the blend at cell borders: fx = 0.25 becomes 0.0625 *
            // 2.5 = 0.15625.
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);
            float a = Grao(x0, y0, s), b = Grao(x0 + 1, y0, s), c = Grao(x0, y0 + 1, s), d = Grao(x0 + 1, y0 + 1, s);
            float topo = a + (b - a) * fx, baixo = c + (d - c) * fx;
            return topo + (baixo - topo) * fy;
        }

        /// <summary>
        /// Fractal sum of Suave. Each octave halves the amplitude, multiplies the frequency by 2.03
        /// and uses seed s + o. With 5 octaves the weights are 0.5 + 0.25 + 0.125 + 0.0625 +
        /// 0.03125, so the result lies in [0, 0.96875]; 4 octaves reach at most 0.9375 and 3 reach
        /// 0.875.
        /// </summary>
        private static float Fbm(float x, float y, int s, int oitavas = 5)
        {
            float soma = 0f, amp = 0.5f;
            for (int o = 0; o < oitavas; o++)
            {
                soma += amp * Suave(x, y, s + o);
                x *= 2.03f;
                y *= 2.03f;
                amp *= 0.5f;
            }
            return soma;
        }

        /// <summary>
        /// Clamps to [0, 1]; almost every channel and alpha in this class passes through it,
        /// directly or through B.
        /// </summary>
        private static float Lim(float v) => v < 0f ? 0f : v > 1f ? 1f : v;

        // --- a nuvem ---

        internal static Sprite Nuvem()
        {
            if (_nuvem != null) return _nuvem;
            return _nuvem = Fazer(Px("nuvem", PxNuvem), 160);
        }

        private static Color32[] PxNuvem()
        {
            const int n = 160;
            var px = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // Maps pixel 0 to -1 and pixel 159 to +1, so the square covers [-1, 1] on both
                    // axes; the other round painters use the same mapping.
                    float nx = x / (n - 1f) * 2f - 1f, ny = y / (n - 1f) * 2f - 1f;
                    // caber is 1 at the center and 0 at radius 1. It is squared, so the
                    // cloud thins toward the rim.
                    float caber = Lim(1f - (float)Math.Sqrt(nx * nx + ny * ny));
                    // Pixels outside the unit circle are skipped and keep the default Color32, all
                    // zero, which is fully transparent.
                    if (caber <= 0) continue;
                    // deb is a noise offset added to the coordinates of the next two lookups, so
                    // the cloud mass is warped rather than a plain blob.
                    float deb = Fbm(nx * 2f + 7f, ny * 2f, 3, 4) * 1.6f;
                    // Scaling by 2.1 and subtracting 0.62 keeps only the upper part of the noise:
                    // Fbm below about 0.295 gives zero mass.
                    float massa = Lim(Fbm(nx * 2.6f + deb + 11f, ny * 2.6f + deb, 9, 5) * 2.1f - 0.62f);
                    // nervo is bright only where this noise lies within 0.2 of 0.5; the term is
                    // then cubed and halved, so thin ridges add at most 0.5.
                    float nervo = (float)Math.Pow(Lim(1f - Math.Abs(Fbm(nx * 3f + deb, ny * 3f + 4f, 21, 4) - 0.5f) * 5f), 3) * 0.5f;
                    // The colour is always white; only alpha varies, as (massa + nervo) times
                    // caber squared times 1.5, clamped.
                    px[y * n + x] = K(255, 255, 255, (byte)(255 * Lim((massa + nervo) * caber * caber * 1.5f)));
                }
            return px;
        }

        // --- os planetas ---

        // Um sprite por tipo e semente, guardado para os pedidos seguintes.
        internal static Sprite Planeta(int tipo, int semente, Color a, Color b)
        {
            int chave = tipo * 1000 + semente;
            // The extra null test also treats a destroyed sprite left in the dictionary as
            // missing.
            if (_planetas.TryGetValue(chave, out var pronto) && pronto != null) return pronto;
            // The lambda captures this call's colours, so a planet painted on demand uses them. A
            // prepared array was painted with the colours that PlanetasDoCeu returned.
            return _planetas[chave] = Fazer(Px("p" + chave, () => PxPlaneta(tipo, semente, a, b)), 160);
        }

        private static Color32[] PxPlaneta(int tipo, int semente, Color a, Color b)
        {
            const int n = 160;
            // The planet disc has radius 1 inside a square of half-width 1.16, leaving the outer
            // 0.16 for the atmosphere; at n = 160 the disc radius is about 69 px.
            const float amp = 1.16f;
            var px = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float nx = (x / (n - 1f) * 2f - 1f) * amp, ny = (y / (n - 1f) * 2f - 1f) * amp;
                    float d2 = nx * nx + ny * ny;
                    float d = (float)Math.Sqrt(d2);
                    if (d > amp) continue;
                    // Between radius 1 and 1.16 lies the atmosphere. Its alpha falls as the cube
                    // of the remaining distance, from 0.45 at d = 1 to 0 at d = 1.16. It is also
                    // scaled by a light factor that grows toward negative nx and positive ny.
                    if (d > 1)
                    {
                        // A atmosfera: um anel que se apaga fora do disco.
                        float atm = (float)Math.Pow(1f - (d - 1f) / 0.16f, 3) * 0.45f * Lim(0.6f + (-nx + ny) * 0.5f);
                        // The atmosphere colour is colour b moved 35% toward white.
                        px[y * n + x] = K(B(b.r * 0.65f + 0.35f), B(b.g * 0.65f + 0.35f), B(b.b * 0.65f + 0.35f), B(atm));
                        continue;
                    }
                    // rz is the height of the unit sphere over this point, so (nx, ny, rz) lies on
                    // its surface; rz is 1 at the centre and 0 at the rim.
                    float rz = (float)Math.Sqrt(1 - d2);
                    // Using the sphere's longitude makes the noise wrap around the globe and
                    // compress near the rim instead of lying flat on the disc.
                    float lon = (float)Math.Atan2(nx, rz) * 1.3f;
                    float faixa;
                    // faixa blends colour a into b. Type 0 gives bands from a sine of ny bent by
                    // noise. Type 1 gives patches: noise above 0.46 scaled by 9, so about 0.11
                    // above the threshold is already pure b. Any other type gives soft noise. All
                    // results are clamped next.
                    if (tipo == 0) faixa = Lim(0.5f + 0.5f * (float)Math.Sin(ny * 13f + Fbm(lon * 2f, ny * 3f, semente, 5) * 5f)) * 0.75f + Fbm(lon * 3f, ny * 12f, semente, 5) * 0.3f;
                    else if (tipo == 1) faixa = (Fbm(lon * 2.2f + 5f, ny * 2.2f, semente, 5) - 0.46f) * 9f;
                    else faixa = Fbm(lon * 4f, ny * 4f, semente, 5) * 1.2f - 0.1f;
                    faixa = Lim(faixa);
                    float cr = a.r + (b.r - a.r) * faixa, cg = a.g + (b.g - a.g) * faixa, cb = a.b + (b.b - a.b) * faixa;
                    if (tipo == 1) // o gelo
                    {
                        // Type 1 also gets white patches: noise above 0.52, scaled by 5 and capped
                        // at 0.85, moves each channel that far toward 1.
                        float gelo = Lim((Fbm(lon * 3f + 30f, ny * 5f, semente + 5, 5) - 0.52f) * 5f) * 0.85f;
                        cr += (1 - cr) * gelo; cg += (1 - cg) * gelo; cb += (1 - cb) * gelo;
                    }
                    // Light from a fixed direction toward negative nx, positive ny and the viewer:
                    // nl runs from 0.1 on the dark side up to 1.05, and B clamps channels that
                    // pass 1.
                    float nl = 0.1f + 0.95f * Lim((-nx * 0.6f + ny * 0.55f + rz * 0.6f) * 1.15f);
                    // Alpha ramps over 1/60 of the radius inside the edge, about 1.15 px at this
                    // size, which antialiases the rim.
                    px[y * n + x] = K(B(cr * nl), B(cg * nl), B(cb * nl), B(Lim((1f - d) * 60f)));
                }
            return px;
        }

        // O anel do planeta: a metade de trás e a metade da frente, cada uma num sprite.
        internal static Sprite Anel(bool frente)
        {
            int i = frente ? 1 : 0;
            if (_aneis[i] != null) return _aneis[i];
            return _aneis[i] = Fazer(Px("anel" + i, () => PxAnel(frente)), 192);
        }

        private static Color32[] PxAnel(bool frente)
        {
            const int n = 192;
            var px = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float nx = x / (n - 1f) * 2f - 1f;
                    // Dividing by 0.26 squashes the ring: it is 0.26 times as tall as it is wide.
                    float ny = (y / (n - 1f) * 2f - 1f) / 0.26f; // a inclinação do anel
                    // The front sprite keeps only the half with ny < 0 and the back sprite only
                    // the other half, so the two never overlap.
                    if ((ny < 0) != frente) continue;
                    float r = (float)Math.Sqrt(nx * nx + ny * ny);
                    // Only radii 0.66 to 1 are painted; within 1/14, about 0.07, of either edge
                    // alpha fades to zero.
                    if (r < 0.66f || r > 1f) continue;
                    // Suave along r alone, with its y fixed at 1, gives concentric stripes, about
                    // 34 cells per unit of radius; the band from 0.83 to 0.86 drops to 20% as a
                    // dark gap.
                    float borda = Lim((r - 0.66f) * 14f) * Lim((1f - r) * 14f)
                              * (0.45f + 0.55f * Suave(r * 34f, 1f, 5))          // a textura em anéis
                              * (r > 0.83f && r < 0.86f ? 0.2f : 1f);            // a divisão
                    // White; only alpha carries the pattern, up to 0.9 * 255.
                    px[y * n + x] = K(255, 255, 255, B(borda * 0.9f));
                }
            return px;
        }

        // --- o céu do zoom ---

        // O halo escuro em volta de um centro transparente.
        internal static Sprite Visao()
        {
            if (_visao != null) return _visao;
            return _visao = Fazer(Px("visao", PxVisao), 256);
        }

        private static Color32[] PxVisao()
        {
            const int n = 256;
            var px = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float nx = x / (n - 1f) * 2f - 1f, ny = y / (n - 1f) * 2f - 1f;
                    float d = (float)Math.Sqrt(nx * nx + ny * ny);
                    // a is 0 inside radius 0.2 and 1 from 0.33 outward, then smoothstep softens
                    // it. At d = 0.265, a = 0.5, smoothstep gives 0.5, and alpha is 0.8 * 0.5 =
                    // 0.4, byte 102. Beyond 0.33, corners included, alpha stays at 0.8, byte 204.
                    float a = Lim((d - 0.2f) / 0.13f);
                    px[y * n + x] = K(4, 6, 14, B(0.8f * a * a * (3 - 2 * a)));
                }
            return px;
        }

        // O disco do sol, com as manchas.
        internal static Sprite Disco()
        {
            if (_disco != null) return _disco;
            return _disco = Fazer(Px("disco", PxDisco), 192);
        }

        private static Color32[] PxDisco()
        {
            const int n = 192;
            var px = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float nx = x / (n - 1f) * 2f - 1f, ny = y / (n - 1f) * 2f - 1f;
                    float d = (float)Math.Sqrt(nx * nx + ny * ny);
                    if (d > 1) continue;
                    // Spots: noise above 0.5, stretched along ny, scaled by 5 and capped at 0.8,
                    // pushes the grey toward white.
                    float mancha = Lim((Fbm(nx * 2.2f + 3f, ny * 4f, 61, 5) - 0.5f) * 5f) * 0.8f;
                    // res is 1 at ny = -1 and 0.72 at ny = 1, a vertical gradient; the three
                    // channels are always equal, so the disc is grey.
                    float res = 0.72f + 0.28f * Lim(0.5f - ny * 0.5f);
                    // Alpha ramps over the outer 1/24 of the radius.
                    px[y * n + x] = K(B(res + (1 - res) * mancha), B(res + (1 - res) * mancha), B(res + (1 - res) * mancha), B(Lim((1f - d) * 24f)));
                }
            return px;
        }

        // O aro brilhante em volta do sol, com a espessura oscilante.
        internal static Sprite Aro()
        {
            if (_aro != null) return _aro;
            return _aro = Fazer(Px("aro", PxAro), 256);
        }

        private static Color32[] PxAro()
        {
            const int n = 256;
            var px = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float nx = x / (n - 1f) * 2f - 1f, ny = y / (n - 1f) * 2f - 1f;
                    float raio = (float)Math.Sqrt(nx * nx + ny * ny);
                    float volta = (float)Math.Atan2(ny, nx);
                    // The noise is sampled on a circle of radius 3, from the cosine and sine of
                    // the angle. It therefore matches up where atan2 jumps between -π and π, so
                    // the ring has no seam. ruido = 0.1 * (Fbm - 0.5) lies between -0.05 and about
                    // 0.047.
                    float ruido = 0.025f * (Fbm((float)Math.Cos(volta) * 3f + 9f, (float)Math.Sin(volta) * 3f + 9f, 77, 5) - 0.5f) * 4f;
                    float distLinha = Math.Abs(raio - 0.9f - ruido);
                    // Two falloffs from the wobbling line at radius 0.9: a core that reaches 0 at
                    // 0.035 away and a halo of strength 0.55 that reaches 0 at 0.095. On the line
                    // brilho is 1.55, and B clamps the alpha to 255.
                    float brilho = Lim(1f - distLinha / 0.035f) + 0.55f * Lim(1f - distLinha / 0.095f);
                    if (brilho <= 0) continue;
                    float viva = Lim(1f - distLinha / 0.02f);
                    // viva is 1 on the line and 0 from 0.02 away; it raises green and blue toward
                    // 255, so the core is nearly white and the halo warmer.
                    px[y * n + x] = K(255, B(0.75f + 0.25f * viva), B(0.55f + 0.45f * viva), B(brilho));
                }
            return px;
        }

        // Um planeta com a foto do mapa por cima do chão gerado, com a mesma borda e a mesma
        // atmosfera do PxPlaneta.
        internal static Color32[] PxPlanetaDoMapa(Color32[] foto, int fw, int fh, int n, Color chao1, Color chao2, Color ar, int semente, float zoom, bool mar, Color lava)
        {
            // The output is n by n. foto is fw by fh, row-major, and is only read inside the unit
            // (u, v) square computed below.
            var px = new Color32[n * n];
            // razao is the photo's height over its width; it keeps the photo's aspect when the
            // photo is laid onto the sphere.
            float razao = fh / (float)fw;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // Same layout as PxPlaneta with a margin of 1.14: radius 1 is the planet, 1 to
                    // 1.14 the atmosphere.
                    float cx = (x / (n - 1f) * 2f - 1f) * 1.14f, cy = (y / (n - 1f) * 2f - 1f) * 1.14f;
                    float d2 = cx * cx + cy * cy;
                    float d = (float)Math.Sqrt(d2);
                    if (d > 1.14f) continue;
                    if (d > 1)
                    {
                        // Exponent 2.5 and strength 0.55, lit toward negative cx and positive cy;
                        // the colour is the ar parameter as given.
                        float atm2 = (float)Math.Pow(1f - (d - 1f) / 0.14f, 2.5) * 0.55f * Lim(0.65f + (-cx + cy) * 0.5f);
                        px[y * n + x] = K(B(ar.r), B(ar.g), B(ar.b), B(atm2));
                        continue;
                    }
                    // A projeção na esfera, ampliada para as bordas.
                    float rz = (float)Math.Sqrt(1 - d2);
                    // amplia grows from 1 at the centre to 1.55 at the rim, so ground and photo
                    // stretch toward the edge like a globe; zoom scales both together.
                    float amplia = 1 + 0.55f * (1 - rz);
                    float nx = cx * amplia * zoom, ny = cy * amplia * zoom;
                    // A cor do chão, em ruído.
                    float chao = Fbm(nx * 2.6f + semente, ny * 2.6f, semente, 5);
                    float variacao = Fbm(nx * 9f, ny * 9f + semente, semente + 4, 5);
                    // frac blends chao1 into chao2: noise at 0.35 or below gives pure chao1, at
                    // about 0.735 or above pure chao2.
                    float frac = Lim((chao - 0.35f) * 2.6f);
                    float pr = chao1.r + (chao2.r - chao1.r) * frac, pg = chao1.g + (chao2.g - chao1.g) * frac, pb = chao1.b + (chao2.b - chao1.b) * frac;
                    // albedo varies the brightness from 0.86 to about 1.13 with finer noise.
                    float albedo = 0.86f + 0.28f * variacao;
                    pr *= albedo; pg *= albedo; pb *= albedo;
                    // A lava colour with alpha 0 turns the veins off.
                    if (lava.a > 0) // o veio da lava, onde o mundo o tem
                    {
                        // Veins appear where this noise lies within 1/16 of 0.5; squaring the
                        // falloff keeps them thin, and rachao is the blend toward the lava colour.
                        float rachao = (float)Math.Pow(Lim(1f - Math.Abs(Fbm(nx * 3.2f + 40f, ny * 3.2f, semente + 9, 5) - 0.5f) * 16f), 2);
                        pr += (lava.r - pr) * rachao; pg += (lava.g - pg) * rachao; pb += (lava.b - pb) * rachao;
                    }
                    // A foto por cima, na mesma projeção, apagando-se num recorte arredondado.
                    float u = nx * 0.5f + 0.5f, v = ny / razao * 0.5f + 0.5f;
                    // u spans the photo's width where nx is in (-1, 1), and v spans its height
                    // where ny is in (-razao, razao). With a 200 by 100 photo, razao is 0.5 and
                    // the photo covers ny from -0.5 to 0.5. Outside that square the ground is left
                    // alone.
                    if (u > 0 && u < 1 && v > 0 && v < 1)
                    {
                        // Nearest-pixel lookup; the Min calls hold the index inside the last row
                        // and column.
                        var c = foto[Math.Min(fh - 1, (int)(v * fh)) * fw + Math.Min(fw - 1, (int)(u * fw))];
                        // O recorte: a distância à borda do quadrado, arredondada e com ruído.
                        float ex = Math.Abs(u * 2 - 1), ey = Math.Abs(v * 2 - 1);
                        // dist is a superellipse norm (exponent 2.6) of the offset from the photo
                        // centre, 1 at the middle of each side, plus noise from about -0.17 to
                        // 0.16, so the cut edge is rounded and ragged.
                        float dist = (float)Math.Pow(Math.Pow(ex, 2.6) + Math.Pow(ey, 2.6), 1 / 2.6) + (Fbm(nx * 5f + 2f, ny * 5f, semente + 2, 5) - 0.5f) * 0.34f;
                        // peso fades the photo out across that edge, steeply with mar (22) and
                        // softly without it (5). It is scaled by the photo's own alpha, so
                        // transparent photo pixels leave the ground visible.
                        float peso = Lim((1f - dist) * (mar ? 22f : 5f)) * (c.a / 255f);
                        if (mar) // a água rasa em volta do recorte
                        {
                            // With mar, a shallow-water tint reaches out to dist 1.16 and has its
                            // full 0.75 strength from about dist 0.99 inward; the photo then
                            // covers it where peso is high.
                            float marejar = Lim((1.16f - dist) * 6f) * 0.75f;
                            pr += (0.35f - pr) * marejar; pg += (0.88f - pg) * marejar; pb += (0.85f - pb) * marejar;
                        }
                        pr += (c.r / 255f - pr) * peso; pg += (c.g / 255f - pg) * peso; pb += (c.b / 255f - pb) * peso;
                    }
                    // As nuvens, por cima de tudo.
                    float nuv = Lim((Fbm(nx * 2.4f + 70f, ny * 4.2f, semente + 6, 5) - 0.56f) * 5f) * 0.55f;
                    // Clouds: noise above 0.56, scaled by 5 and capped at 0.55, whitens the pixel
                    // after the photo, so clouds cover the photo too.
                    pr += (1 - pr) * nuv; pg += (1 - pg) * nuv; pb += (1 - pb) * nuv;
                    // nl runs from 0.3 to 1.1, with light toward negative cx, positive cy and the
                    // viewer.
                    float nl = 0.3f + 0.8f * Lim((-cx * 0.45f + cy * 0.45f + rz * 0.85f) * 1.1f);
                    // atm adds the ar colour toward the rim, growing as (1 - rz)³; the final alpha
                    // ramps over 1/70 of the radius to antialias the edge.
                    float atm = (float)Math.Pow(1 - rz, 3) * 0.55f;
                    px[y * n + x] = K(B(pr * nl + ar.r * atm * nl), B(pg * nl + ar.g * atm * nl), B(pb * nl + ar.b * atm * nl), B(Lim((1f - d) * 70f)));
                }
            return px;
        }

        /// <summary>
        /// Wrapper around Fazer for callers that paint their own arrays; like Fazer it needs the
        /// main thread.
        /// </summary>
        internal static Sprite FazerSprite(Color32[] px, int n) => Fazer(px, n);

        /// <summary>
        /// Builds a Color32 from four bytes with no clamping; painters call B first wherever a
        /// value can leave the byte range.
        /// </summary>
        private static Color32 K(byte r, byte g, byte b, byte a) => new Color32 { r = r, g = g, b = b, a = a };

        // A casca de um prédio em volta da silhueta da foto: o contorno escuro, as paredes de
        // tijolos com relevo, a faixa e três andares de janelas, acesas ou apagadas.
        internal static Color32[] PxCasco(Color32[] foto, int w, int h, Color cor, Color faixa, int semente)
        {
            var d = new float[w * h];
            // Silhouette mask: photo pixels with alpha above 90 become 1e6, the rest 0; foto must
            // hold at least w * h entries.
            for (int i = 0; i < d.Length; i++) d[i] = foto[i].a > 90 ? 1e6f : 0f;
            // The mask is grown by 9 px: distance from the silhouette, kept where it is at most 9.
            // It is then inverted and measured inward, with the image edge counting as outside.
            // Subtracting 9 brings the outline back near the silhouette, while gaps
            // narrower than about 18 px stay filled.
            d = Distancia(Inverso(Maior(Distancia(Inverso(d), w, h, false), 9f)), w, h, true);
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int p = y * w + x;
                    // dist is the inward distance minus 9; zero or less is the margin the growing
                    // added, which stays transparent.
                    float dist = d[p] - 9f;
                    if (dist <= 0) continue;
                    // The first 4 px inside form a dark outline whose alpha is full from 0.5 px
                    // in, antialiasing the outer edge.
                    if (dist < 4) { px[p] = K(8, 10, 14, B(Lim(dist * 2))); continue; }
                    // rel goes from 0 to 1 over 34 px inward, and esf = sqrt(1 - (1 - rel)²) is a
                    // rounded bevel profile. At dist 17, rel = 0.5 and esf ≈ 0.866; from 34 px on
                    // the surface is flat at 1.
                    float rel = Lim(dist / 34f), esf = (float)Math.Sqrt(1 - (1 - rel) * (1 - rel));
                    // df and dg are central differences of the capped field over 4 px, scaled by
                    // 0.25; they tilt the bevel so one side of each edge is lighter.
                    float df = (Pega(d, w, h, x + 2, y) - Pega(d, w, h, x - 2, y)) * 0.25f, dg = (Pega(d, w, h, x, y + 2) - Pega(d, w, h, x, y - 2)) * 0.25f;
                    float lum = 0.6f + 0.28f * esf + (rel < 1 ? (df * 0.5f - dg * 0.75f) * (1 - rel) * 0.55f : 0);
                    // Bricks are 150 by 92 px, with odd rows shifted by 70 px. fr is the row and
                    // cx the brick index; together they seed a per-brick brightness change of up
                    // to 6%.
                    int fr = y / 92, cx = (x + fr % 2 * 70) / 150; // os tijolos, com as juntas escuras
                    lum *= 0.97f + 0.06f * Grao(cx, fr, semente);
                    // Joints 2 px wide at the start of each brick, in x and in y, darken to 84%.
                    if (y % 92 < 2 || (x + fr % 2 * 70) % 150 < 2) lum *= 0.84f;
                    lum *= 0.96f + 0.08f * Fbm(x * 0.02f, y * 0.02f, semente, 3);
                    float cr = cor.r, cg = cor.g, cb = cor.b;
                    // A 6 px band of the distance field, from 21.08 to 27.08 inside, takes the
                    // faixa colour, so the band follows the outline.
                    if (dist > 21.08f && dist < 27.08f) { cr = faixa.r; cg = faixa.g; cb = faixa.b; } // a faixa
                    // As janelas redondas, em três andares, longe da borda.
                    int andar = y * 3 / h;
                    // andar splits the image into three equal strips, numbered 0 to 2 by integer
                    // division of y * 3 / h, and cy is the middle row of the strip.
                    float cy = (andar + 0.5f) * h / 3f;
                    // Windows repeat every 34 px, centred where x % 34 is 17; jx and jy are the
                    // offsets from that centre.
                    float jx = x % 34 - 17f, jy = y - cy;
                    float dj = (float)Math.Sqrt(jx * jx + jy * jy);
                    // A window needs d[p] above 50 and its centre above 48 (Pega caps at 60). Its
                    // column must be among the first 5 of every 7, so windows come in runs of five
                    // with gaps of two.
                    if (d[p] > 50 && x / 34 % 7 < 5 && dj < 10.5f && Pega(d, w, h, x - (int)jx, (int)cy) > 48f)
                    {
                        // 7.5 to 10.5 px from the centre is the frame. Inside it, Grao above 0.3
                        // makes a lit window, with one shade on each side of the line jx - jy =
                        // -4.
                        if (dj > 7.5f) px[p] = K(30, 36, 44, 255);
                        else if (Grao(x / 34, andar, semente + 3) > 0.3f) px[p] = jx - jy < -4 ? K(255, 246, 205, 255) : K(250, 208, 105, 255);
                        else px[p] = jx - jy < -4 ? K(120, 170, 200, 255) : K(56, 92, 124, 255);
                    }
                    else px[p] = K(B(cr * lum), B(cg * lum), B(cb * lum), 255);
                }
            return px;
        }

        // O valor do campo num pixel, limitado a 60; fora da imagem, 0.
        private static float Pega(float[] d, int w, int h, int x, int y)
        {
            // Values are capped at 60, so gradients taken deep inside a wide shape flatten to 0;
            // outside the image it returns 0, as if the shape ended there.
            if (x >= 0 && y >= 0 && x < w && y < h) return Math.Min(60f, d[y * w + x]);
            return 0f;
        }

        private static float[] Inverso(float[] d)
        {
            var r = new float[d.Length];
            // Any positive value becomes 0 and anything else 1e6, so in Distancia's terms the
            // seeds and the far pixels swap.
            for (int i = 0; i < d.Length; i++) r[i] = d[i] > 0f ? 0f : 1e6f;
            return r;
        }

        private static float[] Maior(float[] d, float quanto, bool borda = false)
        {
            var r = new float[d.Length];
            // Thresholds a field: values above quanto become 1e6, the rest become 0 seeds.
            for (int i = 0; i < d.Length; i++) r[i] = d[i] > quanto ? 1e6f : 0f;
            return r;
        }

        // A distância de cada pixel ao zero mais próximo; com 'borda', a borda da imagem
        // conta como distância 1.
        private static float[] Distancia(float[] d, int w, int h, bool borda = false)
        {
            // quase-euclidiana, de duas passadas
            const float SQ2 = 1.414f;
            // Forward pass in index order: each pixel takes the minimum over neighbours already
            // visited (left, up, up-left, up-right), stepping 1 straight and 1.414 diagonally.
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int p = y * w + x; float v = d[p];
                    // Pixels at 0 or below are seeds and keep their value; the array is changed in
                    // place and the same array is returned.
                    if (v <= 0) continue;
                    // With borda, a non-seed border pixel is set to 1 before the neighbour tests,
                    // as if an outside seed sat one step away.
                    if (borda && (x == 0 || y == 0 || x == w - 1 || y == h - 1)) v = 1;
                    if (x > 0) v = Math.Min(v, d[p - 1] + 1);
                    if (y > 0) { v = Math.Min(v, d[p - w] + 1); if (x > 0) v = Math.Min(v, d[p - w - 1] + SQ2); if (x < w - 1) v = Math.Min(v, d[p - w + 1] + SQ2); }
                    d[p] = v;
                }
            // A backward pass with the mirrored neighbours finishes the propagation. The result is
            // a chamfer distance: an offset of (2, 1) from a seed gives 1 + 1.414 = 2.414 against
            // a true 2.236.
            for (int y = h - 1; y >= 0; y--)
                for (int x = w - 1; x >= 0; x--)
                {
                    int p = y * w + x; float v = d[p];
                    if (v <= 0) continue;
                    if (x < w - 1) v = Math.Min(v, d[p + 1] + 1);
                    if (y < h - 1) { v = Math.Min(v, d[p + w] + 1); if (x < w - 1) v = Math.Min(v, d[p + w + 1] + SQ2); if (x > 0) v = Math.Min(v, d[p + w - 1] + SQ2); }
                    d[p] = v;
                }
            return d;
        }

        // O dirigível: o casco com gomos e costuras, a gôndola com janelas, os aros e o leme.
        internal static Color32[] PxDirigivel(int w, int h)
        {
            // Pixels no part claims stay transparent. The parts are tested in the order hull,
            // gondola, struts, fin, and the first that matches wins.
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float u = x / (w - 1f), v = y / (h - 1f);
                    // nx and ny place the hull: centre at (0.47, 0.6) in uv, half-length 0.46 and
                    // half-height 0.36.
                    float nx = (u - 0.47f) / 0.46f, ny = (v - 0.6f) / 0.36f;
                    // f is the squared half-height profile: the positive-nx end tapers with
                    // exponent 2.2 and the negative end with 2.8. g2 is the half-height and i = ny
                    // / g2 the normalised height, inside the hull when |i| ≤ 1. Where g2 is near
                    // 0, i = 9 keeps the pixel out.
                    float f = nx > 0 ? 1 - (float)Math.Pow(Math.Min(1f, nx), 2.2) : 1 - (float)Math.Pow(Math.Min(1f, -nx), 2.8);
                    float g2 = (float)Math.Sqrt(Math.Max(0f, f));
                    float i = g2 > 0.001f ? ny / g2 : 9f;
                    int p = y * w + x;
                    // zx and zy normalise the gondola box, centred at (0.45, 0.17) with half-size
                    // 0.2 by 0.085. dente is a superellipse norm with exponent 5, a rounded
                    // rectangle, and is below 1 inside.
                    float zx = (u - 0.45f) / 0.2f, zy = (v - 0.17f) / 0.085f;
                    float dente = (float)Math.Pow(Math.Pow(Math.Abs(zx), 5) + Math.Pow(Math.Abs(zy), 5), 0.2);
                    // Struts sit between v 0.22 and 0.32 where |zx| < 0.7. There the cast value
                    // runs from 13 to 26, so only 16, 20 and 24 pass the % 4 test: three stripes,
                    // each 0.1 wide in zx.
                    bool aroF = Math.Abs(zx) < 0.7f && v > 0.22f && v < 0.32f && (int)(zx * 10 + 20) % 4 == 0;
                    float ay = Math.Abs(ny);
                    // The fin runs from u 0.8 to 0.97; its height limit grows by 5.2 per unit of u
                    // and is capped at |ny| 1.05.
                    bool leme = u > 0.8f && u < 0.97f && ay < 0.35f + (u - 0.8f) * 5.2f && ay < 1.05f;
                    if (Math.Abs(i) <= 1 && Math.Abs(nx) < 1)
                    {
                        // gap is the closeness to the hull's upper or lower line and fio the
                        // closeness to its ends; both draw the dark outline.
                        float gap = Math.Abs(1 - Math.Abs(i)), fio = Math.Abs(1 - Math.Abs(nx));
                        if (gap < 0.035f || fio < 0.012f) { px[p] = K(22, 8, 10, 255); continue; }
                        // res = sqrt(1 - i²) shades the hull as a cylinder, and the 0.28 * i term
                        // brightens it toward positive i.
                        float res = (float)Math.Sqrt(1 - i * i);
                        float cor = 0.5f + 0.35f * res + 0.28f * i;
                        // giro = asin(i) * 4.2 marks lines of equal angle around the cylinder, and
                        // a seam darkens where it is near an integer. torre splits the length into
                        // 12 segments, and junta darkens their borders.
                        float giro = Math.Abs(i) < 0.999f ? (float)Math.Asin(i) * 4.2f : 0;
                        bool passagem = Math.Abs(giro - (float)Math.Round(giro)) < 0.035f;
                        int torre = (int)((nx + 1) * 6);
                        bool junta = Math.Abs((nx + 1) * 6 - torre) < 0.03f;
                        bool asa = Math.Abs(i + 0.02f) < 0.13f; // a faixa clara no meio do casco
                        // The middle band is cream and the rest red; the lengthwise seams skip the
                        // band.
                        float cr = asa ? 0.96f : 0.8f, cg = asa ? 0.86f : 0.19f, cb = asa ? 0.66f : 0.2f;
                        if (passagem && !asa) cor *= 0.84f;
                        if (junta) cor *= 0.9f;
                        cor *= 0.96f + 0.08f * Fbm(x * 0.012f, y * 0.012f, 4, 3);
                        px[p] = K(B(cr * cor), B(cg * cor), B(cb * cor), 255);
                        continue;
                    }
                    if (dente < 1) // a gôndola
                    {
                        // The outer 0.06 of the rounded box is a dark outline.
                        if (dente > 0.94f) { px[p] = K(22, 12, 12, 255); continue; }
                        // col splits the gondola width into 12 cells; a window fills the middle
                        // 60% of each cell in a band from zy -0.25 to 0.45.
                        float col = (zx + 1f) * 6f;
                        float frac = col - (float)Math.Floor(col);
                        bool janela = zy > -0.25f && zy < 0.45f && frac > 0.2f && frac < 0.8f;
                        px[p] = janela ? K(255, 222, 130, 255) : K(B(0.46f + 0.1f * zy), B(0.3f + 0.06f * zy), B(0.24f + 0.05f * zy), 255);
                        continue;
                    }
                    if (aroF) { px[p] = K(45, 28, 26, 255); continue; }
                    if (leme)
                    {
                        // borda traces the fin's outline just inside its limits, so the edge is
                        // dark and the inside red.
                        bool borda = u > 0.965f || u < 0.806f || ay > 0.335f + (u - 0.8f) * 5f || ay > 1f;
                        px[p] = borda ? K(22, 8, 10, 255) : K(150, 34, 38, 255);
                    }
                }
            return px;
        }

        // --- o ovni ---

        internal static Sprite Ovni() => _ovni != null ? _ovni : _ovni = Fazer(Px("ovni", PxOvni), NOvni);

        internal static Sprite Cupula() => _cupula != null ? _cupula : _cupula = Fazer(Px("cupula", PxCupula), 512);

        internal static Sprite Raio() => _raio != null ? _raio : _raio = Fazer(Px("raio", PxRaio), 256);

        // A distância aproximada a uma elipse: negativa dentro, positiva fora.
        private static float El(float x, float y, float cx, float cy, float rx, float ry)
        {
            // k0 is the normalised radius, 1 on the ellipse. Dividing k0 * (k0 - 1) by the
            // gradient length k1 gives an approximate distance in frame units. On the x axis at
            // (cx + 2 * rx, cy), k0 = 2 and k1 = 2 / rx, which gives exactly rx.
            float dx = (x - cx) / rx, dy = (y - cy) / ry;
            float k0 = (float)Math.Sqrt(dx * dx + dy * dy);
            float k1 = (float)Math.Sqrt(dx * dx / (rx * rx) + dy * dy / (ry * ry));
            // At the centre k1 is 0, so this returns -min(rx, ry) instead of dividing.
            if (k1 < 1e-5f) return -Math.Min(rx, ry);
            return k0 * (k0 - 1f) / k1;
        }

        internal static Sprite TetoDoOvni() => _tetoOvni != null ? _tetoOvni : _tetoOvni = Fazer(Px("tetoovni", PxTetoDoOvni), 768);

        internal static Sprite TetoDaFila() => _tetoFila != null ? _tetoFila : _tetoFila = Fazer(Px("tetofila", PxTetoDaFila), 640);

        // O ovni inteiro: o casco de cima com a cúpula, o piso e as luzes da borda, a saia com
        // as janelas, a barriga, o farol e as pernas.
        private static Color32[] PxOvni()
        {
            var px = new Color32[NOvni * NOvni];
            for (int j = 0; j < NOvni; j++)
                for (int i = 0; i < NOvni; i++)
                {
                    // Pixel centres map to a 22-unit frame centred on 0, so one unit is 1024 / 22
                    // ≈ 46.5 px.
                    float x = ((i + 0.5f) / NOvni - 0.5f) * 22f, y = ((j + 0.5f) / NOvni - 0.5f) * 22f;
                    float ax = Math.Abs(x);
                    // Every shape is an El distance, negative inside. elipse is the upper hull,
                    // and cal is the same ellipse moved down by 2.1. frC is the belly and caC the
                    // lamp at its tip.
                    float elipse = El(x, y, 0, 0.35f, 10.6f, 7.1f), cal = El(x, y, 0, -1.75f, 10.6f, 7.1f);
                    float frC = El(x, y, 0, -4.9f, 6.9f, 4.5f), caC = El(x, y, 0, -8.15f, 3.1f, 1.15f);
                    // calota and aro are smaller ellipses inside the hull that split it into rim,
                    // ring and floor.
                    float calota = El(x, y, 0, 0.55f, 9f, 5.85f), aro = El(x, y, 0, -0.6f, 8.85f, 4.95f);
                    // Between y -1.75 and 0.35, any point with |x| < 10.6 also counts as skirt,
                    // filling the space between the two ellipses.
                    if (ax < 10.6f && y < 0.35f && y > -1.75f) cal = Math.Min(cal, ax - 10.6f); // a saia reta entre as duas elipses
                    float sub = 9f;
                    // For each side s = ±1 this adds a leg and a foot. The leg is a band 0.28 wide
                    // around a line that slants 0.4 in x per unit of y, between y 6.1 and 9.3. The
                    // foot is a circle of radius 0.5 at (±5.6, 9.35).
                    foreach (float s in new[] { -1f, 1f }) // as pernas e os pés
                    {
                        sub = Math.Min(sub, Math.Max(Math.Abs(x - s * (4.9f + (y - 6.6f) * 0.4f)) - 0.14f, Math.Abs(y - 7.7f) - 1.6f));
                        sub = Math.Min(sub, El(x, y, s * 5.6f, 9.35f, 0.5f, 0.5f));
                    }
                    // t is the union of all parts; alpha becomes Lim(-t * 30), a ramp of 1/30
                    // unit, about 1.55 px.
                    float t = Math.Min(Math.Min(Math.Min(elipse, cal), Math.Min(frC, caC)), sub);
                    if (t > 0) continue;
                    // volta is the angle around the hull centre in ellipse-normalised space; giro
                    // turns it into a fraction of a turn, from -0.5 to 0.5, for radial stripes.
                    float volta = (float)Math.Atan2((y - 0.35f) / 7.1f, x / 10.6f);
                    float grao = 0.97f + 0.06f * Fbm(x * 0.7f + 30f, y * 0.7f, 5, 3);
                    float giro = volta / 6.2832f;
                    float cr, cg, cb;
                    // The branches go in priority order: hull, skirt, belly, lamp, legs. Each part
                    // ends with a dark outline 0.16 to 0.18 units thick inside its own edge.
                    if (elipse <= 0)
                    {
                        if (calota <= 0)
                        {
                            if (aro <= 0) // o piso, em ladrilhos
                            {
                                // The floor darkens slightly toward lower y and by a further 0.14
                                // within 0.5 units of its edge.
                                float luz = 0.95f - 0.1f * Lim((-y + 1f) / 7f) + (aro > -0.5f ? -0.14f : 0f);
                                cr = 0.385f; cg = 0.405f; cb = 0.43f;
                                // lx and ly are distances to the nearest line of a 2.25-unit grid.
                                // Under 0.1 they draw a yellowish grout line, and from 0.1 to 0.15
                                // a darker shadow beside it.
                                float lx = Math.Abs(x / 2.25f - (float)Math.Round(x / 2.25f)) * 2.25f;
                                float ly = Math.Abs(y / 2.25f - (float)Math.Round(y / 2.25f)) * 2.25f;
                                if (lx < 0.1f || ly < 0.1f) { cr = 0.46f; cg = 0.41f; cb = 0.27f; }
                                else if (lx < 0.15f || ly < 0.15f) { cr *= 0.78f; cg *= 0.78f; cb *= 0.78f; }
                                cr *= luz; cg *= luz; cb *= luz;
                                if (aro > -0.16f) { cr = 0.1f; cg = 0.12f; cb = 0.13f; }
                            }
                            else // o anel em volta do piso, com as luzes verdes
                            {
                                float luz = 0.86f + 0.16f * Lim((y - 1f) / 6f);
                                // raia is the distance to the nearest of 30 radial lines. Near 0
                                // it darkens a line; away from the lines, a band within 0.1 of
                                // calota = -0.34 turns green, giving a ring of separate lights.
                                float raia = Math.Abs(giro * 30f - (float)Math.Round(giro * 30f));
                                cr = 0.47f * luz; cg = 0.5f * luz; cb = 0.51f * luz;
                                if (raia < 0.045f) { cr *= 0.62f; cg *= 0.62f; cb *= 0.62f; }
                                if (raia > 0.2f && Math.Abs(calota + 0.34f) < 0.1f) { cr = 0.35f; cg = 0.95f; cb = 0.55f; }
                            }
                            if (calota > -0.16f) { cr = 0.04f; cg = 0.06f; cb = 0.07f; }
                        }
                        else // a borda do casco, com a faixa roxa e as vigias
                        {
                            // fr is the pixel's position across the rim, from 0 on the calota edge
                            // to 1 on the hull outline, derived from the two distances.
                            float fr = calota / (calota - elipse);
                            float luz = 0.86f + 0.34f * Lim(0.5f + (-x * 0.04f + y * 0.07f)) - 0.2f * Lim((fr - 0.75f) * 4f);
                            cr = 0.4f; cg = 0.46f; cb = 0.5f;
                            // The part of the rim from 0.36 to 0.6 is purple, with darker lines at
                            // both of its edges.
                            if (fr > 0.36f && fr < 0.6f) { cr = 0.36f; cg = 0.2f; cb = 0.52f; }
                            if (Math.Abs(fr - 0.36f) < 0.03f || Math.Abs(fr - 0.6f) < 0.03f) luz *= 0.55f;
                            // 24 radial seams around the rim.
                            if (Math.Abs(giro * 24f - (float)Math.Round(giro * 24f)) < 0.02f) luz *= 0.6f;
                            // 18 portholes spaced evenly on an ellipse of 9.85 by 6.35 around (0,
                            // 0.35), starting at 0.17 rad. Within 0.36 units is light glass and to
                            // 0.48 a dark frame; luz = 1 removes the shading there.
                            for (int k = 0; k < 18; k++)
                            {
                                double ang = k / 18d * 6.2832 + 0.17;
                                float vx = x - (float)Math.Cos(ang) * 9.85f;
                                float vy = y - 0.35f - (float)Math.Sin(ang) * 6.35f;
                                float dv = (float)Math.Sqrt(vx * vx + vy * vy);
                                if (dv < 0.36f) { cr = 0.85f; cg = 0.92f; cb = 0.88f; luz = 1f; }
                                else if (dv < 0.48f) { cr = 0.05f; cg = 0.07f; cb = 0.08f; luz = 1f; }
                            }
                            cr *= luz * grao; cg *= luz * grao; cb *= luz * grao;
                        }
                        if (elipse > -0.18f) { cr = 0.03f; cg = 0.04f; cb = 0.05f; }
                    }
                    else if (cal <= 0) // a saia, com as janelas acesas
                    {
                        // bx is x in hull half-widths and bz the matching ellipse height, so 0.35
                        // - 7.1 * bz is the hull's lower edge at this x. alt is the depth below
                        // that edge in skirt heights, 0 at the top of the 2.1-unit skirt and 1 at
                        // its bottom.
                        float bx = x / 10.6f;
                        float bz = (float)Math.Sqrt(Math.Max(0f, 1f - bx * bx));
                        float alt = (0.35f - 7.1f * bz - y) / 2.1f;
                        float luz = 1.02f - 0.45f * alt - 0.22f * Math.Abs(bx);
                        cr = 0.3f * luz; cg = 0.35f * luz; cb = 0.4f * luz;
                        // asin spaces the window columns by angle around a cylinder, so they crowd
                        // together toward the sides; dc is the offset from the nearest column
                        // centre.
                        float col = (float)Math.Asin(Math.Max(-1f, Math.Min(1f, bx))) * 4.6f;
                        float dc = col - (float)Math.Round(col);
                        float jx = Math.Abs(dc) / 0.33f;
                        float jy = Math.Abs(alt - 0.5f) / 0.27f;
                        // Dark lines halfway between columns.
                        if (Math.Abs(Math.Abs(dc) - 0.5f) < 0.03f) { cr *= 0.6f; cg *= 0.6f; cb *= 0.6f; }
                        // jan is a superellipse window (exponent 4), half-width 0.33 in dc and
                        // half-height 0.27 in alt, centred at alt 0.5. Windows stop past |bx|
                        // 0.93, and 1 to 1.28 is a dark frame.
                        float jan = (float)Math.Pow(Math.Pow(jx, 4) + Math.Pow(jy, 4), 0.25);
                        if (jan < 1 && Math.Abs(bx) < 0.93f)
                        {
                            cr = 1f; cg = 0.88f; cb = 0.46f;
                            // A lighter diagonal streak where dc + alt / 2 lies between 0 and
                            // 0.12.
                            if (dc + alt * 0.5f < 0.12f && dc + alt * 0.5f > 0) { cr = 1f; cg = 0.96f; cb = 0.76f; }
                            float sx = (dc - 0.04f) / 0.15f;
                            float sy = (0.6f - alt) / 0.2f;
                            // A dark shape inside each lit window, offset by 0.04 in dc: a round
                            // part between alt 0.4 and 0.6, then a band of the same width from alt
                            // 0.6 to 0.75.
                            if (sx * sx + (sy > 0 ? sy * sy : 0) < 1 && alt < 0.75f) { cr = 0.3f; cg = 0.2f; cb = 0.16f; }
                        }
                        else if (jan < 1.28f && Math.Abs(bx) < 0.95f) { cr = 0.04f; cg = 0.05f; cb = 0.06f; }
                        // alt below 0.07 also counts as outline, so the joint under the hull is
                        // dark.
                        if (cal > -0.18f || alt < 0.07f) { cr = 0.03f; cg = 0.04f; cb = 0.05f; }
                    }
                    else if (frC <= 0) // a barriga, em gomos
                    {
                        float luz = 0.72f - 0.3f * Lim((-y - 6f) / 4f) - 0.02f * Math.Abs(x);
                        cr = 0.27f * luz; cg = 0.2f * luz; cb = 0.38f * luz;
                        // 20 gores by angle around (0, -4.9), the belly's centre.
                        float gomo = (float)Math.Atan2(y + 4.9f, x) / 6.2832f * 20f;
                        if (Math.Abs(gomo - (float)Math.Round(gomo)) < 0.03f) { cr *= 0.6f; cg *= 0.6f; cb *= 0.6f; }
                        if (frC > -0.18f) { cr = 0.03f; cg = 0.04f; cb = 0.05f; }
                        // This block repeats the farol branch, so a change to the lamp
                        // belongs in both.
                        if (caC <= 0)
                        {
                            if (caC > -0.16f) { cr = 0.03f; cg = 0.04f; cb = 0.05f; }
                            else if (caC > -0.5f) { cr = 0.42f; cg = 0.47f; cb = 0.5f; }
                            else
                            {
                                // forca runs from 0.6 at caC = -0.5 to 1 from about -0.83 inward,
                                // moving the glow from green toward a paler colour.
                                float forca = Lim(-caC * 1.2f);
                                cr = 0.35f + 0.5f * forca; cg = 1f; cb = 0.55f + 0.35f * forca;
                            }
                        }
                    }
                    else if (caC <= 0) // o farol
                    {
                        if (caC > -0.16f) { cr = 0.03f; cg = 0.04f; cb = 0.05f; }
                        else if (caC > -0.5f) { cr = 0.42f; cg = 0.47f; cb = 0.5f; }
                        else
                        {
                            float forca = Lim(-caC * 1.2f);
                            cr = 0.35f + 0.5f * forca; cg = 1f; cb = 0.55f + 0.35f * forca;
                        }
                    }
                    else // as pernas, com os pés verdes
                    {
                        cr = 0.34f; cg = 0.39f; cb = 0.42f;
                        // Feet beyond y 8.85 are green.
                        if (y > 8.85f) { cr = 0.45f; cg = 1f; cb = 0.55f; }
                        if (sub > -0.1f) { cr = 0.03f; cg = 0.04f; cb = 0.05f; }
                    }
                    px[j * NOvni + i] = K(B(cr), B(cg), B(cb), B(Lim(-t * 30f)));
                }
            return px;
        }

        // O teto do ovni visto de cima: a aba, a tampa em gomos, a moldura listrada e o vidro
        // com o piloto dentro.
        internal static Color32[] PxTetoDoOvni()
        {
            const int n = 768;
            var px = new Color32[n * n];
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                {
                    // Same 22-unit frame as PxOvni, drawn at 768 px, so one unit is about 34.9 px.
                    float x = ((i + 0.5f) / n - 0.5f) * 22f, y = ((j + 0.5f) / n - 0.5f) * 22f;
                    // aba is slightly larger than PxOvni's calota (9.1 by 5.95 against 9 by 5.85);
                    // tampa, moldura and vidro sit inside it, shifted toward positive y.
                    float aba = El(x, y, 0, 0.55f, 9.1f, 5.95f);
                    float tampa = El(x, y, 0, 1.5f, 7.4f, 5.4f);
                    float vidro = El(x, y, 0, 2.75f, 4.3f, 3.5f);
                    float moldura = El(x, y, 0, 2.5f, 4.75f, 3.75f);
                    // The sprite is the union of aba and tampa. The branches then go from the
                    // innermost part outward: glass, frame, lid, brim.
                    float t = Math.Min(aba, tampa);
                    if (t > 0) continue;
                    float giro = (float)Math.Atan2((y - 0.55f) / 5.95f, x / 9.1f) / 6.2832f;
                    float grao = 0.97f + 0.06f * Fbm(x * 0.8f, y * 0.8f, 9, 3);
                    // Light grows toward negative x and positive y.
                    float luz = 0.8f + 0.42f * Lim(0.5f - x * 0.06f + (y - 1f) * 0.09f);
                    float cr, cg, cb;
                    if (vidro <= 0)
                    {
                        float vx = x / 4.3f, vy = (y - 2.75f) / 3.5f;
                        // vz treats the glass as a half-ellipsoid for shading, brightest toward
                        // negative vx, positive vy and the viewer.
                        float vz = (float)Math.Sqrt(Math.Max(0f, 1f - vx * vx - vy * vy));
                        float sombra = 0.45f + 0.65f * Lim(-vx * 0.45f + vy * 0.55f + vz * 0.55f);
                        cr = 0.22f * sombra; cg = 0.62f * sombra; cb = 0.7f * sombra;
                        float cabeca = El(x, y, 0.15f, 1.55f, 1.35f, 1.55f);
                        float olho = El(x, y, 0.55f, 2f, 0.75f, 0.45f);
                        // Inside the glass, a green ellipse centred at (0.15, 1.55) is drawn only
                        // above y 0.2, with a pale ellipse at (0.55, 2) inside it.
                        if (cabeca <= 0 && y > 0.2f)
                        {
                            cr = 0.16f; cg = 0.42f; cb = 0.22f;
                            if (olho <= 0) { cr = 0.75f; cg = 0.95f; cb = 0.95f; }
                        }
                        float brilho1 = El(x, y, -1.55f, 4.15f, 1.5f, 0.75f);
                        float brilho2 = El(x, y, -2.75f, 2.7f, 0.35f, 0.75f);
                        // Two white highlight ellipses cover everything in the glass except the
                        // outline drawn next.
                        if (brilho1 <= 0 || brilho2 <= 0) { cr = 0.92f; cg = 1f; cb = 1f; }
                        if (vidro > -0.16f) { cr = 0.03f; cg = 0.04f; cb = 0.05f; }
                    }
                    else if (moldura <= 0)
                    {
                        cr = 0.78f * luz; cg = 0.66f * luz; cb = 0.24f * luz;
                        // sin(angle * 6) > 0.55 gives six dark stripes around the frame.
                        if (Math.Sin((float)Math.Atan2(y - 2.5f, x) * 6f) > 0.55) { cr = 0.12f; cg = 0.12f; cb = 0.12f; }
                        if (moldura > -0.14f) { cr = 0.03f; cg = 0.04f; cb = 0.05f; }
                    }
                    else if (tampa <= 0)
                    {
                        cr = 0.46f * luz; cg = 0.53f * luz; cb = 0.57f * luz;
                        // 16 gores around the lid; seams within 0.022 of a gore border darken, and
                        // so does a ring 1 unit inside the lid edge.
                        float gomo = (float)Math.Atan2((y - 1.5f) / 5.4f, x / 7.4f) / 6.2832f * 16f;
                        if (Math.Abs(gomo - (float)Math.Round(gomo)) < 0.022f) { cr *= 0.6f; cg *= 0.6f; cb *= 0.6f; }
                        if (Math.Abs(tampa + 1f) < 0.08f) { cr *= 0.62f; cg *= 0.62f; cb *= 0.62f; }
                        // A small dark mark in the middle of each gore, 0.5 units inside the lid
                        // edge.
                        if (Math.Abs(gomo - (float)Math.Floor(gomo) - 0.5f) < 0.05f && Math.Abs(tampa + 0.5f) < 0.14f) { cr = 0.1f; cg = 0.12f; cb = 0.13f; }
                        cr *= grao; cg *= grao; cb *= grao;
                        if (tampa > -0.16f) { cr = 0.03f; cg = 0.04f; cb = 0.05f; }
                    }
                    else
                    {
                        cr = 0.37f * luz; cg = 0.21f * luz; cb = 0.53f * luz;
                        // 24 radial seams on the brim.
                        if (Math.Abs(giro * 24f - (float)Math.Round(giro * 24f)) < 0.025f) { cr *= 0.6f; cg *= 0.6f; cb *= 0.6f; }
                        if (aba > -0.16f) { cr = 0.03f; cg = 0.04f; cb = 0.05f; }
                    }
                    px[j * n + i] = K(B(cr), B(cg), B(cb), B(Lim(-t * 30f)));
                }
            return px;
        }

        // O teto da fila visto de cima: telhas, a borda, a faixa do meio, duas colunas de cinco
        // janelas acesas ou apagadas e a escotilha redonda.
        internal static Color32[] PxTetoDaFila()
        {
            const int n = 640;
            var px = new Color32[n * n];
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                {
                    // A 7.2-unit frame at 640 px, about 88.9 px per unit.
                    float x = ((i + 0.5f) / n - 0.5f) * 7.2f, y = ((j + 0.5f) / n - 0.5f) * 7.2f;
                    float ax = Math.Abs(x);
                    // t is the signed distance of the box |x| < 2.72, -2.95 < y < 2.85, built by
                    // taking the max. The two 45-degree planes (0.707 ≈ 1/√2) cut its corners
                    // where |x| + y > 4.55 and where |x| - y > 5.15.
                    float t = Math.Max(ax - 2.72f, Math.Max(y - 2.85f, -y - 2.95f));
                    t = Math.Max(t, (ax + y - 4.55f) * 0.707f);
                    t = Math.Max(t, (ax - y - 5.15f) * 0.707f);
                    if (t > 0) continue;
                    // Light rises with y and falls with |x| and with x.
                    float luz = 0.9f + 0.12f * (y / 3f) - 0.05f * ax - 0.05f * x;
                    float cr = 0.3f, cg = 0.375f, cb = 0.355f;
                    float grao = 0.97f + 0.06f * Fbm(x * 2f, y * 2f, 12, 3);
                    // Roof tiles come in rows 0.95 units tall, and the +4 keeps the row index
                    // positive for y above -4. Odd rows shift by 0.6, tiles are 1.2 wide, and tile
                    // edges darken to 68%.
                    int fileira = (int)Math.Floor((y + 4f) / 0.95f);
                    float fy = (y + 4f) / 0.95f - fileira;
                    float fx = (x + 4f + fileira % 2 * 0.6f) / 1.2f;
                    if (fy < 0.035f || Math.Abs(fx - (float)Math.Round(fx)) < 0.02f) luz *= 0.68f;
                    // The outer 0.34 of the shape is a lighter border, with a dark line at its
                    // inner edge.
                    if (t > -0.34f) { cr = 0.4f; cg = 0.47f; cb = 0.45f; }
                    if (Math.Abs(t + 0.34f) < 0.035f) luz *= 0.5f;
                    // A blue stripe down the middle where |x| < 0.42, with darker edges from 0.37.
                    if (ax < 0.42f && t < -0.34f)
                    {
                        cr = 0.13f; cg = 0.33f; cb = 0.46f;
                        if (ax > 0.37f) luz *= 0.6f;
                    }
                    cr *= luz * grao; cg *= luz * grao; cb *= luz * grao;
                    // Five rows of windows at y = 1.55, 0.67, -0.21, -1.09 and -1.97, in columns
                    // at |x| 1.02 and 1.86. Testing |x| mirrors them, so 20 windows are drawn in
                    // all.
                    for (int k = 0; k < 5; k++)
                        foreach (float s in new[] { 1.02f, 1.86f })
                        {
                            float cy = 1.55f - k * 0.88f;
                            // Caixa2 with half-size 0.27 by 0.26 and corner radius 0.1; from 0 to
                            // 0.07 outside is the dark frame.
                            float q = Caixa2(ax - s, y - cy, 0.27f, 0.26f, 0.1f);
                            if (q > 0.07f) continue;
                            if (q > 0) { cr = 0.04f; cg = 0.05f; cb = 0.06f; continue; }
                            // The seed adds 50 on the positive-x side, so mirrored windows are lit
                            // independently; Grao above 0.18 means lit.
                            bool acesa = Grao((int)(s * 10f) + (x > 0 ? 50 : 0), k, 8) > 0.18f;
                            cr = acesa ? 1f : 0.2f; cg = acesa ? 0.87f : 0.3f; cb = acesa ? 0.46f : 0.38f;
                            // On lit windows, a lighter and bluer part on one side of a slanted
                            // line through each window.
                            if (x - y * 0.6f + cy * 0.6f - (x > 0 ? s : -s) > 0.06f && acesa) { cb = 0.72f; cg = 0.95f; }
                            float sx = (ax - s) / 0.13f;
                            float sy = (y - cy + 0.06f) / 0.15f;
                            // A dark shape in lit windows: round where sy > 0, a straight band of
                            // the same width below.
                            if (acesa && sx * sx + (sy > 0 ? sy * sy : 0) < 1) { cr = 0.32f; cg = 0.22f; cb = 0.17f; }
                        }
                    // The hatch is centred at (0, 2.15) with radius 0.46, with a dark rim from 0.4
                    // and a dark ring at 0.26.
                    float r = (float)Math.Sqrt(x * x + (y - 2.15f) * (y - 2.15f));
                    // The hatch is drawn after the windows, so it covers any that overlap it. The
                    // outline then goes over everything.
                    if (r < 0.46f)
                    {
                        cr = 0.45f; cg = 0.5f; cb = 0.52f;
                        if (r > 0.4f || Math.Abs(r - 0.26f) < 0.03f) { cr = 0.05f; cg = 0.06f; cb = 0.07f; }
                    }
                    // The outline is the last 0.075 units inside the edge, drawn over windows and
                    // hatch; alpha ramps over 1/60 unit, about 1.5 px.
                    if (t > -0.075f) { cr = 0.03f; cg = 0.04f; cb = 0.05f; }
                    px[j * n + i] = K(B(cr), B(cg), B(cb), B(Lim(-t * 60f)));
                }
            return px;
        }

        // A distância a uma caixa de cantos arredondados (raio c).
        private static float Caixa2(float x, float y, float w, float h, float c)
        {
            // Rounded-box distance: w and h are half-sizes including the corner, c is the corner
            // radius, and the result is negative inside. At the centre with w 0.27, h 0.26, c 0.1:
            // qx = -0.17, qy = -0.16, and the result is -0.16 - 0.1 = -0.26, the distance to the
            // nearer edge.
            float qx = Math.Abs(x) - w + c;
            float qy = Math.Abs(y) - h + c;
            return (float)Math.Sqrt(Math.Max(qx, 0f) * Math.Max(qx, 0f) + Math.Max(qy, 0f) * Math.Max(qy, 0f)) + Math.Min(Math.Max(qx, qy), 0f) - c;
        }

        // A cúpula de vidro do ovni: transparente no meio, mais densa na borda, com reflexos.
        private static Color32[] PxCupula()
        {
            const int n = 512;
            var px = new Color32[n * n];
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                {
                    float x = ((i + 0.5f) / n - 0.5f) * 22f, y = ((j + 0.5f) / n - 0.5f) * 22f;
                    // Same ellipse as PxOvni's calota in the same 22-unit frame, so the two line
                    // up at equal sprite size; this texture is 512 px.
                    float d = El(x, y, 0, 0.55f, 9f, 5.85f);
                    if (d > 0) continue;
                    // Alpha is 0.025 in the middle and rises quadratically within 0.9 units of the
                    // edge, up to 0.325 at the rim.
                    float a = 0.025f + 0.3f * Lim(1f + d / 0.9f) * Lim(1f + d / 0.9f);
                    float faixa = x * 0.85f - y * 0.5f;
                    // Two diagonal bands add 0.075 alpha, and the reflexo ellipse adds up to 0.22
                    // toward its centre.
                    if (faixa > -5.4f && faixa < -3.9f || faixa > -3.3f && faixa < -2.8f) a += 0.075f;
                    float reflexo = El(x, y, -2.2f, 4.2f, 3.6f, 0.9f);
                    if (reflexo < 0) a += 0.22f * Lim(-reflexo * 2f);
                    // A fixed pale green-white; alpha carries the whole pattern.
                    px[j * n + i] = K(205, 255, 235, B(a));
                }
            return px;
        }

        // O raio do ovni: um cone de luz que se abre para baixo, com ondas.
        private static Color32[] PxRaio()
        {
            const int n = 256;
            var px = new Color32[n * n];
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                {
                    float x = ((i + 0.5f) / n - 0.5f) * 2f;
                    // alt is about 1 on row 0 and about 0 on the last row; the cone's half-width
                    // is 0.24 at alt 0 and 0.96 at alt 1.
                    float alt = 1f - (j + 0.5f) / n;
                    float larg = 0.24f + 0.72f * alt;
                    float r = Math.Abs(x) / larg;
                    if (r >= 1f) continue;
                    // Alpha peaks on the centre line and weakens as the cone widens, from 0.95 at
                    // alt 0 to 0.2 at alt 1. It fades in over the first 1/14 of alt and ripples by
                    // ±18% with sin(alt * 34).
                    float a = (1f - r * r) * (0.95f - 0.75f * alt) * Lim(alt * 14f);
                    a *= 0.82f + 0.18f * (float)Math.Sin(alt * 34f);
                    px[j * n + i] = K(255, 255, 255, B(a));
                }
            return px;
        }

        // Uma torre em degraus, com o lado da sombra e janelas acesas ou apagadas.
        internal static Color32[] PxTorre(int n)
        {
            var px = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // v is 0 on row 0 and 1 on the last row; u is the distance from the centre
                    // column, from 0 to 1.
                    float v = y / (n - 1f);
                    float u = Math.Abs(x / (n - 1f) * 2f - 1f);
                    // Half-width per tier: 0.46 up to v 0.35, 0.36 up to 0.7, 0.27 up to 0.93,
                    // then 0.4 above that.
                    float meia = v < 0.35f ? 0.46f : v < 0.7f ? 0.36f : v < 0.93f ? 0.27f : 0.4f;
                    if (u > meia) continue;
                    // The left half is lit at 0.95 and the right at 0.72; the outer 0.03 of each
                    // side darkens to 35%.
                    float luz = x < n / 2 ? 0.95f : 0.72f;
                    if (meia - u < 0.03f) luz *= 0.35f;
                    int jx = x % 14, jy = y % 18;
                    // Windows sit on a 14 by 18 px grid, each 7 by 8 px (jx 4 to 10, jy 5 to 12),
                    // except above v 0.92 and within 0.06 of the edge. A Grao value per cell above
                    // 0.5 lights a window.
                    bool janela = v < 0.92f && meia - u > 0.06f && jx > 3 && jx < 11 && jy > 4 && jy < 13;
                    bool acesa = janela && Grao(x / 14, y / 18, 5) > 0.5f;
                    float cr = 0.72f * luz, cg = 0.79f * luz, cb = 0.88f * luz;
                    if (janela)
                    {
                        cr = acesa ? 1f : 0.16f;
                        cg = acesa ? 0.88f : 0.27f;
                        cb = acesa ? 0.55f : 0.42f;
                    }
                    // Alpha is 0 at v = 0 and full from v ≈ 0.31.
                    px[y * n + x] = K(B(cr), B(cg), B(cb), B(Lim(v * 3.2f)));
                }
            return px;
        }

        /// <summary>
        /// Clamps, scales and truncates: 1 gives 255, 0.5 gives 127 (from 127.5), negatives give 0.
        /// </summary>
        private static byte B(float v) => (byte)(255 * Lim(v));

        // O sprite a partir dos pixels; só na thread principal.
        private static Sprite Fazer(Color32[] px, int n)
        {
            // n must match the array, which holds n * n pixels; the texture is created with
            // mipmaps.
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, true);
            // HideAndDontSave keeps the texture out of the hierarchy and out of saving, and stops
            // Resources.UnloadUnusedAssets from unloading it.
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.SetPixels32(px);
            // Apply(true, true) rebuilds the mipmaps and uploads the texture, then drops the CPU
            // copy, so it can no longer be read or repainted.
            tex.Apply(true, true);
            // Pixels per unit equals n, so every sprite is one world unit wide whatever its
            // resolution, with its pivot at the centre.
            var sprite = Sprite.Create(tex, new Rect(0f, 0f, n, n), new Vector2(0.5f, 0.5f), n);
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }
    }
}
