/*
 * Writes the course's mission list into the HUD task panel and drives the game's progress bar from
 * it. Each Quadro evaluates a fixed list of (title, predicate) pairs against Pista.Atual and
 * counts the completed ones. It puts alerts for active sabotages above the list and colours each
 * line green or white. Completion sound and popup fire only on a false-to-true change against the
 * _antes snapshot. The first frame after start or after Esconder only takes that snapshot, so
 * missions already done then stay silent.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace JalveTro;

// lista de missões da pista, escrita no painel de tarefas do HUD, e a barra de progresso
internal static class Missoes
{
    /// <summary>
    /// Display order of the missions. Each predicate reads a Pista flag or door state; a door
    /// missing from the track counts as not done.
    /// </summary>
    private static readonly (string titulo, System.Func<Pista, bool> feito)[] Lista =
    {
        ("Escudos até o Armazém: atravessar a GANGORRA", p => p.GangorraCruzada),
        ("Elétrica: puxar a ALAVANCA do gerador", p => p.Rede),
        ("Armazém: escanear a MÃO nos DOIS scanners da porta", p => p.PortaDupla is { Aberta: true }),
        ("Corredor de cima: escanear a MÃO na porta", p => p.PortaScanner is { Aberta: true }),
        ("Chão quebrado: pegar a mão de SALTO", p => p.SaltoPego),
        ("Canos: pular com a mão de SALTO", p => p.BarreiraPassada),
        ("Reator: levar o CABO até a tomada", p => p.CaboLigado),
        ("Reator: pegar a mão de CHOQUE", p => p.ChoquePego),
        ("Navegação: energia no PORTÃO", p => p.PortaEnergia is { Aberta: true }),
        ("Navegação: ligar o PAINEL FINAL", p => p.PainelLigado),
    };

    /// <summary>
    /// State of each mission on the previous frame; null until the first Quadro after start or
    /// Esconder.
    /// </summary>
    private static bool[] _antes;
    private static string _texto = "";
    /// <summary>
    /// Number of missions (ten).
    /// </summary>
    public static int Total = Lista.Length;
    public static int Feitas;
    public static bool Ativa;

    private static ProgressTracker _barra;
    private static MaterialPropertyBlock _bloco;
    public static string DiagBarra = "";

    // barra de progresso do jogo: uma tira por missão, cheia para as feitas
    private static void Barra(int feitas, int total)
    {
        try
        {
            // Looks up the progress tracker once, including inactive children, and caches it.
            if (_barra == null)
                _barra = DestroyableSingleton<HudManager>.Instance.GetComponentInChildren<ProgressTracker>(true);
            if (_barra == null || _barra.TileParent == null) return;
            var mat = _barra.TileParent.material;
            if (mat == null) return;
            // Records the values the game had set, before they are overwritten below.
            DiagBarra = $"jogo: buckets={mat.GetFloat("_Buckets")} cheios={mat.GetFloat("_FullBuckets")} cur={_barra.curValue}";
            // Sets one bucket per mission with the completed ones full, e.g. 10 and 3, on the
            // material and again on the renderer's property block.
            mat.SetFloat("_Buckets", total);
            mat.SetFloat("_FullBuckets", feitas);
            _bloco ??= new MaterialPropertyBlock();
            _barra.TileParent.GetPropertyBlock(_bloco);
            Compat12.FloatNoBloco(_bloco, Shader.PropertyToID("_Buckets"), total);
            Compat12.FloatNoBloco(_bloco, Shader.PropertyToID("_FullBuckets"), feitas);
            _barra.TileParent.SetPropertyBlock(_bloco);
        }
        catch { }
    }

    public static void Quadro(bool ui, float dt)
    {
        var p = Pista.Atual;
        // No track or no HUD: marked inactive, and the panel text is left as it was.
        if (p == null || !DestroyableSingleton<HudManager>.InstanceExists)
        {
            Ativa = false;
            return;
        }
        Ativa = true;

        // o estado inicial não conta como conclusão
        if (_antes == null || _antes.Length != Lista.Length)
        {
            // Baseline taken from the current state, so these values do not count as completions.
            _antes = new bool[Lista.Length];
            for (int i = 0; i < Lista.Length; i++)
                _antes[i] = Lista[i].feito(p);
        }

        var sb = new StringBuilder();
        sb.Append("<b>ENERGIA DA NAVE</b>");
        int feitas = 0;
        // Counted in a separate pass so the header can show the total before the lines are
        // written.
        for (int i = 0; i < Lista.Length; i++)
            if (Lista[i].feito(p)) feitas++;
        sb.Append(" (").Append(feitas).Append('/').Append(Lista.Length).Append(")\n");
        // Sabotage alerts go in red between the header and the missions.
        foreach (var aviso in Alertas(p))
            sb.Append("<color=#FF4A3A>").Append(aviso).Append("</color>\n");
        for (int i = 0; i < Lista.Length; i++)
        {
            var f = Lista[i].feito(p);
            // Fires only on the rising edge. A mission undone by a sabotage updates _antes
            // silently, and completing it again fires once more.
            if (f && !_antes[i])
            {
                Sons.TarefaConcluida();
                try { DestroyableSingleton<HudManager>.Instance.ShowTaskComplete(); } catch { }
                Plugin.Registro.LogInfo($"[fp] missão concluída: {Lista[i].titulo}");
            }
            _antes[i] = f;
            sb.Append(f ? "<color=#3CE06A>" : "<color=#FFFFFF>").Append(Lista[i].titulo).Append("</color>\n");
        }
        Feitas = feitas;
        _texto = sb.ToString();
        try
        {
            var taskPanel = DestroyableSingleton<HudManager>.Instance.TaskPanel;
            // The panel text is assigned only when it differs from what is already shown.
            if (taskPanel != null && taskPanel.taskText != null && taskPanel.taskText.text != _texto)
                taskPanel.taskText.text = _texto;
        }
        catch { }
        Barra(feitas, Lista.Length);
    }

    /// <summary>
    /// Each alert stays while its sabotage is marked active and, except for the gates, while its
    /// effect is still undone.
    /// </summary>
    private static IEnumerable<string> Alertas(Pista p)
    {
        if (p.Sabotada("rede") && !p.Rede) yield return "SABOTAGEM: a rede caiu! Alavanca da Elétrica";
        if (p.Sabotada("gangorra") && p.Gang is { Travada: false }) yield return "SABOTAGEM: a gangorra soltou! Puxe de novo";
        if (p.Sabotada("portoes")) yield return "SABOTAGEM: portões travados! Aperte os botões de novo";
        if (p.Sabotada("cabo") && !p.CaboLigado) yield return "SABOTAGEM: o cabo do Reator caiu! Ligue de novo";
    }

    public static string Texto => _texto;

    public static void Esconder()
    {
        Ativa = false;
        // Clearing the snapshot makes the next Quadro take a fresh baseline.
        _antes = null;
    }
}
