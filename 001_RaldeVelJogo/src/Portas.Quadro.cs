namespace RaldeVel.Jogo
{
    internal static partial class Portas
    {
        /// <summary>
        /// Uma vez por quadro: relista as portas (navio novo, ou de 3 em 3 s); a porta que acabou de
        /// fechar com mão nela passa a ser segurada; as seguradas disputam. Quem decide as portas é o
        /// treino ou o host.
        /// </summary>
        public static void Quadro(float dt)
        {
            var ss = ShipStatus.Instance;
            bool ligado = ss != null && Bracos.Ativos && Ajustes.PortasComResistencia.Value;
            if (!ligado)
            {
                if (_portas.Count > 0) Limpar();
                return;
            }
            bool decide = PodeDecidir;
            float agora = UnityEngine.Time.unscaledTime;
            if (ss.Pointer != _navio || agora >= _proxLista) Listar(ss);
            foreach (var e in new System.Collections.Generic.List<Estado>(_portas.Values))
            {
                if (e.Porta == null) continue;
                if (e.Resistindo)
                {
                    if (decide) Disputar(e, dt, agora);
                    continue;
                }
                bool aberta = e.Porta.IsOpen;
                if (e.AbertaAntes && !aberta)
                {
                    e.FechouEm = agora;
                    if (decide)
                    {
                        e.Maos = MaosNaPorta(e.Porta, null);
                        if (e.Maos > 0) Comecar(e);
                    }
                }
                e.AbertaAntes = e.Porta.IsOpen;
            }
        }

        /// <summary>A animação da porta para onde a disputa a deixou (a porta segurada não anda sozinha).</summary>
        private static void CongelarAnimacao(Estado e)
        {
            try { if (e.Porta.animator != null) e.Porta.animator.Speed = 0f; } catch { }
        }
    }
}
