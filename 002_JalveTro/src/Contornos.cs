/*
 * Each frame this drives two highlight systems. It first hands the camera and vent state to
 * ContornoExato. Once a second it finds the consoles targeted by the local player's unfinished
 * tasks (only sabotage tasks for an impostor) and re-photographs just the screen areas that
 * changed through Mundo3D.RefazerFotos, turning outlines on and off around that call. It also
 * keeps pulsing yellow frames over the current Pista targets whose objective test still fails. All
 * state is static: it resets when the Mundo3D instance or the Pista changes, and Apagar clears it
 * when the setting is off or an argument is null.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JalveTro;

/// Contorno nos consoles das tarefas pendentes, com oclusão por fotos (`Mundo3D.RefazerFotos`),
/// e moldura amarela pulsando nos objetivos da `Pista` que ainda não foram feitos.
internal static class Contornos
{
    /// <summary>
    /// Next unscaled time for a console recheck: set 1.5 s ahead when a new world arrives, then 1 s
    /// after each check.
    /// </summary>
    private static float _proxConferir;
    /// <summary>
    /// Consoles currently outlined, keyed by native pointer so the same console is recognised
    /// across checks.
    /// </summary>
    private static readonly Dictionary<nint, Console> _ligados = new();
    public static string Diag = "";
    private static Mundo3D _mundo;
    public static int Consoles => _ligados.Count;

    /// <summary>
    /// One frame object per target, created on first need and reused; a finished objective only
    /// hides it.
    /// </summary>
    private static readonly Dictionary<Alvo, GameObject> _molduras = new();
    /// <summary>
    /// Scratch set rebuilt every frame with the target names whose objective is still open.
    /// </summary>
    private static readonly HashSet<string> _querNomes = new();
    /// <summary>
    /// Each entry pairs a completion test with the target names it covers; while the energy door is
    /// closed, both "Gerador" and "Receptor" get frames.
    /// </summary>
    private static readonly (System.Func<Pista, bool> Feito, string[] Nomes)[] Objetivos =
    {
        (p => p.GangorraCruzada, new[] { "Gangorra" }),
        (p => p.Rede, new[] { "Alavanca" }),
        (p => p.PortaDupla != null && p.PortaDupla.Aberta, new[] { "DuploE", "DuploD" }),
        (p => p.PortaScanner != null && p.PortaScanner.Aberta, new[] { "Scanner1" }),
        (p => p.SaltoPego, new[] { "EstacaoSalto" }),
        (p => p.CaboLigado, new[] { "Plugue", "Tomada" }),
        (p => p.ChoquePego, new[] { "EstacaoChoque" }),
        (p => p.PortaEnergia != null && p.PortaEnergia.Aberta, new[] { "Gerador", "Receptor" }),
        (p => p.PainelLigado, new[] { "PainelFinal" }),
    };

    private static Pista _pista;
    private static GameObject _raizPista;
    /// <summary>
    /// Built once and shared: four thin bars forming a unit square outline, scaled per target.
    /// </summary>
    private static Mesh _malhaMoldura;

    public static void Quadro(Mundo3D m, PlayerControl eu, bool ui)
    {
        bool ligado = true;
        // If reading the setting throws, outlines stay enabled.
        try { ligado = Ajustes.ContornoObjetivos.Value; } catch { }
        if (m == null || eu == null || !ligado) { Apagar(); return; }
        // A different world instance makes the recorded consoles and frames stale.
        if (!ReferenceEquals(m, _mundo))
        {
            _mundo = m;
            _ligados.Clear();
            _proxConferir = Time.unscaledTime + 1.5f;
            LimparPista();
        }
        float t = Time.unscaledTime;
        // A loaded model with no tiles yet counts as covered, which postpones console rechecks.
        bool vendando = m.Modelo != null && m.Ladrilhos.Count == 0;
        try { ContornoExato.Quadro(m, PrimeiraPessoa.Cam, vendando, DutoFP.Embaixo); }
        catch (System.Exception e) { ContornoExato.Diag = "erro: " + e.GetType().Name; }
        // When ui is true the console recheck is skipped, but the frames still update.
        if (!vendando && !ui && t >= _proxConferir)
        {
            _proxConferir = t + 1f;
            try { ConferirConsoles(m, eu); } catch (System.Exception e) { Diag = "consoles: " + e.GetType().Name; }
        }
        // dentro do duto a moldura some
        if (_raizPista != null && _raizPista.activeSelf == DutoFP.Embaixo) _raizPista.SetActive(!DutoFP.Embaixo);
        try { PistaQuadro(t); } catch { }
    }

    private static bool Impostor(PlayerControl eu)
    {
        try { return eu.Data != null && eu.Data.Role != null && eu.Data.Role.IsImpostor; } catch { return false; }
    }

    private static void ConferirConsoles(Mundo3D m, PlayerControl eu)
    {
        var vistos = new Dictionary<nint, Console>();
        ShipStatus s = ShipStatus.Instance;
        Il2CppSystem.Collections.Generic.List<PlayerTask> tarefas = eu.myTasks;
        // impostor só contorna os consoles das sabotagens em andamento
        bool impostor = Impostor(eu);
        if (s != null && tarefas != null && s.AllConsoles != null)
        {
            var todos = s.AllConsoles;
            for (int i = 0; i < todos.Length; i++)
            {
                Console c = todos[i];
                if (c == null) continue;
                foreach (PlayerTask tarefa in tarefas)
                {
                    if (tarefa == null) continue;
                    try
                    {
                        if (tarefa.IsComplete) continue;
                        if (impostor && tarefa.TryCast<SabotageTask>() == null) continue;
                        if (tarefa.ValidConsole(c)) { vistos[c.Pointer] = c; break; }
                    }
                    catch { }
                }
            }
        }
        // Same count and every key already present means nothing changed, so no photos are redone.
        bool mesmo = vistos.Count == _ligados.Count;
        if (mesmo) foreach (nint k in vistos.Keys) if (!_ligados.ContainsKey(k)) { mesmo = false; break; }
        if (mesmo) return;
        // só refaz os ladrilhos dos consoles que entraram ou saíram
        List<Rect> areas = new List<Rect>();
        foreach (var kv in vistos)
            if (!_ligados.ContainsKey(kv.Key)) { try { areas.Add(AreaDoConsole(kv.Value)); } catch { } }
        foreach (var kv in _ligados)
            if (!vistos.ContainsKey(kv.Key)) { try { areas.Add(AreaDoConsole(kv.Value)); } catch { } }
        List<Console> lista = new List<Console>(vistos.Values);
        // This returns before _ligados is updated, so the same difference is found and retried at
        // the next check.
        if (m.Ladrilhos.Count == 0) return; // ladrilho ainda no tamanho da malha - espera
        // The two callbacks switch the outlines of every listed console on and then off around the
        // re-render; n is the tile count it reports for the log.
        int n = m.RefazerFotos(areas, () => { foreach (Console c in lista) { try { c.SetOutline(true, false); } catch { } } },
            () => { foreach (Console c in lista) { try { c.SetOutline(false, false); } catch { } } });
        _ligados.Clear();
        foreach (var kv in vistos) _ligados[kv.Key] = kv.Value;
        Diag = "consoles=" + _ligados.Count + " refiz " + n + " ladrilho(s) (vez " + m.Refotos + ")";
        Plugin.Registro.LogInfo("[fp] contorno: " + Diag);
    }

    private static void PistaQuadro(float t)
    {
        Pista pista = Pista.Atual;
        // A new or vanished Pista destroys the old frames before any new ones are made.
        if (!ReferenceEquals(pista, _pista)) { LimparPista(); _pista = pista; }
        if (pista == null) return;
        _querNomes.Clear();
        foreach (var (feito, nomes) in Objetivos)
        {
            bool pronto = false;
            try { pronto = feito(pista); } catch { }
            if (!pronto) foreach (string nome in nomes) _querNomes.Add(nome);
        }
        if (_raizPista == null)
        {
            _raizPista = Espaco.Objeto("JalveTro_ContornosPista", null);
            UnityEngine.Object.DontDestroyOnLoad(_raizPista);
        }
        if (_malhaMoldura == null)
        {
            var formas = new Formas();
            Color amarelo = new Color(1f, 0.86f, 0.12f);
            formas.Caixa(new Vector3(0f, 0.5f, 0f), new Vector3(1.07f, 0.07f, 0.07f), amarelo);
            formas.Caixa(new Vector3(0f, -0.5f, 0f), new Vector3(1.07f, 0.07f, 0.07f), amarelo);
            formas.Caixa(new Vector3(0.5f, 0f, 0f), new Vector3(0.07f, 1f, 0.07f), amarelo);
            formas.Caixa(new Vector3(-0.5f, 0f, 0f), new Vector3(0.07f, 1f, 0.07f), amarelo);
            _malhaMoldura = formas.Fazer("JalveTro_MolduraObjetivo");
        }
        // Scale swings by ±6% at 5 rad/s, a period of about 1.26 s.
        float pulso = 1f + 0.06f * Mathf.Sin(t * 5f);
        foreach (Alvo a in pista.Alvos)
        {
            if (a == null) continue;
            bool quer = _querNomes.Contains(a.Nome) && a.Ativo;
            _molduras.TryGetValue(a, out var go);
            if (!quer) { if (go != null && go.activeSelf) go.SetActive(false); continue; }
            if (go == null)
            {
                go = MalhaCor.Objeto("Moldura_" + a.Nome, _raizPista.transform, _malhaMoldura);
                _molduras[a] = go;
            }
            if (!go.activeSelf) go.SetActive(true);
            // A near-zero normal falls back to up, and a nearly vertical normal uses forward as
            // the up hint so LookRotation stays defined.
            Vector3 nrm = a.Normal.sqrMagnitude > 0.0001f ? a.Normal.normalized : Vector3.up;
            Vector3 para = Mathf.Abs(Vector3.Dot(nrm, Vector3.up)) > 0.9f ? Vector3.forward : Vector3.up;
            // An explicit frame size is used when MolduraTam.x is positive; otherwise a square is
            // built from the radius, so Raio 0.5 gives 1.14 before the pulse. Both branches offset
            // the frame 0.03 along the normal.
            if (a.MolduraTam.x > 0f)
            {
                go.transform.SetPositionAndRotation(a.MolduraCentro + nrm * 0.03f, Quaternion.LookRotation(nrm, para));
                go.transform.localScale = new Vector3(a.MolduraTam.x * pulso, a.MolduraTam.y * pulso, 0.4f);
            }
            else
            {
                float tam = (a.Raio * 2f) + 0.14f;
                go.transform.SetPositionAndRotation(a.Pos + nrm * 0.03f, Quaternion.LookRotation(nrm, para));
                go.transform.localScale = new Vector3(tam * pulso, tam * pulso, 0.4f);
            }
        }
    }

    private static void LimparPista()
    {
        foreach (GameObject g in _molduras.Values) { if (g != null) Espaco.Destruir(g); }
        _molduras.Clear();
        _pista = null;
    }

    private static void Apagar()
    {
        // Frames are destroyed only while their root is active, but the outline state and the
        // world reference are always cleared.
        if (_raizPista != null && _raizPista.activeSelf) LimparPista();
        ContornoExato.Limpar();
        _mundo = null;
    }

    private static Rect AreaDoConsole(Console c)
    {
        // With no Image, a 0.8 square centred on the console is used instead.
        Bounds b = c.Image != null ? c.Image.bounds : new Bounds(c.transform.position, new Vector3(0.8f, 0.8f, 0f));
        // Pads 0.25 on every side: bounds from 0 to 1 become a rect from -0.25 to 1.25.
        return Rect.MinMaxRect(b.min.x - 0.25f, b.min.y - 0.25f, b.max.x + 0.25f, b.max.y + 0.25f);
    }
}
