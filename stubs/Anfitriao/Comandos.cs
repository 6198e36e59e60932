// Os comandos do roteiro do anfitrião de exemplo: quadros, cena, estado do jogo e entrada.
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Anfitriao
{
    static class Comandos
    {
        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        static string[] Args(string a) => a.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        [Comando("quadros", "N: roda N quadros de 1/60 s")]
        static void Quadros(Anfitriao a, string arg) => Motor.Laco.Quadros(arg.Length > 0 ? int.Parse(arg, CultureInfo.InvariantCulture) : 1);

        [Comando("mostrar", "[FILTRO]: imprime a cena")]
        static void Mostrar(Anfitriao a, string arg) => a.Mostrar(arg);

        [Comando("cena", "NOME: menu (MainMenu) ou outra cena vazia")]
        static void Cena(Anfitriao a, string arg)
        {
            if (arg is "menu" or "MainMenu") Mundo.Menu();
            else UnityEngine.SceneManagement.SceneManager.LoadScene(arg);
        }

        [Comando("sala", "N [CODIGO]: hospeda um saguão online com N jogadores")]
        static void Sala(Anfitriao a, string arg)
        {
            var p = Args(arg);
            Mundo.Sala(p.Length > 0 ? int.Parse(p[0], CultureInfo.InvariantCulture) : 1,
                       p.Length > 1 ? InnerNet.GameCode.GameNameToInt(p[1]) : InnerNet.GameCode.GameNameToInt("ABCDEF"));
        }

        [Comando("partida", "MAPA [N]: começa a partida do saguão, ou um jogo livre com N jogadores")]
        static void Partida(Anfitriao a, string arg)
        {
            var p = Args(arg);
            Mundo.Partida(p.Length > 0 ? p[0] : "skeld", p.Length > 1 ? int.Parse(p[1], CultureInfo.InvariantCulture) : 1);
        }

        [Comando("papel", "ID PAPEL: Crewmate, Impostor, Engineer, ...")]
        static void Papel(Anfitriao a, string arg)
        {
            var p = Args(arg);
            Mundo.DarPapel(Jogador(p[0]), Enum.Parse<RoleTypes>(p[1], true));
        }

        [Comando("andar", "ID X Y: põe o jogador no ponto")]
        static void Andar(Anfitriao a, string arg)
        {
            var p = Args(arg);
            Jogador(p[0]).NetTransform.SnapTo(new Vector2(F(p[1]), F(p[2])));
        }

        static PlayerControl Jogador(string id)
            => PlayerControl.AllPlayerControls.FirstOrDefault(j => j.PlayerId == byte.Parse(id, CultureInfo.InvariantCulture))
               ?? throw new ArgumentException($"não há jogador {id}");

        static KeyCode Tecla(string k) => Enum.Parse<KeyCode>(k, true);

        [Comando("tecla", "K: aperta e solta a tecla (KeyCode)")]
        static void TeclaCmd(Anfitriao a, string arg) => Motor.Entrada.Tocar(Tecla(arg));

        [Comando("segurar", "K: segura a tecla")]
        static void Segurar(Anfitriao a, string arg) => Motor.Entrada.Segurar(Tecla(arg));

        [Comando("soltar", "K: solta a tecla")]
        static void Soltar(Anfitriao a, string arg) => Motor.Entrada.Soltar(Tecla(arg));

        [Comando("mouse", "X Y: posição do mouse na tela, em pixels")]
        static void Mouse(Anfitriao a, string arg)
        {
            var p = Args(arg);
            Motor.Entrada.Mouse = new Vector3(F(p[0]), F(p[1]), 0);
        }

        [Comando("clique", "N: aperta e solta o botão N do mouse")]
        static void Clique(Anfitriao a, string arg) => Motor.Entrada.Tocar(KeyCode.Mouse0 + (arg.Length > 0 ? int.Parse(arg, CultureInfo.InvariantCulture) : 0));

        [Comando("ajuda", ": lista os comandos")]
        static void Ajuda(Anfitriao a, string arg)
        {
            foreach (var (nome, m) in Anfitriao.Comandos.OrderBy(p => p.Key))
                a.Saida.WriteLine($"{nome} {m.GetCustomAttributes(typeof(ComandoAttribute), false).Cast<ComandoAttribute>().First().Ajuda}");
        }
    }
}
