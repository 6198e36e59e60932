/*
 * Defines three things: a compact appearance value, a set of spring tuning numbers, and the
 * physics of one arm. The appearance value checks its own fields and packs them into a 25-bit
 * code, which it uses for equality, hashing and a two-short transport form. Each frame,
 * BracoFisica.Passo picks a target in priority order: the anchor, then snake mode, then the
 * stretched controlled reach, then the rest pose. It then integrates a damped spring in fixed
 * substeps, keeps the hand between the minimum distance and the reach, and resolves walls. After
 * that it advances the Corda and derives tension, angular speed, hand direction and the grip,
 * point and flip animations. Mao, Vel and the mode flags carry over between frames. Reiniciar or a
 * large shoulder jump makes the next Passo respawn the hand at rest.
 */
using System;

namespace RaldeVel.Nucleo
{
    /// O valor, e só o valor: comparar, empacotar numa RPC e desempacotar no outro lado.
    public struct Aparencia : IEquatable<Aparencia>
    {
        /// <summary>
        /// Manga 0 and 1 are the two special choices and 2 to 31 are palette entries; 31 is the
        /// largest value that fits the 5 bits Codigo gives this field.
        /// </summary>
        public const byte MangaDaRoupa = 0, SemManga = 1, PrimeiraDaPaleta = 2, UltimaCor = 31;
        public const byte EstiloA = 0, EstiloB = 1, EstiloC = 2;
        public const byte SemLuva = 0, LuvaClassica = 1, LuvaSemDedos = 2,
                          LuvaComprida = 3, Bandagem = 4, Pulseira = 5, UltimaLuva = 5;
        public const byte LuvaBranca = 0, LuvaDoBoneco = 1;
        public const byte ContornoNormal = 0, ContornoFino = 1, ContornoGrosso = 2, ContornoColorido = 3;
        /// <summary>
        /// Mao steps 0 to 10 map to 80–130% and Grossura steps 0 to 8 map to 80–120%, both in 5%
        /// steps.
        /// </summary>
        public const int  MaoMin = 80, MaoMax = 130, GrossuraMin = 80, GrossuraMax = 120, Passo = 5;

        public byte Manga, Estilo, Luva, CorLuva, Contorno;

        /// Proporções em passos de 5% a partir do mínimo.
        public byte Mao, Grossura;

        public const byte Versao = 201;

        /// <summary>
        /// Mao 4 and Grossura 4 both give 80 + 4·5 = 100%, the neutral size.
        /// </summary>
        public static Aparencia Padrao => new Aparencia { Manga = MangaDaRoupa, CorLuva = LuvaDoBoneco, Estilo = EstiloC, Mao = 4, Grossura = 4 };

        /// <summary>
        /// Math.Min caps a raw byte that skipped Valida, so Mao 12 still reads as 130%.
        /// </summary>
        public int MaoPorCento     => MaoMin     + Math.Min(10, (int)Mao)    * Passo;
        public int GrossuraPorCento => GrossuraMin + Math.Min(8,  (int)Grossura) * Passo;
        public float FatorMao      => MaoPorCento / 100f;
        public float FatorGrossura => GrossuraPorCento / 100f;
        public float FatorContorno => Contorno == ContornoFino ? 0.55f : Contorno == ContornoGrosso ? 1.45f : 1f;
        public bool  TemLuva       => Luva != SemLuva;
        /// <summary>
        /// Clamps to the range and then rounds to the nearest step. With min 80 and v 97 it
        /// computes (17 + 2) / 5 = 3, which means 95%.
        /// </summary>
        public static byte DoPorCento(int v, int min, int max) => (byte)((Math.Max(min, Math.Min(max, v)) - min + Passo/2) / Passo);

        /// <summary>
        /// Works on a copy and returns it, so the receiver is left unchanged. Each field outside
        /// its range goes back to a default; ContornoColorido is above ContornoGrosso, so it
        /// becomes ContornoNormal.
        /// </summary>
        public Aparencia Valida()
        {
            var a = this;
            a.CorLuva = LuvaDoBoneco;   // escolha retirada: o campo fica, sempre a do boneco
            if (a.Manga > UltimaCor)       a.Manga = MangaDaRoupa;
            if (a.Estilo > EstiloC)        a.Estilo = EstiloC;
            if (a.Luva > UltimaLuva)       a.Luva = SemLuva;
            if (a.Contorno > ContornoGrosso) a.Contorno = ContornoNormal;
            if (a.Mao > 10)                a.Mao = 4;
            if (a.Grossura > 8)            a.Grossura = 4;
            return a;
        }

        /// 25 bits: 5+2+3+5+4+4+2. Cabe numa palavra e fica com folga de versão.
        public int Codigo()
        {
            // Layout from bit 0: Manga 0–4, Estilo 5–6, Luva 7–9, CorLuva 10–14, Mao 15–18,
            // Grossura 19–22, Contorno 23–24. The top bit is 24, so the code is never negative.
            var a = Valida();
            return a.Manga | (a.Estilo << 5) | (a.Luva << 7) | (a.CorLuva << 10)
                 | (a.Mao << 15) | (a.Grossura << 19) | (a.Contorno << 23);
        }

        /// <summary>
        /// Each field is masked to its own bit width, and then Valida replaces values the masks
        /// still allow but the ranges forbid, such as Mao 15.
        /// </summary>
        public static Aparencia DoCodigo(int c) => new Aparencia
        {
            Manga = (byte)(c & 31),       Estilo = (byte)((c >> 5) & 3),  Luva = (byte)((c >> 7) & 7),
            CorLuva = (byte)((c >> 10) & 31), Mao = (byte)((c >> 15) & 15), Grossura = (byte)((c >> 19) & 15),
            Contorno = (byte)((c >> 23) & 3)
        }.Valida();

        /// <summary>
        /// Equality and hashing both go through Codigo, so two values that differ only in fields
        /// Valida resets compare equal and hash alike.
        /// </summary>
        public bool Equals(Aparencia o)  => Codigo() == o.Codigo();
        public override bool Equals(object o) => o is Aparencia a && Equals(a);
        public override int GetHashCode() => Codigo();

        /// <summary>
        /// Splits the code into the low 16 bits and the next 15. Codigo 0x01ABCDEF gives a =
        /// 0xCDEF, which is negative as a short, and b = 0x01AB. Desempacotar's &amp; 0xFFFF undoes
        /// that sign extension and rebuilds the same number.
        /// </summary>
        public static void Empacotar(int codigo, out short a, out short b)
        { a = (short)(codigo & 0xFFFF); b = (short)((codigo >> 16) & 0x7FFF); }
        public static int Desempacotar(short a, short b) => (a & 0xFFFF) | ((b & 0x7FFF) << 16);
    }

    /// Só número: os ajustes da mola do braço.
    public sealed class AjustesDeFisica
    {
        /// Com o dedo no disco a mola usa a frequência controlada; solto, a solta.
        public float FreqControlado = 4.6f; public float AmortControlado = 0.50f;
        public float FreqSolto      = 2.3f; public float AmortSolto      = 0.26f;
        public float VelMax         = 18f;
        public float Balanco        = 1f;    // balanço do braço ao andar
        public float Elasticidade   = 1f;   // só o esticar
        /// <summary>
        /// Every field is a float, so MemberwiseClone gives a fully independent copy.
        /// </summary>
        public AjustesDeFisica Copia() => (AjustesDeFisica)MemberwiseClone();
    }

    /// A mola rege. A pegada é que são duas:
    ///   • Alvo (V2)      — o dedo/analógico pedindo, em mundo. Vem de EntradaDoBraco.
    ///   • Ancora (V2?)   — ponto de apoio. Null = sem âncora.
    public sealed class BracoFisica
    {
        /// <summary>
        /// Passo caps dt at 0.05 s, which makes about six substeps of 1/120 s, so PassosMax only
        /// bounds rounding.
        /// </summary>
        public const float PassoFixo = 1f / 120f;
        public const int   PassosMax = 8;          // teto de subpassos por quadro

        /// <summary>
        /// The constructor maps any negative side to -1 and everything else to 1, so Lado can serve
        /// as a sign.
        /// </summary>
        public readonly int Lado;                  // -1 = esquerdo
        public V2  Mao;                            // a posição vive aqui, não na Corda
        public V2  Vel;
        public V2  Ombro;
        public bool Controlado;
        public bool PegadaFechada;
        public float Tensao;
        public V2  VelRelativa;
        public float VelAngular;
        public float GiroAcumulado;
        /// <summary>
        /// When set, this takes priority over the finger, uses a stiffer spring, and shortens the
        /// snake rein.
        /// </summary>
        public V2? Ancora;
        public IParedes Paredes;
        public V2 Chao;
        public V2? RepousoFixo;
        public bool BateuParede;
        public V2  Desejado;
        public float Tremor;

        /// Desliga o tremor da mão.
        public bool SemTremor;

        /// 0 = folgada, 1 = esticada até o teto.
        public float Esforco;

        /// Comprimento máximo da corda no modo cobra; 0 desliga o modo.
        public float CordaMax;

        bool _cobra; public bool Cobra => _cobra;
        /// <summary>
        /// Smoothed usage between 0 and 1. In normal mode it sets how far the Corda length leans
        /// toward the full arm length.
        /// </summary>
        float _uso;

        public float Vigor   = 1f;                 // < 1 — braço mais fraco
        public readonly Corda Corda = new Corda();
        public float Fechamento, Aponta;           // animação de estado
        public bool  ForcarApontar;
        public bool PodeApontar;                    // cada braço decide por si; ForcarApontar segue valendo
        public float Virada = 1f;
        public V2  C1, C2;
        public V2  DirMao = new V2(0f, -1f);           // a mão olha para onde termina a corda

        float _fase, _tempo, _parado;
        float _virAlvo = 1f;
        bool  _iniciado;
        V2    _ombroAntes;


        public BracoFisica(int lado) => Lado = lado < 0 ? -1 : 1;


        /// Faz a mão renascer no repouso no próximo Passo e solta a âncora.
        public void Reiniciar() { _iniciado = false; Ancora = null; }

        //Onde o braço descansa quando o dedo não está pedindo.
        public V2 Repouso(V2 ombro, V2 corpoVel, float escala, PerfilDoBraco p, AjustesDeFisica a)
        {
            // Default offsets put the rest point 0.13 body units out to this arm's side and 0.17
            // below the shoulder.
            V2 r = ombro + new V2(Lado * p.RepousoFora * escala, p.RepousoBaixo * escala);
            // Speed is measured in body lengths per second; 1.35 gives (1.35 − 0.25) / 2.2 = 0.5
            // before Balanco scales it.
            float andando = M.Clamp01((corpoVel.Len / Math.Max(escala, 0.0001f) - 0.25f) / 2.2f) * a.Balanco;
            if (andando > 0f)
            {
                // The right arm is shifted by π, so the two arms swing in opposite phase while
                // walking.
                float bal = (float)Math.Sin(_fase + (Lado < 0 ? 0f : (float)Math.PI));
                r += new V2(bal * 0.13f * escala, Math.Abs(bal) * 0.035f * escala) * andando;
                // Moving the rest point against the body velocity makes the hand trail behind the
                // motion.
                r -= corpoVel.Limita(4f * escala) * (0.028f * a.Balanco);
            }
            // A small idle bob whose phase depends on Lado, so the two arms never move in step.
            r += new V2(0f, (float)Math.Sin(_tempo * 2.1f + Lado) * 0.006f * escala);
            return r;
        }

        /// <summary>
        /// Moves the reach so it starts at the feet. An upward part is kept whole, but a downward
        /// part counts only below the feet: with alt 0.5 and r.Y −0.7 the result is −0.2.
        /// </summary>
        static V2 Sombra(V2 pes, V2 ombro, V2 r)
        {
            float alt = Math.Max(0f, ombro.Y - pes.Y);
            float ry  = r.Y >= 0f ? r.Y : -Math.Max(0f, -r.Y - alt);
            return pes + new V2(r.X, ry);
        }

        /// <summary>
        /// True when the path from feet to shadow is free, or blocked only within a small residue.
        /// The residue is larger when the wall normal has Y below −0.5.
        /// </summary>
        bool PassaParede(V2 pes, V2 ombro, V2 r, float escala)
        {
            V2 sombra = Sombra(pes, ombro, r);
            float comp = V2.Dist(pes, sombra);
            // A zero-length shadow has nothing to collide, so it passes.
            if (comp < 0.0001f) return true;

            float k; V2 nParede = V2.Zero;
            if (Paredes is IParedesComNormal pn) k = pn.Livre(pes, sombra, out nParede);
            else k = Paredes.Livre(pes, sombra);

            if (k >= 1f) return true;

            float residuo = escala * (nParede.Y < -0.5f ? 0.45f : 0.04f);
            // Example: comp 1, k 0.97 and escala 1 give 0.97 + 0.04 ≥ 1, so it passes.
            return k * comp + residuo >= comp;
        }

        public void Passo(float dt, V2 ombro, V2 corpoVel, float escala,
                          EntradaDoBraco e, PerfilDoBraco p, IModeloDeBraco modelo,
                          AjustesDeFisica a)
        {
            // Zero or negative dt returns before any state is touched.
            if (dt <= 0f) return;
            if (dt > 0.05f) dt = 0.05f;            // aba em background devolve dt segundos reais
            // A floor on escala keeps the divisions by it finite.
            escala = Math.Max(escala, 0.001f);
            _tempo += dt;

            float bal = corpoVel.Len / escala;     // em comprimentos de corpo por segundo
            // The walk phase speeds up with body speed, capped at 6 body lengths per second.
            _fase += dt * Math.Min(bal, 6f) * 4.6f;

            // Resets on the first call, on an invalid hand or velocity, or when the shoulder moves
            // more than 1.2·escala + 1.5 in one frame (2.7 at escala 1), which is treated as a
            // teleport.
            if (!_iniciado || !Mao.Valido || !Vel.Valido
                || V2.Dist(ombro, _ombroAntes) > 1.2f * escala + 1.5f)
            {
                _iniciado = true;
                // Zero body velocity here keeps the walking swing out of the respawn position.
                Mao = Repouso(ombro, V2.Zero, escala, p, a);
                Vel = corpoVel.Valido ? corpoVel : V2.Zero;
                Ancora = null;
                Corda.Reiniciar();
                _cobra = false;
            }
            // Stored after the jump check, so the next frame compares against this frame's
            // shoulder.
            _ombroAntes = ombro;
            Ombro = ombro;
            Controlado = e.Controlado;

            // Records what was asked for; the spring target chosen below can differ from it.
            Desejado = (e.Controlado && e.Alvo.Valido) ? e.Alvo : (RepousoFixo ?? Repouso(ombro, corpoVel, escala, p, a));

            // ── 1. Quem puxa ──────────────────────────────────────────
            V2 alvo;
            float puxao = 0f;
            float freq, amort;
            if (Ancora.HasValue)
            {
                alvo = Ancora.Value;
                freq = a.FreqControlado * 1.6f;
                amort = 0.8f;
                // Zero while the anchor is within Comprimento, and 1 at 40% beyond it. With comp
                // 0.52 and distance 0.624 it gives 0.104 / 0.208 = 0.5.
                puxao = M.Clamp01((V2.Dist(alvo, ombro) - p.Comprimento * escala) / (0.4f * p.Comprimento * escala));
            }
            // Passo de cobra: entra quando o alvo foge além do alcance.
            else if (e.Controlado && e.Alvo.Valido && CordaMax > 0f
                  && (_cobra || V2.Dist(e.Alvo, ombro) > p.Comprimento * escala * 1.15f))
            {
                _cobra = true;
                alvo = e.Alvo;
                Esforco = 0f;
                freq = a.FreqControlado * 0.8f;
                amort = 0.9f;
            }
            else if (e.Controlado && e.Alvo.Valido)
            {
                alvo = e.Alvo;
                float vigor = M.Clamp01(Vigor);
                float comp = p.Comprimento * escala;
                float folgaMax = comp * (p.EsticaMax - 1f);
                // With the default EsticaMax 1.6 and comp 0.52, folgaMax is 0.312. Full vigor
                // keeps all of it and Vigor 0 keeps 30%.
                float estica = folgaMax * Math.Min(1f, a.Elasticidade) * (0.3f + 0.7f * vigor);
                V2 rel = e.Alvo - ombro;
                float distAlvo = rel.Len;
                Esforco = 0f;
                // Além do comprimento o braço estica com saturação exponencial.
                if (distAlvo > comp && estica > 0.0001f)
                {
                    // extra approaches estica without reaching it. Example: comp 0.52, estica
                    // 0.312, target 0.312 beyond comp: extra = 0.312 × (1 − e^−0.77) ≈ 0.167, so
                    // Esforco ≈ 0.54.
                    float extra = estica * (1f - (float)Math.Exp(-(distAlvo - comp) / (estica * 1.3f)));
                    alvo = ombro + rel / distAlvo * (comp + extra);
                    Esforco = extra / estica;
                    // Dividing by Elasticidade cancels the multiplication passed to AlcanceMax, so
                    // the reach follows extra/folgaMax plus 0.02.
                    puxao = M.Clamp01(extra / Math.Max(0.0001f, folgaMax) + 0.02f) / Math.Max(0.01f, a.Elasticidade);
                }
                // Effort loosens the spring: vigor 1 and Esforco 0.54 give 4.6 × 0.811 ≈ 3.73 Hz.
                freq = a.FreqControlado * (0.4f + 0.6f * vigor) * (1f - 0.35f * Esforco);
                amort = a.AmortControlado;
            }
            else
            {
                Esforco = 0f;
                alvo  = RepousoFixo ?? Repouso(ombro, corpoVel, escala, p, a);
                // A fixed rest pose uses the controlled frequency with heavy damping, so the hand
                // settles there without swinging.
                freq  = RepousoFixo.HasValue ? a.FreqControlado : a.FreqSolto;
                amort = RepousoFixo.HasValue ? 0.9f : a.AmortSolto;
            }

            // Effort adds shake of at least 0.55·Esforco²; Esforco 0.54 gives about 0.16.
            float tremor = SemTremor ? 0f : Math.Max(Tremor, 0.55f * Esforco * Esforco);
            if (tremor > 0f)
                alvo += new V2((float)Math.Sin(_tempo * 47f + Lado),
                               (float)Math.Cos(_tempo * 53f)) * (tremor * 0.03f * escala);

            // ── 2. A mola rege ────────────────────────────────────────
            float omega = 2f * (float)Math.PI * freq;
            // Standard damped spring: acceleration is ω²·offset − 2ζω·velocity. Amort below 1
            // overshoots and 1 settles critically.
            float k1    = omega * omega;
            float k2    = 2f * amort * omega;
            // A controlled arm with Vigor 0 gets half of VelMax.
            float velMax = a.VelMax * escala * (e.Controlado ? 0.5f + 0.5f * M.Clamp01(Vigor) : 1f);

            // With BracoDeBorracha's defaults, a product of 0.5 gives a reach of 1.3 ×
            // Comprimento.
            float alcance    = modelo.AlcanceMax(p, escala, puxao * a.Elasticidade);
            float minimo = p.Minimo * escala;

            BateuParede = false;
            int passos = (int)Math.Ceiling(dt / PassoFixo);
            if (passos > PassosMax) passos = PassosMax;
            if (passos < 1) passos = 1;
            float h = dt / passos;
            // O ombro anda dentro do quadro, interpolado da posição anterior.
            V2 ombroAnterior = ombro - corpoVel * dt;
            for (int n = 1; n <= passos; n++)
            {
                V2 ombroSubpasso = V2.Lerp(ombroAnterior, ombro, (float)n / passos);
                // Damping acts on velocity relative to 85% of the body's, so the hand is mostly
                // carried along with the body.
                V2 acel = (alvo - Mao) * k1 - (Vel - corpoVel * 0.85f) * k2;
                Vel = (Vel + acel * h).Limita(Cobra ? Math.Min(velMax, 3f * escala) : velMax);

                // Perto do comprimento, limita a velocidade radial que ainda afasta a mão do ombro.
                if (!Cobra && e.Controlado && !Ancora.HasValue)
                { var d = Mao - ombroSubpasso; float dl = d.Len;
                  if (dl > escala * p.Comprimento * 0.98f && dl > 0.0001f) { var hd = d / dl; float v = V2.Dot(Vel - corpoVel, hd);
                      // Allowed outward radial speed is 1.22·escala at no effort and 0.12·escala
                      // at full effort.
                      float folga = escala * (1.1f * (1f - Esforco) + 0.12f);
                      if (v > folga) Vel -= hd * (v - folga); } }

                V2 antes = Mao;
                Mao += Vel * h;

                V2 d2 = Mao - ombroSubpasso;
                float dist = d2.Len;

                if (Cobra)
                {
                    // The wall test is offset by Chao. A blocked step is undone and the velocity
                    // is zeroed.
                    if (Paredes != null && Paredes.Livre(antes + Chao, Mao + Chao) < 1f)
                    {
                        Mao = antes;
                        Vel = V2.Zero;
						BateuParede = true;
                    }
                }
                else if (dist > alcance)
                {
                    V2 dir = d2 / dist;
                    Mao = ombroSubpasso + dir * alcance;
                    float radial = V2.Dot(Vel - corpoVel, dir);
                    // Removing 92% of the outward radial speed leaves a slight rebound at the
                    // reach limit.
                    if (radial > 0f) Vel -= dir * (radial * 0.92f);
                }
                else if (dist < minimo)
                {
                    V2 fora = new V2(Lado, -1f);
                    V2 dir = d2.Norm(fora.Norm(new V2(0f, -1f)));   // sem travar no ombro
                    Mao = ombroSubpasso + dir * minimo;
                    float radial = V2.Dot(Vel - corpoVel, dir);
                    // Only inward speed is removed, so the hand can still leave the minimum
                    // freely.
                    if (radial < 0f) Vel -= dir * radial;
                }
            }

            // In normal mode the result depends only on the wall test below.
            if (!Cobra) BateuParede = false;

            // Teste de parede depois do passo, com bisseção para achar o ponto livre.
            if (Paredes != null && !Cobra)
            {
                V2 pes  = ombro + Chao;
                V2 segmento = Mao - ombro;
                // Bisection keeps okA as the known free fraction and okB as the blocked one. Eight
                // halvings narrow the gap to 1/256. If even the minimum fraction is blocked, the
                // hand stays at that minimum.
                if (!PassaParede(pes, ombro, segmento, escala))
                {
                    float len    = segmento.Len;
                    V2 axial     = segmento.Norm(new V2(0f, -1f));
                    // Starts at the minimum distance: minimo 0.12 on a 0.6 segment gives 0.2.
                    float okA    = len > 0.0001f ? Math.Min(1f, minimo / len) : 1f;
                    float okB    = 1f;
                    if (PassaParede(pes, ombro, segmento * okA, escala))
                        for (int n = 0; n < 8; n++)
                        {
                            float meio = (okA + okB) * 0.5f;
                            if (PassaParede(pes, ombro, segmento * meio, escala)) okA = meio; else okB = meio;
                        }
                    Mao = ombro + segmento * okA;
                    float radial = V2.Dot(Vel - corpoVel, axial);
                    // Removing 130% of the outward speed makes the hand bounce back off the wall.
                    if (radial > 0f) Vel -= axial * (radial * 1.3f);
                    BateuParede = true;
                }
            }

            if (Cobra)
            {
                // Na âncora a rédea é mais curta.
                V2 antesDoSubpasso = Mao;
                // Without an anchor the rein is at least 24·escala, or 2.5 times the rope's rest
                // length if that is larger.
                float lim = Ancora.HasValue ? 3.5f * escala : Math.Max(24f * escala, Corda.Repouso * 2.5f);
                bool passa;
                Mao = Corda.PassoCobra(dt, ombro, Mao,
                    e.Controlado && e.Alvo.Valido, CordaMax, 0.09f * escala, lim,
                    p.Comprimento * escala * 1.05f, Paredes, Chao, out passa);
                // Velocity is rebuilt from the move the rope imposed, so next frame's spring
                // continues from it.
                if (V2.Dist(antesDoSubpasso, Mao) > 1e-4f)
                    Vel = ((Mao - antesDoSubpasso) / Math.Max(1e-3f, dt)).Limita(a.VelMax * escala);
                // The mode ends when PassoCobra reports no passage or CordaMax drops to 0, and the
                // rope is then reset.
                _cobra = passa && CordaMax > 0f;
				if (!_cobra) Corda.Reiniciar();
            }
            else
            {
                float emUso = (e.Controlado || Ancora.HasValue) ? 1f : 0f;
                // Usage rises at rate 10 and falls at 2.5, so the rope tightens quickly and
                // loosens slowly.
                _uso = M.Aproxima(_uso, emUso, emUso > _uso ? 10f : 2.5f, dt);
                float comp = p.Comprimento * escala;
                // Em uso a corda tende ao comprimento do braço; solta, à distância atual.
                float distMao = V2.Dist(ombro, Mao);
                // Example: comp 0.52, distance 0.3 and _uso 0.5 give 0.41.
                float cordaTamanho = distMao >= comp ? comp : distMao + (comp - distMao) * _uso;
                // The last argument is a downward bias of 2.2·escala for the rope.
                Corda.PassoNormal(dt, ombro, Mao, cordaTamanho, new V2(0f, -2.2f * escala));
            }

            V2 tend = Mao - ombro;
            float tlen = tend.Len;
            float comprimento = p.Comprimento * escala;
            // Zero at Comprimento and 1 at Comprimento·EsticaMax; with the defaults, tlen 0.676
            // gives 0.156 / 0.312 = 0.5.
            Tensao = M.Clamp01((tlen - comprimento) / Math.Max(0.0001f, comprimento * (p.EsticaMax - 1f)));
            VelRelativa = Vel - corpoVel;
            // Cross product over r² gives the angular speed around the shoulder in radians per
            // second.
            VelAngular = tlen > 0.0001f ? V2.Cross(tend, VelRelativa) / (tlen * tlen) : 0f;
            // Decays with a 0.35 s time constant and adds rotation only while the arm is
            // controlled.
            GiroAcumulado = GiroAcumulado * (float)Math.Exp(-dt / 0.35f)
                          + (e.Controlado ? VelAngular * dt : 0f);

            modelo.Curva(p, escala, ombro, Mao, Lado, out C1, out C2);
            DirMao = (Mao - C2).Norm(tend.Norm(new V2(0f, -1f)));
            // Com corda suficiente, a mão segue a direção dos últimos nós.
            { int n = Corda.Nos; if (n >= 3) DirMao = (Corda.P[n-1] - Corda.P[n-3]).Norm(DirMao); }

            Fechamento = M.Aproxima(Fechamento, PegadaFechada ? 1f : 0f, 24f, dt);

            // Braço esticado e parado por meio segundo passa a apontar.
            bool alongado  = tlen > 0.8f * comprimento;
            bool quieto    = VelRelativa.Len < 0.9f * escala;
            // Any failed condition zeroes the stillness timer, so the half second must be
            // continuous.
            if (e.Controlado && !PegadaFechada && alongado && quieto) _parado += dt; else _parado = 0f;
            // A closed grip blocks pointing even when ForcarApontar is set.
            float querApontar = (ForcarApontar || (PodeApontar && _parado > 0.5f)) && !PegadaFechada ? 1f : 0f;
            Aponta = M.Aproxima(Aponta, querApontar, 13f, dt);

            // Troca de lado olhando para onde a mão aponta, com histerese.
            float lado = Lado < 0 ? 1f : -1f;
            float lateral = V2.Dot(DirMao.Perp * lado, new V2(0f, 1f));
            // The ±0.38 threshold gives hysteresis, so a hand pointing near the middle does not
            // make the flip flicker.
            if (_virAlvo > 0f && lateral < -0.38f) _virAlvo = -1f;
            else if (_virAlvo < 0f && lateral > 0.38f) _virAlvo = 1f;
            Virada = M.Aproxima(Virada, _virAlvo, 9f, dt);
        }

        /// Impulso instantâneo (golpe etc.).
        public void Impulso(V2 dv, float escala, AjustesDeFisica a)
        {
            if (!dv.Valido) return;
            // An invalid impulse is ignored; a valid one is capped at the same top speed as the
            // spring.
            Vel = (Vel + dv).Limita(a.VelMax * escala);
        }
    }
}
