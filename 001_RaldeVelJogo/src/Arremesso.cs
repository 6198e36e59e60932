using System;
using System.Collections.Generic;
using RaldeVel.Nucleo;
using UnityEngine;

namespace RaldeVel.Jogo;

internal static class Arremesso
{
    // O gesto do jogador olha os frames um pouco para trás: a mão dele, quando ele manda um
    // lance, anda depressa num frame (o do lançamento) e já devagar nos seguintes.
    public const float Janela = 0.12f;      // segundos de histórico do gesto
    public const float LimiarLargar = 1.1f; // abaixo disso não é arremesso
    public const float Ganho = 4.5f;        // multiplicador do lance: um lance comum vira um arremesso

    public static int Largadas;             // vezes que o jogador arremessou algo
    public static int Tentativas;           // todo contato com o gatilho, para o diagnóstico

    private sealed class Amostras           // a velocidade da mão, para trás no tempo
    {
        /// <summary>
        /// The ring holds 10 samples. If Amostrar runs more often than every 12 ms (0.12 s / 10),
        /// older samples that are still inside the window get overwritten.
        /// </summary>
        public readonly V2[] V = new V2[10];
        public readonly float[] T = new float[10];
        public int N;
    }

    private static readonly Dictionary<BracoFisica, Amostras> _amostras = new Dictionary<BracoFisica, Amostras>();

    // Guarda a velocidade atual da mão num anel de amostras, com a hora em tempo real.
    public static void Amostrar(BracoFisica br)
    {
        if (br == null) return;
        if (!_amostras.TryGetValue(br, out var s)) _amostras[br] = s = new Amostras();
        int i = s.N % s.V.Length;
        s.V[i] = br.Vel;
        s.T[i] = Time.unscaledTime;
        s.N++;
    }

    // A maior velocidade que a mão teve dentro da janela (ou a de agora, se for maior).
    public static V2 Embalo(BracoFisica br, V2 agora)
    {
        var melhor = agora;
        if (br == null || !_amostras.TryGetValue(br, out var s)) return melhor;
        float desde = Time.unscaledTime - Janela;
        // Until the ring fills, only the first N slots hold data.
        int n = Math.Min(s.N, s.V.Length);
        for (int i = 0; i < n; i++)
            if (s.T[i] >= desde && s.V[i].Len2 > melhor.Len2) melhor = s.V[i];
        return melhor;
    }

    public static string Motivo = "";

    // Decide se a mão larga o que segura como arremesso: largar com a mão parada não é
    // arremesso.
    public static bool Larga(BracosDoJogador l, BracoFisica br)
    {
        Tentativas++;
        try
        {
            // motivo guardado para o diagnóstico: dizer por que um lance não virou arremesso
            if (l == null || br == null) { Motivo = "sem braço"; return false; }
            if (!br.PegadaFechada) { Motivo = "mão aberta"; return false; }             // só arremessa o que a mão segura de fato
            if (Faca.EhMaoDaFaca(l, br) || Ossos.PrendeAMao(l, br) || CameraDoParasita.SegurandoCom(br)) { Motivo = "faca/osso/câmera"; return false; }
            if (!Decoracoes.Segurando(br) && !Interacoes.SegurandoAlguem(br)) { Motivo = "não segura decoração nem gente"; return false; }
            // Scale has a floor of 0.6, so the threshold is 1.1 × scale: 0.66 for scale 0.5, 2.2
            // for scale 2.
            float esc = Math.Max(0.6f, l.Escala);
            float emb = Embalo(br, br.Vel).Len;
            // A speed equal to the threshold still counts as too slow.
            if (emb <= LimiarLargar * esc) { Motivo = "devagar (" + emb.ToString("0.00") + ")"; return false; }
            Motivo = "arremessou (" + emb.ToString("0.00") + ")";
            return true;
        }
        catch (Exception e) { Motivo = "erro: " + e.Message; return false; }
    }

    /// <summary>
    /// Arms stay as keys until this clears them.
    /// </summary>
    public static void Limpar() { _amostras.Clear(); }
}
