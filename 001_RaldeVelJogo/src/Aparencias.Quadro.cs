using RaldeVel.Nucleo;
using RaldeVel.Nucleo.Rede;

namespace RaldeVel.Jogo;

internal static partial class Aparencias
{
    /// <summary>
    /// De meio em meio segundo anota o que cada um veste; manda a minha aparência (Maromba, detalhe
    /// Aparencia.Versao) quando ela muda, quando a sala ou o navio mudam ou quando chega gente nova,
    /// no máximo uma vez por segundo.
    /// </summary>
    internal static void Quadro()
    {
        var agora = UnityEngine.Time.unscaledTime;
        if (agora >= _prox)
        {
            _prox = agora + 0.5f;
            try
            {
                foreach (var p in PlayerControl.AllPlayerControls)
                {
                    if (p == null || p.Data == null) continue;
                    var o = p.Data.DefaultOutfit;
                    if (!_roupas.TryGetValue(p.PlayerId, out var r)) _roupas[p.PlayerId] = r = new Roupa();
                    r.Cor = o.ColorId; r.Skin = o.SkinId; r.Chapeu = o.HatId;
                    if (_vistos.Add(p.OwnerId)) _devendo = true;   // gente nova precisa da minha
                }
            }
            catch { }
        }
        if (!RedeBracos.Online || PlayerControl.LocalPlayer == null) return;
        try { _nave = ShipStatus.Instance != null ? ShipStatus.Instance.Pointer : 0; } catch { _nave = 0; }
        try { _sala = AmongUsClient.Instance != null ? AmongUsClient.Instance.GameId : int.MinValue; } catch { }
        int codigo = Minha.Codigo();
        if (codigo != _mandada || _sala != _salaMandada || _nave != _naveMandada) _devendo = true;
        if (!_devendo || agora < _proxMandar) return;
        _proxMandar = agora + 1f;
        Aparencia.Empacotar(codigo, out short a, out short b);
        RedeBracos.MandarCru(TipoMensagem.Maromba, 255, Aparencia.Versao, a, b, 0);
        _mandada = codigo; _salaMandada = _sala; _naveMandada = _nave; _devendo = false;
        Mandadas++;
        Ultimo = "mandei a minha: " + codigo;
    }

    /// <summary>
    /// De quem é a roupa que o boneco veste agora (a cor, a pele e o chapéu de quem ele imita): o
    /// próprio dono, outro jogador cuja roupa bate, ou -1 se não der pra saber.
    /// </summary>
    private static int DonoDaRoupa(PlayerControl pc)
    {
        if (pc == null) return -1;
        int cor; string skin, chapeu;
        try
        {
            var o = pc.CurrentOutfit ?? pc.Data.DefaultOutfit;
            cor = pc.cosmetics != null ? pc.cosmetics.ColorId : o.ColorId;
            skin = o.SkinId; chapeu = o.HatId;
        }
        catch { return -1; }
        if (_roupas.TryGetValue(pc.PlayerId, out var minha) && minha.Cor == cor && minha.Skin == skin && minha.Chapeu == chapeu)
            return pc.PlayerId;
        foreach (var kv in _roupas)
            if (kv.Value.Cor == cor && kv.Value.Skin == skin && kv.Value.Chapeu == chapeu) return kv.Key;
        // Ninguém anotado ainda: a roupa é do próprio boneco.
        return _roupas.Count == 0 ? pc.PlayerId : -1;
    }
}
