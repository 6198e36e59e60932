using System;
using UnityEngine;

namespace GarroTo.Servidor;

/// <summary>A área de transferência do PC (copiar o link do telão).</summary>
internal static class AreaDeTransferenciaDoPc
{
    /// <summary>True se o texto ficou na área de transferência.</summary>
    internal static bool Copiar(string texto)
    {
        if (string.IsNullOrEmpty(texto)) return false;
        try
        {
            GUIUtility.systemCopyBuffer = texto;
            return GUIUtility.systemCopyBuffer == texto;
        }
        catch (Exception e)
        {
            Plugin.Registro.LogWarning("[fila] não copiou: " + e.Message);
            return false;
        }
    }
}
