// O que o anfitrião de exemplo mostra e faz para os braços do 001 (RaldeVel): no "mostrar", o estado dos
// braços de cada jogador (mão, pegada, força, corda) e, no pulso "RaldeVel", os resumos de diagnóstico que
// o próprio código tem (Interacoes, AgarrarAlvo, Corpos, Faca, Botoes, Desempenho). Comandos: mirar o
// mouse num ponto do mundo, um jogador sair da partida, tocar um botão do HUD, abrir e fechar o mapa do jogo (os botões do mouse são teclas: segurar Mouse0, soltar Mouse0).
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using RaldeVel.Jogo;
using UnityEngine;

namespace Anfitriao
{
    static class Comandos001Bracos
    {
        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        static string[] Args(string a) => a.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        static string N(float v) => v.ToString("0.00", CultureInfo.InvariantCulture);

        [ModuleInitializer]
        internal static void Ligar()
        {
            Anfitriao.Detalhes.Add(c => c is PlayerControl p ? Bracos(p) : null);
            Anfitriao.Detalhes.Add(c => c is PulsoBracos
                ? $"{Interacoes.Resumo()} | {AgarrarAlvo.Resumo()} | {Corpos.Resumo()} | faca: sacada={Faca.Sacada} kills={Faca.Kills} [{Faca.Ultimo}]"
                  + $" | bloqueios: kills={Bloqueios.KillsBloqueadas} dutos={Bloqueios.DutosBloqueados} | botões: {Botoes.Resumo()} | {Desempenho.Resumo()}"
                : null);
            // Os analógicos da tela de toque, em pixels (onde o dedo deve tocar).
            Anfitriao.Detalhes.Add(c => c is MeshRenderer r && r.name == "RaldeVel_hudCelular" ? Analogicos() : null);
        }

        static string Analogicos()
        {
            var e = HudCelular.Entrada;
            string A(RaldeVel.Nucleo.Analogico an) => $"({N(an.Centro.X)},{N(an.Centro.Y)}) r={N(an.Raio)}{(an.Arrastando ? " arrastando" : "")}";
            return $"analógicos E={A(e.E)} D={A(e.D)} A={A(e.A)}";
        }

        /// <summary>Os braços do jogador: por mão, onde está, se obedece, se fechou, o que segura; e a força.</summary>
        static string Bracos(PlayerControl p)
        {
            var b = RaldeVel.Jogo.Bracos.Todos.FirstOrDefault(x => x.Pc == p);
            if (b == null) return null;
            string Mao(RaldeVel.Nucleo.BracoFisica br) =>
                $"({N(br.Mao.X)},{N(br.Mao.Y)}){(br.Controlado ? " guiada" : "")}{(br.PegadaFechada ? " fechada" : "")}"
                + $"{(Interacoes.AgarrandoQuem(br) > 0 ? $" segura {Interacoes.AgarrandoQuem(br) - 1}" : "")}{(br.CordaMax > 0 ? $" corda={N(br.CordaMax)}" : "")}";
            return $"braços E={Mao(b.E)} D={Mao(b.D)} força={N(b.Forca.Valor)} tremor={N(b.Forca.Tremor)}";
        }

        /// <summary>O ponto do mundo na tela, pela câmera principal.</summary>
        static Vector3 NaTela(float x, float y) => Camera.main.WorldToScreenPoint(new Vector3(x, y, 0));

        [Comando("mirar", "X Y: põe o mouse sobre o ponto X Y do mundo")]
        static void Mirar(Anfitriao a, string arg)
        {
            var p = Args(arg);
            var t = NaTela(F(p[0]), F(p[1]));
            Motor.Entrada.Mouse = new Vector3(t.x, t.y, 0);
        }

        [Comando("sair", "ID: o jogador sai da partida (desconecta; o objeto dele some)")]
        static void Sair(Anfitriao a, string arg)
        {
            var p = PlayerControl.AllPlayerControls.First(j => j.PlayerId == byte.Parse(arg, CultureInfo.InvariantCulture));
            p.Data.Disconnected = true;
            PlayerControl.AllPlayerControls.Remove(p);
            UnityEngine.Object.Destroy(p.gameObject);
        }

        [Comando("botao", "NOME: toca o botão ativo do HUD com esse nome (o jogo chama o OnClick dele)")]
        static void Botao(Anfitriao a, string arg)
        {
            var b = UnityEngine.Object.FindObjectsOfType<PassiveButton>().FirstOrDefault(x => x.gameObject.activeInHierarchy && x.name == arg)
                    ?? throw new ArgumentException($"não há botão ativo {arg}");
            b.OnClick.Invoke();
        }

        [Comando("mapa", ": abre o mapa do jogo; de novo, fecha")]
        static void Mapa(Anfitriao a, string arg)
        {
            var m = UnityEngine.Object.FindObjectsOfType<MapBehaviour>().FirstOrDefault();
            if (m == null) { new GameObject("MapBehaviour").AddComponent<MapBehaviour>(); return; }
            m.gameObject.SetActive(!m.gameObject.activeSelf);
        }
    }
}
