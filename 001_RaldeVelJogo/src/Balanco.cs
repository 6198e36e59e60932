using System;
using System.Collections.Generic;
using RaldeVel.Nucleo;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace RaldeVel.Jogo;

// Cabos de ferro pendurados: um furo na parede, um trecho de cabo, e embaixo uma alça de ferro
// que a mão do jogador pega. Pendurado numa alça, o jogador vira um pêndulo em torno dela e,
// ao largar, sai com o embalo.
internal static class Balanco
{
    private sealed class Alca
    {
        public V2 Ponto;            // onde a mão pode pegar
        public GameObject Go;      // furo + cabo + alça
        public SpriteRenderer Sr;      // a alça de ferro, que fica balançando
        public SpriteRenderer Cabo;    // o trecho do furo ao topo da alça: acompanha o balanço
        public SpriteRenderer Furo;    // o furo na parede
        public float Fase;          // defasagem do balanço, para os cabos não andarem juntos
    }

    private static readonly List<Alca> _alcas = new List<Alca>();
    private static GameObject _raiz;
    private static Alca _preso;          // a alça onde o jogador pendurou
    private static BracoFisica _mao;     // qual mão segura
    private static float _raio;          // distância do jogador à alça no pêndulo
    private static float _vel;           // velocidade angular do pêndulo (rad/s, sinal = sentido do giro)
    public static int Penduras, Lancamentos;
    public static string Ultimo = "";

    public static int Quantas => _alcas.Count;
    public static bool Pendurado => _preso != null;

    public static void Montar()
    {
        // Clearing first keeps a second call from doubling the handles.
        Limpar();
        var ship = ShipStatus.Instance;
        if (ship == null) return;
        _raiz = new GameObject("RaldeVel_balancos");
        var pontos = new List<V2>();
        try
        {
            foreach (var sala in ship.AllRooms)
            {
                if (sala == null || sala.roomArea == null) continue;
                var b = sala.roomArea.bounds;
                if (b.size.x > 40f) continue;   // área grande demais, pula
                // pontos em grade dentro da sala, afastados das bordas
                var cands = new List<(V2 ponto, float folga)>();
                // The grid uses a 1.1 step and starts 1 inside the lower edge and stops 0.9 short
                // of the upper one.
                for (float x = b.min.x + 1f; x < b.max.x - 0.9f; x += 1.1f)
                for (float y = b.min.y + 1f; y < b.max.y - 0.9f; y += 1.1f)
                {
                    var p = new V2(x, y);
                    if (!sala.roomArea.OverlapPoint(new Vector2(x, y))) continue;
                    // checa de longe para perto e fica com a maior folga livre de parede
                    float folga = 0f;
                    // Checked from the largest clearance down, so the first free one is the
                    // biggest.
                    foreach (float f in new[] { 2.2f, 1.8f, 1.5f, 1.25f })
                    {
                        if (!Interacoes.Paredes.Sobrepoe(p, f)) { folga = f; break; }
                    }
                    if (folga <= 0f) continue;   // parede perto em todas as folgas
                    cands.Add((p, folga));
                }
                cands.Sort((a1, a2) => a2.folga.CompareTo(a1.folga));
                int feitos = 0;
                foreach (var c in cands)
                {
                    // At most two handles per room, taken from the largest clearance down.
                    if (feitos >= 2) break;
                    bool longe = true;
                    // The 3.6 spacing is checked against points from every room handled so far,
                    // not just this one.
                    foreach (var outro in pontos) if (V2.Dist(outro, c.ponto) < 3.6f) { longe = false; break; }
                    if (!longe) continue;
                    if (V2.Dist(c.ponto, Gigante.Cratera) < 3f) continue;   // em cima da cratera
                    pontos.Add(c.ponto); feitos++;
                }
            }
        }
        catch { }
        // Points found before an exception still get handles.
        int k = 0;
        foreach (var p in pontos) Criar(p, k++);
        Ultimo = "cabos com alça: " + _alcas.Count;
    }

    private const float EspessuraFerro = 0.05f;   // espessura do cabo

    private static void Criar(V2 p, int k)
    {
        var a = new Alca { Ponto = p, Fase = k * 1.3f };
        a.Go = new GameObject("alca");
        a.Go.transform.SetParent(_raiz.transform, false);
        a.Furo = PoraoArte.Peca(a.Go.transform, "furo", PoraoArte.Brilho(), new Vector3(p.X, p.Y + 1f, -0.02f), 1f, 0f);
        a.Furo.color = new Color(0.04f, 0.04f, 0.06f, 0.85f);
        a.Furo.transform.localScale = new Vector3(0.75f, 0.32f, 1f);
        a.Cabo = PoraoArte.Peca(a.Go.transform, "cabo", PoraoArte.Quadrado(), new Vector3(p.X, p.Y + 0.5f, -0.021f), 1f, 0f);
        a.Cabo.color = new Color(0.12f, 0.12f, 0.14f, 1f);
        a.Sr = PoraoArte.Peca(a.Go.transform, "alca", PoraoArte.Alca(), new Vector3(p.X, p.Y, -0.022f), 1f, 0f);
        _alcas.Add(a);
    }

    public static void Limpar()
    {
        Soltar(false);
        _alcas.Clear();
        try { if (_raiz != null) UnityEngine.Object.Destroy(_raiz); } catch { }
        _raiz = null;
    }

    // alça mais perto do ponto, ou nenhuma se não há alças
    public static V2? PontoMaisPerto(V2 p)
    {
        Alca melhor = null;
        float m = float.MaxValue;
        foreach (var a in _alcas)
        {
            float d = V2.Dist(a.Ponto, p);
            if (d < m) { m = d; melhor = a; }
        }
        return melhor == null ? null : melhor.Ponto;
    }

    // Sprite da alça mais perto da mão dentro do raio, a não ser a que o jogador já segura.
    public static SpriteRenderer AlcaPerto(V2 mao, float raio)
    {
        Alca melhor = null;
        float m = raio;
        foreach (var a in _alcas)
        {
            float d = V2.Dist(a.Ponto, mao);
            if (d < m) { m = d; melhor = a; }
        }
        return melhor != null && melhor != _preso ? melhor.Sr : null;
    }

    // Anima as alças, pendura o jogador quando a mão fechada chega numa delas e, pendurado,
    // leva o jogador pelo arco do pêndulo.
    public static void Quadro(float dt)
    {
        float t = Time.unscaledTime;
        // As alças soltas balançam sozinhas, decorativas.
        foreach (var a in _alcas)
        {
            if (a.Go == null) continue;
            // Only the handle being held stays still. The rest sway up to 0.07 sideways, offset by
            // their phase.
            float ang = a == _preso ? 0f : 0.07f * (float)Math.Sin(t * 2.1f + a.Fase);
            var t0 = a.Ponto + new V2(ang, 0f);
            if (a.Sr != null) a.Sr.transform.position = new Vector3(t0.X, t0.Y, -0.022f);
            // furo -> topo da alça, acompanhando o balanço
            var furo = a.Ponto + new V2(0f, 1f);
            var topo = V2.Lerp(furo, t0, 0.5f);
            float tam = V2.Dist(furo, t0);
            if (a.Cabo != null)
            {
                a.Cabo.transform.position = new Vector3(topo.X, topo.Y, -0.021f);
                a.Cabo.transform.localScale = new Vector3(EspessuraFerro, tam, 1f);
                // The quad's length lies on its local y axis (scale y = tam), and Atan2 measures
                // from x, so 90 is added. A handle straight below the hole gives -90 + 90 = 0, no
                // rotation.
                a.Cabo.transform.localEulerAngles = new Vector3(0f, 0f, (float)(Math.Atan2(t0.Y - furo.Y, t0.X - furo.X) * 180 / Math.PI) + 90f);
            }
        }
        var l = Bracos.Local;
        if (l == null || !l.Visivel) { Soltar(false); return; }   // na reunião não tem alça

        if (_preso == null)
        {
            // tenta pendurar em alça alguma
            foreach (var br in new[] { l.E, l.D })
            {
                if (!br.PegadaFechada || br.Ancora != null || Faca.EhMaoDaFaca(l, br)) continue;
                foreach (var a in _alcas)
                {
                    // a mão tem que estar fechada bem em cima da alça
                    if (V2.Dist(br.Mao, a.Ponto) > 0.45f * Math.Max(0.6f, l.Escala * 1.2f)) continue;
                    _preso = a; _mao = br;
                    // The radius is fixed for the whole swing, between 0.7 and 1.7.
                    _raio = M.Clamp(V2.Dist(l.Centro, a.Ponto), 0.7f, 1.7f);
                    var inw = (l.Centro - a.Ponto).Norm(new V2(0, -1));     // da alça para o jogador
                    _vel = V2.Dot(l.Reacao.Vel, new V2(-inw.Y, inw.X));     // tangente anti-horária
                    Penduras++;
                    Ultimo = "pendurou num cabo";
                    Sons.Tocar(Som.Clank, new Vector2(a.Ponto.X, a.Ponto.Y), 0.7f, 1.2f);
                    break;
                }
                if (_preso != null) break;
            }
            // After a grab the swing only starts on the next frame.
            return;
        }

        if (_mao == null || !_mao.PegadaFechada) { Soltar(true); return; }   // largou a alça: sai com o balanço
        // The anchor is set again every frame while hanging.
        _mao.Ancora = _preso.Ponto;                 // braço ancorado na alça

        // pêndulo: a alça é o pivô, o corpo gira ao redor dela
        var c = l.Centro;
        var de = c - _preso.Ponto;
        // The 0.2 floor keeps the division finite when the player is at the pivot.
        float r = Math.Max(0.2f, de.Len);
        var radial = de * (1f / r);             // em direção ao jogador
        var tan = new V2(-radial.Y, radial.X);  // tangente anti-horária
        // aceleração angular = componente da velocidade do corpo na tangente
        var vel = new V2(0f, 0f);
        try { var v = l.Pc.MyPhysics.body.velocity; vel = new V2(v.x, v.y); } catch { }
        _vel += V2.Dot(vel, tan) * 2.4f * dt;
        // Damping is 0.3 per second: at dt 0.016 the speed is multiplied by 0.9952.
        _vel *= (1f - 0.3f * dt);               // atrito
        _vel = M.Clamp(_vel, -8.5f, 8.5f);      // velocidade máxima

        // _vel is a speed along the arc: dividing by _raio turns it into the angle step. With
        // _raio 1, _vel 6 and dt 0.02, that is 0.12 rad. Using _raio, not r, pulls the player back
        // to the radius fixed on grabbing.
        float giro = (float)Math.Atan2(radial.Y, radial.X) + _vel * dt / _raio;   // anti-horário positivo
        var alvo = _preso.Ponto + new V2((float)Math.Cos(giro), (float)Math.Sin(giro)) * _raio;
        // Moves the player by the difference instead of setting the position.
        Interacoes.Deslocar(l, alvo - c);       // leva o jogador pelo arco
    }

    // balanço acabou: solta a mão e, se pedido, lança o jogador com o embalo do pêndulo.
    private static void Soltar(bool lancar)
    {
        // With nothing held this does nothing, so Limpar and the hidden-arm path can call it
        // freely.
        if (_preso == null) return;
        var l = Bracos.Local;
        if (_mao != null) _mao.Ancora = null;
        if (lancar && l != null)
        {
            var inw = (l.Centro - _preso.Ponto).Norm(new V2(0, -1));
            var tan = new V2(-inw.Y, inw.X);    // tangente anti-horária
            // The exit speed is 1.15 × _vel along the tangent, so 4 becomes 4.6. It is set even
            // for a slow swing.
            l.Reacao.Vel = tan * (_vel * 1.15f);
            // Only a swing faster than 2 counts as a launch and plays the sound.
            if (Math.Abs(_vel) > 2f) { Lancamentos++; Sons.Tocar(Som.Whoosh, new Vector2(l.Centro.X, l.Centro.Y), 0.9f, 0.9f); Ultimo = "se lançou do cabo (" + Math.Abs(_vel).ToString("0.0") + "/s)"; }
        }
        // Everything is reset so the next grab starts from zero speed.
        _preso = null; _mao = null; _vel = 0f;
    }

    public static string Resumo() => "balanco: alcas=" + _alcas.Count + " pendurado=" + Pendurado
        + " vel=" + _vel.ToString("0.0")
        + " penduras=" + Penduras + " lancamentos=" + Lancamentos + " | " + Ultimo;
}
