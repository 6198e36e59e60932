using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;

namespace GarroTo.Servidor;

/// <summary>
/// A grade do chão de cada mapa que vem com o mod: o mesmo texto que a api manda (p / m / l,
/// lido por EspectroAtravessa.Grade). Fica em config/BelreRen BR/grades/mapa-N.txt; sem o
/// arquivo, o mapa espera a grade da api.
/// </summary>
internal static class GradesDosMapas
{
    private static readonly Dictionary<int, string?> _lidas = new();

    internal static string? DoMapa(int mapa)
    {
        if (mapa < 0) return null;
        if (_lidas.TryGetValue(mapa, out var texto)) return texto;
        try
        {
            var arquivo = Path.Combine(Paths.ConfigPath, "BelreRen BR", "grades", "mapa-" + mapa + ".txt");
            texto = File.Exists(arquivo) ? File.ReadAllText(arquivo) : null;
        }
        catch (Exception e)
        {
            Plugin.Registro.LogWarning("[espectro] grade do mapa " + mapa + ": " + e.Message);
            texto = null;
        }
        return _lidas[mapa] = texto;
    }
}
