using System;

namespace GarroTo.Servidor
{
    internal sealed partial class PainelDoEspiao
    {
        // Análise que não voltou em tanto tempo: os botões acendem de novo.
        private const float AnaliseEsquecida = 15f;

        private void Quadro(float agora)
        {
            EstadoDoEspiao.Tique(agora);
            var nave = ShipStatus.Instance;
            IntPtr esta = nave != null ? nave.Pointer : IntPtr.Zero;
            if (esta != _nave)
            {
                // Outra partida: as bolhas e os botões da anterior não valem mais.
                Esquecer();
                _nave = esta;
            }
            if (_analisando != 0 && agora - _analisandoDesde > AnaliseEsquecida) _analisando = 0;
            var hud = DestroyableSingleton<HudManager>.InstanceExists ? DestroyableSingleton<HudManager>.Instance : null;
            var chat = hud != null ? hud.Chat : null;
            // Impostor já lê o próprio chat; fora da partida ou sem ser o Espião, nada aparece.
            if (_nave == IntPtr.Zero || chat == null || !EstadoDoEspiao.Ativo || EuImpostor())
            {
                Esconder();
                return;
            }
            Linhas(chat);
            if (!EuVivo()) TirarBotoes();
            LinhaDoChat(chat, agora);
            CartaoDaReuniao();
        }
    }
}
