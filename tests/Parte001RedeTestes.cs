using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GarroTo.Servidor;
using RaldeVel.Jogo;
using RaldeVel.Nucleo;
using RaldeVel.Nucleo.Rede;
using Xunit;

namespace Testes;

/// <summary>
/// O 001 em rede pelo anfitrião, contra o serviço na 443: a ponte dos braços com a chave do 003, os
/// quadros de estado e de evento de ida e de volta (o outro jogador é um cliente que o anfitrião faz),
/// as regras do host e quem as segue, a aparência, o replay.
/// </summary>
[Collection("cena")]
public class Parte001RedeTestes : IClassFixture<ServidorNa443>
{
    static Anfitriao.Anfitriao Carregar(StringWriter saida)
    {
        foreach (var g in Motor.Laco.Objetos().Where(g => Cena.Pulso(g.name)).ToArray()) UnityEngine.Object.DestroyImmediate(g);
        var a = new Anfitriao.Anfitriao(saida);
        a.Carregar(Path.Combine(Path.GetTempPath(), "parte001rede-" + Guid.NewGuid().ToString("N"), "BepInEx"));
        typeof(JalveTro.Plugin).Assembly.GetType("JalveTro.PrimeiraPessoa").GetProperty("LigadoPeloJogador").SetValue(null, false);
        foreach (var k in Motor.Entrada.Seguradas.ToArray()) Motor.Entrada.Soltar(k);
        return a;
    }

    /// <summary>Do menu até um saguão do BELREREN BR com a conta ligada pelo jogo e os braços ligados na sala; o jogador 1 com o mod noutro PC.</summary>
    static void SalaComBracos(Anfitriao.Anfitriao a, string codigo)
    {
        Assert.True(a.Executar("cena menu"));
        EOSManager.Instance.ProductUserId = "rede-" + codigo.ToLowerInvariant();
        foreach (var l in new[] { "quadros 90", "regiao BelreRen BR", "sala 4 " + codigo, "esperar 8", "opcao-br bracos on", "cliente-br 1", "esperar 3" })
            Assert.True(a.Executar(l), l);
        Assert.True(SalaApi.TemChave);
    }

    static BracosDoJogador Do(byte id) => Bracos.Todos.First(b => b.Pc.PlayerId == id);

    /// <summary>O último quadro desse tipo que o cliente do jogador 1 leu da ponte, no "mostrar".</summary>
    static byte[] UltimoLido(StringWriter saida, int tipo)
    {
        var s = saida.ToString();
        int i = s.LastIndexOf($"tipo{tipo}=");
        Assert.True(i >= 0, $"o cliente 1 não leu quadro do tipo {tipo}");
        var hex = s[(s.IndexOf("último=", i) + 7)..].Split(' ', ')')[0];
        return Convert.FromHexString(hex);
    }

    /// <summary>Um evento como o jogo o escreve, em hexadecimal para o quadro-br.</summary>
    static string Hex(Evento ev)
    {
        var b = new byte[12];
        ev.Escrever(b, 0);
        return Convert.ToHexString(b);
    }

    [Fact]
    public void OHostLigaARedeMandaOsBracosPelaPonteEOsDoOutroChegamNosBracosDele()
    {
        var saida = new StringWriter();
        var a = Carregar(saida);
        var log = new List<string>();
        Action<string> ouvir = l => { lock (log) log.Add(l); };
        BepInEx.Logging.ManualLogSource.Linha += ouvir;
        try
        {
            SalaComBracos(a, "BRACOS");
            lock (log) Assert.Contains(log, l => l.Contains("[arms] rede dos braços LIGADA (ponte do servidor)"));
            Assert.True(a.Executar("mostrar RaldeVel_dicas"));
            Assert.Contains("Braços online LIGADOS", saida.ToString());
            int antes = RedeBracos.AplicadosEstado;
            // O jogador 1 devolve como seus os quadros do local: os braços dele vão aonde o mouse leva os do local.
            foreach (var l in new[] { "ecoar-br 1", "mirar -1 1", "segurar Mouse0", "esperar 3", "mostrar RaldeVel" })
                Assert.True(a.Executar(l), l);
            Assert.True(a.Executar("soltar Mouse0"));
            var estado = UltimoLido(saida, 1);
            Assert.Equal(8, estado.Length);
            Assert.Equal(0, estado[1]);
            Assert.True(RedeBracos.AplicadosEstado > antes);
            var eu = Do(0).E.Controlado ? Do(0).E : Do(0).D;
            var ele = Do(1).E.Controlado ? Do(1).E : Do(1).D;
            Assert.True(Math.Abs((eu.Mao - eu.Ombro).Angulo - (ele.Mao - ele.Ombro).Angulo) < 0.3f);
        }
        finally
        {
            BepInEx.Logging.ManualLogSource.Linha -= ouvir;
            File.WriteAllText("/tmp/rede-saida.txt", saida.ToString());
            SalaApi.TrocarChave(null);
        }
    }
}
