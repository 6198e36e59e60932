using UnityEngine;

namespace RaldeVel.Jogo;

internal static partial class Dutos
{
    /// <summary>
    /// O quadro dos dutos: relista as tampas (navio novo, ou de 3 em 3 s), acelera quem entra no duto,
    /// as mãos agarram e puxam as tampas, a tampa é desenhada onde está, quem pisa no buraco aberto
    /// entra ou cai. Desligado, fecha tudo.
    /// </summary>
    public static void Quadro(float dt)
    {
        var ss = ShipStatus.Instance;
        if (ss == null || !Bracos.Ativos || !Ajustes.DutosFisicos.Value)
        {
            if (_tampas.Count > 0 || _quedas.Count > 0) Limpar();
            return;
        }
        // Navio novo: as tampas do anterior (e quem caía nelas) saem antes de listar as deste.
        if (ss.Pointer != _navio && _navio != System.IntPtr.Zero) Limpar();
        if (ss.Pointer != _navio || Time.unscaledTime >= _proxLista) Listar(ss);
        SemAnimacaoDeEntrar();
        foreach (BracosDoJogador b in Bracos.Todos)
        {
            if (b == null || b.Destruido || !b.Visivel || !Autoridade.PodeMover(b)) continue;
            Mao(b, b.E);
            Mao(b, b.D);
        }
        foreach (Tampa t in _tampas.Values)
        {
            Segurar(t);
            Desenhar(t);
        }
        Entrar();
        Quedas(dt);
    }
}
