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
            // Os assemblies entram todos antes do primeiro Load: quem procura outro plug-in por reflexão no
            // Load (o 001 procura o 003 uma vez por processo) o acha, seja qual for a ordem.
            var carregados = new Dictionary<string, Assembly>();
            foreach (var nome in Assemblies)
            {
                try { carregados[nome] = Assembly.Load(nome); }
                catch (Exception e) { _saida.WriteLine($"[anfitrião] {nome}: não carregou ({e.Message})"); }
            }
            foreach (var nome in Assemblies)
            {
                if (!carregados.TryGetValue(nome, out var asm)) continue;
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

        /// <summary>Um evento do roteiro. Devolve falso se o comando não existe ou falhou.</summary>
        public bool Executar(string linha)
        {
            linha = linha.Trim();
            if (linha.Length == 0 || linha.StartsWith("#")) return true;
            var partes = linha.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            string arg = partes.Length > 1 ? partes[1].Trim() : "";
            if (!Comandos.TryGetValue(partes[0], out var m))
            {
                _saida.WriteLine($"[anfitrião] comando desconhecido: {partes[0]}");
                return false;
            }
            try { m.Invoke(null, new object[] { this, arg }); return true; }
            catch (TargetInvocationException e)
            {
                _saida.WriteLine($"[anfitrião] {partes[0]}: {e.InnerException?.Message}");
                return false;
            }
        }

        /// <summary>Os comandos: métodos estáticos (Anfitriao, string) marcados com [Comando].</summary>
        public static readonly Dictionary<string, MethodInfo> Comandos = typeof(Anfitriao).Assembly.GetTypes()
            .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            .Where(m => m.GetCustomAttribute<ComandoAttribute>() != null)
            .ToDictionary(m => m.GetCustomAttribute<ComandoAttribute>().Nome);

        public TextWriter Saida => _saida;

        /// <summary>O que "mostrar" imprime de cada componente além do nome (cada parte acrescenta o seu).</summary>
        public static readonly List<Func<Component, string>> Detalhes = new()
        {
            c => c is TMPro.TMP_Text t ? $"texto=\"{t.TextoVisivel.Replace("\n", "\\n")}\"" : null,
            c => c is SpriteRenderer r && r.sprite != null ? $"sprite={r.size.x:0.##}x{r.size.y:0.##}{(r.enabled ? "" : " (desligado)")}" : null,
            c => c is PlayerControl p ? $"jogador {p.PlayerId}{(p == PlayerControl.LocalPlayer ? " (eu)" : "")}{(p.Data != null && p.Data.IsDead ? " morto" : "")}{(p.inVent ? " no duto" : "")}" : null,
        };

        /// <summary>Imprime a cena: cada objeto ativo, sua posição, seus componentes e o estado deles.</summary>
        public void Mostrar(string filtro)
        {
            _saida.WriteLine($"-- quadro {Time.frameCount}, {Time.time.ToString("0.00", CultureInfo.InvariantCulture)} s, cena {UnityEngine.SceneManagement.SceneManager.GetActiveScene().name}");
            foreach (var g in Motor.Laco.Objetos().Where(g => g.transform.parent == null)) Mostrar(g, filtro);
        }

        void Mostrar(GameObject g, string filtro)
        {
            if (!g.activeInHierarchy) return;
            var caminho = Motor.Laco.Caminho(g);
            if (filtro.Length == 0 || caminho.Contains(filtro, StringComparison.OrdinalIgnoreCase))
            {
                var comps = g.GetComponents<Component>().Where(c => c is not Transform)
                    .Select(c => string.Join(" ", new[] { c.GetType().Name }.Concat(Detalhes.Select(d => d(c)).Where(x => x != null))));
                _saida.WriteLine(string.Create(CultureInfo.InvariantCulture, $"{caminho}  pos={g.transform.position}  [{string.Join(", ", comps)}]"));
            }
            for (int i = 0; i < g.transform.childCount; i++) Mostrar(g.transform.GetChild(i).gameObject, filtro);
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ComandoAttribute : Attribute
    {
        public ComandoAttribute(string nome, string ajuda) { Nome = nome; Ajuda = ajuda; }
        public string Nome { get; }
        public string Ajuda { get; }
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
            var a = new Anfitriao(System.Console.Out);
            a.Carregar(pasta);
            var leitor = roteiro != null ? new StreamReader(roteiro) : System.Console.In;
            int ruins = 0;
            for (string linha; (linha = leitor.ReadLine()) != null;)
            {
                System.Console.WriteLine($"> {linha}");
                if (!a.Executar(linha)) ruins++;
            }
            return ruins == 0 && Motor.Laco.Erros == 0 ? 0 : 1;
        }
    }
}
