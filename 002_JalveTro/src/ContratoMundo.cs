using System;

namespace JalveTro;

/// <summary>
/// O contrato que o mundo publica no `AppDomain` para outros pacotes, feito só de valores primitivos num `float[]`:
/// `{ligada, -5000, camada, escala da altura, altura da parede, escurece fora, versão do mundo, no duto}`.
/// </summary>
internal static class ContratoMundo
{
    public const string Chave = "belreren.fp.mundo";

    private static bool _posto;

    /// <summary>Escreve os valores do mundo deste quadro no contrato.</summary>
    public static void Publicar(bool ligada, float alturaParede, bool noDuto)
    {
        // Booleans go as 1 or 0, since the contract holds only floats.
        _v[0] = ligada ? 1f : 0f;
        _v[1] = Espaco.BaseY;
        _v[2] = Espaco.Camada;
        _v[3] = Modelo3D.EscalaAltura;
        _v[4] = alturaParede;
        _v[5] = 0.82f;          // o escurecimento fora da neblina
        _v[6] = VersaoDoMundo;
        _v[7] = noDuto ? 1f : 0f;
        // Posto uma vez no AppDomain: quem lê usa esse mesmo `float[]`, então escrever nele basta a cada quadro.
        if (!_posto)
        {
            _posto = true;
            // SetData stores the array itself, so later writes reach readers. If it fails, the
            // next call tries again.
            try { AppDomain.CurrentDomain.SetData(Chave, _v); }
            catch { _posto = false; }
        }
    }

    /// <summary>
    /// Readers go by position, so the length and the order of the eight slots must not change.
    /// </summary>
    private static readonly float[] _v = new float[8];

    /// <summary>A versão do mundo publicada no contrato.</summary>
    public static int VersaoDoMundo;
}
