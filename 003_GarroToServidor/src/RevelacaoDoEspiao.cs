using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using Il2CppInterop.Runtime.Runtime;

namespace GarroTo.Servidor;

/// <summary>
/// Enquanto a revelação aparece, põe o nome do Espião no lugar do nome da
/// função de quem é Espião neste cliente.
/// </summary>
internal sealed partial class RevelacaoDoEspiao : MonoBehaviour
{
    /// <summary>
    /// O nome do Espião na tela da função.
    /// </summary>
    internal const string Nome = "Espião";

    /// <summary>
    /// A frase de quem é Espião, no lugar da descrição da função.
    /// </summary>
    internal const string Frase = "Lê o chat dos impostores e usa /analisar.";

    private const float JanelaDaNave = 40f;

    /// <summary>
    /// O tamanho do ícone do Espião em relação à altura de uma linha do rótulo.
    /// </summary>
    private const float IconeNaLinha = 0.8f;

    /// <summary>
    /// A distância do ícone até o início do texto, em múltiplos do seu
    /// tamanho.
    /// </summary>
    private const float EspacoDoIcone = 1.25f;

    /// <summary>
    /// Até que fração da largura da tela vale encolher a letra quando o texto
    /// com o ícone for largo de mais.
    /// </summary>
    private const float LarguraMaxima = 0.9f;

    /// <summary>O texto que este script pôs no rótulo.</summary>
    private string? _meuTexto;

    /// <summary>
    /// Il2CppInterop builds the managed wrapper through this pointer constructor, so an injected
    /// MonoBehaviour needs it.
    /// </summary>
    public RevelacaoDoEspiao(IntPtr ptr) : base(ptr)
    {
    }

    private static ManualLogSource Log => Plugin.Registro;

    private IntPtr _nave;
    private float _naveEm;
    private float _proxBusca;
    private float _proxBuscaLarga;
    private bool _acabou;
    private bool _seguindo;
    private IntroCutscene? _intro;
    private TextMeshPro? _rotulo;
    /// <summary>O ícone do Espião, na revelação: um objetinho de cena filho do
    /// rótulo, com um <see cref="SpriteRenderer"/>.</summary>
    private GameObject? _icone;
    /// <summary>O renderizador dele: a transparência segue a do texto a cada
    /// quadro.</summary>
    private SpriteRenderer? _arte;
    /// <summary>
    /// Distinct error texts already logged. At most 10 are kept, so a recurring fault cannot flood
    /// the log.
    /// </summary>
    private readonly HashSet<string> _erros = new();
    /// <summary>
    /// Counts how often the name was put back after the label changed. Seguir caps it at 3.
    /// </summary>
    private int _reaplicou;
    /// <summary>
    /// Icon size in the label's local units, taken when the text is applied.
    /// </summary>
    private float _iconeLocal;
    /// <summary>
    /// Font size at the moment the icon size was taken. The icon scales by the ratio of the current
    /// size to this one.
    /// </summary>
    private float _letraDoIcone;
    private float _pausaAte;

    private void LateUpdate()
    {
        // Unscaled time keeps the throttles and the pause advancing when the game's time scale
        // changes.
        var agora = Time.unscaledTime;
        if (agora < _pausaAte) return;
        try
        {
            Quadro(agora);
        }
        catch (Exception ex)
        {
            // After any exception the whole frame is skipped for 2 s rather than throwing again
            // every frame.
            _pausaAte = agora + 2f;
            var chave = ex.GetType().Name + ": " + ex.Message;
            // The count is checked first, so after 10 distinct errors nothing more is stored. A
            // repeated error is never logged twice.
            if (_erros.Count < 10 && _erros.Add(chave))
                Log.LogWarning("[revelacao] " + chave + "\n" + ex.StackTrace);
        }
    }

    /// <summary>Só em jogo online, com a chave da sala e na região.</summary>
    private static bool Valendo()
    {
        var client = AmongUsClient.Instance;
        if (client == null || client.NetworkMode != NetworkModes.OnlineGame) return false;
        if (!SalaApi.TemChave) return false;
        return NaRegiao();
    }

    private static bool NaRegiao() => EstadoDoEspiao.NaRegiao();

    /// <summary>
    /// Clears only per-reveal state. The error set and the pause deadline survive.
    /// </summary>
    private void Esquecer()
    {
        _intro = null;
        _rotulo = null;
        _icone = null;
        _arte = null;
        _meuTexto = null;
        _reaplicou = 0;
        _seguindo = false;
        _acabou = false;
        _proxBusca = 0f;
        _proxBuscaLarga = 0f;
    }

    private void Acabou(string porque)
    {
        // This logs before Esquecer because it reads _meuTexto, which Esquecer clears.
        Log.LogInfo("[revelacao] " + porque + " (" + EstadoDoEspiao.Perguntas + " pergunta(s), Espiao " + (EstadoDoEspiao.Sou?.ToString() ?? "nao sei") + (_meuTexto != null ? ", o Espiao foi mostrado" : "") + ")");
        Esquecer();
        // Set after Esquecer, which would reset it to false.
        _acabou = true;
    }

    private void Procurar(float agora)
    {
        // The HUD lookup runs at most every 0.2 s.
        if (agora < _proxBusca) return;
        _proxBusca = agora + 0.2f;
        // Primeiro a do HUD.
        if (DestroyableSingleton<HudManager>.InstanceExists)
        {
            var nossa = DestroyableSingleton<HudManager>.Instance.GetComponentInChildren<IntroCutscene>();
            if (nossa != null) { Achou(nossa, "no HUD", agora); return; }
        }
        if (agora < _proxBuscaLarga) return;
        // The scene-wide FindObjectOfType runs only when the HUD has no cutscene, and at most once
        // per second.
        _proxBuscaLarga = agora + 1f;
        // Senão, qualquer uma na cena.
        var qualquer = UnityEngine.Object.FindObjectOfType<IntroCutscene>();
        if (qualquer != null) Achou(qualquer, "pela busca larga", agora);
    }

    private void Achou(IntroCutscene intro, string onde, float agora)
    {
        _intro = intro;
        _seguindo = true;
        Log.LogInfo("[revelacao] revelacao achada " + onde + " " + (agora - _naveEm).ToString("0.0", CultureInfo.InvariantCulture) + " s depois da nave");
    }

    private void Seguir()
    {
        // Only called once Achou has set _intro.
        var intro = _intro!;
        TextMeshPro rotulo;
        try
        {
            rotulo = intro.RoleText;
            // Nothing changes while the hide-and-seek panels are showing.
            if (intro.HideAndSeekPanels != null && intro.HideAndSeekPanels.activeInHierarchy) return;
        }
        catch (Exception)
        {
            // Any exception while reading the cutscene is taken to mean the reveal is over.
            Acabou("a revelacao acabou");
            return;
        }
        if (rotulo == null) return;
        var vivo = rotulo.gameObject.activeInHierarchy && !string.IsNullOrEmpty(rotulo.text);
        // Waits for an active label with text. The server answer must be true, so null does
        // nothing.
        if (!vivo || EstadoDoEspiao.Sou != true) return;

        if (_meuTexto == null)
        {
            // Se o cliente me acha impostor, a função verdadeira fica.
            if (SouImpostor())
            {
                // The client's own impostor role wins, and Acabou stops any further handling.
                Acabou("o servidor disse Espiao, mas sou impostor: nao mexo");
                return;
            }
            // Later frames re-apply only when the label differs from what was written. This
            // happens at most 3 times, and never when the visible text already contains Nome.
            Aplicar(intro, rotulo);
        }
        else if (rotulo.text != _meuTexto && _reaplicou < 3 && !Limpo(rotulo.text).Contains(Nome))
        {
            // O texto do rótulo foi trocado: põe o Espião de novo.
            _reaplicou++;
            Log.LogInfo("[revelacao] o nome foi trocado para '" + Limpo(rotulo.text) + "': ponho o Espiao de novo");
            Aplicar(intro, rotulo);
        }
        // Runs every frame while following, so the icon keeps tracking the text.
        Acompanhar(rotulo);
    }

    private static bool SouImpostor()
    {
        try
        {
            var p = PlayerControl.LocalPlayer;
            var jogador = p != null ? p.Data : null;
            // A failure while reading the role counts as not impostor.
            return jogador != null && jogador.Role != null && jogador.Role.IsImpostor;
        }
        catch
        {
            return false;
        }
    }

    private static RoleBehaviour? MinhaFuncao()
    {
        try
        {
            var p = PlayerControl.LocalPlayer;
            var jogador = p != null ? p.Data : null;
            return jogador != null ? jogador.Role : null;
        }
        catch
        {
            return null;
        }
    }

    private void Aplicar(IntroCutscene intro, TextMeshPro rotulo)
    {
        _rotulo = rotulo;
        var antes = rotulo.text;
        var antesLimpo = Limpo(antes).Trim();
        var suaFuncao = MinhaFuncao();
        var nomeAtual = suaFuncao != null ? Limpo(suaFuncao.NiceName).Trim() : null;
        // The title is replaced whole only for a Crewmate whose label shows that role's own name,
        // tags stripped. Any other title keeps its text with " - Espião" appended.
        var a_sua_funcao = suaFuncao != null
                           && suaFuncao.Role == RoleTypes.Crewmate
                           && (nomeAtual == null || antesLimpo == nomeAtual);
        // Na SUA função o título é só o nome; no lugar de qualquer outra, acrescenta o Espião.
        var texto = a_sua_funcao ? Nome : antes + " - Espião";
        // O ícone do Espião, à esquerda do texto.
        var linha = rotulo.GetPreferredValues("Hg").y;
        var sprite = IconesDasFuncoes.De("espiao");
        _iconeLocal = linha * IconeNaLinha;
        _letraDoIcone = rotulo.fontSize;
        var espaco = "";
        if (sprite != null)
        {
            // A largura de um "em" medida no próprio rótulo.
            var espaco0 = rotulo.GetPreferredValues("<space=1em>x").x - rotulo.GetPreferredValues("x").x;
            // Without rich text the tag would print literally. A near-zero em is skipped so it is
            // never divided by.
            if (rotulo.richText && espaco0 > 0.0001f)
            {
                var cheio = _iconeLocal * EspacoDoIcone;
                // Example: a line of 1.0 gives an icon of 0.8 and a gap of 1.0. If 1em measures
                // 0.5, the tag is <space=2em>.
                espaco = "<space=" + (cheio / espaco0).ToString("0.###", CultureInfo.InvariantCulture) + "em>";
            }
        }
        var comIcone = espaco + texto;
        // Se o texto com o ícone passa da largura que cabe na tela, encolhe a letra.
        var letraDoJogo = rotulo.fontSize;
        var camera = UnityEngine.Camera.main;
        if (!rotulo.enableAutoSizing && camera != null && camera.orthographic)
        {
            // Preferred width is in local units. Multiplying by the absolute world x scale lets it
            // be compared with the camera width.
            var escalaDoPai = Mathf.Abs(rotulo.transform.lossyScale.x);
            var larguraPedida = rotulo.GetPreferredValues(comIcone).x * escalaDoPai;
            // An orthographic camera shows 2 × size × aspect in width. With size 3 and aspect 16/9
            // that is 10.67, so 9.6 is allowed, and a text 12 wide gets its font scaled by 0.8.
            var larguraDoCanto = camera.orthographicSize * 2f * camera.aspect * LarguraMaxima;
            if (larguraPedida > larguraDoCanto && larguraPedida > 0.0001f)
                rotulo.fontSize = letraDoJogo * (larguraDoCanto / larguraPedida);
        }
        rotulo.text = comIcone;
        // Keeps exactly what was written, so a later change by anything else shows up as a
        // mismatch.
        _meuTexto = comIcone;
        try
        {
            // Rebuilds the mesh now so textInfo holds positions for the new text. Failures are
            // ignored.
            rotulo.ForceMeshUpdate(false, false);
        }
        catch
        {
        }
        if (a_sua_funcao)
        {
            try
            {
                // The description is replaced only when the whole title was.
                var frase = intro.RoleBlurbText;
                if (frase != null) frase.text = Frase;
            }
            catch
            {
            }
        }
        // O ícone num objetinho de cena filho do rótulo, invisível até o
        // primeiro Acompanhar.
        if (sprite != null && _icone == null)
        {
            // Created once. A re-apply reuses it.
            _icone = new GameObject("BelreRenIconeDoEspiao");
            // Same layer and sorting as the label, so it is drawn by the same camera in the same
            // order.
            _icone.layer = rotulo.gameObject.layer;
            // With worldPositionStays false, Acompanhar can place it in the label's own
            // coordinates.
            _icone.transform.SetParent(rotulo.transform, false);
            _arte = _icone.AddComponent<SpriteRenderer>();
            _arte.sprite = sprite;
            var tela = rotulo.GetComponent<Renderer>();
            if (tela != null)
            {
                _arte.sortingLayerID = tela.sortingLayerID;
                _arte.sortingOrder = tela.sortingOrder;
            }
            _arte.color = new Color(1f, 1f, 1f, 0f);
        }
        Log.LogInfo("[revelacao] Espiao na tela da funcao: '" + Limpo(antes) + "' -> '" + texto + "'"
                    + (a_sua_funcao ? " + frase" : "")
                    + (sprite != null ? " + icone" : " (sem icone)")
                    + "; letra " + letraDoJogo.ToString("0.##", CultureInfo.InvariantCulture)
                    + (rotulo.fontSize != letraDoJogo ? " -> " + rotulo.fontSize.ToString("0.##", CultureInfo.InvariantCulture) : "")
                    + ", autoajuste " + rotulo.enableAutoSizing + ", alinhamento " + rotulo.alignment
                    + ", linha " + linha.ToString("0.###", CultureInfo.InvariantCulture) + " (local)"
                    + ", espaco '" + espaco + "'");
    }

    /// <summary>
    /// Cada quadro: põe o ícone à esquerda da primeira letra visível, na
    /// altura do meio das letras, em coordenadas locais do rótulo, e com a
    /// transparência do texto.
    /// </summary>
    private void Acompanhar(TextMeshPro rotulo)
    {
        if (_icone == null || _arte == null) return;
        var minX = float.PositiveInfinity;
        var minY = float.PositiveInfinity;
        var maxY = float.NegativeInfinity;
        var info = rotulo.textInfo;
        // With no textInfo there is nothing visible.
        var n = info?.characterCount ?? 0;
        for (var i = 0; i < n; i++)
        {
            var l = info!.characterInfo[i];
            if (l == null || !l.isVisible) continue;
            if (l.bottomLeft.x < minX) minX = l.bottomLeft.x;
            if (l.bottomLeft.y < minY) minY = l.bottomLeft.y;
            if (l.topRight.y > maxY) maxY = l.topRight.y;
        }
        // With no visible glyph the icon is hidden rather than left at a stale place.
        if (float.IsInfinity(minX))
        {
            _arte.color = new Color(1f, 1f, 1f, 0f);
            return;
        }
        // O ícone segue a letra atual.
        var escala = _iconeLocal * (_letraDoIcone > 0.0001f ? rotulo.fontSize / _letraDoIcone : 1f);
        var pos = _icone.transform;
        // The centre sits three quarters of the scale left of the first glyph, at the middle of
        // the glyphs' height. A local z of −0.01 lifts it off the text plane.
        pos.localPosition = new Vector3(minX - escala * 0.25f - escala * 0.5f, (minY + maxY) * 0.5f, -0.01f);
        pos.localScale = new Vector3(escala, escala, 1f);
        // A transparência do texto, a cada quadro: o ícone some junto com ele.
        _arte.color = new Color(1f, 1f, 1f, rotulo.color.a);
    }

    /// <summary>Só as letras do texto — o que o jogo mostra, sem <c>&lt;color&gt;</c>.</summary>
    private static string Limpo(string? s)
    {
        // A string without '<' has no tag and is returned as is. Null becomes "".
        if (string.IsNullOrEmpty(s) || s!.IndexOf('<') < 0) return s ?? "";
        var sb = new System.Text.StringBuilder(s.Length);
        var em_tag = false;
        // Everything from '<' to '>' is dropped. A '<' that is never closed drops the rest of the
        // string.
        foreach (var c in s)
        {
            if (c == '<') { em_tag = true; continue; }
            if (c == '>') { em_tag = false; continue; }
            if (!em_tag) sb.Append(c);
        }
        return sb.ToString();
    }
}
