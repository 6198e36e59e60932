/*
 * Loads settings, preloads outfit and hand model data, then attaches PulsoFP to a hidden object
 * that survives scene loads, so PrimeiraPessoa.Update and LateUpdate run every frame. Exceptions
 * from those calls are caught, so one bad frame does not stop the frames after it. A failed
 * preload only logs a warning. PosesDaRoleta parses pose lines that other add-ons place in the
 * AppDomain and rebuilds its map at most once per frame.
 */
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using System;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace JalveTro;

[BepInPlugin(Id, "BelreRen Primeira Pessoa", Versao)]
public sealed class Plugin : BasePlugin
{
    public const string Id = "com.belreren.primeirapessoa";
    public const string Versao = "0.1.0";
    public static ManualLogSource Registro;

    public override void Load()
    {
        // Registro is set before PulsoFP exists, so its error logging always has a log source.
        Registro = Log;
        Ajustes.Carregar(Config);

        // If preloading fails, loading still continues, so the per-frame object is still created.
        try
        {
            MoldesDeRoupa.Aquecer();
            ModeloBlender.Aquecer(new[] { "mao", "mao_garra" });
        }
        catch (Exception e) { Log.LogWarning($"[fp] aquecer dados: {e.Message}"); }

        // Objeto próprio, persistente e escondido, que recebe o Update/LateUpdate todo quadro.
        ClassInjector.RegisterTypeInIl2Cpp<PulsoFP>();
        // PulsoFP is registered with the IL2CPP runtime just above, and that registration has to
        // come before AddComponent.
        var pulso = new GameObject("VelveTra");
        UnityEngine.Object.DontDestroyOnLoad(pulso);
        pulso.hideFlags = HideFlags.HideAndDontSave;
        pulso.AddComponent<PulsoFP>();

        Diagnostico.Comecou();
        Log.LogInfo($"BelreRen Primeira Pessoa {Versao} — {Ajustes.TeclaLiga.Value} liga/desliga; mouse olha, WASD anda.");
    }
}

/// <summary>
/// O pulso do primeiro-pessoa: recebe o Update e o LateUpdate todo quadro e chama o
/// primeiro-pessoa, registrando no máximo 30 erros.
/// </summary>
public sealed class PulsoFP : MonoBehaviour
{
    /// <summary>
    /// Counts exceptions from both Update and LateUpdate; only the first 30 are logged, and later
    /// ones are dropped without a message.
    /// </summary>
    private int _erros;

    // Il2Cpp: todo MonoBehaviour injetado tem esse construtor de (IntPtr), e é aqui
    // que a base é criada.
    public PulsoFP(IntPtr ptr) : base(ptr) { }

    private void Update()
    {
        try { PrimeiraPessoa.Update(); }
        catch (Exception e) { if (_erros++ < 30) Plugin.Registro.LogWarning($"[fp] update: {e}"); }
    }

    private void LateUpdate()
    {
        // Depois still runs when LateUpdate throws, because the exception is caught between Antes
        // and Depois.
        Diagnostico.Antes();
        try { PrimeiraPessoa.LateUpdate(); }
        catch (Exception e) { if (_erros++ < 30) Plugin.Registro.LogWarning($"[fp] {e}"); }
        Diagnostico.Depois("LateUpdate");
    }
}

/// <summary>
/// Poses publicadas por outros mods em AppDomain.CurrentDomain.SetData(Chave, string[]),
/// uma linha "id:pose:peso" por dono. Lidas no máximo uma vez por quadro.
/// </summary>
internal static class PosesDaRoleta
{
    public const string Chave = "belreren.poses";
    private static int _quadro = -1;
    /// <summary>
    /// The map is keyed by owner id, and a later line with the same id overwrites an earlier one.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<byte, (string pose, float t)> _mapa = new();

    public static int Quantas { get { Atualizar(); return _mapa.Count; } }

    /// <summary>A pose que o jogo achou pra esse dono, e com que força ele se convenceu disso.</summary>
    public static bool De(byte id, out string pose, out float t)
    {
        Atualizar();
        if (_mapa.TryGetValue(id, out var v)) { pose = v.pose; t = v.t; return true; }
        pose = null; t = 0; return false;
    }

    private static void Atualizar()
    {
        if (UnityEngine.Time.frameCount == _quadro) return; // uma vez por quadro, não por pessoa
        _quadro = UnityEngine.Time.frameCount;
        // The map is cleared each new frame, so once the published data is gone, De returns false.
        _mapa.Clear();
        string[] linhas = null;
        // If the read throws or the value is not a string[], the map stays empty for this frame.
        try { linhas = AppDomain.CurrentDomain.GetData(Chave) as string[]; } catch { }
        if (linhas == null) return;
        foreach (var linha in linhas)
        {
            if (string.IsNullOrEmpty(linha)) continue;
            var p = linha.Split(':');                      // "id:pose:peso"
            // Lines with fewer than two fields, or an id outside 0–255, are skipped; for example,
            // "7:Sentado:0.8" gives id 7, pose "sentado" and t 0.8.
            if (p.Length < 2 || !byte.TryParse(p[0], System.Globalization.NumberStyles.Integer,
                                               System.Globalization.CultureInfo.InvariantCulture, out var id)) continue;
            float t = 0;
            // A missing or unparseable weight leaves t at 0, as with "7:sentado" or "7:sentado:x".
            if (p.Length > 2) float.TryParse(p[2], System.Globalization.NumberStyles.Float,
                                             System.Globalization.CultureInfo.InvariantCulture, out t);
            _mapa[id] = (p[1].Trim().ToLowerInvariant(), t);
        }
    }
}
