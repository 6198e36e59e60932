using System;
using System.IO;
using System.Linq;
using GarroTo.Servidor;
using Xunit;

namespace Testes;

/// <summary>
/// 002: o saguão em 3D pelo caminho do programa: um saguão da região do BELREREN BR cujo dono liga a
/// opção "fp" na aba da sala; o 003 publica a opção, o 002 a lê e entra em primeira pessoa no deck.
/// </summary>
[Collection("cena")]
public class Parte002SaguaoTestes : IClassFixture<ServidorNa443>
{
    [Fact]
    public void ComAOpcaoFpDaSalaOSaguaoViraODeck3D()
    {
        var saida = new StringWriter();
        Action<string> ouvir = l => { lock (saida) saida.WriteLine(l); };
        Parte002ToqueTestes.Sair();
        BepInEx.Logging.ManualLogSource.Linha += ouvir;
        var a = new Anfitriao.Anfitriao(saida);
        a.Carregar(Cena.PastaNova("parte002saguao-"));
        try
        {
            Parte002ToqueTestes.Rodar(a, "cena menu");
            EOSManager.Instance.ProductUserId = "saguao-fp";
            Parte002ToqueTestes.Rodar(a, "quadros 90", "regiao BelreRen BR", "sala 4 SGFPON", "esperar 8",
                "abrir configuracoes", "quadros 2", "clicar GameSettingMenu/BelreRenBrAba", "esperar 1");
            // Sem a opção, o saguão online fica em 2D mesmo numa pasta nova.
            Assert.DoesNotContain(Motor.Laco.Objetos(), g => g.name == "JalveTro_Saguao");
            var fp = Motor.Laco.Objetos().Where(g => g.activeInHierarchy && g.name.StartsWith("BelreRenBrLinha"))
                .First(g => g.GetComponentsInChildren<TMPro.TextMeshPro>().Any(t => t.text.StartsWith("Primeira pessoa ")));
            Parte002ToqueTestes.Rodar(a, $"clicar {fp.name}/Toggle", "esperar 1", "clicar BelreRenBrSoModPopup/OkayButton", "esperar 3",
                "mostrar JalveTro_Mundo/JalveTro_Saguao");
            Assert.Contains("[fp] sala do BELREREN BR: fp=on", saida.ToString());
            Assert.Contains("[fp] mundo 3D de Lobby(Clone)", saida.ToString());
            Assert.Contains("JalveTro_Mundo/JalveTro_Saguao/saguao  pos=", saida.ToString());
            // Fora do quadro do deck é o menu do saguão, em 2D.
            Parte002ToqueTestes.Rodar(a, "andar 0 5 0", "quadros 2");
            Assert.Contains("[fp] primeira pessoa pausada: menu do saguão (2D)", saida.ToString());
            // Na partida da sala o mapa entra no lugar do deck.
            Parte002ToqueTestes.Rodar(a, "partida skeld", "esperar 2");
            Assert.Contains("[fp] primeira pessoa ativa em skeldShip(Clone)", saida.ToString());
            Assert.DoesNotContain(Motor.Laco.Objetos(), g => g.name == "JalveTro_Saguao");
        }
        finally
        {
            BepInEx.Logging.ManualLogSource.Linha -= ouvir;
            SalaApi.TrocarChave(null);
            OpcoesDaSalaPublicas.Esquecer();
            Parte002ToqueTestes.Sair();
        }
    }
}

/// <summary>002: no celular, o toque numa seta da vista do duto leva ao duto vizinho.</summary>
[Collection("cena")]
public class Parte002ToqueTestes
{
    internal static void Sair()
    {
        Cena.TirarPulsos();
        var pp = Type.GetType("JalveTro.PrimeiraPessoa, JalveTro", true);
        pp.GetField("Yaw").SetValue(null, 0f);
        pp.GetField("Pitch").SetValue(null, 0f);
        Motor.Entrada.Toques.Clear();
        UnityEngine.Application.platform = UnityEngine.RuntimePlatform.WindowsPlayer;
    }

    internal static void Rodar(Anfitriao.Anfitriao a, params string[] linhas) => Cena.Rodar(a, linhas, eco: true);

    [Fact]
    public void NoCelularOToqueNaSetaDoDutoLevaAoVizinhoEOToqueLongeNao()
    {
        Sair();
        var saida = new StringWriter();
        Action<string> ouvir = l => { lock (saida) saida.WriteLine(l); };
        BepInEx.Logging.ManualLogSource.Linha += ouvir;
        // No celular o 001 tira do duto quem entra com a tampa fechada ([Ambiente] DutosFisicos): aqui, desligado.
        var a = new Anfitriao.Anfitriao(saida);
        a.Carregar(Cena.PastaNova("parte002toque-", RaldeVel.Jogo.Plugin.Id + ".cfg", "[Ambiente]\nDutosFisicos = false\n"));
        try
        {
            Rodar(a, "cena menu", "celular", "partida skeld 3", "quadros 30", "papel 0 Impostor", "duto 0", "quadros 40");
            Assert.Contains("[fp] aviso: No duto: toque numa seta pra ir", saida.ToString());
            // Longe das setas, o dedo só gira a vista.
            Rodar(a, "dedo 0 960 900", "tirar 0", "quadros 30");
            Assert.DoesNotContain("[fp] duto: 0 ->", saida.ToString());
            // Na seta da MedBay (à direita do centro), vai para o duto de lá.
            Rodar(a, "dedo 0 1176 540", "tirar 0", "quadros 30", "mostrar Jogador Voce");
            Assert.Contains("[fp] duto: 0 -> 1 [D] (foi)", saida.ToString());
            Assert.Contains("Jogador Voce  pos=(39.00, -2.00,", saida.ToString());
        }
        finally
        {
            BepInEx.Logging.ManualLogSource.Linha -= ouvir;
            Sair();
        }
    }
}
