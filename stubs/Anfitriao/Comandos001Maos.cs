// O que o anfitrião de exemplo faz a mais para as mãos do 001 (RaldeVel): mudar um ajuste do .cfg do 001
// com o jogo aberto (o que o jogador faria na tela de ajustes ou no arquivo), e o que o editor de HUD de
// outro pacote publica no AppDomain (aberto ou não, e onde o jogador pôs cada controle). No "mostrar", as
// cores do braço desenhado (a pele e a manga).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using UnityEngine;

namespace Anfitriao
{
    static class Comandos001Maos
    {
        [ModuleInitializer]
        internal static void Ligar()
        {
            Anfitriao.Detalhes.Add(c => c is MeshFilter f && f.name.StartsWith("RaldeVel_") && f.sharedMesh?.colors32 is { Length: > 0 } cs
                ? "cores=" + string.Join(",", cs.Select(x => $"{x.r:x2}{x.g:x2}{x.b:x2}").Distinct().Take(6))
                : null);
        }

        /// <summary>Os ajustes do 001: as entradas estáticas de Ajustes e das opções do anfitrião, e as das regras.</summary>
        static IEnumerable<ConfigEntryBase> Entradas()
        {
            var asm = typeof(RaldeVel.Jogo.Plugin).Assembly;
            foreach (var nome in new[] { "RaldeVel.Jogo.Ajustes", "RaldeVel.Jogo.OpcoesDoAnfitriao" })
                foreach (var f in asm.GetType(nome).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                {
                    var v = f.GetValue(null);
                    if (v is ConfigEntryBase e) yield return e;
                    else if (v is RaldeVel.Jogo.RegraDoMundo r && r.Cfg != null) yield return r.Cfg;
                }
        }

        [Comando("ajuste-bracos", "SECAO CHAVE VALOR: muda um ajuste do .cfg do 001 com o jogo aberto (como a tela de ajustes)")]
        static void Ajuste(Anfitriao a, string arg)
        {
            var p = arg.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            var e = Entradas().FirstOrDefault(x => x.Definition.Section == p[0] && x.Definition.Key == p[1])
                    ?? throw new ArgumentException($"o 001 não tem o ajuste [{p[0]}] {p[1]}");
            e.SetSerializedValue(p[2]);
            if (!string.Equals(e.GetSerializedValue(), p[2], StringComparison.OrdinalIgnoreCase)) throw new ArgumentException($"valor não aceito: {p[2]}");
        }

        static byte _seq;

        [Comando("estado-bracos", "ID BITS [ANGE ALCE ANGD ALCD]: chega pela rede o estado dos braços do jogador ID (BITS: ControlaE,PegadaD,Faca,FacaE...; ângulo em 1/256 de volta, alcance 0-255)")]
        static void EstadoBracos(Anfitriao a, string arg)
        {
            var p = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            byte id = byte.Parse(p[0], System.Globalization.CultureInfo.InvariantCulture);
            var bits = Enum.Parse<RaldeVel.Nucleo.Rede.BitsDoEstado>(p[1]);
            byte B(int i, byte padrao) => p.Length > i ? byte.Parse(p[i], System.Globalization.CultureInfo.InvariantCulture) : padrao;
            // O quadro de estado como o transporte o entrega: [1][Jogador][Seq][Bits][AngE][AlcE][AngD][AlcD].
            var quadro = new byte[] { 1, id, ++_seq, (byte)bits, B(2, 128), B(3, 100), B(4, 0), B(5, 100) };
            // Fora de uma sala online a rede dos braços está desligada: o anfitrião faz o papel dela.
            bool fingia = RaldeVel.Jogo.RedeBracos.FingirRecebida;
            RaldeVel.Jogo.RedeBracos.FingirRecebida = true;
            try { RaldeVel.Jogo.RedeBracos.ReceberDe(id, quadro, quadro.Length); }
            finally { RaldeVel.Jogo.RedeBracos.FingirRecebida = fingia; }
        }

        [Comando("editor-hud", "aberto|fechado [CHAVE:X:Y:ESCALA:OPACIDADE ...]: o que o editor de HUD publica (belreren.hud.editor, .layout)")]
        static void EditorHud(Anfitriao a, string arg)
        {
            var p = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            AppDomain.CurrentDomain.SetData("belreren.hud.editor", p.Length > 0 && p[0] == "aberto");
            AppDomain.CurrentDomain.SetData("belreren.hud.layout", p.Length > 1 ? p[1..] : null);
        }
    }
}
