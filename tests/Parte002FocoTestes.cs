/*
 * Checks that with [Arms] BracosNo3D on, once the local impostor triggers the giant scene, the 3D
 * camera sits behind and above the focus published under "belreren.arms.foco" and faces it. The
 * constructor clears process-wide state, then loads the plug-ins from a fresh folder with that
 * option. Dispose clears the state again and requires that no loop errors were added. JalveTro
 * internals are reached by reflection.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace Testes;

/// <summary>
/// 002 com [Arms] BracosNo3D: o foco que o 001 publica (belreren.arms.foco) na cena do gigante leva a câmera
/// 3D para trás e acima do ponto, olhando para ele (MundoArms.Foco).
/// </summary>
[Collection("cena")]
public class Parte002FocoTestes : IDisposable
{
    readonly Anfitriao.Anfitriao _a;
    /// <summary>
    /// Captured at construction, so Dispose counts only errors raised during this test.
    /// </summary>
    readonly int _erros = Motor.Laco.Erros;

    static readonly Assembly Jt = typeof(JalveTro.Plugin).Assembly;
    static Type T(string nome) => Jt.GetType("JalveTro." + nome)!;

    /// <summary>
    /// Tests in the "cena" collection share these statics, so Sair runs both before loading and
    /// after the test.
    /// </summary>
    static void Sair()
    {
        Cena.TirarPulsos();
        T("PrimeiraPessoa").GetField("_ligadoIni", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
        Cena.SoltarEntrada(mouse: false);
        RaldeVel.Jogo.Gigante.FingirDono = null;
    }

    public Parte002FocoTestes()
    {
        Sair();
        _a = new Anfitriao.Anfitriao(new StringWriter());
        _a.Carregar(Cena.PastaNova("parte002foco-", "com.belreren.primeirapessoa.cfg", "[Arms]\nBracosNo3D = true\n"));
    }

    public void Dispose()
    {
        Sair();
        Assert.Equal(_erros, Motor.Laco.Erros);
    }

    [Fact]
    public void NaCenaDoGiganteACamera3DOlhaOFocoDo001()
    {
        // Jogo livre em 1ª pessoa (pasta nova), o local impostor solta o gigante pelo botão do 001.
        foreach (var l in new[] { "cena menu", "ajuste-bracos Ambiente SoBracos false", "partida skeld 3", "papel 0 Impostor",
                                  "camera-segue", "andar 1 6 0", "andar 2 12 0", "quadros 30" })
            Assert.True(_a.Executar(l), l);
        Assert.True(_a.Executar("botao RaldeVel_arms_gigante"));
        Assert.True(_a.Executar("quadros 60"));
        var foco = (float[])AppDomain.CurrentDomain.GetData("belreren.arms.foco");
        Assert.Equal(1f, foco[2]);

        var cam = Motor.Laco.Objetos().First(g => g.name == "JalveTro_Camera").transform;
        // The parameter-type list selects the three-float overload of P.
        var p = T("Espaco").GetMethod("P", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, new[] { typeof(float), typeof(float), typeof(float) })!;
        // Example: a focus at (6, 0) expects the camera at P(6, -3.4, 1.7) aiming at P(6, 0, 1.0);
        // the checks below allow 0.5 units of distance and a dot above 0.99, about 8°.
        var quer = (UnityEngine.Vector3)p.Invoke(null, new object[] { foco[0], foco[1] - 3.4f, 1.7f })!;
        var mira = (UnityEngine.Vector3)p.Invoke(null, new object[] { foco[0], foco[1], 1.0f })!;
        Assert.True(UnityEngine.Vector3.Distance(cam.position, quer) < 0.5f);
        Assert.True(UnityEngine.Vector3.Dot(cam.forward, (mira - cam.position).normalized) > 0.99f);
    }
}
