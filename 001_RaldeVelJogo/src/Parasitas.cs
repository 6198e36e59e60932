using System;
using System.Collections.Generic;
using System.Text;
using RaldeVel.Nucleo;
using UnityEngine;

namespace RaldeVel.Jogo;

/// <summary>
/// Os parasitas do porão. Nascem nos ninhos (dois por ninho, o primeiro é o especial que vira o
/// gigante) e dos corpos que viram; andam pelo chão entre os ninhos; caçam o tripulante vivo que
/// está no porão e matam quem encostam (impostor eles ignoram); na reunião, sobem à nave buscar os
/// corpos anotados e voltam no fim dela. Quem decide é o dono da partida (treino ou host), que
/// manda as posições; os outros seguem a rede (tipo 0 posição, 1 pegou, 2 tapa, 3 soltou).
/// </summary>
internal static class Parasitas
{
    private sealed class Bicho
    {
        public int Id;
        public V2 Pos, Alvo, Vel;
        public GameObject Go;
        public SpriteRenderer Sr;
        public bool Vivo = true, Especial, NoNavio, NaParede, Revirado, Direita = true;
        public float Comido, Tonto, ProxAlvo, ProxRede, VoltaEm;
        public byte Levando = 255;
    }

    private static readonly List<Bicho> _bichos = new();
    private static Transform _raiz;
    private static readonly List<V2> _ninhos = new();
    private static System.Random _rnd = new(1);
    private static int _proxId;
    private static bool _contorno;
    private static readonly Color CorContorno = new(0.45f, 0.85f, 1f, 1f);

    /// <summary>Perto disso, o parasita mata; longe disso, nem vê.</summary>
    private const float Toque = 0.35f, Visao = 2.6f, Vel = 1.1f, VelCaca = 1.7f;

    public static int Mortes, Nascidos, Engolidos, Recebidos;
    public static string Ultimo = "";

    public static int Quantos { get { int n = 0; foreach (var b in _bichos) if (b.Vivo) n++; return n; } }

    public static void Montar(Transform raiz, List<V2> ninhos, int semente)
    {
        Limpar();
        _raiz = raiz;
        _rnd = new System.Random(semente);
        _ninhos.AddRange(ninhos);
        bool primeiro = true;
        foreach (var n in ninhos)
            for (int i = 0; i < 2; i++)
            {
                var b = Novo(n + new V2(((float)_rnd.NextDouble() - 0.5f) * 0.8f, ((float)_rnd.NextDouble() - 0.5f) * 0.3f));
                b.Especial = primeiro;
                primeiro = false;
            }
    }

    public static void Limpar()
    {
        foreach (var b in _bichos) try { if (b.Go != null) UnityEngine.Object.Destroy(b.Go); } catch { }
        _bichos.Clear();
        _ninhos.Clear();
        _raiz = null;
        _proxId = 0;
        _contorno = false;
    }

    public static void Nascer(V2 onde)
    {
        if (_raiz == null) return;
        Novo(onde);
        Sons.Tocar(Som.Gosma, new Vector2(onde.X, onde.Y), 0.6f, 1.2f);
    }

    private static Bicho Novo(V2 onde)
    {
        var b = new Bicho { Id = _proxId++, Pos = onde, Alvo = onde };
        if (_raiz != null)
        {
            b.Sr = PoraoArte.Peca(_raiz, "parasita " + b.Id, PoraoArte.Parasita(), new Vector3(onde.X, onde.Y, onde.Y / 1000f), 0.55f, 0f);
            b.Go = b.Sr.gameObject;
        }
        _bichos.Add(b);
        Nascidos++;
        return b;
    }

    private static Bicho De(int id)
    {
        foreach (var b in _bichos) if (b.Id == id && b.Vivo) return b;
        return null;
    }

    public static bool Existe(int id) => De(id) != null;
    public static V2? PosDe(int id) => De(id) is { } b ? b.Pos : null;
    public static bool NoNavioId(int id) => De(id) is { } b && b.NoNavio;

    /// <summary>A nuca do bicho (onde a câmera gruda), a profundidade dele e se ele olha pra esquerda.</summary>
    public static (V2, float, bool)? CostasDe(int id)
    {
        var b = De(id);
        if (b == null) return null;
        var nuca = b.Pos + new V2(b.Direita ? -0.12f : 0.12f, 0.42f);
        return (nuca, b.Pos.Y / 1000f, !b.Direita);
    }

    public static int IdPerto(V2 p, float raio)
    {
        int melhor = -1; float md = raio;
        foreach (var b in _bichos)
        {
            if (!b.Vivo || b.NoNavio) continue;
            float d = V2.Dist(b.Pos, p);
            if (d < md) { md = d; melhor = b.Id; }
        }
        return melhor;
    }

    /// <summary>O contorno azul de quem pode receber a câmera.</summary>
    public static void Contornar(bool sim)
    {
        _contorno = sim;
        foreach (var b in _bichos) Pintar(b);
    }

    private static void Pintar(Bicho b)
    {
        if (b.Sr == null) return;
        float a = 1f - b.Comido;
        var c = _contorno ? CorContorno : b.Tonto > 0f ? new Color(1f, 0.7f, 0.7f, 1f) : Color.white;
        c.a = a;
        b.Sr.color = c;
        b.Sr.flipX = !b.Direita;
        b.Sr.flipY = b.Revirado;
    }

    /// <summary>Um parasita sobe à nave buscar o corpo desse jogador (na reunião).</summary>
    public static void Buscar(byte id, V2 naNave)
    {
        Bicho livre = null;
        foreach (var b in _bichos) if (b.Vivo && !b.NoNavio && b.Levando == 255 && !b.Especial) { livre = b; break; }
        if (livre == null) return;
        livre.NoNavio = true;
        livre.Levando = id;
        livre.Pos = livre.Alvo = naNave;
        Ultimo = "parasita " + livre.Id + " foi buscar o corpo de " + id;
        Avisar(0, livre);
    }

    /// <summary>Fim da reunião: quem subiu à nave volta pro ninho.</summary>
    public static void FimDaReuniao()
    {
        foreach (var b in _bichos)
        {
            if (!b.Vivo || !b.NoNavio) continue;
            if (b.Levando != 255) { if (Decide) Trazer(b.Levando); b.Levando = 255; }
            b.NoNavio = false;
            b.Pos = b.Alvo = _ninhos.Count > 0 ? _ninhos[b.Id % _ninhos.Count] : b.Pos;
            Avisar(0, b);
        }
    }

    /// <summary>O corpo buscado sai da nave e fica no porão (lá ele ganha corpo próprio); os outros sabem pela rede.</summary>
    private static void Trazer(byte id)
    {
        foreach (var c in UnityEngine.Object.FindObjectsOfType<DeadBody>())
            if (c != null && c.ParentId == id && !Porao.DentroDaSala(new V2(c.transform.position.x, c.transform.position.y)))
                UnityEngine.Object.Destroy(c.gameObject);
        var onde = CorposDoPorao.ProximaVaga();
        CorposDoPorao.Registrar(id, onde, null);
        RedeBracos.MandarQueda(RedeBracos.Queda.CorpoTrazido, id, onde);
    }

    /// <summary>A bolha do gigante puxa todos pro centro (u de 0 a 1).</summary>
    public static void Fundir(V2 centro, float u)
    {
        foreach (var b in _bichos)
        {
            if (!b.Vivo || b.NoNavio) continue;
            b.Pos = V2.Lerp(b.Pos, centro, Math.Min(1f, 0.02f + 0.06f * u));
            b.Alvo = b.Pos;
        }
    }

    /// <summary>
    /// O gigante engole quem está no raio que cresce com u; devolve quantos sumiram agora.
    /// </summary>
    public static int EngolirNo(V2 c, float u)
    {
        int n = 0;
        float raio = 0.5f + 6f * u;
        foreach (var b in _bichos)
        {
            if (!b.Vivo || b.NoNavio || V2.Dist(b.Pos, c) > raio) continue;
            b.Pos = V2.Lerp(b.Pos, c, 0.15f);
            b.Comido = Math.Min(1f, b.Comido + 0.08f);
            if (b.Comido >= 1f) { Matar(b); n++; Engolidos++; }
            else Pintar(b);
        }
        return n;
    }

    /// <summary>Tira o parasita especial mais perto (o que vira o gigante); a posição dele, ou nulo.</summary>
    public static V2? TirarEspecial(V2 perto)
    {
        Bicho melhor = null; float md = float.MaxValue;
        foreach (var b in _bichos)
        {
            if (!b.Vivo || !b.Especial) continue;
            float d = V2.Dist(b.Pos, perto);
            if (d < md) { md = d; melhor = b; }
        }
        if (melhor == null) return null;
        var p = melhor.Pos;
        Matar(melhor);
        return p;
    }

    private static void Matar(Bicho b)
    {
        b.Vivo = false;
        try { if (b.Go != null) UnityEngine.Object.Destroy(b.Go); } catch { }
        b.Go = null; b.Sr = null;
    }

    // ---------------- rede ----------------

    public static void RemotoPos(byte id, V2 v, short c)
    {
        Recebidos++;
        var b = De(id) ?? Novo(v);
        if (b.Id != id) b.Id = id;
        b.Alvo = v;
        b.NoNavio = (c & 1) != 0;
        b.NaParede = (c & 2) != 0;
        b.Revirado = (c & 4) != 0;
        if (b.NoNavio || V2.Dist(b.Pos, v) > 2f) b.Pos = v;
    }

    public static void RemotoPegou(byte id, byte jogador)
    {
        Recebidos++;
        var b = De(id);
        if (b != null) b.Levando = jogador;
        Ultimo = "parasita " + id + " pegou o " + jogador;
    }

    public static void RemotoTapa(byte id, V2 v)
    {
        Recebidos++;
        var b = De(id);
        if (b == null) return;
        b.Vel = v;
        b.Tonto = 1.2f;
    }

    public static void RemotoSoltou(byte id, byte jogador)
    {
        Recebidos++;
        var b = De(id);
        if (b != null && b.Levando == jogador) b.Levando = 255;
    }

    private static void Avisar(int tipo, Bicho b, short c = -1)
    {
        if (c < 0) c = (short)((b.NoNavio ? 1 : 0) | (b.NaParede ? 2 : 0) | (b.Revirado ? 4 : 0));
        try { Gigante.MandarParasita(tipo, (byte)b.Id, b.Pos, c, tipo != 0); } catch { }
    }

    // ---------------- quadro ----------------

    private static bool Decide
    {
        get
        {
            if (Autoridade.Freeplay || !RedeBracos.Online) return true;
            try { return AmongUsClient.Instance != null && AmongUsClient.Instance.AmHost; } catch { return false; }
        }
    }

    /// <summary>Anda, caça e mata (só quem decide); os outros deslizam pra posição da rede.</summary>
    public static void Quadro(float dt)
    {
        if (_raiz == null) return;
        float agora = Time.unscaledTime;
        bool decide = Decide;
        bool reuniao = Porao.EmReuniaoAgora;
        foreach (var b in _bichos.ToArray())
        {
            if (!b.Vivo) continue;
            b.Tonto = Math.Max(0f, b.Tonto - dt);
            if (b.Tonto > 0f)
            {
                b.Pos += b.Vel * dt;
                b.Vel = b.Vel * Math.Max(0f, 1f - 3f * dt);
            }
            else if (decide && !b.NoNavio && !reuniao) Andar(b, dt, agora);
            else if (!decide) b.Pos = M.Aproxima(b.Pos, b.Alvo, 6f, dt);
            if (decide && (Autoridade.Freeplay || RedeBracos.Online) && agora >= b.ProxRede)
            {
                b.ProxRede = agora + 0.2f;
                if (RedeBracos.Online) Avisar(0, b);
            }
            if (b.Go != null)
            {
                b.Go.SetActive(!b.NoNavio || !Porao.ContemLocal);
                b.Go.transform.position = new Vector3(b.Pos.X, b.Pos.Y, b.Pos.Y / 1000f);
            }
            Pintar(b);
        }
    }

    private static void Andar(Bicho b, float dt, float agora)
    {
        // O tripulante vivo mais perto, no porão, que ele enxerga.
        BracosDoJogador presa = null; float md = Visao;
        foreach (var j in Bracos.Todos)
        {
            if (j == null || j.Destruido || j.Pc == null || !Porao.Contem(j)) continue;
            try { if (j.Pc.Data == null || j.Pc.Data.IsDead || j.Pc.Data.Role == null || j.Pc.Data.Role.IsImpostor) continue; }
            catch { continue; }
            var pes = j.Pes();
            if (Porao.NoSeguro(pes)) continue;   // o lugar seguro os parasitas não pisam
            float d = V2.Dist(pes, b.Pos);
            if (d < md) { md = d; presa = j; }
        }
        float vel = Vel;
        if (presa != null)
        {
            b.Alvo = presa.Pes();
            vel = VelCaca;
            if (md < Toque) { Pegar(b, presa); return; }
        }
        else if (agora >= b.ProxAlvo || V2.Dist(b.Pos, b.Alvo) < 0.1f)
        {
            // passeia: um ponto do chão da sala, perto de um ninho
            b.ProxAlvo = agora + 2f + (float)_rnd.NextDouble() * 3f;
            var sala = Porao.Sala;
            var baseP = _ninhos.Count > 0 ? _ninhos[_rnd.Next(_ninhos.Count)] : new V2(sala.center.x, sala.center.y);
            var p = baseP + new V2(((float)_rnd.NextDouble() - 0.5f) * 4f, ((float)_rnd.NextDouble() - 0.5f) * 2f);
            b.Alvo = new V2(Mathf.Clamp(p.X, sala.xMin + 0.5f, sala.xMax - 0.5f), Mathf.Clamp(p.Y, sala.yMin + 0.5f, sala.yMax - 1f));
        }
        var dir = b.Alvo - b.Pos;
        if (dir.Len > 0.01f)
        {
            var passo = dir.Norm(V2.Zero) * Math.Min(dir.Len, vel * dt);
            if (Interacoes.Paredes.Livre(b.Pos, b.Pos + passo) >= 1f) b.Pos += passo;
            else b.ProxAlvo = 0f;
            if (Math.Abs(dir.X) > 0.05f) b.Direita = dir.X > 0f;
        }
    }

    /// <summary>Encostou: o tripulante morre ali e fica o corpo; o parasita avisa a rede.</summary>
    private static void Pegar(Bicho b, BracosDoJogador j)
    {
        var pc = j.Pc;
        byte id = pc.PlayerId;
        b.Levando = id;
        Avisar(1, b, id);
        try
        {
            pc.Die(DeathReason.Kill, false);
            Porao.CriarCorpo(pc);
        }
        catch (Exception e) { Ultimo = "matar: " + e.Message; }
        Mortes++;
        Ultimo = "parasita " + b.Id + " pegou o " + id;
        Sons.Tocar(Som.Gosma, new Vector2(b.Pos.X, b.Pos.Y), 1f, 0.8f);
        b.Levando = 255;
        Avisar(3, b, id);
    }

    /// <summary>
    /// 10 floats por parasita: id, x, y, vivo, comido (0..1), na parede, olha pra direita, revirado,
    /// na nave, quem leva (+1; 0 ninguém). Devolve quantos escreveu.
    /// </summary>
    public static int ParaO3D(float[] m, int ini, int max)
    {
        int n = 0;
        foreach (var b in _bichos)
        {
            if (n >= max) break;
            if (!b.Vivo) continue;
            int i = ini + n * 10;
            m[i] = b.Id;
            m[i + 1] = b.Pos.X; m[i + 2] = b.Pos.Y;
            m[i + 3] = 1f;
            m[i + 4] = b.Comido;
            m[i + 5] = b.NaParede ? 1f : 0f;
            m[i + 6] = b.Direita ? 1f : -1f;
            m[i + 7] = b.Revirado ? 1f : 0f;
            m[i + 8] = b.NoNavio ? 1f : 0f;
            m[i + 9] = b.Levando == 255 ? 0f : b.Levando + 1;
            n++;
        }
        return n;
    }

    public static string Resumo()
        => "parasitas=" + Quantos + " nascidos=" + Nascidos + " mortes=" + Mortes + " engolidos=" + Engolidos + " ultimo=[" + Ultimo + "]";

    public static string ResumoRede()
    {
        var sb = new StringBuilder("parasitasRede=").Append(Recebidos).Append(" [");
        foreach (var b in _bichos) if (b.Vivo && b.NoNavio) sb.Append(b.Id).Append(' ');
        return sb.ToString().TrimEnd() + "]";
    }
}
