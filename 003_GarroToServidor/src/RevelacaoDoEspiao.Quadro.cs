using System;

namespace GarroTo.Servidor;

internal sealed partial class RevelacaoDoEspiao
{
    private void Quadro(float agora)
    {
        if (!Valendo())
        {
            if (_seguindo) Esquecer();
            return;
        }
        var nave = ShipStatus.Instance;
        var esta = nave != null ? nave.Pointer : IntPtr.Zero;
        if (esta != _nave)
        {
            // Partida nova: a revelação é a do começo dela.
            Esquecer();
            _nave = esta;
            _naveEm = agora;
        }
        if (_nave == IntPtr.Zero || _acabou) return;
        if (!_seguindo)
        {
            // A revelação passa no começo da partida: depois da janela, não procura mais.
            if (agora - _naveEm > JanelaDaNave) { Acabou("passou o tempo da revelacao"); return; }
            Procurar(agora);
            return;
        }
        // A revelação sumiu (destruída).
        if (_intro == null) { Acabou("a revelacao acabou"); return; }
        Seguir();
    }
}
