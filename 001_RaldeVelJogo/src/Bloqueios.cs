using System;
using HarmonyLib;
using InnerNet;
using UnityEngine;
using RaldeVel.Nucleo;

namespace RaldeVel.Jogo;

/// <summary>
/// Bloqueios da kill e do duto feitos à mão, quando o modo físico dos braços está ligado.
///
/// No PC, ganchos do Harmony ficam antes do pedido de kill, da entrada no duto e do tratamento
/// do HUD pelo teclado. No celular não há ganchos: ali o jogador que entra num duto que não é
/// dos braços é tirado dele logo em seguida.
/// </summary>
internal static partial class Bloqueios
{
    /// <summary>Deixa passar o próximo pedido de kill.</summary>
    public static bool PermitirKill = false;

    private static bool _permitirDuto = false;

    public static bool PermitirDuto
    {
        get => _permitirDuto;
        // Stamps the time of each allowed entry, which starts the 3 s grace used on Android.
        set { _permitirDuto = value; if (value) UltimaEntradaNossa = UnityEngine.Time.unscaledTime; }
    }
    private static bool _estavaNoDuto;

    /// <summary>Contadores dos bloqueios (no celular, os dutos contam na rebatida, sem ganchos).</summary>
    public static int KillsBloqueadas = 0, DutosBloqueados = 0, KillsEmReuniao = 0;
    /// <summary>
    /// Android only, since it has no hooks. It acts only when the player enters a vent, not while
    /// staying inside one.
    /// </summary>
    public static void ObservarSemGancho()
    {
        if (UnityEngine.Application.platform != UnityEngine.RuntimePlatform.Android) return;
        try
        {
            PlayerControl? eu = PlayerControl.LocalPlayer;
            if (eu == null || !LigadoDuto || !Ajustes.DutosFisicos.Value) { _estavaNoDuto = false; return; }
            var noDuto = eu.inVent;
            // Entries within 3 s of one we allowed are left alone.
            if (noDuto && !_estavaNoDuto && UnityEngine.Time.unscaledTime - UltimaEntradaNossa > 3.0f)
            {
                Vent? d = Vent.currentVent;
                if (d != null)
                {
                    if (Ajustes.SoBracos.Value && Dutos.AbertoDoDuto(d)) { /* com eles: fica */ }
                    else { eu.MyPhysics.RpcExitVent(d.Id); DutosBloqueados++; }
                }
            }
            // Updated on every call, so each stay in a vent is judged only once.
            _estavaNoDuto = noDuto;
        }
        catch { }
    }


    /// <summary>
    /// Each hook is patched in its own try, so one failure does not stop the others.
    /// </summary>
    public static void Instalar(Harmony h)
    {
        if (UnityEngine.Application.platform == UnityEngine.RuntimePlatform.Android)
        { Plugin.Registro.LogInfo("[arms] celular: sem ganchos (só os botões somem)"); return; }
        try
        {
            Plugin.Registro.LogInfo("[arms] gancho: PlayerControl.CmdCheckMurder");
            h.Patch(original: AccessTools.Method(typeof(PlayerControl), "CmdCheckMurder"),
                prefix: new HarmonyMethod(typeof(Bloqueios), nameof(AntesDaKill)));
        }
        catch (Exception e) { Plugin.Registro.LogWarning("[arms] gancho da kill: " + e.Message); }

        try
        {
            Plugin.Registro.LogInfo("[arms] gancho: PlayerPhysics.RpcEnterVent");
            h.Patch(original: AccessTools.Method(typeof(PlayerPhysics), nameof(PlayerPhysics.RpcEnterVent)),
                prefix: new HarmonyMethod(typeof(Bloqueios), nameof(AntesDoDuto)));
        }
        catch (Exception e) { Plugin.Registro.LogWarning("[arms] gancho do duto: " + e.Message); }

        // antes do teclado tratar o HUD, tira o alvo dos botões de duto
        try
        {
            Plugin.Registro.LogInfo("[arms] gancho: KeyboardJoystick.HandleHud");
            h.Patch(original: AccessTools.Method(typeof(KeyboardJoystick), nameof(KeyboardJoystick.HandleHud)),
                prefix: new HarmonyMethod(typeof(Bloqueios), nameof(AntesDoTeclado)));
        }
        catch (Exception e) { Plugin.Registro.LogWarning("[arms] gancho do teclado: " + e.Message); }
    }

    /// <summary>
    /// Limpa o alvo do botão de duto (o do impostor e o do engenheiro), a não ser que seja um
    /// duto dos braços com "só braços" ligado.
    /// </summary>
    private static void AntesDoTeclado()
    {
        try
        {
            if (!LigadoDuto || !Ajustes.DutosFisicos.Value) return;
            PlayerControl? eu = PlayerControl.LocalPlayer;
            // Inside a vent the targets are not cleared.
            if (eu == null || eu.inVent) return;
            bool so = Ajustes.SoBracos.Value;
            HudManager hud = DestroyableSingleton<HudManager>.Instance;
            if (hud != null && hud.ImpostorVentButton != null && (!so || !Dutos.AbertoDoDuto(hud.ImpostorVentButton.currentTarget)))
                hud.ImpostorVentButton.currentTarget = null;
            EngineerRole? er = null;
            // TryCast yields null for non-engineer roles, and any exception also leaves it null.
            try { er = eu.Data.Role.TryCast<EngineerRole>(); } catch { }
            if (er != null && (!so || !Dutos.AbertoDoDuto(er.currentTarget)))
                er.currentTarget = null;
        }
        catch { }
    }

    /// <summary>
    /// Unlike LigadoDuto, this needs "só faca e duto". "Só braços" alone does not block kills.
    /// </summary>
    private static bool Ligado
        => Ajustes.Ligado.Value && Ajustes.SoFacaEDuto.Value && Bracos.Ativos;

    /// <summary>Ligado, com "só faca e duto" ou "só braços", e com os braços ativos.</summary>
    private static bool LigadoDuto
    {
        get
        {
            if (!Ajustes.Ligado.Value) return false;
            return (Ajustes.SoFacaEDuto.Value || Ajustes.SoBracos.Value) && Bracos.Ativos;
        }
    }

    // se a kill e o duto feitos à mão ficam barrados
    internal static bool BarraKill  => Ligado && Ajustes.FacaFisica.Value;
    /// <summary>
    /// The initial -10 puts the 3 s grace already in the past at startup.
    /// </summary>
    internal static bool BarraDuto  => LigadoDuto && Ajustes.DutosFisicos.Value;
    // quando a última entrada no duto foi permitida por nós; logo depois dela o duto não é rebatido
    public static float UltimaEntradaNossa = -10f;
}
