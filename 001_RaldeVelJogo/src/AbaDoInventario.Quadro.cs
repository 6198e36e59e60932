using System;
using TMPro;
using UnityEngine;

namespace RaldeVel.Jogo;

internal static partial class AbaDoInventario
{
    /// <summary>
    /// O quadro do guarda-roupa: acha o inventário do jogo quando ele abre (e esquece quando fecha),
    /// põe a aba BRAÇOS ao lado das abas do jogo, lê o mouse, cuida da página aberta e das
    /// miniaturas, e desenha os braços na prévia.
    /// </summary>
    internal static void Quadro()
    {
        float agora = Time.unscaledTime;
        if (_menu == null && _menuPtr != IntPtr.Zero) Trocar(null);
        if (_menu == null)
        {
            MenuAberto = false;
            if (agora < _prox) return;
            _prox = agora + 0.25f;
            var m = UnityEngine.Object.FindObjectOfType<PlayerCustomizationMenu>();
            if (m == null) return;
            Trocar(m);
        }
        MenuAberto = true;
        if (_aba == null)
        {
            if (_falhas >= 3) return;
            if (!MontarAba()) { _falhas++; return; }
        }
        // Numa sala de outra região os braços não valem: a aba some.
        if (SalaForaDoBr(out var onde))
        {
            if (_avisado != _menuPtr) { _avisado = _menuPtr; Estado = "aba escondida: " + onde; }
            if (Aberta) FecharAba();
            if (_aba.activeSelf) _aba.SetActive(false);
            EsconderPrevia();
            return;
        }
        if (!_aba.activeSelf) _aba.SetActive(true);
        Entrada();
        PintarAba();
        if (Aberta)
        {
            CuidarDaPagina();
            Miniaturas(4);
        }
        Previa();
    }

    /// <summary>
    /// A aba BRAÇOS: cópia do botão da última aba do jogo, um passo depois dela, com o ícone do
    /// braço; os sons e as cores de fora/sobre vêm do botão copiado.
    /// </summary>
    private static bool MontarAba()
    {
        TabButton? modelo = null;
        try
        {
            foreach (var t in _menu!.Tabs)
                if (t != null && t.Button != null) modelo = t;
        }
        catch { }
        if (modelo == null) { Estado = "sem aba do jogo para copiar"; return false; }
        var bt = modelo.Button;
        _aba = PecasDoJogo.Nascer(bt.gameObject);
        _aba.name = "RaldeVel_abaBracos";
        try
        {
            var pb = bt.GetComponentInParent<PassiveButton>();
            if (pb != null) { _abaClique = pb.ClickSound; _abaPassa = pb.HoverSound; }
            var rolo = bt.GetComponentInParent<ButtonRolloverHandler>();
            _abaTemRolo = rolo != null;
            if (rolo != null) { _alvoFora = rolo.OutColor; _alvoSobre = rolo.OverColor; }
        }
        catch { }
        PecasDoJogo.Limpar(_aba);
        _abaFundo = _aba.GetComponent<SpriteRenderer>();
        var icone = new GameObject("icone");
        icone.transform.SetParent(_aba.transform, false);
        icone.transform.localPosition = new Vector3(0f, 0f, -0.01f);
        _abaIcone = icone.AddComponent<SpriteRenderer>();
        _abaIcone.sprite = IconeDoBraco();
        _abaAlvo = _abaIcone;
        // Um passo depois da última aba, na mesma distância que há entre as duas últimas.
        var passo = new Vector3(0.8f, 0f, 0f);
        try
        {
            var abas = _menu!.Tabs;
            if (abas.Length >= 2 && abas[abas.Length - 2]?.Button != null)
                passo = bt.transform.localPosition - abas[abas.Length - 2].Button.transform.localPosition;
        }
        catch { }
        int ordem = _abaFundo != null ? _abaFundo.sortingOrder : 0, camada = _abaFundo != null ? _abaFundo.sortingLayerID : 0;
        PecasDoJogo.Vestir(_aba, bt.transform.parent, bt.gameObject.layer, camada, ordem);
        if (_abaIcone != null) _abaIcone.sortingOrder = ordem + 1;
        _aba.transform.localPosition = bt.transform.localPosition + passo;
        _aba.transform.localScale = bt.transform.localScale;
        PintarAba();
        Estado = "aba BRAÇOS no inventário";
        return true;
    }

    /// <summary>
    /// Uma peça da lista: cópia da peça do inventário do jogo (fundo, marca de escolhida e anel de
    /// quem aponta), com a miniatura do braço (ou o texto, nos itens de texto) por cima.
    /// </summary>
    private static void CriarPeca(Item it, ColorChip modelo)
    {
        if (modelo == null) return;
        var go = PecasDoJogo.Nascer(modelo.gameObject);
        var chip = go.GetComponent<ColorChip>();
        try
        {
            if (chip != null && chip.Button != null) { it.SomClique = chip.Button.ClickSound; it.SomSobre = chip.Button.HoverSound; }
            if (chip != null)
            {
                it.Marca = chip.PlayerEquippedForeground;
                it.Destaque = chip.SelectionHighlight;
                if (chip.InUseForeground != null) chip.InUseForeground.SetActive(false);
            }
        }
        catch { }
        PecasDoJogo.Limpar(go);
        it.Fundo = go.GetComponent<SpriteRenderer>();
        if (it.Tipo == 2)
        {
            it.Rotulo = NovoTexto(it.Nome, go.transform, TextAlignmentOptions.Center, 2f, new Vector2(1.1f, 0.9f));
            it.Rotulo.transform.localPosition = new Vector3(0f, 0f, -0.01f);
        }
        else
        {
            var img = new GameObject("imagem");
            img.transform.SetParent(go.transform, false);
            img.transform.localPosition = new Vector3(0f, 0f, -0.01f);
            it.Imagem = img.AddComponent<SpriteRenderer>();
            if (it.Fundo != null) { it.Imagem.sortingLayerID = it.Fundo.sortingLayerID; it.Imagem.sortingOrder = it.Fundo.sortingOrder + 1; }
        }
        foreach (var s in go.GetComponentsInChildren<SpriteRenderer>(true))
        {
            try { s.maskInteraction = SpriteMaskInteraction.VisibleInsideMask; }
            catch { }
        }
        if (it.Marca != null) it.Marca.SetActive(false);
        if (it.Destaque != null) it.Destaque.gameObject.SetActive(false);
        it.Go = go;
    }
}
