using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace Testes;

/// <summary>A cena é uma só no processo dos testes (os testes que a usam estão na coleção "cena").</summary>
static class Cena
{
    /// <summary>
    /// Os objetos escondidos que cada plug-in põe para rodar a cada quadro. Um carregamento anterior no
    /// mesmo processo os deixa vivos (DontDestroyOnLoad): saem antes do próximo, senão tudo roda duas vezes.
    /// </summary>
    public static bool Pulso(string nome) => nome is "RaldeVel" or "VelveTra" or "BelreZa";

    /// <summary>
    /// Tira os objetos de quadro (<see cref="Pulso"/>) que um carregamento anterior deixou, e os ganchos do Harmony:
    /// cada Load prende os seus de novo, e cada prefixo rodaria uma vez por carregamento.
    /// </summary>
    public static void TirarPulsos()
    {
        foreach (var g in Motor.Laco.Objetos().Where(g => Pulso(g.name)).ToArray()) UnityEngine.Object.DestroyImmediate(g);
        new HarmonyLib.Harmony("testes").UnpatchAll();
    }

    /// <summary>Uma pasta do carregador nova sob a temporária (o prefixo e um guid), com o .cfg dado, se houver.</summary>
    public static string PastaNova(string prefixo, string arquivoCfg = null, string cfg = null)
    {
        var pasta = Path.Combine(Path.GetTempPath(), prefixo + Guid.NewGuid().ToString("N"), "BepInEx");
        if (cfg != null)
        {
            Directory.CreateDirectory(Path.Combine(pasta, "config"));
            File.WriteAllText(Path.Combine(pasta, "config", arquivoCfg), cfg);
        }
        return pasta;
    }

    /// <summary>Os plug-ins carregados pelo anfitrião de exemplo na pasta, sem o pulso de um carregamento anterior.</summary>
    public static Anfitriao.Anfitriao Carregar(StringWriter saida, string pasta)
    {
        TirarPulsos();
        var a = new Anfitriao.Anfitriao(saida);
        a.Carregar(pasta);
        return a;
    }

    /// <summary>
    /// Do começo do programa com uma conta nova no serviço de exemplo (o nick Voce, o id Epic dado e os campos
    /// <paramref name="extra"/> do json): a chave dela guardada neste PC antes de carregar, numa pasta nova.
    /// </summary>
    public static Anfitriao.Anfitriao CarregarComConta(HttpClient http, StringWriter saida, string prefixo, string servico, string puid, string extra = null)
    {
        var pasta = PastaNova(prefixo);
        BepInEx.Paths.BepInExRootPath = pasta;
        using (var r = http.PostAsync($"https://{servico}/api/anfitriao/contas",
                   new StringContent("{\"nick\":\"Voce\",\"puid\":\"" + puid + "\"" + (extra == null ? "" : "," + extra) + "}", Encoding.UTF8, "application/json")).Result)
            Assert.True(GarroTo.Servidor.PcCofre.Salvar(JsonDocument.Parse(r.Content.ReadAsStringAsync().Result).RootElement.GetProperty("chave").GetString()));
        var a = Carregar(saida, pasta);
        Assert.True(GarroTo.Servidor.SalaApi.TemChave);
        return a;
    }

    /// <summary>
    /// Os testes do 001: carrega na pasta <paramref name="pasta"/> sob a temporária (os .cfg ficam entre os testes
    /// da classe) com os braços em 2D; <paramref name="limparPorao"/> tira quem um teste anterior deixou no porão.
    /// </summary>
    public static Anfitriao.Anfitriao Carregar001(StringWriter saida, string pasta, bool limparPorao = false)
    {
        TirarPulsos();
        // Quem um teste anterior deixou pendurado no porão não segura as mãos deste.
        if (limparPorao) RaldeVel.Jogo.Porao.LimparDentro();
        var a = new Anfitriao.Anfitriao(saida);
        a.Carregar(Path.Combine(Path.GetTempPath(), pasta, "BepInEx"));
        // O 002 na 1ª pessoa (sem BracosNo3D) desliga os braços do 001: aqui fica em 2D.
        typeof(JalveTro.Plugin).Assembly.GetType("JalveTro.PrimeiraPessoa")
            .GetProperty("LigadoPeloJogador").SetValue(null, false);
        return a;
    }

    /// <summary>Nenhuma tecla segura de um teste anterior (nem dedo, com <paramref name="toques"/>); o mouse no meio da tela.</summary>
    public static void SoltarEntrada(bool toques = false, bool mouse = true)
    {
        foreach (var k in Motor.Entrada.Seguradas.ToArray()) Motor.Entrada.Soltar(k);
        if (toques) Motor.Entrada.Toques.Clear();
        if (mouse) Motor.Entrada.Mouse = new UnityEngine.Vector3(UnityEngine.Screen.width / 2f, UnityEngine.Screen.height / 2f, 0f);
    }

    /// <summary>Roda as linhas do roteiro, cada uma tem de dar certo; com <paramref name="eco"/> a linha entra antes na saída ("> linha").</summary>
    public static void Rodar(Anfitriao.Anfitriao a, string[] linhas, bool eco = false)
    {
        foreach (var l in linhas)
        {
            if (eco) a.Saida.WriteLine("> " + l);
            Assert.True(a.Executar(l), l);
        }
    }

    /// <summary>A última linha do "mostrar" para o caminho exato (ou a do quadro, se ele não está ativo).</summary>
    public static string Mostrado(Anfitriao.Anfitriao a, StringWriter saida, string caminho)
    {
        Rodar(a, new[] { "mostrar " + caminho });
        return saida.ToString().Split('\n').Last(l => l.StartsWith(caminho + "  pos=") || l.StartsWith("-- quadro"));
    }

    /// <summary>Os números do campo "campo=(x, y, ...)" da linha do "mostrar".</summary>
    public static float[] Nums(string linha, string campo)
    {
        var m = Regex.Match(linha, Regex.Escape(campo) + @"=\(([^)]*)\)");
        Assert.True(m.Success, $"{campo} em: {linha}");
        return m.Groups[1].Value.Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
    }

    /// <summary>Os textos ativos na cena cujo caminho tem <paramref name="sob"/>.</summary>
    public static TMPro.TextMeshPro[] Textos(string sob) => Motor.Laco.Objetos()
        .Where(g => g.activeInHierarchy && Motor.Laco.Caminho(g).Contains(sob, StringComparison.Ordinal))
        .Select(g => g.GetComponent<TMPro.TextMeshPro>()).Where(t => t != null).ToArray();
}
