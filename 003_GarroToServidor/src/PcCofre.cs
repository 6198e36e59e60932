using System;
using System.IO;
using UnityEngine;

namespace GarroTo.Servidor;

/// <summary>
/// Guarda a chave da conta neste PC: um arquivo em persistentDataPath/BelreRen BR. Nenhuma chave
/// nasce aqui; só fica guardada a que a conta recebeu.
/// </summary>
internal static class PcCofre
{
    private static string Arquivo => Path.Combine(Application.persistentDataPath, "BelreRen BR", "chave-da-conta.txt");

    /// <summary>Grava a chave; true se ficou no disco.</summary>
    internal static bool Salvar(string chave)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Arquivo)!);
            // Grava num temporário e troca: uma queda no meio não deixa a chave pela metade.
            var tmp = Arquivo + ".tmp";
            File.WriteAllText(tmp, chave.Trim());
            File.Move(tmp, Arquivo, true);
            return true;
        }
        catch (Exception e)
        {
            Plugin.Registro?.LogWarning("[conta] não deu para guardar a chave: " + e.Message);
            return false;
        }
    }

    /// <summary>A chave guardada, ou null se não há nenhuma.</summary>
    internal static string? Ler()
    {
        try { return File.Exists(Arquivo) ? File.ReadAllText(Arquivo).Trim() : null; }
        catch { return null; }
    }
}
