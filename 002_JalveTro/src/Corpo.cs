using System.Collections.Generic;
using UnityEngine;

namespace JalveTro;

/// <summary>PULO, QUEDA e CORDA da jogadora: H é a altura dos pés acima do chão da pista;
/// pular ergue H sob gravidade; onde o chão acaba, os pés caem, a tela escurece e a
/// jogadora volta ao último chão firme. Com cordas presas ela fica pendurada e balança.</summary>
internal static class Corpo
{
    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator in logs.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Ci = System.Globalization.CultureInfo.InvariantCulture;
    public const float G = 11f;              // gravidade (m/s²)
    public const float Ombro = 0.42f;        // altura do ombro até os pés (m)
    public const float VelAr = 2.6f;         // velocidade no ar (m/s)

    public sealed class Corda
    {
        public Vector3 Ancora;
        public float L;
        public bool Recolhe = true;
    }

    public static EstadoCorpo Estado = EstadoCorpo.Chao;
    public static readonly List<Corda> Cordas = new();
    public static float H;                  // altura dos pés acima do chão (m)
    public static float VH;                 // velocidade vertical
    public static Vector2 V2;              // velocidade horizontal (m/s)
    // velocidade relativa imposta ao caminhar (null = movimento normal)
    public static Vector2? Del;
    // 0..1: escurecimento da tela quando os pés caem no vazio
    public static float Escuro;
    // contagem de quedas na sessão
    public static int Quedas;
    /// <summary>
    /// Stores the transform position, not the feet; only x and y are used when returning.
    /// </summary>
    private static Vector3 _firme;          // onde a jogadora estava da última vez num chão firme
    private static bool _temFirme;
    private static PlayerControl _eu;
    /// <summary>
    /// Negative means the below-floor timer has not started.
    /// </summary>
    private static float _caiuHa = -1f;

    public static bool NoChao => Estado == EstadoCorpo.Chao;

    // pés no mundo (x, y) — centro do colisor
    public static Vector2 Pes(PlayerControl eu)
    {
        // Interop access can throw. The fallback places the feet 0.36 below the transform.
        try
        {
            if (eu.Collider != null)
            {
                var b = eu.Collider.bounds;
                // Converting to Vector2 drops z. Feet live in the game's x/y plane, and height is
                // tracked separately as H.
                return b.center;
            }
        }
        catch { }
        return (Vector2)eu.transform.position - new Vector2(0, 0.36f);
    }

    private static float TrueSpeed(PlayerControl eu)
    {
        // Floored at 0.05 because Del divides by this value. The fallback is 2.5.
        try { return Mathf.Max(0.05f, eu.MyPhysics.TrueSpeed); } catch { return 2.5f; }
    }

    /// <summary>Velocidade horizontal medida nos pés (m/s, no mundo).</summary>
    private static Vector2 Medida(PlayerControl eu)
    {
        try { return eu.MyPhysics.body.velocity; } catch { return Vector2.zero; }
    }

    /// <summary>Pula (só do chão), levando a velocidade atual limitada a VelAr.</summary>
    public static void Pular(float altura)
    {
        if (Estado != EstadoCorpo.Chao) { Plugin.Registro.LogInfo("[fp] corpo: pulo " + altura.ToString("0.00", Ci) + " recusado (" + Estado + ")"); return; }
        Plugin.Registro.LogInfo("[fp] corpo: pulo " + altura.ToString("0.00", Ci) + " em " + (_eu != null ? Pes(_eu).ToString("0.00") : "?"));
        // Launch speed that peaks exactly at altura. For 1 m that is √22 ≈ 4.69 m/s.
        VH = Mathf.Sqrt(2f * G * altura);
        var ef = _eu != null ? Medida(_eu) : Vector2.zero;
        if (ef.magnitude > VelAr) ef = ef.normalized * VelAr;
        V2 = ef;
        Estado = EstadoCorpo.Ar;
    }

    /// <summary>Prende uma corda na âncora dada; o comprimento é a distância do ombro
    /// no momento em que pegou.</summary>
    public static Corda Agarrar(Vector3 ancoraJogo)
    {
        var corda = new Corda { Ancora = ancoraJogo };
        var ombro = PontoOmbro();
        // The rope is never shorter than the shoulder-to-feet distance.
        corda.L = Mathf.Max(Ombro, (ombro - ancoraJogo).magnitude);
        Cordas.Add(corda);
        // Grabbing does not cancel a fall into a hole.
        if (Estado != EstadoCorpo.Caindo) Estado = EstadoCorpo.Pendurado;
        if (_eu != null) V2 = Medida(_eu);
        return corda;
    }

    /// <summary>Larga uma corda; se era a última e ela estava pendurada, passa a cair no ar.</summary>
    public static void Largar(Corda c)
    {
        // Null or unknown ropes are ignored.
        if (c == null || !Cordas.Remove(c)) return;
        if (Cordas.Count == 0 && Estado == EstadoCorpo.Pendurado) Estado = EstadoCorpo.Ar;
    }

    /// <summary>Ponto do ombro no mundo.</summary>
    private static Vector3 PontoOmbro()
    {
        var p = _eu != null ? Pes(_eu) : Vector2.zero;
        // Rope space uses z for height: feet x/y plus H + Ombro.
        return new Vector3(p.x, p.y, H + Ombro);
    }

    /// <summary>Solta todas as cordas e põe a jogadora parada no chão.</summary>
    public static void Soltar()
    {
        Cordas.Clear();
        Estado = EstadoCorpo.Chao;
        H = 0;
        VH = 0;
        V2 = Vector2.zero;
        Del = null;
        Escuro = 0;
        _caiuHa = -1;
    }

    /// <summary>Esquece onde era o último chão firme.</summary>
    public static void EsquecerFirme()
    {
        _temFirme = false;
    }

    /// <summary>Avança o corpo um quadro.</summary>
    public static void Quadro(PlayerControl eu, bool ui, float dt)
    {
        _eu = eu;
        // A 0.1 s cap stops long frame hitches from making huge integration steps.
        dt = Mathf.Min(dt, 0.1f);
        var pista = Pista.Atual;
        if (ui)
        {
            // Return to safe ground before the reset. Otherwise Soltar would stand the player over
            // the hole, and it would fall again.
            if (Estado == EstadoCorpo.Caindo) Voltar(eu);
            Soltar();
            return;
        }
        var p = Pes(eu);
        float chao = 0;
        // With no track, ground is everywhere at height 0.
        bool temChao = pista == null || pista.ChaoEm(p, out chao);

        var e = Medida(eu);
        var v = Entrada.UltimaEntrada;
        switch (Estado)
        {
            case EstadoCorpo.Chao:
                Del = null;
                if (!temChao)
                {
                    Estado = EstadoCorpo.Caindo;
                    VH = 0;
                    V2 = Vector2.zero;
                    Sons.Tocar("queda", 0.9f, 1f);
                }
                else if (chao < H - 0.06f)
                {
                    // o chão ficou mais baixo: cai no ar levando a velocidade medida
                    Estado = EstadoCorpo.Ar;
                    VH = 0;
                    V2 = Limitar(e, VelAr);
                }
                else
                {
                    // acompanha a altura do chão
                    H = Mathf.MoveTowards(H, chao, dt * 4f);
                    // A safe point is recorded only at ground level and at least 0.6 from hazards.
                    if (pista != null && pista.LongeDosPerigos(p, 0.6f) && H < 0.01f)
                    {
                        _firme = eu.transform.position;
                        _temFirme = true;
                    }
                }
                break;

            case EstadoCorpo.Ar:
                // Exact constant-gravity step, so the jump height does not depend on frame rate.
                H += VH * dt - 0.5f * G * dt * dt;
                VH -= G * dt;
                var empurra = PrimeiraPessoa.Girar(v) * VelAr;
                // acima da velocidade do ar: desacelera aos poucos; senão segue a entrada
                if (V2.magnitude > VelAr + 0.05f) V2 = Limitar(V2, V2.magnitude - dt * 1.2f) + empurra * (2f * dt);
                else V2 = Compat12.MoveTowards(V2, empurra, (v.sqrMagnitude > 0.01f ? 9f : 2.5f) * dt);
                if (temChao && H <= chao)
                {
                    H = chao;
                    VH = 0;
                    Estado = EstadoCorpo.Chao;
                    Del = null;              // pousou: volta a andar normal
                    Maos.Pousou();
                    Garra.Pousou();
                    Plugin.Registro.LogInfo("[fp] corpo: pousou em " + p.ToString("0.00") + " h=" + chao.ToString("0.00", Ci));
                }
                else
                {
                    // With no ground below, the player commits to falling once the feet pass 0.25
                    // m under the track.
                    if (!temChao && H < -0.25f)          // sem chão abaixo: cai de vez
                    {
                        Estado = EstadoCorpo.Caindo;
                        V2 = Vector2.zero;
                        Sons.Tocar("queda", 0.9f, 1f);
                    }
                    Del = new Vector2(V2.x / TrueSpeed(eu), V2.y / TrueSpeed(eu));
                }
                break;

            case EstadoCorpo.Pendurado:
            {
                if (Cordas.Count == 0) { Estado = EstadoCorpo.Ar; break; }
                var prev = new Vector3(p.x, p.y, H + Ombro);
                var vel = new Vector3(e.x, e.y, VH);
                // se o jogo moveu bem menos do que o balanço pedia (bateu), vale a medida
                if (e.sqrMagnitude < V2.sqrMagnitude * 0.6f)
                {
                    vel.x = e.x;
                    vel.y = e.y;
                }
                else
                {
                    vel.x = V2.x;
                    vel.y = V2.y;
                }
                vel.z -= G * dt;
                // Swing drag removes about 0.9 of the velocity per second.
                vel *= 1 - Mathf.Clamp01(dt * 0.9f);   // arrasto do balanço
                var emp = PrimeiraPessoa.Girar(v) * 2.4f * dt;
                vel.x += emp.x;
                vel.y += emp.y;
                var novo = prev + vel * dt;
                // recolher: encurta a corda em direção ao ombro
                foreach (var q in Cordas)
                    if (q.Recolhe) q.L = Mathf.Max(Ombro, q.L - 1.7f * dt);
                // With several ropes, one projection can break another's limit, so three passes
                // relax them together.
                for (int pass = 0; pass < 3; pass++)
                    foreach (var q in Cordas)
                    {
                        var d = novo - q.Ancora;
                        if (d.magnitude > q.L) novo = q.Ancora + d.normalized * q.L;
                    }
                // não afunda no chão embaixo dos pés
                float chaoN = 0;
                bool temChaoN = pista == null || pista.ChaoEm(new Vector2(novo.x, novo.y), out chaoN);
                if (temChaoN && novo.z - Ombro < chaoN) novo.z = chaoN + Ombro;
                // velocidade consistente com a posição corrigida
                vel = (novo - prev) / Mathf.Max(dt, 1e-4f);
                if (temChaoN && novo.z - Ombro <= chaoN + 1e-3f)     // encostada no chão: atrito
                {
                    vel.x *= 1 - Mathf.Clamp01(dt * 3f);
                    vel.y *= 1 - Mathf.Clamp01(dt * 3f);
                }
                H = novo.z - Ombro;
                VH = vel.z;
                V2 = new Vector2(vel.x, vel.y);
                V2 = Limitar(V2, 7f);
                Del = new Vector2(V2.x / TrueSpeed(eu), V2.y / TrueSpeed(eu));
                break;
            }

            case EstadoCorpo.Caindo:
                H += VH * dt - 0.5f * G * dt * dt;
                VH -= G * dt;
                V2 = Vector2.zero;
                Del = Vector2.zero;
                // Darkness ramps from 0 at H = -0.9 to 1 at H = -1.6.
                if (H < -0.9f) Escuro = Mathf.Clamp01((-0.9f - H) / 0.7f);
                if (H < -1.6f)
                {
                    // The return happens only after more than 0.25 s below -1.6.
                    if (_caiuHa < 0) _caiuHa = 0;
                    _caiuHa += dt;
                    if (_caiuHa > 0.25f) Voltar(eu);
                }
                break;
        }

        // Darkness fades at 2.5 per second: from 1 to 0 in 0.4 s.
        if (Estado != EstadoCorpo.Caindo && Escuro > 0) Escuro = Mathf.Max(0, Escuro - dt * 2.5f);
        if (pista != null)
        {
            try
            {
                pista.AtualizarColisoes(eu.Collider, p, H, Estado == EstadoCorpo.Chao, Estado == EstadoCorpo.Pendurado);
            }
            catch { }
        }
    }

    private static UnityEngine.Vector2 Limitar(UnityEngine.Vector2 v, float max)
    {
        return v.magnitude > max ? v.normalized * max : v;
    }

    private static void Voltar(PlayerControl eu)
    {
        Quedas++;
        Cordas.Clear();
        Garra.LargarTudo();
        try
        {
            // Teleports only if a safe point was recorded; the state reset below happens either
            // way.
            if (_temFirme) eu.NetTransform.SnapTo(new Vector2(_firme.x, _firme.y));
        }
        catch { }
        Estado = EstadoCorpo.Chao;
        H = 0;
        VH = 0;
        V2 = Vector2.zero;
        Del = null;
        _caiuHa = -1;
        // The screen starts fully dark and fades out over the next frames.
        Escuro = 1;
        Aviso.Mostrar("Caiu no buraco! Voltou pro chao firme");
        Plugin.Registro.LogInfo("[fp] garra: caiu no buraco (" + Quedas + "ª queda), volta em " + ((Vector2)_firme).ToString("0.00"));
    }

    /// <summary>Resumo do estado do corpo para o HUD.</summary>
    public static string Resumo()
    {
        var p = _eu != null ? Pes(_eu) : Vector2.zero;
        return Estado + " pes=" + p.ToString("0.00") + " h=" + H.ToString("0.00", Ci) + " vh=" + VH.ToString("0.00", Ci)
            + " v=" + V2.ToString("0.00") + " cordas=" + Cordas.Count + (Cordas.Count > 0 ? " L=" + Cordas[0].L.ToString("0.00", Ci) : "")
            + " quedas=" + Quedas + (Del.HasValue ? " del=" + Del.Value.ToString("0.00") : "");
    }
}
