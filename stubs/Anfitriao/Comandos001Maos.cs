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

        [Comando("editor-hud", "aberto|fechado [CHAVE:X:Y:ESCALA:OPACIDADE ...]: o que o editor de HUD publica (belreren.hud.editor, .layout)")]
        static void EditorHud(Anfitriao a, string arg)
        {
            var p = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            AppDomain.CurrentDomain.SetData("belreren.hud.editor", p.Length > 0 && p[0] == "aberto");
            AppDomain.CurrentDomain.SetData("belreren.hud.layout", p.Length > 1 ? p[1..] : null);
        }
    }
}
