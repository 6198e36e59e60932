using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Testes;

/// <summary>002 (primeira pessoa) pelo carregador do anfitrião de exemplo.</summary>
[Collection("cena")]
public class Parte002Testes
{
    static string Linha(StringWriter saida, string caminho)
        => saida.ToString().Split('\n').Last(l => l.StartsWith(caminho + "  pos="));

    /// <summary>Carrega os plug-ins numa pasta nova. Um carregamento anterior na mesma cena deixa o
    /// pulso dele vivo (DontDestroyOnLoad): sai antes, senão a tecla seria lida duas vezes.</summary>
    static Anfitriao.Anfitriao Carregar(StringWriter saida) => Cena.Carregar(saida, Cena.PastaNova("parte002-"));

    [Fact]
    public void ForaDoFreeplayATeclaRecusaEOJogoFicaEm2D()
    {
        var saida = new StringWriter();
        var a = Carregar(saida);
        Assert.True(a.Executar("sala 3"));
        Assert.True(a.Executar("quadros 20"));
        Assert.True(a.Executar("tecla F5"));
        Assert.True(a.Executar("partida skeld"));
        Assert.True(a.Executar("quadros 30"));
        Assert.True(a.Executar("mostrar"));
        Assert.Contains("texto=\"Modo 3D: quem escolhe e a sala", saida.ToString());
        Assert.All(saida.ToString().Split('\n').Where(l => l.StartsWith("JalveTro_Camera  pos=")),
                   l => Assert.DoesNotContain("[Camera ligada", l));
        Assert.DoesNotContain("máscara=0 ", Linha(saida, "Main Camera"));
    }

    [Fact]
    public void F5NoJogoLivreLigaEDesligaAPrimeiraPessoaComOMundo3D()
    {
        var saida = new StringWriter();
        var a = Carregar(saida);
        var falhas = new List<string>();
        Action<string> ouvir = l => { if (l.Contains("[fp]") && l.Contains("Exception")) falhas.Add(l); };
        BepInEx.Logging.ManualLogSource.Linha += ouvir;
        int erros = Motor.Laco.Erros;
        try
        {
            Assert.True(a.Executar("partida skeld"));
            Assert.True(a.Executar("quadros 30"));
            var estados = new List<(bool ligada, string principal)>();
            for (int i = 0; i < 2; i++)
            {
                Assert.True(a.Executar("tecla F5"));
                Assert.True(a.Executar("quadros 30"));
                Assert.True(a.Executar("mostrar"));
                estados.Add((Linha(saida, "JalveTro_Camera").Contains("[Camera ligada"), Linha(saida, "Main Camera")));
            }
            // Uma vez ligada, outra desligada: ligada, a câmera 3D desenha e a do jogo perde a máscara.
            Assert.NotEqual(estados[0].ligada, estados[1].ligada);
            var on = estados.First(e => e.ligada);
            var off = estados.First(e => !e.ligada);
            Assert.Contains("máscara=0 ", on.principal);
            Assert.DoesNotContain("máscara=0 ", off.principal);
            // O mundo 3D do mapa (das fotos do jogo): ladrilhos, teto e dutos.
            Assert.Contains("JalveTro_Mundo/ladrilho 0,0", saida.ToString());
            Assert.Contains("JalveTro_Mundo/teto", saida.ToString());
            Assert.Contains("JalveTro_Mundo/JalveTro_Duto/moldura", saida.ToString());
            Assert.Equal(erros, Motor.Laco.Erros);
            Assert.Empty(falhas);
        }
        finally
        {
            BepInEx.Logging.ManualLogSource.Linha -= ouvir;
            Cena.TirarPulsos();
        }
    }
}
