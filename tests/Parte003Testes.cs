/*
 * xUnit tests for the mod side, all in the "cena" collection because they share static state: the
 * log event, the engine's error counter, and SalaApi's key and wait flag. The first test loads the
 * mod with no stored key and runs menu and lobby frames. It then checks that the components are
 * attached in order and that no errors or warnings appear. The others cover stored keys in the
 * wrong format, pausing on 429 and text sanitising.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using BepInEx.Logging;
using GarroTo.Servidor;
using Xunit;

namespace Testes;

[Collection("cena")]
public class Parte003Testes
{
    /// <summary>
    /// Assert.Equal compares sequences in order, so the components must be attached in exactly this
    /// order.
    /// </summary>
    static readonly string[] Componentes =
    {
        "Regiao", "AbaSala", "ProcurarBelrerenBr", "ContaBelrerenBr", "FilaDaLiveNoJogo",
        "RevelacaoDoEspiao", "PainelDoEspiao", "EspectroAtravessa", "SoModNoJogo", "AmigosBelrerenBr",
    };

    [Fact]
    public void CarregaSemChaveEOsDezComponentesRodamNoMenuENoSaguao()
    {
        // A fresh folder per run ensures no key is stored, which is what produces the "sem chave"
        // log line.
        var pasta = Path.Combine(Path.GetTempPath(), "parte003-testes-" + Guid.NewGuid().ToString("N"), "BepInEx");
        var linhas = new List<string>();
        // The lock serialises additions, since List is not safe for concurrent writes.
        Action<string> ouvir = l => { lock (linhas) linhas.Add(l); };
        // Subscribed before Carregar so the startup line is captured, and removed in finally so
        // later tests stop feeding this list.
        ManualLogSource.Linha += ouvir;
        try
        {
            var saida = new StringWriter();
            var a = Cena.Carregar(saida, pasta);
            Assert.Contains("carregou BelreRen Mods - servidor BELREREN BR", saida.ToString());
            Assert.Contains(linhas, l => l.Contains("BelreRen Mods servidor 0.5.0") && l.Contains("sem chave"));

            // Snapshot of the engine's error count, compared after the frames so only errors
            // raised during this test count.
            int erros = Motor.Laco.Erros;
            Assert.True(a.Executar("cena menu"));
            Assert.True(a.Executar("quadros 90"));
            // Last picks the newest object with that name if several exist.
            var belreza = Motor.Laco.Objetos().Last(g => g.name == "BelreZa");
            Assert.Equal(Componentes, belreza.GetComponents<UnityEngine.MonoBehaviour>().Select(c => c.GetType().Name));
            // Regiao.Update rodou no menu: a região do servidor entrou na lista do jogo.
            Assert.Contains(ServerManager.Instance.AvailableRegions, r => r.Name == "BelreRen BR"
                && r.Servers[0].Ip == "https://servidor-regiao.example" && r.Servers[0].Port == 443);

            Assert.True(a.Executar("regiao BelreRen BR"));
            Assert.True(a.Executar("sala 4"));
            Assert.True(a.Executar("quadros 90"));
            // The object's bool conversion checks that it still exists after the switch to the
            // lobby.
            Assert.True(belreza);
            Assert.Equal(erros, Motor.Laco.Erros);
            // Os componentes seguram as próprias exceções e avisam no log: nenhum aviso do 003.
            Assert.DoesNotContain(linhas, l => l.Contains("servidor BELREREN BR]") && (l.StartsWith("[Warning") || l.StartsWith("[Error")));
        }
        finally { ManualLogSource.Linha -= ouvir; }
    }

    [Fact]
    public void ChaveGuardadaForaDoFormatoNaoValeEASalvaVoltaNaLeitura()
    {
        // Points the root at an empty folder, so the first read finds nothing and returns null.
        BepInEx.Paths.BepInExRootPath = Path.Combine(Path.GetTempPath(), "parte003-cofre-" + Guid.NewGuid().ToString("N"), "BepInEx");
        try
        {
            Assert.Null(PcCofre.Ler());
            // Saving and reading keep the text verbatim, but PegarChave rejects it: with a space
            // and angle brackets it is not a usable key, so no key, no client, and LerRota returns
            // false.
            Assert.True(PcCofre.Salvar("com espaço <e tag>"));
            Assert.Equal("com espaço <e tag>", PcCofre.Ler());
            SalaApi.PegarChave();
            Assert.False(SalaApi.TemChave);
            Assert.Null(SalaApi.ClienteSeTiver());
            Assert.False(SalaApi.LerRota("conta", null, _ => { }));
        }
        finally { SalaApi.TrocarChave(null); }
    }

    /// <summary>
    /// The 200 response must not start a pause. The 429 with a one-second Retry-After does, and it
    /// clears by 1100 ms, leaving 100 ms of margin.
    /// </summary>
    [Fact]
    public void EsperaDo429SegueORetryAfter()
    {
        using var r = new HttpResponseMessage((HttpStatusCode)429);
        r.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromSeconds(1));
        Assert.False(SalaApi.Esperando);
        SalaApi.EsperarSePedir(new HttpResponseMessage(HttpStatusCode.OK));
        Assert.False(SalaApi.Esperando);
        SalaApi.EsperarSePedir(r);
        Assert.True(SalaApi.Esperando);
        System.Threading.Thread.Sleep(1100);
        Assert.False(SalaApi.Esperando);
    }

    /// <summary>
    /// Cases: tags are stripped and a newline becomes a space; ComLinhas keeps lines and turns CRLF
    /// into LF; padding is trimmed before cutting to 3 characters; null yields an empty string.
    /// </summary>
    [Theory]
    [InlineData("<b>Ana</b>\nda <color=red>Silva</color>", 40, false, "Ana da Silva")]
    [InlineData("linha 1\r\nlinha 2", 40, true, "linha 1\nlinha 2")]
    [InlineData("  abcdef  ", 3, false, "abc")]
    [InlineData(null, 10, false, "")]
    public void TextoPuroTiraTagsEControlesECorta(string entrada, int max, bool comLinhas, string esperado)
        => Assert.Equal(esperado, comLinhas ? TextoPuro.ComLinhas(entrada, max) : TextoPuro.De(entrada, max));
}
