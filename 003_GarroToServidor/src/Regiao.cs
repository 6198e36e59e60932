/*
 * Adds this mod's server region to the game's region list on the main menu. Update tries at most
 * once a second until it succeeds. It checks whether a region with this name already exists whose
 * first server has the expected port and URL. If not, it adds or replaces the region, and it
 * selects the region again if it was the current one. Failures are retried, but only the first is
 * logged.
 */
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GarroTo.Servidor;

/// <summary>Poe a regiao do servidor na lista de regioes do menu principal, uma vez.</summary>
internal sealed class Regiao : MonoBehaviour
{
    public const string Nome = "BelreRen BR";
    private const string Endereco = "servidor-regiao.example";
    private const string Url = "https://servidor-regiao.example";
    private const ushort Porta = 443;
    private const StringNames NomeTraduzido = (StringNames)1003;

    private bool _feito;
    private bool _avisou;
    private float _prox;

    /// <summary>
    /// IL2CPP-injected components need this pointer constructor so the runtime can wrap native
    /// instances.
    /// </summary>
    public Regiao(nint ptr) : base(ptr) { }

    private void Update()
    {
        if (_feito) return;
        var agora = Time.unscaledTime;
        // Unscaled time keeps the one-second throttle going even when the time scale is zero.
        if (agora < _prox) return;
        _prox = agora + 1f;
        try
        {
            Garantir();
        }
        catch (Exception err)
        {
            // Later failures stay silent, but the retry still runs every second.
            if (!_avisou)
            {
                _avisou = true;
                Plugin.Registro.LogWarning("[servidor] " + err.GetType().Name + ": " + err.Message);
            }
        }
    }

    private void Garantir()
    {
        // Leaves _feito false, so the check runs again once the main menu and ServerManager are
        // ready.
        if (SceneManager.GetActiveScene().name != "MainMenu") return;
        if (!DestroyableSingleton<ServerManager>.InstanceExists) return;

        var gerente = DestroyableSingleton<ServerManager>.Instance;
        var regioes = gerente.AvailableRegions;
        if (regioes != null)
        {
            for (int i = 0; i < regioes.Length; i++)
            {
                var regiao = regioes[i];
                if (regiao == null || regiao.Name != Nome) continue;
                var servidores = regiao.Servers;
                // Any mismatch, such as a same-named region whose first server is on port 22023,
                // breaks out so the region is rewritten below.
                if (servidores == null || servidores.Length <= 0 || servidores[0] == null
                    || servidores[0].Port != Porta || !EnderecoCerto(servidores[0].Ip))
                    break;
                // An exact match already exists, so nothing is written.
                _feito = true;
                return;
            }
        }

        // se a regiao atual ja era esta, volta a ela depois de atualizar
        var eraAtual = gerente.CurrentRegion != null && gerente.CurrentRegion.Name == Nome;
        var lista = new Il2CppReferenceArray<ServerInfo>(new[] { new ServerInfo("http-1", Url, Porta, false) });
        var nova = new StaticHttpRegionInfo(Nome, NomeTraduzido, Endereco, lista, null);
        gerente.AddOrUpdateRegion(nova.Cast<IRegionInfo>());
        // eraAtual was read before the update, so a player who had this region selected has it set
        // again to the new entry.
        if (eraAtual) gerente.SetRegion(nova.Cast<IRegionInfo>());
        _feito = true;
        Plugin.Registro.LogInfo("[servidor] BelreRen BR acrescentado na lista de regioes");
    }

    private static bool EnderecoCerto(string ip) =>
        ip != null && string.Equals(ip.TrimEnd('/'), Url, StringComparison.OrdinalIgnoreCase);
}
