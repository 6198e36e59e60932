using System.Collections.Generic;
using RaldeVel.Nucleo;
using UnityEngine;

namespace RaldeVel.Jogo;

/// <summary>
/// A cratera engole os corpos: um corpo largado na boca de uma cratera afunda devagar (o braço dele
/// fica verde e some, em BracosDosMortos) e, no fim, vai de vez.
/// </summary>
internal static class Vibora
{
    private sealed class Afundando
    {
        public DeadBody Corpo;
        public V2 Boca;
        public Vector3 Escala0, Pos0;
        public float T0;
    }

    /// <summary>Raio da boca da cratera e quanto tempo o corpo leva pra sumir.</summary>
    private const float Raio = 0.75f, Duracao = 2.4f;

    private static readonly Dictionary<byte, Afundando> _afundando = new();
    private static readonly HashSet<byte> _foram = new();
    public static int Engolidos;

    public static void Limpar()
    {
        _afundando.Clear();
        _foram.Clear();
    }

    /// <summary>-1 se o corpo não está afundando; de 0 a 1 enquanto afunda; acima de 1 depois que foi.</summary>
    public static float Progresso(byte id)
    {
        if (_foram.Contains(id)) return 1.01f;
        if (!_afundando.TryGetValue(id, out var a)) return -1f;
        return (Time.unscaledTime - a.T0) / Duracao;
    }

    public static bool AfundandoOuFoi(byte id) => _foram.Contains(id) || Progresso(id) >= 1f;

    /// <summary>Cada corpo que chega na boca de uma cratera começa a afundar; o que afundou de vez some.</summary>
    public static void Quadro(DeadBody[] corpos)
    {
        if (corpos == null) return;
        float agora = Time.unscaledTime;
        foreach (var c in corpos)
        {
            if (c == null || _foram.Contains(c.ParentId) || _afundando.ContainsKey(c.ParentId)) continue;
            var p = new V2(c.TruePosition.x, c.TruePosition.y);
            foreach (var (_, boca) in Rachaduras.Crateras)
            {
                if (V2.Dist(p, boca) > Raio) continue;
                _afundando[c.ParentId] = new Afundando { Corpo = c, Boca = boca, Escala0 = c.transform.localScale, Pos0 = c.transform.position, T0 = agora };
                Sons.Tocar(Som.Gosma, new Vector2(boca.X, boca.Y), 0.7f, 0.8f);
                break;
            }
        }
        var acabou = new List<byte>();
        foreach (var kv in _afundando)
        {
            var a = kv.Value;
            float u = (agora - a.T0) / Duracao;
            if (a.Corpo == null || u >= 1f) { acabou.Add(kv.Key); continue; }
            // vai pro centro da boca e encolhe pra baixo
            var alvo = new Vector3(a.Boca.X, a.Boca.Y - 0.25f * u, a.Pos0.z);
            a.Corpo.transform.position = Vector3.Lerp(a.Pos0, alvo, Mathf.Clamp01(u * 2f));
            a.Corpo.transform.localScale = new Vector3(a.Escala0.x * (1f - 0.3f * u), a.Escala0.y * (1f - u), a.Escala0.z);
        }
        foreach (var id in acabou)
        {
            var a = _afundando[id];
            _afundando.Remove(id);
            _foram.Add(id);
            Engolidos++;
            try { if (a.Corpo != null) Object.Destroy(a.Corpo.gameObject); } catch { }
            Sons.Tocar(Som.Plop, new Vector2(a.Boca.X, a.Boca.Y), 0.8f, 0.6f);
        }
    }
}
