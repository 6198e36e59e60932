using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using GarroTo.Servidor;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Testes;

// O stand-in do serviço web onde o código o chama: HTTPS na 443 de 127.0.0.1, com o certificado e os
// hosts da preparação da máquina (o script roda antes; não refaz o que já está feito).
public sealed class ServidorNa443 : IAsyncLifetime
{
    public WebApplication App;

    public async Task InitializeAsync()
    {
        var raiz = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(raiz, "Program.sln"))) raiz = Path.GetDirectoryName(raiz);
        using (var p = Process.Start("bash", Path.Combine(raiz, "stubs", "preparar-maquina.sh"))) p.WaitForExit();
        // A porta pode estar com outro stand-in que está acabando: tenta por um tempo.
        for (int i = 0; ; i++)
        {
            App = ServidorBr.Programa.Montar(Array.Empty<string>());
            try { await App.StartAsync(); return; }
            catch (IOException) when (i < 60) { await App.DisposeAsync(); await Task.Delay(1000); }
        }
    }

    public async Task DisposeAsync() { await App.StopAsync(); await App.DisposeAsync(); }
}

[Collection("cena")]
public class Parte003SalaTestes : IClassFixture<ServidorNa443>
{
    static Anfitriao.Anfitriao Carregar(StringWriter saida)
    {
        var pasta = Path.Combine(Path.GetTempPath(), "parte003sala-" + Guid.NewGuid().ToString("N"), "BepInEx");
        var a = new Anfitriao.Anfitriao(saida);
        foreach (var g in Motor.Laco.Objetos().Where(g => Cena.Pulso(g.name)).ToArray()) UnityEngine.Object.DestroyImmediate(g);
        a.Carregar(pasta);
        return a;
    }

    [Fact]
    public async Task LigaAContaPeloCodigoQueOServidorPoeNoChatDoSaguao()
    {
        var saida = new StringWriter();
        var a = Carregar(saida);
        try
        {
            foreach (var l in new[] { "cena menu", "quadros 90", "regiao BelreRen BR", "sala 4", "esperar 8", "mostrar Notifier" })
                Assert.True(a.Executar(l), l);
            Assert.Contains("avisos=[Conta do BELREREN BR ligada.]", saida.ToString());
            // A chave veio do resgate, ficou guardada e vale no serviço para a sala que o jogador hospeda.
            Assert.True(SalaApi.TemChave);
            Assert.Equal(SalaApi.ChaveDeAgora, PcCofre.Ler());
            using var http = new HttpClient();
            http.DefaultRequestHeaders.Authorization = new("Bearer", SalaApi.ChaveDeAgora);
            Assert.Equal(HttpStatusCode.OK, (await http.GetAsync(SalaApi.Site + "/api/mod/sala/atual")).StatusCode);
            // O balão do código saiu do chat.
            Assert.DoesNotContain(HudManager.Instance.Chat.chatBubblePool.activeChildren.ToArray(),
                b => b.TryCast<ChatBubble>().TextArea.text.Contains("Código do BelreRen Mods"));
        }
        finally { SalaApi.TrocarChave(null); }
    }
}
