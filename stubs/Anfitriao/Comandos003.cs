// Os comandos e o mundo do 003 no anfitrião de exemplo: o gerente de servidores do jogo (com as
// regiões de fábrica) no menu, a troca de região, e o cliente que entra numa sala pelo código ou
// sai dela (o jogo monta o saguão ou volta ao menu).
using System;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Anfitriao
{
    static class Comandos003
    {
        // As regiões que o jogo traz de fábrica.
        static readonly (string Nome, string Url)[] Regioes =
        {
            ("North America", "https://matchmaker.among.us"),
            ("Europe", "https://matchmaker-eu.among.us"),
            ("Asia", "https://matchmaker-as.among.us"),
        };

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Ligar()
        {
            Mundo.MontouMenu += () => Servidores();
            // O jogo entra na sala pedida por código: monta o saguão dela (o host é outro).
            AmongUsClient.AoEntrar += codigo =>
            {
                Mundo.Sala(4, codigo);
                Mundo.Cliente().HostId = 2;
            };
            AmongUsClient.AoSair += Mundo.Menu;
            Anfitriao.Detalhes.Add(c => c is ServerManager s
                ? $"regioes=[{string.Join(", ", s.AvailableRegions.Select(r => r.Name))}] atual={s.CurrentRegion?.Name ?? "-"}"
                : null);
        }

        /// <summary>O gerente de servidores vive entre as cenas, com as regiões de fábrica e a primeira escolhida.</summary>
        static ServerManager Servidores()
        {
            if (ServerManager.InstanceExists) return ServerManager.Instance;
            var go = new GameObject("ServerManager");
            UnityEngine.Object.DontDestroyOnLoad(go);
            var s = go.AddComponent<ServerManager>();
            foreach (var (nome, url) in Regioes)
                s.AddOrUpdateRegion(new StaticHttpRegionInfo(nome, StringNames.NoTranslation, url,
                    new Il2CppReferenceArray<ServerInfo>(new[] { new ServerInfo("http-1", url, 443, false) }), null));
            s.SetRegion(s.AvailableRegions[0]);
            return s;
        }

        [Comando("regiao", "NOME: escolhe a região do jogo (a lista aparece em mostrar ServerManager)")]
        static void Regiao(Anfitriao a, string arg)
        {
            var s = Servidores();
            var r = s.AvailableRegions.FirstOrDefault(x => string.Equals(x.Name, arg, StringComparison.OrdinalIgnoreCase))
                    ?? throw new ArgumentException($"não há região {arg}");
            s.SetRegion(r);
        }
    }
}
