using System.IO;
using System.Linq;
using RaldeVel.Jogo;
using UnityEngine;
using Xunit;

namespace Testes;

/// <summary>
/// O guarda-roupa do 001 pelo anfitrião: a aba BRAÇOS no inventário do jogo, a escolha na lista e o botão
/// CONTROLES E CONFORTO que abre a tela de personalizar; na tela, as abas, a troca de tecla e o Esc.
/// </summary>
[Collection("cena")]
public class Parte001RoupaTestes
{
    /// <summary>Saguão do BELREREN BR com o inventário aberto; a pasta do carregador é nova (teclas de fábrica).</summary>
    static Anfitriao.Anfitriao Inventario(StringWriter saida)
    {
        Cena.TirarPulsos();
        var pasta = Path.Combine(Path.GetTempPath(), "parte001-roupa-testes");
        if (Directory.Exists(pasta)) Directory.Delete(pasta, true);
        var a = new Anfitriao.Anfitriao(saida);
        a.Carregar(Path.Combine(pasta, "BepInEx"));
        Cena.SoltarEntrada(mouse: false);
        TelaDePersonalizar.Fechar();
        foreach (var l in new[] { "cena menu", "quadros 90", "regiao BelreRen BR", "sala 2", "quadros 2", "guarda-roupa", "quadros 20" })
            Assert.True(a.Executar(l));
        return a;
    }

    static void Clicar(Anfitriao.Anfitriao a, string alvo, int depois = 3)
    {
        foreach (var l in new[] { "apontar " + alvo, "quadros 1", "clique 0", $"quadros {depois}" }) Assert.True(a.Executar(l));
    }

    [Fact]
    public void AAbaBracosDoInventarioEscolheAMangaEOBotaoAbreATelaDePersonalizar()
    {
        var saida = new StringWriter();
        var a = Inventario(saida);
        Clicar(a, "RaldeVel_abaBracos");
        Assert.True(AbaDoInventario.Aberta);
        Assert.Contains("previa=True", AbaDoInventario.Resumo());   // os braços no boneco da prévia
        Clicar(a, "RaldeVel_item ESTILO DA MANGA:1");
        Assert.Equal("B", Ajustes.EstiloDoBraco.Value);
        Assert.Equal("ESTILO DA MANGA: MANGA CURTA", AbaDoInventario.UltimoItem);
        Clicar(a, "RaldeVel_controles", 5);
        Assert.True(TelaDePersonalizar.Aberta);
        Assert.True(TelaDePersonalizar.DoJogo);   // feita das peças do menu de opções do jogo
        TelaDePersonalizar.Fechar();
        // Uma aba do jogo de volta fecha a página dos braços.
        foreach (var l in new[] { "clicar HatTab", "quadros 2" }) Assert.True(a.Executar(l));
        Assert.False(AbaDoInventario.Aberta);
    }

    [Fact]
    public void NaTelaATeclaEscolhidaTrocaComADeOutraAcaoEOEscFecha()
    {
        var saida = new StringWriter();
        var a = Inventario(saida);
        Clicar(a, "RaldeVel_abaBracos");
        Clicar(a, "RaldeVel_controles", 5);
        var agarrar = Ajustes.TeclaAgarrar.Value;
        var outra = Ajustes.TeclaPegada.Value;
        Assert.NotEqual(agarrar, outra);
        // Clica a tecla de agarrar e aperta a da outra ação: a outra fica com a antiga.
        Clicar(a, "Agarrar / soltar > Value_TMP", 15);
        Assert.True(a.Executar($"tecla {outra}"));
        Assert.True(a.Executar("quadros 3"));
        Assert.Equal(outra, Ajustes.TeclaAgarrar.Value);
        Assert.Equal(agarrar, Ajustes.TeclaPegada.Value);
        // Esc no meio da troca só desiste; o segundo fecha a tela.
        Clicar(a, "Agarrar / soltar > Value_TMP", 15);
        foreach (var l in new[] { "tecla Escape", "quadros 3" }) Assert.True(a.Executar(l));
        Assert.True(TelaDePersonalizar.Aberta);
        Assert.Equal(outra, Ajustes.TeclaAgarrar.Value);
        Clicar(a, "CONFORTO");
        Assert.True(a.Executar("mostrar Title Text"));
        Assert.Contains("texto=\"Volume dos sons\"", saida.ToString());
        foreach (var l in new[] { "tecla Escape", "quadros 3" }) Assert.True(a.Executar(l));
        Assert.False(TelaDePersonalizar.Aberta);
    }
}
