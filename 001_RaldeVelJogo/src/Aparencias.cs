using System;
using System.Collections.Generic;
using RaldeVel.Nucleo;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using InnerNet;
using UnityEngine;

namespace RaldeVel.Jogo;

// A aparência do braço de cada jogador: a minha sai dos meus ajustes, a dos outros chega pela
// rede e só vale enquanto quem mandou for o dono do boneco.
internal static partial class Aparencias
{
    private sealed class Ficha
    {
        public int Cliente;          // o OwnerId de quem mandou: quem escreveu aquela cor é quem manda
        public Aparencia A;
        public float Em;            // quando chegou pela última vez
    }

    // O que cada um vestia no último quadro.
    private sealed class Roupa
    {
        public int Cor;
        public string Skin;
        public string Chapeu;
    }

    private static nint _nave;
    private static float _prox;
    private static float _proxMandar;
    private static nint _naveMandada;
    private static bool _devendo;

    private static readonly Dictionary<byte, Ficha> _outros = new Dictionary<byte, Ficha>();
    private static readonly Dictionary<byte, Roupa> _roupas = new Dictionary<byte, Roupa>();
    private static int _sala = int.MinValue;
    private static int _mandada = -1;            // o que eu mandei por último
    private static int _salaMandada = int.MinValue;
    private static readonly HashSet<int> _vistos = new HashSet<int>();

    public static int Mandadas, Recebidas, Freadas;
    public static string Ultimo = "";

    // O que eu quero que todo mundo veja, tirado dos meus ajustes.
    public static Aparencia Minha
    {
        get
        {
            try
            {
                string est = Ajustes.EstiloDoBraco.Value;
                // Every field is clamped before Valida. Manga 40, for example, is sent as 31.
                var a = new Aparencia
                {
                    Manga = (byte)Mathf.Clamp(Ajustes.CorDaManga.Value, 0, 31),
                    Estilo = est == "A" ? (byte)0 : est == "B" ? (byte)1 : (byte)2,   // algo que não for A nem B fica com o C
                    Luva = (byte)Mathf.Clamp(Ajustes.Luva.Value, 0, 5),
                    Mao = Aparencia.DoPorCento(Ajustes.TamanhoDaMao.Value, 80, 130),
                    Grossura = Aparencia.DoPorCento(Ajustes.GrossuraDoBraco.Value, 80, 120),
                    Contorno = (byte)Mathf.Clamp(Ajustes.ContornoDoBraco.Value, 0, 3),
                };
                return a.Valida();
            }
            catch
            {
                // Any failure while reading the settings gives the default look instead of
                // reaching the drawing code.
                return Aparencia.Padrao;
            }
        }
    }

    // O que essa pessoa manda desenhar. Sem nada guardado, ou quando quem mandou não é o dono
    // do boneco, fica o padrão.
    internal static Aparencia De(PlayerControl pc)
    {
        try
        {
            int id = DonoDaRoupa(pc);               // de quem é a roupa que está no boneco agora
            if (id < 0) return Aparencia.Padrao;
            var eu = PlayerControl.LocalPlayer;
            // Entries from the replay carry int.MinValue as their client, so they have to be
            // accepted here, before the owner test below.
            if (eu != null && id == eu.PlayerId && !(_doReplay.Contains((byte)id) && TocarReplay.Ativo)) return Minha;   // a minha roupa eu conheço de verdade: não preciso da mensagem

            // No message has arrived for this id yet.
            if (!_outros.TryGetValue((byte)id, out var f)) return Aparencia.Padrao;

            // Num replay vale o que veio gravado.
            if (_doReplay.Contains((byte)id) && TocarReplay.Ativo) return f.A;

            // Só vale se quem mandou a aparência for o cliente que é dono desse boneco agora.
            foreach (var p in PlayerControl.AllPlayerControls)
                if (p != null && p.PlayerId == id)
                    return p.OwnerId == f.Cliente ? f.A : Aparencia.Padrao;
            // The id is stored but no live figure has it.
            return Aparencia.Padrao;
        }
        catch { return Aparencia.Padrao; }
    }

    // A paleta que o jogo dá para as cores numeradas, pelo número que o guarda-roupa mostra.
    private static bool DaPaleta(int i, out Color32 cor, out Color32 sombra)
    {
        // The outs are set first so every failure path returns default colours.
        cor = sombra = default;
        try
        {
            var cores = Palette.PlayerColors;
            var sombras = Palette.ShadowColors;
            if (cores == null || i < 0 || i >= cores.Length) return false;
            // Alpha is forced to 255 so the arm is opaque whatever the palette stores.
            cor = cores[i]; cor.a = 255;
            if (sombras != null && i < sombras.Length) { sombra = sombras[i]; sombra.a = 255; }
            else sombra = Manga.Escura(cor, 0.7f);
            return true;
        }
        catch { return false; }
    }

    // Quantas cores o jogo tem (no máximo 30; 18 se não der para ler a paleta).
    public static int CoresDoJogo
    {
        get
        {
            // The cap of 30 matches the codes: Manga is clamped to 31 and minus 2 gives palette
            // indices 0 to 29.
            try { var c = Palette.PlayerColors; return c != null ? Math.Min(c.Length, 30) : 18; }
            catch { return 18; }
        }
    }

    // O braço fica da cor do boneco.
    public static void CorDoBraco(in Aparencia a, Color32 boneco, Color32 sombraDoBoneco, bool temManga, Color32 manga, Color32 mangaSombra, out Color32 cor, out Color32 sombra)
    {
        cor = boneco;
        sombra = sombraDoBoneco;
    }

    // A manga pedida: 1 é sem manga, 2 em diante é uma cor da paleta; o resto deixa como veio.
    public static void MangaDe(in Aparencia a, ref bool tem, ref Color32 cor, ref Color32 sombra)
    {
        // Manga 0, or a palette index out of range, leaves the sleeve exactly as the caller passed
        // it.
        if (a.Manga == 1) { tem = false; return; }
        if (a.Manga >= 2 && DaPaleta(a.Manga - 2, out var pal, out var palSombra))
        {
            tem = true;
            cor = pal;
            sombra = palSombra;
        }
    }

    // As cores do braço, da manga, do contorno e da luva, prontas para pintar.
    public static CoresDoBraco Cores(in Aparencia a, Color32 boneco, Color32 sombraDoBoneco, bool temManga, Color32 manga, Color32 mangaSombra)
    {
        CorDoBraco(in a, boneco, sombraDoBoneco, temManga, manga, mangaSombra, out var cor, out var sombra);
        // Every part starts in the body colours, and the blocks below override them.
        var c = CoresDoBraco.Iguais(cor, sombra);
        if (temManga) { c.Manga = manga; c.MangaSombra = mangaSombra; }
        if (a.Contorno == 3)   // contorno escuro
        {
            c.Contorno = Manga.Escura(cor, 0.36f);
            c.Contorno.a = 255;
        }
        if (!a.TemLuva) return c;
        // A cor da luva: 1 é a do boneco, 2 em diante uma da paleta, senão branca.
        Color32 cL;
        // CorLuva 0, or an index past the palette, gives white.
        if (a.CorLuva == 1) cL = boneco;
        else if (a.CorLuva >= 2 && DaPaleta(a.CorLuva - 2, out var palL, out _)) cL = palL;
        else cL = _branco;
        cL.a = 255;
        var sL = Manga.Escura(cL, 0.76f);
        // Types 1 and 3 paint the fingers and the palm. Types 2 and 4 paint only the palm, so the
        // fingers keep the arm colour. Other values change nothing here.
        switch (a.Luva)
        {
            case 1: c.Dedo = c.Mao = cL; c.MaoSombra = sL; c.PunhoDaLuva = Manga.Escura(cL, 0.9f); break;
            case 3: c.Dedo = c.Mao = cL; c.MaoSombra = sL; c.PunhoDaLuva = Manga.Escura(cL, 0.86f); break;
            case 2: c.Mao = cL; c.MaoSombra = sL; c.PunhoDaLuva = Manga.Escura(cL, 0.8f); break;
            case 4: c.Mao = cL; c.MaoSombra = sL; c.PunhoDaLuva = Manga.Escura(cL, 0.82f); break;
            case 5: c.PunhoDaLuva = Manga.Escura(cL, 0.7f); break;   // só a pulseira: o resto fica do braço
        }
        c.PunhoDaLuva.a = 255; c.MaoSombra.a = 255;
        return c;
    }

    public static void Medidas(in Aparencia a, out float ombro, out float punho, out float mao, out float contorno)
    {
        bool reto = a.Estilo != 0;
        float g = a.FatorGrossura;
        // Styles B and C taper from 1.14g at the shoulder to 0.90g at the wrist, and A is even.
        // With g = 1.1 that is 1.254 and 0.99.
        ombro = (reto ? 1.14f : 1.00f) * g;
        punho = (reto ? 0.90f : 1.00f) * g;
        mao = a.FatorMao;
        contorno = a.FatorContorno;
    }

    // Chegou a aparência de uma pessoa: guarda junto com o cliente dono do boneco. Se o mesmo
    // cliente mandou de novo em menos de meio segundo, ignora.
    internal static void Receber(byte id, short a, short b)
    {
        int cliente = int.MinValue;
        try
        {
            foreach (var p in PlayerControl.AllPlayerControls)
                if (p != null && p.PlayerId == id) { cliente = p.OwnerId; break; }
        }
        catch { }
        // No live figure has this id, so the message is dropped and no entry is made.
        if (cliente == int.MinValue) return;
        var agora = UnityEngine.Time.unscaledTime;
        // The half-second throttle only applies to the same client. A message from a new owner of
        // that figure is stored at once. With the same client, messages at 10.0 s and 10.3 s count
        // the second in Freadas, and one at 10.5 s is stored.
        if (_outros.TryGetValue(id, out var antes) && antes.Cliente == cliente && agora - antes.Em < 0.5f)
        {
            Freadas++;
            return;
        }
        if (antes == null) _outros[id] = antes = new Ficha();
        antes.Cliente = cliente;
        antes.Em = agora;
        antes.A = Aparencia.DoCodigo(Aparencia.Desempacotar(a, b));
        Recebidas++;
        Ultimo = "a de " + id + ": " + antes.A.Codigo();
    }

    // A aparência de um boneco num replay (ver TocarReplay): entra como as outras, mas sem
    // cliente dono (int.MinValue) e marcada como do replay, para que De aceite enquanto o
    // replay toca.
    internal static void ReceberDoReplay(byte id, short a, short b)
    {
        // Replay entries skip the throttle, and every call overwrites.
        if (!_outros.TryGetValue(id, out var f)) _outros[id] = f = new Ficha();
        f.Cliente = int.MinValue;       // sem dono: só vale no replay
        f.Em = UnityEngine.Time.unscaledTime;
        f.A = Aparencia.DoCodigo(Aparencia.Desempacotar(a, b));
        _doReplay.Add(id);
        Recebidas++;
        Ultimo = "replay: a do boneco " + id + ": " + f.A.Codigo();
    }

    // Esquece as anotações do replay no fim dele: um boneco com o mesmo PlayerId (numeração
    // nova do jogo seguinte) não pode herdar a cor de quem os dados pertenciam.
    private static readonly HashSet<byte> _doReplay = new HashSet<byte>();
    internal static void EsquecerDoReplay()
    {
        // This removes the whole entry for each id. Until a new message arrives for that figure,
        // it draws the default look.
        foreach (var id in _doReplay) _outros.Remove(id);
        _doReplay.Clear();
    }

    public static string Resumo()
    {
        string s = "aparencia: minha=" + Minha.Codigo() + " mandadas=" + Mandadas + " recebidas=" + Recebidas + " freadas=" + Freadas + " ultimo=[" + Ultimo + "]";
        foreach (var kv in _outros) s += " " + kv.Key + "=" + kv.Value.A.Codigo();
        return s;
    }

    private static readonly Color32 _branco = new Color32(240, 241, 246, 255);   // a luva sem cor escolhida
}
