using RaldeVel.Nucleo;
using UnityEngine;

namespace RaldeVel.Jogo;

/// <summary>Mouse e teclado. Os botoes do mouse guiam os bracos ate a mira
/// (ou a mira da primeira pessoa, quando houver).
/// Tecla de pegada: em Toque aperta o alvo ou troca a mao; em Segurar troca ao
/// apertar e ao soltar, e dois toques rapidos travam ate o proximo toque.</summary>
internal sealed class EntradaPc : IEntradaBracos
{
    public string Nome => "pc";

    private bool _ignoraE, _ignoraD;
    private bool _travaSegurar;     // trava do Segurar (dois toques rapidos)
    private bool _ignoraSoltura;    // nao soltar no KeyUp da segunda trava
    private float _ultimoToqueG = -10f;

    public void Ler(ref ComandosDosBracos c, in CorpoParaEntrada corpo)
    {
        Camera cam = Camera.main;
        if (cam == null) return;
        int botE = Ajustes.BotaoEsquerdo.Value;
        int botD = Ajustes.BotaoDireito.Value;
        bool bloqueado = Bloqueado();
        // Ignoring is decided once at press and lasts the whole hold. A drag begun while blocked
        // or over a game button never steers an arm.
        if (Input.GetMouseButtonDown(botE)) _ignoraE = bloqueado || SobreBotaoDoJogo();
        if (Input.GetMouseButtonDown(botD)) _ignoraD = bloqueado || SobreBotaoDoJogo();
        bool mouseE = Input.GetMouseButton(botE) && !_ignoraE && !bloqueado;
        bool mouseD = Input.GetMouseButton(botD) && !_ignoraD && !bloqueado;
        // Cleared only after the read, so the release frame still uses the flag.
        if (!Input.GetMouseButton(botE)) _ignoraE = false;
        if (!Input.GetMouseButton(botD)) _ignoraD = false;

        Vector3 wp = cam.ScreenToWorldPoint(Input.mousePosition);
        V2 mira = new V2(wp.x, wp.y);
        // A first-person crosshair overrides the mouse position.
        if (ContratoPrimeiraPessoa.Mira(out V2 crosshair))
            mira = crosshair;
        // Scales the offset from the shoulder. At 2, the target lands twice as far as the cursor.
        float sens = Mathf.Clamp(Ajustes.Sensibilidade.Value, 0.3f, 3f);
        if (mouseE && mouseD)
        {
            // Os dois botoes: os dois bracos seguem a mira medida a partir do centro do corpo.
            V2 o = (mira - corpo.Centro) * sens;
            c.CtrlE = c.CtrlD = true;
            c.AlvoE = corpo.OmbroE + o;
            c.AlvoD = corpo.OmbroD + o;
        }
        else if (mouseE) { c.CtrlE = true; c.AlvoE = corpo.OmbroE + (mira - corpo.OmbroE) * sens; }
        else if (mouseD) { c.CtrlD = true; c.AlvoD = corpo.OmbroD + (mira - corpo.OmbroD) * sens; }

        // While blocked, steering is already off and grab keys are ignored.
        if (bloqueado) return;

        if (Ajustes.TeclaSoltar != null && Ajustes.TeclaSoltar.Value != KeyCode.None && Input.GetKeyDown(Ajustes.TeclaSoltar.Value))
        {
            AgarrarAlvo.SoltarTudo();
            // Releasing all skips any grip key in the same frame.
            return;
        }

        KeyCode tF = Ajustes.TeclaPegada.Value;
        KeyCode tG = Ajustes.TeclaAgarrar != null ? Ajustes.TeclaAgarrar.Value : KeyCode.None;
        bool pressF = Input.GetKeyDown(tF) || (tG != KeyCode.None && Input.GetKeyDown(tG));
        bool upF = Input.GetKeyUp(tF) || (tG != KeyCode.None && Input.GetKeyUp(tG));
        if (Ajustes.Pegada.Value == ModoPegada.Alternar)
        {
            if (pressF)
            {
                // With no button held, Toque grabs the target. Otherwise it swaps the held hands.
                if (!mouseE && !mouseD) AgarrarAlvo.Apertar();
                else Trocar(ref c, mouseE, mouseD);
            }
            return;
        }
        // Segurar: apertou = mantem o F; repetiu = trava e segura ate o proximo toque
        if (pressF)
        {
            // A press while locked unlocks and swaps. Its key-up is ignored so it does not swap
            // back.
            if (_travaSegurar) { _travaSegurar = false; _ignoraSoltura = true; Trocar(ref c, mouseE, mouseD); }
            else
            {
                // Two presses within 0.3 s lock. The second press's swap then stays, because
                // key-up does not swap while locked.
                if (Time.unscaledTime - _ultimoToqueG < 0.3f) _travaSegurar = true;
                _ultimoToqueG = Time.unscaledTime;
                Trocar(ref c, mouseE, mouseD);
            }
        }
        if (upF)
        {
            if (_ignoraSoltura) { _ignoraSoltura = false; return; }
            if (!_travaSegurar) Trocar(ref c, mouseE, mouseD);
        }
    }

    private static void Trocar(ref ComandosDosBracos c, bool e, bool d)
    {
        // The flags are ORed, so several swaps in one frame accumulate. With no button held, both
        // hands swap.
        if (e | d) { c.TrocarE |= e; c.TrocarD |= d; }
        else { c.TrocarE = true; c.TrocarD = true; }
    }

    /// <summary>Menu de personalizar, aba do Inventario, minigame, reuniao, mapa ou chat
    /// tomando a tela.</summary>
    internal static bool Bloqueado()
    {
        // Any exception counts as not blocked.
        try
        {
            if (TelaDePersonalizar.Aberta) return true;
            if (AbaDoInventario.MenuAberto) return true;
            if (Minigame.Instance != null) return true;
            if (TarefasComBraco.Aberta) return true;
            // A meeting blocks input unless Porao.ContemLocal holds.
            if (MeetingHud.Instance != null && !Porao.ContemLocal) return true;
            if (ExileController.Instance != null) return true;
            if (MapBehaviour.Instance != null && MapBehaviour.Instance.IsOpen) return true;
            if (DestroyableSingleton<HudManager>.InstanceExists && DestroyableSingleton<HudManager>.Instance.Chat != null
                && DestroyableSingleton<HudManager>.Instance.Chat.IsOpenOrOpening) return true;
        }
        catch { }
        return false;
    }

    /// <summary>Clique em cima de um botao do proprio jogo: o clique fica com o botao.</summary>
    private static bool SobreBotaoDoJogo()
    {
        try
        {
            PassiveButtonManager pbm = DestroyableSingleton<PassiveButtonManager>.Instance;
            return pbm != null && pbm.currentOver != null;
        }
        catch { return false; }
    }
}
