using System;

namespace RaldeVel.Jogo;

internal static partial class Porao
{
    /// <summary>O porão deste navio já foi fechado (a parede do gigante caiu).</summary>
    internal static bool Fechado
    {
        get
        {
            try { return _fechadoNoNavio != IntPtr.Zero && ShipStatus.Instance != null && _fechadoNoNavio == ShipStatus.Instance.Pointer; }
            catch { return false; }
        }
    }

    /// <summary>
    /// O quadro do porão: monta no navio novo, vigia quem está lá (reunião, quedas, fantasma),
    /// esconde dos de cima quem está embaixo, pernas, escalada e teias; depois os ossos, a câmera
    /// do parasita, os corpos esquecidos e os parasitas. Desligado, desmonta.
    /// </summary>
    public static void Quadro(float dt)
    {
        var ss = ShipStatus.Instance;
        bool ligado = ss != null && Bracos.Ativos && Ajustes.PoraoLigado.Value && !Ajustes.SoBracos.Value;
        if (!ligado)
        {
            if (_raiz != null || _dentro.Count > 0) { Desligar(); Limpar(); }
            return;
        }
        if (_navio != ss.Pointer) Montar(ss);
        if (!Pronto) return;
        Vigiar(dt);
        VisibilidadeDosOutros(ContemLocal || !LocalVivo());
        Pernas(dt);
        Escalar(dt);
        Teias(dt);
        Ossos.Quadro(dt);
        CameraDoParasita.Quadro(dt);
        CorposDoPorao.Quadro(dt);
        if (Ajustes.ParasitasNoPorao.Value) Parasitas.Quadro(dt);
    }
}
