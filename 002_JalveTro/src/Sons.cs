using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Il2CppInterop.Runtime;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace JalveTro;

/// <summary>Sons sintetizados na máquina na hora — a garra não traz wav.</summary>
// As amostras se calculam numa linha separada; a linha do jogo só cria os
// AudioClips, no máximo dois por frame.
internal static class Sons
{
    /// <summary>
    /// Once _falhou is set, every public entry point returns early, so one failure silences the
    /// module for the rest of the session.
    /// </summary>
    private static bool _falhou, _linhaComecou;
    private static int _criados;
    private static double _msGastos;
    private static int Hz = 44100;
    private static readonly Dictionary<string, AudioClip[]> _clipes = new();
    private static readonly Dictionary<string, int> _vez = new();
    /// <summary>
    /// The fixed seed makes the sequence of pitch jitters repeat from run to run. It is only
    /// touched from the game thread.
    /// </summary>
    private static readonly System.Random _r = new(7);

    // Cada som tem 2 variantes (sementes diferentes), alternadas a cada toque,
    // e cada toque ainda varia um pouco o pitch.
    private delegate float Gerador(float t, float dur, System.Random r);

    /// <summary>
    /// This is a one-pole low-pass filter. Y carries over between samples, so a smaller a gives a
    /// darker, slower-following output, and a = 1 passes x straight through.
    /// </summary>
    private sealed class Filtro
    {
        public float Y;
        public float Passo(float x, float a) { Y += a * (x - Y); return Y; }
    }

    /// <summary>
    /// This must get a freshly built Gerador each time, because the closures keep phase and filter
    /// state and expect sample indices in order from zero.
    /// </summary>
    private static float[] Gerar(float dur, Gerador g, int semente)
    {
        // At least one sample, so a zero or tiny duration still yields a valid clip. For example,
        // 0.24 s × 44100 gives 10584 samples.
        int n = Mathf.Max(1, (int)(dur * Hz));
        var rnd = new System.Random(semente);
        var a = new float[n];
        float pico = 0f;
        for (int i = 0; i < n; i++)
        {
            float s = g(i / (float)Hz, dur, rnd);
            a[i] = s;
            pico = Mathf.Max(pico, Mathf.Abs(s));
        }
        // Gain only scales down. A peak of 1.9 gives a gain of 0.5, while a peak at or below 0.95
        // is left as is.
        float ganho = pico > 0.95f ? 0.95f / pico : 1f;
        if (ganho != 1f) for (int i = 0; i < n; i++) a[i] *= ganho;
        return a;
    }

    private static AudioClip Criar(string nome, float[] dados)
    {
        // SetData takes an Il2Cpp array, so the managed samples are copied across first.
        var ia = new Il2CppStructArray<float>(dados);
        // The clip is mono and non-streamed, and its length is counted in samples at Hz.
        var c = AudioClip.Create("JalveTro_" + nome, dados.Length, 1, Hz, false);
        c.SetData(ia, 0);
        // HideAndDontSave keeps the clip out of the hierarchy, unsaved, and untouched by Unity's
        // unused-asset unloading.
        c.hideFlags = HideFlags.HideAndDontSave;
        return c;
    }

    private static float Seno(float f, float t) => Mathf.Sin(2f * Mathf.PI * f * t);
    private static float Ruido(System.Random r) => (float)(r.NextDouble() * 2 - 1);

    // O TIRO: estalo + corpo descendente + um riscado de ar. Nada de sample.
    private static Gerador Tiro() { var f = new Filtro(); float fase = 0;
        return (t, d, r) =>
        {
            // Because the frequency changes over time, the phase is accumulated per sample.
            // Seno(f0, t) would distort the sweep as t grows.
            float f0 = Mathf.Lerp(240, 70, Mathf.Clamp01(t / 0.12f));
            fase += 2 * Mathf.PI * f0 / Hz;
            float corpo = Mathf.Sin(fase) * Mathf.Exp(-t * 26f) * 0.6f;
            float ar = f.Passo(Ruido(r), 0.25f) * Mathf.Exp(-t * 38f) * 0.9f;
            float estalo = t < 0.004f ? Ruido(r) * 0.6f : 0f;
            float brilho = Seno(1750f, t) * Mathf.Exp(-t * 32f) * 0.08f;
            return corpo + ar + estalo + brilho;
        }; }

    // O ZUNIDO: ruído que vai abrindo, com uma ressonância subindo.
    private static Gerador Zunido() { var f = new Filtro();
        return (t, d, r) =>
        {
            float m = Mathf.Lerp(0.04f, 0.45f, t / d);
            float env = Mathf.Sin(Mathf.PI * Mathf.Clamp01(t / d));
            float ressoa = Seno(Mathf.Lerp(800, 1500, t / d), t) * 0.05f;
            return (f.Passo(Ruido(r), m) * 0.9f + ressoa) * env;
        }; }

    // A BATIDA: impacto no globo que passa.
    private static Gerador Batida() { var f = new Filtro();
        return (t, d, r) =>
            Seno(125, t) * Mathf.Exp(-t * 28f) * 0.8f +
            f.Passo(Ruido(r), 0.35f) * Mathf.Exp(-t * 55f) * 0.7f +
            Seno(640, t) * Mathf.Exp(-t * 40f) * 0.12f;
    }

    // O AGARRE: dois cliques mecânicos.
    private static Gerador Agarra() => (t, d, r) =>
    {
        float s = 0;
        // These are clicks at 0 ms and 45 ms. The second is skipped until its start time is
        // reached.
        foreach (float ch in new[] { 0f, 0.045f })
        {
            float tt = t - ch;
            if (tt < 0) continue;
            s += Ruido(r) * Mathf.Exp(-tt * 220f) * 0.7f + Seno(2400, tt) * Mathf.Exp(-tt * 35f) * 0.22f
               + Seno(95, tt) * Mathf.Exp(-tt * 30f) * 0.5f;
        }
        return s;
    };

    // O RECOLHE: motorzinho subindo.
    private static Gerador Recolhe() { var f = new Filtro(); float fase = 0;
        return (t, d, r) =>
        {
            float f0 = Mathf.Lerp(220, 560, t / d);
            fase += 2 * Mathf.PI * f0 / Hz;
            float m = (Mathf.Sin(fase) + 0.5f * Mathf.Sin(2 * fase) + 0.3f * Mathf.Sin(3 * fase)) * 0.22f;
            float pulso = 0.6f + 0.4f * Seno(40, t);
            // A 20 ms fade-in and 80 ms fade-out keep the clip edges from clicking.
            float fade = Mathf.Clamp01(t / 0.02f) * Mathf.Clamp01((d - t) / 0.08f);
            return (m + f.Passo(Ruido(r), 0.2f) * 0.25f) * pulso * fade;
        }; }

    // O ENCAIXE: tunc seco quando o globo chega.
    private static Gerador Encaixe() => (t, d, r) =>
        (t < 0.006f ? Ruido(r) * 0.7f : 0f) + Seno(180, t) * Mathf.Exp(-t * 35f) * 0.7f + Seno(1200, t) * Mathf.Exp(-t * 60f) * 0.15f;

    // O CABO: tensão elétrica com trepidação (laço).
    private static Gerador CaboLaco() { var f = new Filtro();
        return (t, d, r) =>
            (Seno(300, t) * 0.25f + Seno(600, t) * 0.12f + f.Passo(Ruido(r), 0.15f) * 0.3f) * (0.65f + 0.35f * Seno(32, t));
    }

    // O SCANNER: dois bips de varredura (laço).
    private static Gerador ScannerLaco() => (t, d, r) =>
    {
        float s = 0;
        if (t < 0.12f)
            s = (Seno(1000, t) + 0.3f * Seno(3000, t)) * Mathf.Clamp01(t / 0.01f) * Mathf.Clamp01((0.12f - t) / 0.02f);
        else if (t > 0.2f && t < 0.32f)
        {
            float tt = t - 0.2f;
            s = (Seno(1250, tt) + 0.3f * Seno(3750, tt)) * Mathf.Clamp01(tt / 0.01f) * Mathf.Clamp01((0.12f - tt) / 0.02f);
        }
        return s * 0.35f;
    };

    // OPERAÇÃO CONCLUÍDA: duas notas subindo, com caudinha.
    private static Gerador Sucesso() => (t, d, r) =>
    {
        float s = (Seno(880, t) + 0.4f * Seno(1760, t)) * Mathf.Exp(-t * 7f);
        if (t > 0.12f)
        {
            float tt = t - 0.12f;
            s += (Seno(1320, tt) + 0.4f * Seno(2640, tt)) * Mathf.Exp(-tt * 6f);
        }
        return s * 0.4f;
    };

    // O CHOQUE (laço): fagulhas + zumbido de alta voltagem + estática.
    private static Gerador Choque() { var f = new Filtro();
        return (t, d, r) =>
        {
            float estat = r.NextDouble() < 0.06 ? Ruido(r) : 0f;
            // Sign of a sine gives a 120 Hz square wave.
            float zum = Mathf.Sign(Seno(120, t)) * 0.18f;
            float agudo = Seno(Mathf.Lerp(1800, 3200, t / d), t) * 0.07f;
            float env = Mathf.Clamp01(t / 0.03f) * Mathf.Clamp01((d - t) / 0.12f);
            return (f.Passo(estat, 0.6f) * 1.4f + f.Passo(zum, 0.1f) + agudo) * env;
        }; }

    // O ZUMBIDO (laço): dente de serra de 100 Hz filtrado, oscilando devagar,
    // com estalos raros.
    private static Gerador ZumbidoLaco() { var f = new Filtro();
        return (t, d, r) =>
        {
            // t*100 mod 1 runs 0 to 1 a hundred times a second, and mapping it to -1..1 gives the
            // sawtooth.
            float pulso = (t * 100f) % 1f * 2f - 1f;
            return f.Passo(pulso, 0.08f) * 0.35f * (0.7f + 0.3f * Seno(6f, t))
                   + (r.NextDouble() < 0.004 ? Ruido(r) * 0.3f : 0f);
        }; }

    // LIGA: turbina subindo, com o "bip" de pronto no fim.
    private static Gerador Liga() { float fase = 0;
        return (t, d, r) =>
        {
            float f0 = Mathf.Lerp(180, 900, Mathf.Clamp01(t / 0.45f));
            fase += 2 * Mathf.PI * f0 / Hz;
            // The turbine fades out by 0.5 s while the ready bip starts at 0.42 s, so the two
            // overlap and the 0.9 s duration leaves room for the bip's tail.
            float m = (Mathf.Sin(fase) + 0.25f * Mathf.Sin(2 * fase)) * Mathf.Clamp01(t / 0.05f) * Mathf.Clamp01((0.5f - t) / 0.1f) * 0.4f;
            float bip = t > 0.42f ? (Seno(1046, t - 0.42f) + 0.4f * Seno(2092, t - 0.42f)) * Mathf.Exp(-(t - 0.42f) * 6f) * 0.45f : 0f;
            return m + bip;
        }; }

    // A FALHA: girou sem fazer efeito — bzzz abafado que cai.
    private static Gerador Falha() { float fase = 0;
        return (t, d, r) =>
        {
            float f0 = Mathf.Lerp(400, 140, t / d);
            fase += 2 * Mathf.PI * f0 / Hz;
            return (Mathf.Sign(Mathf.Sin(fase)) * 0.25f + Mathf.Sign(Seno(90, t)) * 0.15f) * Mathf.Clamp01((d - t) / 0.08f);
        }; }

    // O PORTÃO: zumbido GRAVE de motor + haste metálica vibrando + a pancada
    // de quando trava no fim.
    private static Gerador Portao() { var f1 = new Filtro(); var f2 = new Filtro();
        return (t, d, r) =>
        {
            float fade = Mathf.Clamp01(t / 0.08f) * Mathf.Clamp01((d - t) / 0.2f);
            float baixo = f1.Passo(Ruido(r), 0.04f) * 2.2f + Seno(58, t) * 0.25f;         // força da hidráulica
            float haste = f2.Passo(Ruido(r), 0.5f) * (0.08f + 0.06f * Seno(11f, t))        // rosca arranhando
                        + Seno(700f + 60f * Seno(3f, t), t) * 0.04f;                       // vibração da haste
            // The clunk occupies the last 150 ms, measured from d so it stays at the end if the
            // duration changes.
            float fim = t > d - 0.15f ? Seno(70f, t - (d - 0.15f)) * Mathf.Exp(-(t - (d - 0.15f)) * 25f) * 0.6f : 0f;   // trancou: o peso encostando
            return (baixo + haste) * fade + fim;
        }; }

    // O RANGIDO: tom de 330 Hz com vibrato, em pulsos rápidos (forte/fraco),
    // sob um envelope que sobe e desce, com um pouco de chiado.
    private static Gerador Rangido() => (t, d, r) =>
    {
        float vibrato = Seno(7f, t) * 40f;
        // The tone gets 25 pulses per second, loud for the first 35% of each pulse.
        float pulso = (t * 25f) % 1f < 0.35f ? 1f : 0.4f;
        float env = Mathf.Sin(Mathf.PI * t / d);
        return Mathf.Sin(2 * Mathf.PI * (330f * t) + vibrato * 0.15f) * 0.3f * pulso * env + Ruido(r) * 0.03f * env;
    };

    // A TRAVA: tra-ca seca.
    private static Gerador Trava() => (t, d, r) =>
        (t < 0.008f ? Ruido(r) * 0.8f : 0f) + Seno(110, t) * Mathf.Exp(-t * 25f) * 0.8f + Seno(900, t) * Mathf.Exp(-t * 40f) * 0.2f;

    // A QUEDA: o vento fechando enquanto o mundo se torce.
    private static Gerador Queda() { var f = new Filtro();
        return (t, d, r) =>
        {
            float mais = Mathf.Lerp(0.5f, 0.03f, t / d);
            float env = Mathf.Clamp01(t / 0.1f) * Mathf.Clamp01((d - t) / 0.15f);
            return f.Passo(Ruido(r), mais) * env * 0.9f;
        }; }

    // O PULO da gravidade baixa: queda suave de tom + baforada de propulsor.
    private static Gerador Salto() { var f = new Filtro(); float fase = 0;
        return (t, d, r) =>
        {
            float f0 = Mathf.Lerp(75, 38, t / d);
            fase += 2 * Mathf.PI * f0 / Hz;
            return Mathf.Sin(fase) * Mathf.Exp(-t * 9f) * 0.8f
                 + f.Passo(Ruido(r), Mathf.Lerp(0.05f, 0.4f, t / d)) * Mathf.Sin(Mathf.PI * t / d) * 0.5f;
        }; }

    // O POUSO: pancada grave.
    private static Gerador Pouso() => (t, d, r) =>
        Seno(80, t) * Mathf.Exp(-t * 30f) * 0.7f + Ruido(r) * Mathf.Exp(-t * 80f) * 0.2f;

    // A ALAVANCA / comando de desligar: rangido de puxada + o CLUNK que dispara.
    private static Gerador Alavanca() { var ra = Rangido();
        return (t, d, r) =>
        {
            // The creak is driven with a fixed 0.45 s duration so its envelope closes just as the
            // clunk starts.
            float puxada = t < 0.45f ? ra(t, 0.45f, r) * 0.8f : 0;
            if (t >= 0.45f)
            {
                float c = t - 0.45f;
                puxada += (c < 0.01f ? Ruido(r) * 0.8f : 0f) + Seno(95, c) * Mathf.Exp(-c * 18f) * 0.9f;
            }
            return puxada;
        }; }

    // O GERADOR: turbina pesada em duas faixas.
    private static Gerador GeradorLiga() { float f1 = 0, f2 = 0;
        return (t, d, r) =>
        {
            // The sweep reaches its target at 80% of the duration and holds there during the fade.
            float tar = Mathf.Clamp01(t / (d * 0.8f));
            f1 += 2 * Mathf.PI * Mathf.Lerp(40, 120, tar) / Hz;
            f2 += 2 * Mathf.PI * Mathf.Lerp(300, 950, tar) / Hz;
            float fade = Mathf.Clamp01(t / 0.1f) * Mathf.Clamp01((d - t) / 0.25f);
            return ((Mathf.Sin(f1) + 0.5f * Mathf.Sin(2 * f1) + 0.25f * Mathf.Sin(3 * f1)) * 0.35f
                    + Mathf.Sin(f2) * 0.08f * tar) * fade;
        }; }

    // PLUGUE: encaixe + chiado de energia.
    private static Gerador Plugue() { var ch = Choque();
        return (t, d, r) =>
            (t < 0.008f ? Ruido(r) * 0.8f : 0f) + Seno(160, t) * Mathf.Exp(-t * 30f) * 0.6f
            + (t > 0.05f ? ch(t - 0.05f, d - 0.05f, r) * 0.6f : 0f);
    }

    // PARABÉNS: arpejo de harpa (4 notas, caudinha).
    private static Gerador Ganhou() { float[] notas = { 523.25f, 659.25f, 783.99f, 1046.5f };
        return (t, d, r) =>
        {
            float s = 0;
            for (int i = 0; i < notas.Length; i++)
            {
                // Notes start 110 ms apart, so the last one enters at 0.33 s of the 1.0 s clip.
                float tt = t - i * 0.11f;
                if (tt < 0) continue;
                s += (Seno(notas[i], tt) + 0.35f * Seno(notas[i] * 2, tt) + 0.12f * Seno(notas[i] * 3, tt)) * Mathf.Exp(-tt * 4.5f);
            }
            return s * 0.3f;
        }; }

    // APAGOU: tom despencando, com bzzz ruim.
    private static Gerador Apagou() { float fase = 0;
        return (t, d, r) =>
        {
            // The 0.6 exponent makes the drop faster early on. At half the duration the tone is
            // already near 271 Hz.
            float f0 = Mathf.Lerp(700, 50, Mathf.Pow(t / d, 0.6f));
            fase += 2 * Mathf.PI * f0 / Hz;
            return (Mathf.Sin(fase) + 0.4f * Mathf.Sign(Mathf.Sin(fase))) * 0.3f * Mathf.Clamp01((d - t) / 0.2f);
        }; }

    // 24 sons, cada um com duas variantes.
    private static readonly (string nome, float dur, Func<Gerador> g)[] Lista = {
        ("tiro", 0.24f, Tiro), ("zunido", 0.28f, Zunido), ("batida", 0.2f, Batida),
        ("agarra", 0.22f, Agarra), ("recolhe", 0.30f, Recolhe), ("encaixe", 0.14f, Encaixe),
        ("cabo", 0.5f, CaboLaco), ("scanner", 0.4f, ScannerLaco), ("sucesso", 0.6f, Sucesso),
        ("choque", 0.55f, Choque), ("zumbido", 0.5f, ZumbidoLaco), ("liga", 0.9f, Liga),
        ("falha", 0.35f, Falha), ("portao", 0.95f, Portao), ("rangido", 0.5f, Rangido),
        ("trava", 0.18f, Trava), ("queda", 0.8f, Queda), ("salto", 0.4f, Salto),
        ("pouso", 0.14f, Pouso), ("alavanca", 0.75f, Alavanca), ("gerador", 1.6f, GeradorLiga),
        ("plugue", 0.45f, Plugue), ("ganhou", 1.0f, Ganhou), ("apagou", 1.1f, Apagou),
    };
    /// <summary>
    /// The background task fills this queue and only the game thread drains it, because AudioClips
    /// are created on the game thread.
    /// </summary>
    private static readonly ConcurrentQueue<(int i, int v, float[] d)> _feitos = new();
    private static readonly Dictionary<string, AudioClip[]> _meio = new(); // juntando as duas variantes
    public static int Tocados;
    public static string Ultimo = "";

    // Os laços que estão tocando, por nome.
    private static readonly Dictionary<string, AudioSource> _lacos = new();

    /// <summary>Na 1ª chamada, começa a calcular todas as variantes numa linha separada; a cada chamada, cria no máximo 2 clipes prontos. Pode ser chamado todo Update.</summary>
    public static void Aquecer()
    {
        if (_falhou) return;
        if (!_linhaComecou)
        {
            // The flag is set before Task.Run so the computation starts only once.
            _linhaComecou = true;
            var t0 = DateTime.UtcNow;
            Task.Run(() =>
            {
                // Seeds are 11 + i*2 + v. For example, tiro gets 11 and 12 and zunido gets 13 and
                // 14. Reordering Lista therefore changes every sound after the moved entry. If the
                // task throws, the remaining sounds are built on demand by Pronto.
                try
                {
                    for (int i = 0; i < Lista.Length; i++)
                        for (int v = 0; v < 2; v++)
                            _feitos.Enqueue((i, v, Gerar(Lista[i].dur, Lista[i].g(), 11 + i * 2 + v)));
                    _msGastos = (DateTime.UtcNow - t0).TotalMilliseconds;
                }
                catch { }
            });
        }
        for (int b = 0; b < 2; b++)   // no máximo 2 insersões (clipe grande) por frame
        {
            if (!_feitos.TryDequeue(out var f)) break;
            string nome = Lista[f.i].nome;
            // When Fazer has already built this sound synchronously, the queued variant is
            // discarded, though it still uses one of the frame's two slots.
            if (_clipes.ContainsKey(nome)) continue;  // já caiu o pacote montado
            try
            {
                if (!_meio.TryGetValue(nome, out var pm)) { pm = new AudioClip[2]; _meio[nome] = pm; }
                pm[f.v] = Criar(nome + f.v, f.d);
                // The pair is published only when both variants exist, and _criados counts
                // complete pairs, not clips.
                if (pm[0] != null && pm[1] != null) { _clipes[nome] = pm; _meio.Remove(nome); _criados++; }       // em par: o 1º Tocar pega
                if (_criados == Lista.Length)
                    Plugin.Registro.LogInfo($"[fp] garra: {_clipes.Count} sons sintetizados (contas em {_msGastos:0} ms numa linha separada)");
            }
            catch (Exception e)
            {
                // Any clip creation error disables all sound.
                _falhou = true;
                Plugin.Registro.LogWarning($"[fp] garra: sons falharam (sigo sem): {e.Message}");
                break;
            }
        }
    }

    /// <summary>Monta na hora, na linha do jogo, as duas variantes de um som que ainda não está pronto.</summary>
    private static void Fazer(int i)
    {
        var (nome, dur, g) = Lista[i];
        if (_clipes.ContainsKey(nome)) return;
        try
        {
            var par = new AudioClip[2];
            for (int v = 0; v < 2; v++)
                par[v] = Criar(nome + v, Gerar(dur, g(), 11 + i * 2 + v));  // semente fixa: o som não pisca entre as voltas
            _clipes[nome] = par;
            // Any half-built pair is dropped, and late queue items for this name are skipped by
            // the ContainsKey check.
            _meio.Remove(nome);
            _criados++;
        }
        catch (Exception e)
        {
            _falhou = true;
            Plugin.Registro.LogWarning($"[fp] garra: sons falharam (sigo sem): {e.Message}");
        }
    }

    private static bool Preparar() => !_falhou;
    private static bool Pronto(string nome, out AudioClip[] arr)
    {
        if (_clipes.TryGetValue(nome, out arr)) return true;
        // An unknown name finds no entry, so nothing is built and the caller gets false.
        for (int i = 0; i < Lista.Length; i++)
            if (Lista[i].nome == nome) { Fazer(i); break; }
        return _clipes.TryGetValue(nome, out arr);
    }

    public static void Tocar(string nome, float volume = 0.8f, float tom = 1f)
    {
        if (!Preparar()) return;
        try
        {
            if (!Pronto(nome, out var arr)) return;
            // A missing key leaves v at 0, so the first play uses variant 0 and later plays
            // alternate between 0 and 1.
            _vez.TryGetValue(nome, out int v);
            _vez[nome] = v + 1;               // alterna as variantes a cada toque
            var clip = arr[v % arr.Length];
            var sm = SoundManager.Instance;
            if (sm == null) return;
            var s = sm.PlaySound(clip, false, volume, sm.SfxChannel);
            // The pitch varies by ±4% around tom, from 0.96 to 1.04 times.
            if (s != null) s.pitch = tom * (0.96f + (float)_r.NextDouble() * 0.08f);
            Tocados++; Ultimo = nome;
        }
        catch { }
    }

    /// <summary>Som enquanto dura o estado (o cabo tensionado, o zumbido do globo que passou).</summary>
    public static void Laco(string nome, bool ligado, float volume = 0.5f, float tom = 1f)
    {
        if (!Preparar()) return;
        try
        {
            // Turning off a loop that never started returns before anything is built.
            if (!ligado && !_lacos.ContainsKey(nome)) return;

            // Pronto() monta o som na hora, se ainda não estiver pronto.
            if (!Pronto(nome, out var arr)) return;
            // A tracked source that became null counts as not playing, so the loop is restarted.
            bool tocando = _lacos.TryGetValue(nome, out var atual) && atual != null;
            var sm = SoundManager.Instance;
            if (sm == null) return;
            if (ligado && !tocando)
            {
                // Loops always use variant 0, which is what lets StopSound find them by clip.
                atual = sm.PlaySound(arr[0], true, volume, sm.SfxChannel);
                _lacos[nome] = atual;
                Tocados++; Ultimo = nome + "(laço)";
            }
            else if (!ligado && tocando)
            {
                // The sound is stopped by clip, not by the stored source.
                sm.StopSound(arr[0]);
                _lacos.Remove(nome);
            }
            // Pitch and volume are reapplied on every call while the loop is on, so callers can
            // modulate them each frame.
            if (ligado && atual != null) { atual.pitch = tom; atual.volume = volume; }
        }
        catch { }
    }

    /// <summary>Para TODOS os laços de uma vez.</summary>
    public static void PararLacos()
    {
        // The keys are copied first, because Laco removes entries from _lacos during the loop.
        foreach (var n in new List<string>(_lacos.Keys)) Laco(n, false);
    }

    /// <summary>OPERAÇÃO CONCLUÍDA: o som de tarefa concluída do próprio jogo
    /// (HudManager.TaskCompleteSound); sem ele, a síntese.</summary>
    public static void TarefaConcluida()
    {
        try
        {
            var hud = HudManager.Instance;
            if (hud != null && hud.TaskCompleteSound != null)
                SoundManager.Instance.PlaySound(hud.TaskCompleteSound, false, 1f, SoundManager.Instance.SfxChannel);
            else Tocar("sucesso", 0.8f);
        }
        catch { Tocar("sucesso", 0.8f); }
    }

    /// <summary>Porta abrindo: se alguma porta do mapa (PlainDoor) tem OpenSound, toca
    /// o dela com o nosso portão mais baixo por cima; senão, só o nosso portão.</summary>
    public static void PortaAbrindo()
    {
        try
        {
            var nave = ShipStatus.Instance;
            var portas = nave != null ? nave.AllDoors : null;
            if (portas != null)
                foreach (var p in portas)
                {
                    // AllDoors holds a base door type, and only PlainDoor exposes OpenSound.
                    var plain = p != null ? p.TryCast<PlainDoor>() : null;
                    if (plain != null && plain.OpenSound != null)
                    {
                        SoundManager.Instance.PlaySound(plain.OpenSound, false, 1f, SoundManager.Instance.SfxChannel);
                        // The quieter synthesized gate is layered over the first door sound found.
                        // After that, the method returns.
                        Tocar("portao", 0.5f);
                        return;
                    }
                }
        }
        catch { }
        // This is reached when no door sound was found or something threw, and it plays the
        // synthesized gate louder on its own.
        Tocar("portao", 0.9f);
    }
}
