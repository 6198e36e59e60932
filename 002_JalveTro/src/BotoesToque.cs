using System;
using System.Linq;
using TMPro;
using UnityEngine;

namespace JalveTro;

/// <summary>
/// Os botões de toque (à direita, acima do USAR/matar): gestos, correr, pular e agachar. Eles
/// são do tamanho dos botões do HUD do jogo (pega a medida da arte do botão USAR do HUD),
/// desenhados na câmera de UI, então não mexem com a câmera do mundo.
/// </summary>
internal static class BotoesToque
{
    /// <summary>
    /// One on-screen button. Tela and Raio are filled by Quadro every frame, so they are only valid
    /// after the first visible frame.
    /// </summary>
    sealed class Botao
    {
        public string Nome; // CORRER, PULAR, AGACHAR ou GESTO
        public string Tecla; // config da tecla (pra mostrar no botão)
        public Func<Sprite> Icone;
        public Vector2 Viewport; // posição como fração da tela (da esquerda/de baixo)
        public GameObject Go;
        public SpriteRenderer Fundo;
        public TextMeshPro Texto; // o nome embaixo do ícone
        public TextMeshPro TextoTecla; // a tecla por cima, do lado
        public Vector2 Tela; // posição na tela por pixel (pro toque)
        public float Raio;
    }

    // à direita, na faixa dos botões do jogo: GESTO, CORRER e PULAR numa coluna, de cima pra
    // baixo; AGACHAR à esquerda do PULAR, na mesma altura
    static readonly Botao[] _b =
    {
        new() { Nome = "GESTO", Icone = Icones.Gesto, Viewport = new Vector2(0.948f, 0.745f) }, // acima do CORRER
        new() { Nome = "CORRER", Icone = Icones.Correr, Viewport = new Vector2(0.948f, 0.605f) }, // acima do USAR/matar
        new() { Nome = "PULAR", Icone = Icones.Pular, Viewport = new Vector2(0.948f, 0.465f) }, // abaixo do CORRER
        new() { Nome = "AGACHAR", Icone = Icones.Agachar, Viewport = new Vector2(0.868f, 0.465f) }, // à esquerda do PULAR, na altura dele
    };
    static int _gesto; // índice do GESTO (pra abrir a roleta no toque)

    // o toque na tela; true se acertou um botão
    public static bool Tocou(Vector2 tela)
        => Tocou(tela, out _);

    // o GESTO abre a roda de gestos ancorada no próprio botão (gesto sai true)
    public static bool Tocou(Vector2 tela, out bool gesto)
    {
        // The first active button in array order within reach wins. Buttons not built yet or
        // hidden never catch a touch.
        gesto = false;
        foreach (var b in _b)
        {
            if (b.Go == null || !b.Go.activeSelf) continue;
            // The reach is 10% wider than the drawn half-height. A 120 px game button gives altura
            // 98.4, Raio 49.2 and a reach of about 54 px.
            if ((tela - b.Tela).magnitude > b.Raio * 1.1f) continue;
            switch (b.Nome)
            {
                // On touch, CORRER and AGACHAR are toggles, not hold-to-use.
                case "CORRER": Acoes.CorrerToque = !Acoes.CorrerToque; break;
                case "PULAR": Acoes.Pular(); break;
                case "AGACHAR": Acoes.AgacharToque = !Acoes.AgacharToque; break;
                case "GESTO": RodaGestos.Abrir(b.Tela); gesto = true; break;
            }
            // Only a hit plays the click, and the touch is then reported as consumed.
            Clique();
            return true;
        }
        return false;
    }

    // o som do clique: o do botão USAR do HUD do jogo (lido uma vez; senão, o de outro botão do HUD)
    static AudioClip _clique;
    static bool _cliqueLido;
    static int _cliques; // quantas vezes o som tocou (pra conferir no diagnóstico)
    public static string CliqueDiag => (_cliqueLido ? _clique != null ? _clique.name : "sem som" : "não lido") + " tocou=" + _cliques;
    public static void Clique()
    {
        try
        {
            if (!_cliqueLido && DestroyableSingleton<HudManager>.InstanceExists)
            {
                // This is flagged before the lookup, so a failed lookup is never retried and
                // clicks stay silent for the rest of the session.
                _cliqueLido = true;
                var hud = DestroyableSingleton<HudManager>.Instance;
                try
                {
                    var pb = hud.UseButton != null ? hud.UseButton.GetComponent<PassiveButton>() : null;
                    if (pb != null) _clique = pb.ClickSound;
                }
                catch { }
                // Fallback: the first HUD button, inactive ones included, that has a sound.
                if (_clique == null)
                    foreach (var pb in hud.GetComponentsInChildren<PassiveButton>(true))
                        if (pb != null && pb.ClickSound != null) { _clique = pb.ClickSound; break; }
            }
            if (_clique != null && SoundManager.Instance != null)
            {
                SoundManager.Instance.PlaySound(_clique, false, 1f, SoundManager.Instance.SfxChannel);
                _cliques++;
            }
        }
        catch { }
    }

    // a fonte do botão USAR do HUD (a fonte própria do jogo); senão, a primeira do HUD que tenha fonte
    static TextMeshPro _modelo;
    static TextMeshPro Modelo(HudManager hud)
    {
        // Unity's null check also treats a destroyed object as null, so after the HUD is rebuilt
        // the model is looked up again.
        if (_modelo != null) return _modelo;
        try { if (hud.UseButton != null) _modelo = hud.UseButton.GetComponentInChildren<TextMeshPro>(true); } catch { }
        if (_modelo == null)
            foreach (var t in hud.GetComponentsInChildren<TextMeshPro>(true))
                if (t != null && t.font != null) { _modelo = t; break; }
        return _modelo;
    }

    // a altura do botão USAR do HUD na tela, em pixels: é a medida "normal" dos botões do jogo
    static float AlturaDoBotaoDoJogo(HudManager hud, Camera cam)
    {
        try
        {
            var btn = hud.UseButton;
            if (btn != null)
            {
                float maior = 0f;
                foreach (var r in btn.GetComponentsInChildren<SpriteRenderer>(true))
                    if (r != null && r.sprite != null) maior = Mathf.Max(maior, r.bounds.size.y);
                // This converts world height to pixels. With orthographicSize 3 the view is 6
                // units tall, so a 0.9-unit sprite on a 1080 px screen is 162 px.
                if (maior > 0f) return maior / (cam.orthographicSize * 2f) * Screen.height;
            }
        }
        catch { }
        return Screen.height * 0.14f; // a medida mais usada dos botões do HUD
    }

    public static void Quadro(bool ui)
    {
        try
        {
            if (!DestroyableSingleton<HudManager>.InstanceExists) return;
            var hud = DestroyableSingleton<HudManager>.Instance;
            var cam = hud.UICamera; // a câmera de UI, igual aos botões do jogo
            if (cam == null) return;
            bool celular = Application.isMobilePlatform || Entrada.SimularCelular;
            var modelo = Modelo(hud);
            // a altura do botão do jogo, por 0,82 pra os de toque ficarem um pouquinho menores
            // que os do jogo
            float altura = AlturaDoBotaoDoJogo(hud, cam);
            // The Max guards against a zero screen height.
            float quantoPorPixel = cam.orthographicSize * 2f / Mathf.Max(1, Screen.height);
            altura *= 0.82f;
            // Example: 162 px × 0.82 = 132.8 px, × 6/1080 ≈ 0.74 UI units.
            float icone = altura * quantoPorPixel; // a medida em unidade de UI (igual aos do HUD)
            foreach (var b in _b)
            {
                if (b.Go == null)
                {
                    // Built once per button on the UI layer under the HUD, so they are destroyed
                    // with it and rebuilt when Go reads null again.
                    b.Go = new GameObject("JalveTro_Botao" + b.Nome); b.Go.layer = LayerMask.NameToLayer("UI");
                    b.Go.transform.SetParent(hud.transform, false);
                    var fo = new GameObject("icone"); fo.layer = b.Go.layer; fo.transform.SetParent(b.Go.transform, false);
                    b.Fundo = fo.AddComponent<SpriteRenderer>();
                    // Sorting 410–412 stacks icon, name and key above the stamina bar's 405–407.
                    b.Fundo.sprite = b.Icone(); b.Fundo.sortingOrder = 410;
                    b.Texto = Rotulo(b.Go, modelo, b.Nome, 411);
                    b.TextoTecla = Rotulo(b.Go, modelo, "", 412);
                }
                // While ui is set, every button is hidden and skipped, so its touch position isn't
                // refreshed.
                bool ativo = !ui;
                if (b.Go.activeSelf != ativo) b.Go.SetActive(ativo);
                if (!ativo) continue;
                // posição: viewport da tela até a câmera de UI, e a tela por pixel (pro toque)
                var tela = new Vector2(b.Viewport.x * Screen.width, b.Viewport.y * Screen.height);
                var mundo = cam.ScreenToWorldPoint(new Vector3(tela.x, tela.y, 0f));
                // The same z offset from the HUD as the stamina bar.
                mundo.z = hud.transform.position.z - 2f;
                b.Go.transform.position = mundo;
                b.Fundo.transform.localScale = Vector3.one * icone * 0.82f;
                b.Fundo.transform.localPosition = new Vector3(0f, icone * 0.08f, 0f);
                b.Texto.transform.localPosition = new Vector3(0f, -icone * 0.40f, -0.01f); // o nome, embaixo, por baixo do ícone
                b.Texto.fontSize = modelo != null ? modelo.fontSize : 2.5f;
                // o mesmo tamanho do USAR
                b.Texto.transform.localScale = modelo != null ? modelo.transform.lossyScale : Vector3.one;
                // a tecla de atalho por cima, do lado (desligada no celular: lá nao tem tecla)
                string tecla = celular ? ""
                    : b.Nome == "CORRER" ? NomeTecla(Ajustes.TeclaCorrer.Value)
                    : b.Nome == "PULAR" ? NomeTecla(Acoes.TeclaDoPulo)
                    : b.Nome == "AGACHAR" ? NomeTecla(Acoes.TeclaDoAgachar)
                    : NomeTecla(Ajustes.TeclaGestos.Value);
                if (b.TextoTecla.text != tecla) b.TextoTecla.text = tecla;
                b.TextoTecla.transform.localPosition = new Vector3(-icone * 0.36f, icone * 0.42f, -0.01f); // em cima, à esquerda
                b.TextoTecla.fontSize = (modelo != null ? modelo.fontSize : 2.5f) * 0.62f;
                b.TextoTecla.transform.localScale = b.Texto.transform.localScale;
                // These are refreshed every frame, so a resolution change moves the touch areas
                // with the buttons.
                b.Tela = tela; b.Raio = altura * 0.5f;
                // o CORRER fica apagado quando não pode correr ou está cansado
                bool corridaOk = b.Nome != "CORRER" || (Acoes.PodeCorrer && !Acoes.Cansado);
                // correndo/agachado deixam o ícone verde
                bool ligado = (b.Nome == "CORRER" && Acoes.Correndo) || (b.Nome == "AGACHAR" && Acoes.Agachado);
                var cor = !corridaOk ? new Color(0.55f, 0.55f, 0.55f, 0.45f)
                    : ligado ? new Color(0.30f, 0.83f, 0.46f, 1f) : Color.white;
                b.Fundo.color = cor;
                // Only the alpha of the name is changed, keeping the colour copied from the HUD
                // font.
                var cn = b.Texto.color; cn.a = corridaOk ? 1f : 0.45f;
                b.Texto.color = cn;
            }
        }
        catch { }
    }

    // um texto do botão (o nome ou a tecla), na fonte do HUD do jogo
    static TextMeshPro Rotulo(GameObject pai, TextMeshPro modelo, string texto, int ordem)
    {
        var go = new GameObject("rotulo") { layer = pai.layer };
        var t = go.AddComponent<TextMeshPro>();
        // Without a model font the label keeps TextMeshPro's defaults.
        if (modelo != null)
        {
            t.font = modelo.font; t.fontSharedMaterial = modelo.fontSharedMaterial;
            t.color = modelo.color; t.fontStyle = modelo.fontStyle;
            t.characterSpacing = modelo.characterSpacing;
            t.outlineWidth = modelo.outlineWidth; t.outlineColor = modelo.outlineColor;
        }
        t.text = texto; t.alignment = TextAlignmentOptions.Center;
        t.enableWordWrapping = false; t.sortingOrder = ordem;
        // Parenting with worldPositionStays false keeps the label's local placement at zero until
        // Quadro positions it.
        go.transform.SetParent(pai.transform, false);
        return t;
    }

    static string NomeTecla(KeyCode k) => k switch
    {
        KeyCode.Space => "Espaço",
        KeyCode.LeftControl or KeyCode.RightControl => "Ctrl",
        KeyCode.LeftShift or KeyCode.RightShift => "Shift",
        _ => k.ToString()
    };

    public static void Esconder()
    {
        // The objects are only deactivated and kept for reuse by the next Quadro.
        foreach (var b in _b) if (b.Go != null && b.Go.activeSelf) b.Go.SetActive(false);
    }
}
