using System;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace RaldeVel.Jogo;

/// <summary>
/// A entrada do mod: liga o registro, carrega os ajustes, liga o transporte dos braços à rede,
/// instala os ganchos e põe num objeto escondido o pulso que chama o quadro de cada parte.
/// </summary>
[BepInPlugin(Id, "RaldeVel Braços", Versao)]
public sealed class Plugin : BasePlugin
{
    public const string Id = "com.belreren.raldevel";
    public const string Versao = "6.2.0";
    public static ManualLogSource Registro;

    public override void Load()
    {
        // Primeiro: há usos do Registro fora de try.
        Registro = Log;
        Ajustes.Carregar(Config);
        Log.LogInfo($"[arms] ajustes carregados: preset {Ajustes.PresetFisica.Value}, alcance {Ajustes.Alcance.Value}, qualidade {Ajustes.QualidadeGrafica.Value}");

        // O estado dos braços sai pelo mesmo transporte dos eventos (a ponte do BELREREN BR).
        Bracos.Transporte = RedeBracos.Transporte;

        var h = new Harmony(Id);
        Bloqueios.Instalar(h);
        RedeBracos.Instalar(h);

        // Objeto próprio, persistente e escondido, que recebe o Update todo quadro.
        ClassInjector.RegisterTypeInIl2Cpp<PulsoBracos>();
        var pulso = new GameObject("RaldeVel");
        UnityEngine.Object.DontDestroyOnLoad(pulso);
        pulso.hideFlags = HideFlags.HideAndDontSave;
        pulso.AddComponent<PulsoBracos>();

        Log.LogInfo($"RaldeVel Braços {Versao}: {Ajustes.TeclaAgarrar.Value} agarra, {Ajustes.TeclaFaca.Value} saca a faca.");
    }
}

/// <summary>
/// O pulso dos braços: chama as partes na ordem dos comentários delas, cada uma isolada, registrando
/// no máximo 30 erros.
/// </summary>
public sealed class PulsoBracos : MonoBehaviour
{
    private int _erros;

    public PulsoBracos(IntPtr ptr) : base(ptr) { }

    private void Passo(string nome, Action a)
    {
        try { a(); }
        catch (Exception e) { if (_erros++ < 30) Plugin.Registro.LogWarning($"[arms] {nome}: {e}"); }
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        // A rede primeiro: o estado remoto chega antes da física.
        Passo("rede", RedeBracos.Quadro);
        // A gravação da partida (ou o replay dela), antes dos braços que a usam.
        Passo("replay", TocarReplay.Quadro);
        Passo("braços", () =>
        {
            long t0 = Perf.Ini();
            Bracos.Quadro(dt);
            Desempenho.Quadro(dt, Perf.Ms(t0), Bracos.Quantos > 0);
        });
        Passo("botões", Botoes.Garantir);
        Passo("tarefas", () => TarefasComBraco.Quadro(dt));
        Passo("dicas", () => Dicas.Quadro(dt));
        Passo("tela", TelaDePersonalizar.Quadro);
        Passo("inventário", AbaDoInventario.Quadro);
        Passo("gigante", () => Gigante.Quadro(dt));
        // O 3D lê isto; o foco por último (PublicarMundo zera o mundo, e o foco vai nele).
        Passo("3d", () =>
        {
            ContratoPrimeiraPessoa.Publicar();
            ContratoPrimeiraPessoa.PublicarAlvo();
            ContratoPrimeiraPessoa.PublicarToque();
            ContratoPrimeiraPessoa.PublicarMundo();
            ContratoPrimeiraPessoa.PublicarFoco();
        });
        Perf.FimDoQuadro(dt, "Update");
    }
}
