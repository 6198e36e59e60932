using System.Collections.Generic;
using UnityEngine;

namespace GarroTo.Servidor;

/// <summary>
/// Os sons da vista da nave (capsula, carregar, chegou, clique, descer, dobra, passou, pouso,
/// saiu, subir, viagem). Os sons não estão no repositório: cada um é meio segundo de silêncio
/// com o seu nome, tocado pelo SoundManager do jogo.
/// </summary>
internal static class SomDaNave
{
    private static readonly Dictionary<string, AudioClip> _feitos = new();

    internal static void Tocar(string som, float volume)
    {
        try
        {
            if (!_feitos.TryGetValue(som, out var clip) || clip == null)
            {
                clip = AudioClip.Create("BelreRenNave_" + som, 22050, 1, 44100, false);
                clip.hideFlags = HideFlags.HideAndDontSave;
                _feitos[som] = clip;
            }
            SoundManager.Instance.PlaySound(clip, false, Mathf.Clamp01(volume));
        }
        catch (System.Exception e)
        {
            // Som é enfeite: uma falha não derruba a nave.
            Plugin.Registro.LogDebug("[fila] som " + som + ": " + e.Message);
        }
    }
}
