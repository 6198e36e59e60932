using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JalveTro;

internal static class Aviso
{
    // mensagem de tela; fica de 4 a 9 s conforme o tamanho. Vai na HUD, não no mundo.
    private static TextMeshPro _txt;
    private static float _ate;
    public static int Contagem;

    public static void Mostrar(string s)
    {
        // The count and the log entry happen even when no HUD exists to show the notice.
        Contagem++;
        Plugin.Registro.LogInfo("[fp] aviso: " + s);
        try
        {
            if (!DestroyableSingleton<HudManager>.InstanceExists) return;
            var hud = DestroyableSingleton<HudManager>.Instance;
            // The text object is created once and parented under the HUD. Later calls only change
            // its text, position and deadline.
            if (_txt == null)
            {
                // usa a fonte do primeiro texto da HUD que tiver uma
                TextMeshPro sistema = null;
                foreach (var t in hud.GetComponentsInChildren<TextMeshPro>(true))
                    if (t != null && (t.font != null))
                    { sistema = t; break; }
                var go = new GameObject("JalveTro_Aviso") { layer = LayerMask.NameToLayer("UI") };
                _txt = go.AddComponent<TextMeshPro>();
                if (sistema != null)
                {
                    _txt.font = sistema.font;
                    _txt.fontSharedMaterial = sistema.fontSharedMaterial;
                }
                _txt.fontSize = 2.2f;
                _txt.alignment = TextAlignmentOptions.Center;
                _txt.enableWordWrapping = false;
                _txt.sortingOrder = 600;
                _txt.outlineWidth = 0.2f;
                go.transform.SetParent(hud.transform, false);
            }
            _txt.text = s;
            var uiCam = hud.UICamera;
            if (uiCam != null)
            {
                Vector3 p = uiCam.ViewportToWorldPoint(new Vector3(0.5f, 0.86f, 0f));
                // z is a fixed offset from the HUD root, not taken from the camera plane.
                p.z = hud.transform.position.z - 3f;
                _txt.transform.position = p;
                // The box is 40% of the visible width. Dividing by the lossy scale turns world
                // size into the rect's local units. For example, a width of 4 at scale 0.5 gives a
                // sizeDelta.x of 8.
                float largura = (uiCam.ViewportToWorldPoint(new Vector3(0.7f, 0.5f, 0f)) -
                                 uiCam.ViewportToWorldPoint(new Vector3(0.3f, 0.5f, 0f))).magnitude;
                float esc = Mathf.Max(0.0001f, Mathf.Abs(_txt.transform.lossyScale.x));
                // Wrapping is turned on only after a width is set. Without a UI camera it stays
                // off.
                _txt.enableWordWrapping = true;
                _txt.rectTransform.sizeDelta = new Vector2(largura / esc, 3f / esc);
            }
            _txt.gameObject.SetActive(true);
            // The notice stays 2.5 s plus 0.06 s per character, held between 4 and 9 s. 20
            // characters give 4 s, 50 give 5.5 s, and 110 or more give 9 s. A null text counts as
            // length 0.
            _ate = Time.unscaledTime + Mathf.Clamp(2.5f + 0.06f * (s?.Length ?? 0), 4f, 9f);
        }
        catch { }
    }

    public static void Quadro()
    {
        // Quadro must run every frame; the notice hides on the first frame past its deadline.
        if (_txt != null && _txt.gameObject.activeSelf && Time.unscaledTime > _ate)
            _txt.gameObject.SetActive(false);
        Fps();
    }

    // ─── medidor de quadros na tela ───
    // Só aparece com a opção ligada e a primeira pessoa ativa.
    private static TextMeshPro _fps;
    private static float _fpsProx, _fpsTempo;
    private static int _fpsQuadros;

    private static void Fps()
    {
        if (!(Ajustes.MostrarFps.Value && PrimeiraPessoa.Ativo))
        {
            if (_fps != null && _fps.gameObject.activeSelf) _fps.gameObject.SetActive(false);
            return;
        }
        _fpsQuadros++;
        _fpsTempo += Time.unscaledDeltaTime;
        // The first call, with no text object yet, goes straight on to create and show it.
        if (Time.unscaledTime < _fpsProx && _fps != null) return;

        // Média dos quadros desde a última leitura, atualizada a cada meio segundo.
        _fpsProx = Time.unscaledTime + 0.5f;
        // For example, 30 frames over 0.5 s read as 60. The floor stops a division by zero.
        float media = _fpsQuadros / Mathf.Max(0.001f, _fpsTempo);
        _fpsQuadros = 0; _fpsTempo = 0f;
        try
        {
            if (!DestroyableSingleton<HudManager>.InstanceExists) return;
            var hud = DestroyableSingleton<HudManager>.Instance;
            if (_fps == null)
            {
                TextMeshPro fonte = null;
                foreach (var t in hud.GetComponentsInChildren<TextMeshPro>(true))
                    if (t != null && (t.font != null)) { fonte = t; break; }
                var go = new GameObject("JalveTro_Fps") { layer = LayerMask.NameToLayer("UI") };
                _fps = go.AddComponent<TextMeshPro>();
                if (fonte != null) { _fps.font = fonte.font; _fps.fontSharedMaterial = fonte.fontSharedMaterial; }
                _fps.fontSize = 1.6f;
                _fps.alignment = TextAlignmentOptions.Left;
                _fps.enableWordWrapping = false;
                _fps.sortingOrder = 600;
                go.transform.SetParent(hud.transform, false);
            }
            var cam = hud.UICamera;
            if (cam != null)
            {
                Vector3 p = cam.ViewportToWorldPoint(new Vector3(0.02f, 0.97f, 0f));
                p.z = hud.transform.position.z - 3f;
                // With a top-left pivot, the text grows right and down from the 2%/97% viewport
                // point.
                _fps.rectTransform.pivot = new Vector2(0f, 1f);
                _fps.transform.position = p;
            }
            _fps.text = "FPS " + Mathf.RoundToInt(media);
            // verde a partir de 50, amarelo a partir de 28, vermelho abaixo
            _fps.color = media >= 50f
                ? new Color(0.30f, 0.83f, 0.46f)
                : media >= 28f ? new Color(0.97f, 0.78f, 0.12f) : new Color(0.86f, 0.15f, 0.18f);
            if (!_fps.gameObject.activeSelf) _fps.gameObject.SetActive(true);
        }
        catch { }
    }
}

/// <summary>
/// A opção "primeira pessoa" que o GarroTo publica na sala, lida por reflexão:
/// o mod funciona igual com ele instalado ou não — ele manda, este mod obedece.
/// (Reflexão porque um mod de IL2CPP não referencia a classe do outro com segurança.)
/// </summary>
internal static class SalaBelrerenBr
{
    private static bool _procurou;
    private static System.Reflection.MethodInfo _valor;
    private static System.Reflection.PropertyInfo _temSalaP;
    private static System.Reflection.FieldInfo _temSalaF;
    private static float _prox;
    private static string _fp;

    // valores das opções "corrida", "garra" e "fp_pre" da sala
    private static string _corrida, _garra, _pre;

    /// <summary>Diagnóstico: trata a primeira pessoa como ligada na sala.</summary>
    public static bool ForcadoPeloTeste;
    /// <summary>Diagnóstico: trata a opção fp_pre como ligada na sala.</summary>
    public static bool PreCarregarPeloTeste;

    /// <summary>
    /// The search runs only once, and a failure is not retried. The first assembly that holds the
    /// type wins.
    /// </summary>
    private static void Procurar()
    {
        _procurou = true;
        try
        {
            foreach (var a in System.AppDomain.CurrentDomain.GetAssemblies())
            {
                var t = a.GetType("GarroTo.Servidor.OpcoesDaSalaPublicas", false);
                if (t == null) continue;
                _valor = t.GetMethod("Valor", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static,
                                     null, new[] { typeof(string) }, null);
                // TemSala is looked up both as a property and as a field; the property wins if
                // both exist.
                _temSalaP = t.GetProperty("TemSala", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                _temSalaF = t.GetField("TemSala", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                Plugin.Registro.LogInfo("[fp] opções da sala do BELREREN BR: " + (_valor != null ? "achei" : "classe sem Valor(string)"));
                return;
            }
        }
        catch (System.Exception e) { Plugin.Registro.LogWarning("[fp] opções da sala: " + e.Message); }
    }

    private static string _visto = "";
    private static void Ler()
    {
        // The room is read at most once per second. Between reads, the cached values are returned.
        if (Time.unscaledTime < _prox) return;
        _prox = Time.unscaledTime + 1f;
        if (!_procurou) Procurar();
        // Values are cleared before each read, so no room or no Valor method reads as off.
        _fp = null; _corrida = null; _garra = null; _pre = null;
        if (_valor == null) return;
        try
        {
            bool temSala = _temSalaP != null ? (bool)_temSalaP.GetValue(null)
                                             : _temSalaF != null && (bool)_temSalaF.GetValue(null);
            if (!temSala) return;
            _fp = _valor.Invoke(null, new object[] { "fp" }) as string;
            _corrida = _valor.Invoke(null, new object[] { "corrida" }) as string;
            _garra = _valor.Invoke(null, new object[] { "garra" }) as string;
            _pre = _valor.Invoke(null, new object[] { "fp_pre" }) as string;
        }
        catch { _fp = null; }
        finally
        {
            // Só escreve quando muda, uma vez por segundo no pior caso.
            string foto = "fp=" + (_fp ?? "-") + " corrida=" + (_corrida ?? "-") + " garra=" + (_garra ?? "-")
                          + (_pre != null ? " fp_pre=" + _pre : "");
            if (foto != _visto)
            {
                _visto = foto;
                Plugin.Registro.LogInfo("[fp] sala do BELREREN BR: " + foto);
            }
        }
    }

    public static bool PrimeiraPessoaNaSala
    {
        // The test flag returns before any read happens.
        get { if (ForcadoPeloTeste) return true; Ler(); return _fp == "on"; }
    }

    /// <summary>Na sala, as opções "fp" e "corrida" estão ligadas.</summary>
    public static bool CorridaNaSala
    {
        // Each value must equal "on" exactly, with matching case.
        get { Ler(); return _fp == "on" && _corrida == "on"; }
    }

    /// <summary>Na sala, as opções "fp" e "garra" estão ligadas.</summary>
    public static bool GarraNaSala
    {
        get { Ler(); return _fp == "on" && _garra == "on"; }
    }

    public static string Valor { get { Ler(); return _fp ?? "(sem)"; } }

    /// <summary>Na sala, a opção "fp_pre" está ligada.</summary>
    public static bool PreCarregar
    {
        get { if (PreCarregarPeloTeste) return true; Ler(); return _pre == "on"; }
    }
}
