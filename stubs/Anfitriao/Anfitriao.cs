// O anfitrião de exemplo: faz o papel do carregador (BepInEx) e do jogo. Carrega os plug-ins dos três
// assemblies, chama Load e roda quadros a partir de um roteiro de eventos, um por linha.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

namespace Anfitriao
{
    public sealed class Anfitriao
    {
        /// <summary>Os assemblies dos plug-ins, na ordem das pastas numeradas.</summary>
        public static readonly string[] Assemblies = { "RaldeVel", "JalveTro", "GarroTo.Servidor" };

        readonly TextWriter _saida;
        public readonly List<BasePlugin> Plugins = new();

        public Anfitriao(TextWriter saida) { _saida = saida; }

        /// <summary>O papel do carregador: acha cada BasePlugin com [BepInPlugin] e chama Load.</summary>
        public void Carregar(string pastaDoCarregador)
        {
            Paths.BepInExRootPath = Path.GetFullPath(pastaDoCarregador);
            Directory.CreateDirectory(Paths.ConfigPath);
            foreach (var nome in Assemblies)
            {
                Assembly asm;
                try { asm = Assembly.Load(nome); }
                catch (Exception e) { _saida.WriteLine($"[anfitrião] {nome}: não carregou ({e.Message})"); continue; }
                var tipos = asm.GetTypes().Where(t => typeof(BasePlugin).IsAssignableFrom(t) && !t.IsAbstract
                                                      && t.GetCustomAttribute<BepInPlugin>() != null).ToList();
                if (tipos.Count == 0) _saida.WriteLine($"[anfitrião] {nome}: nenhum plug-in");
                foreach (var t in tipos)
                {
                    var info = t.GetCustomAttribute<BepInPlugin>();
                    try
                    {
                        var p = (BasePlugin)Activator.CreateInstance(t, true);
                        Plugins.Add(p);
                        p.Load();
                        _saida.WriteLine($"[anfitrião] carregou {info.Name} {info.Version} ({nome})");
                    }
                    catch (Exception e)
                    {
                        _saida.WriteLine($"[anfitrião] {info.Name} ({nome}) falhou no Load: {(e as TargetInvocationException)?.InnerException ?? e}");
                    }
                }
            }
        }

        /// <summary>Um evento do roteiro. Devolve falso se o comando não existe.</summary>
        public bool Executar(string linha)
        {
            linha = linha.Trim();
            if (linha.Length == 0 || linha.StartsWith("#")) return true;
            var partes = linha.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            string arg = partes.Length > 1 ? partes[1].Trim() : "";
            switch (partes[0])
            {
                case "quadros":
                    Motor.Laco.Quadros(arg.Length > 0 ? int.Parse(arg, CultureInfo.InvariantCulture) : 1);
                    return true;
                case "mostrar":
                    Mostrar(arg);
                    return true;
                default:
                    _saida.WriteLine($"[anfitrião] comando desconhecido: {partes[0]}");
                    return false;
            }
        }

        /// <summary>Imprime a cena: cada objeto ativo, sua posição e seus componentes.</summary>
        public void Mostrar(string filtro)
        {
            _saida.WriteLine($"-- quadro {Time.frameCount}, {Time.time.ToString("0.00", CultureInfo.InvariantCulture)} s");
            foreach (var g in Motor.Laco.Objetos().Where(g => g.transform.parent == null)) Mostrar(g, filtro);
        }

        void Mostrar(GameObject g, string filtro)
        {
            if (!g.activeInHierarchy) return;
            var caminho = Motor.Laco.Caminho(g);
            if (filtro.Length == 0 || caminho.Contains(filtro, StringComparison.OrdinalIgnoreCase))
            {
                var comps = string.Join(", ", g.GetComponents<Component>().Where(c => c is not Transform).Select(c => c.GetType().Name));
                _saida.WriteLine($"{caminho}  pos={g.transform.position}  [{comps}]");
            }
            for (int i = 0; i < g.transform.childCount; i++) Mostrar(g.transform.GetChild(i).gameObject, filtro);
        }
    }

    public static class Programa
    {
        /// <summary>Anfitriao [roteiro] [--pasta DIR]: sem roteiro, lê os eventos da entrada padrão.</summary>
        public static int Main(string[] args)
        {
            string roteiro = null, pasta = Path.Combine(Environment.CurrentDirectory, "BepInEx");
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--pasta" && i + 1 < args.Length) pasta = args[++i];
                else roteiro = args[i];
            }
            var a = new Anfitriao(Console.Out);
            a.Carregar(pasta);
            var leitor = roteiro != null ? new StreamReader(roteiro) : Console.In;
            int ruins = 0;
            for (string linha; (linha = leitor.ReadLine()) != null;)
            {
                Console.WriteLine($"> {linha}");
                if (!a.Executar(linha)) ruins++;
            }
            return ruins == 0 && Motor.Laco.Erros == 0 ? 0 : 1;
        }
    }
}
