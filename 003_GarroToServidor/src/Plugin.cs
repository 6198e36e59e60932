/*
 * Sets up a BepInEx IL2CPP plugin at game load. Load stores the logger and calls
 * SalaApi.PegarChave first. It then registers ten custom MonoBehaviour types with the IL2CPP
 * runtime and attaches them all to one hidden GameObject that survives scene loads. Last, it hooks
 * the OnEnable of two lobby settings menus and sends them to AbaSala. Registration has to come
 * before AddComponent, and the log line reports how long each stage took.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using System;
using UnityEngine;

namespace GarroTo.Servidor;

[BepInPlugin(Id, "BelreRen Mods - servidor BELREREN BR", Versao)]
public sealed class Plugin : BasePlugin
{
    public const string Id = "br.com.cricribr.servidor";
    public const string Versao = "0.5.0";
    internal static ManualLogSource Registro = null!;

    public override void Load()
    {
        var cron = System.Diagnostics.Stopwatch.StartNew();
        // Set first, so every static helper and component that logs through Plugin.Registro
        // already has a logger.
        Registro = Log;

        SalaApi.PegarChave();

        // An injected type has to be known to the IL2CPP domain before AddComponent can build it,
        // so all registrations run before the GameObject is made.
        ClassInjector.RegisterTypeInIl2Cpp<Regiao>();
        ClassInjector.RegisterTypeInIl2Cpp<AbaSala>();
        ClassInjector.RegisterTypeInIl2Cpp<ProcurarBelrerenBr>();
        ClassInjector.RegisterTypeInIl2Cpp<ContaBelrerenBr>();
        ClassInjector.RegisterTypeInIl2Cpp<FilaDaLiveNoJogo>();
        ClassInjector.RegisterTypeInIl2Cpp<RevelacaoDoEspiao>();
        ClassInjector.RegisterTypeInIl2Cpp<PainelDoEspiao>();
        ClassInjector.RegisterTypeInIl2Cpp<EspectroAtravessa>();
        ClassInjector.RegisterTypeInIl2Cpp<SoModNoJogo>();
        ClassInjector.RegisterTypeInIl2Cpp<AmigosBelrerenBr>();

        // One holder carries every component; DontDestroyOnLoad keeps them alive across scene
        // changes, and HideAndDontSave keeps the object out of the hierarchy and out of saving.
        var go = new GameObject("BelreZa");
        UnityEngine.Object.DontDestroyOnLoad(go);
        go.hideFlags = HideFlags.HideAndDontSave;
        go.AddComponent<Regiao>();
        go.AddComponent<AbaSala>();
        go.AddComponent<ProcurarBelrerenBr>();
        go.AddComponent<ContaBelrerenBr>();
        go.AddComponent<FilaDaLiveNoJogo>();
        go.AddComponent<RevelacaoDoEspiao>();
        go.AddComponent<PainelDoEspiao>();
        go.AddComponent<EspectroAtravessa>();
        go.AddComponent<SoModNoJogo>();
        go.AddComponent<AmigosBelrerenBr>();

        // Splits the timing: if tipos is 90 ms and total is 120 ms, the log shows the hooks took
        // 30 ms.
        var tipos = cron.ElapsedMilliseconds;
        var harmony = new Harmony(Id);
        Prender(harmony, typeof(GameSettingMenu), nameof(DepoisMenuDono));
        Prender(harmony, typeof(LobbyViewSettingsPane), nameof(DepoisMenuVer));
        var total = cron.ElapsedMilliseconds;

        Log.LogInfo(
            $"BelreRen Mods servidor {Versao}: regiao {Regiao.Nome}; " +
            $"opcoes da sala {(SalaApi.TemChave ? "com a chave da conta" : "sem chave (cole no app pra ver)")}; " +
            $"carregou em {total} ms " +
            $"(tipos {tipos}, ganchos {total - tipos})");
    }

    // Gancho depois do OnEnable dos menus da sala; se o metodo sumir, so fica um aviso no log.
    private void Prender(Harmony h, System.Type tipo, string posfixo)
    {
        try
        {
            // AccessTools.Method returns null when the method does not exist, so that case gets a
            // warning here instead of an exception.
            var original = AccessTools.Method(tipo, "OnEnable");
            if (original == null)
            {
                Log.LogWarning($"[sala] nao achei {tipo.Name}.OnEnable");
                return;
            }
            // Harmony looks up the postfix by name on Plugin, so the nameof strings passed by Load
            // must match the private static methods below.
            h.Patch(original, postfix: new HarmonyMethod(typeof(Plugin), posfixo));
        }
        catch (Exception err)
        {
            Log.LogWarning($"[sala] gancho em {tipo.Name}: {err.GetType().Name}: {err.Message}");
        }
    }

    /// <summary>
    /// Harmony fills the parameter named __instance with the menu whose OnEnable just ran.
    /// </summary>
    private static void DepoisMenuDono(GameSettingMenu __instance) => AbaSala.MenuDonoAbriu(__instance);
    private static void DepoisMenuVer(LobbyViewSettingsPane __instance) => AbaSala.MenuVerAbriu(__instance);
}
