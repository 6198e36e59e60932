using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;

namespace JalveTro;

/// <summary>
/// Espelho de um personagem. Copia, num quad de pé no espaço 3D, as peças (SpriteRenderer) do
/// Transform de origem, posicionadas a partir do ponto de chão 2D e viradas para o olho.
/// </summary>
internal sealed class Espelho
{
    public readonly Transform Origem;
    public readonly IntPtr OrigemPtr;

    private readonly GameObject _go;
    private readonly Transform _t;
    private TextMeshPro _nomeSrc, _nome;
    private float _proxRevisao;
    // Partes do próprio personagem que não devem ser espelhadas.
    private readonly Func<Transform, bool> _ignorar;
    public float Inclina;
    public bool NomeSemPeca;
    // Estado da voz, mostrado ao lado do nome.
    private SpriteRenderer _voz;
    public float Distancia;
    private static MaterialPropertyBlock _mpb;
    public static Material MaterialDeTeste;
    private static float _escalonar;

    public void Voz(int estado)
    {
        var icone = IconesVoz.Icone(estado, out var cor);
        // The icon depends on the name's state from the last Atualizar and is hidden whenever the
        // name is.
        if (icone == null || _nome == null || !_nome.gameObject.activeSelf)
        {
            if (_voz != null && _voz.enabled) _voz.enabled = false;
            return;
        }
        if (_voz == null)
        {
            var go = Espaco.Objeto("voz", _t);
            _voz = go.AddComponent<SpriteRenderer>();
        }
        if (_voz.sprite != icone) _voz.sprite = icone;
        _voz.color = cor;
        _voz.enabled = true;
        var p = _nome.transform.localPosition;
        var esc = Mathf.Abs(_nome.transform.localScale.x);
        // Largura real do nome, medida; se a medida falhar, fica uma largura padrão.
        float larguraNome = 0.6f;
        try { larguraNome = _nome.textBounds.size.x; } catch { }
        float t = 0.13f;
        // Fica imediatamente à esquerda do nome, sem sobrepor.
        _voz.transform.localPosition = new Vector3(p.x - larguraNome * esc * 0.5f - t * 0.62f,
            p.y + 0.012f, p.z);
        _voz.transform.localScale = Vector3.one * t;
        // The icon shares the name's order, so it follows the name above the parts.
        _voz.sortingOrder = _nome.sortingOrder;
    }
    private readonly List<(SpriteRenderer src, SpriteRenderer dst)> _partes = new();
    private readonly List<int> _ordem = new();
    private int _contagem = -1;
    private readonly List<(int indice, long chave)> _ligadas = new();

    public Espelho(Transform origem, Transform pai, string nome, Func<Transform, bool> ignorar = null, TextMeshPro nomeSrc = null)
    {
        Origem = origem; OrigemPtr = origem.Pointer;
        _ignorar = ignorar;
        _go = Espaco.Objeto(nome, pai);
        _t = _go.transform;
        _nomeSrc = nomeSrc;
        Revisar();
    }

    private void Revisar()
    {
        var todos = Origem.GetComponentsInChildren<SpriteRenderer>(true);
        // A rebuild happens only when the renderer count changes. Null and ignored renderers still
        // count. _contagem starts at -1, so the first call always builds, even for zero renderers.
        if (todos.Length == _contagem) return;
        // Every mirrored part is thrown away and recreated. The pairs are never patched in place.
        foreach (var p in _partes) Espaco.Destruir(p.dst != null ? p.dst.gameObject : null);
        _partes.Clear();
        foreach (var r in todos)
        {
            if (r == null) continue;
            if (_ignorar != null && _ignorar(r.transform)) continue;
            var go = Espaco.Objeto("p", _t);
            var d = go.AddComponent<SpriteRenderer>();
            _partes.Add((r, d));
        }
        _contagem = todos.Length;
    }

    /// <summary>
    /// Vira o quad para o olho, só no plano horizontal, e aplica <see cref="Inclina"/> graus de pitch.
    /// </summary>
    public void VirarPara(Vector3 olho)
    {
        if (_go == null || !_go.activeSelf) return;
        var to = _t.position - olho; to.y = 0f; if (to.sqrMagnitude < 1e-6f) return;
        // The pitch multiplies on the right, so it tilts about the quad's own horizontal axis
        // after the yaw.
        _t.rotation = Quaternion.LookRotation(to.normalized, Vector3.up) * Quaternion.Euler(-Inclina, 0f, 0f);
    }

    public bool Visivel { get; private set; }

    public void Atualizar(Vector2 chao, float pe2D, Vector3 olho, int ordemBase, int mascara, bool permitido)
    {
        if (Time.unscaledTime >= _proxRevisao)
        {
            // Escalonado: a varredura de partes é pesada e roda em todos os espelhos.
            _escalonar = (_escalonar + 0.37f) % 1f;
            _proxRevisao = Time.unscaledTime + 3f + _escalonar;
            // A failed scan is dropped silently and is only retried at the next interval.
            try { Revisar(); } catch { }
        }
        if (!permitido) { Esconder(); return; }

        // Posição 3D a partir do ponto de chão 2D, virada para o olho.
        var pos3 = Espaco.P(chao, 0f);
        var to = pos3 - olho; to.y = 0f;
        // Atualizar falls back to a fixed facing here, where VirarPara keeps the old rotation.
        if (to.sqrMagnitude < 1e-6f) to = Vector3.forward;
        _t.position = pos3;
        _t.rotation = Quaternion.LookRotation(to.normalized, Vector3.up) * Quaternion.Euler(-Inclina, 0f, 0f);
        // This is horizontal distance only, because y was zeroed.
        Distancia = to.magnitude;

        var org = Origem.position;
        bool algumaViva = false;
        _ligadas.Clear();
        // Pés do sprite do original: o ponto mais baixo das peças visíveis, usado quando não vem pe2D.
        float pesOrig = float.MaxValue;
        for (int i = 0; i < _partes.Count; i++)
        {
            var (src, dst) = _partes[i];
            if (dst == null) continue;
            if (src == null || !src.enabled || src.sprite == null || !src.gameObject.activeInHierarchy
                || (mascara & (1 << src.gameObject.layer)) == 0)
            {
                if (dst.enabled) dst.enabled = false;
                continue;
            }
            // Chave de ordenação: camada de sorting ≫ sortingOrder ≫ profundidade.
            long chave = ((long)(SortingLayer.GetLayerValueFromID(src.sortingLayerID) + 32768) << 40)
                       + ((long)(src.sortingOrder + 32768) << 20)
                       + Mathf.Clamp(Mathf.RoundToInt(-src.transform.position.z * 1000f) + 524288, 0, (1 << 20) - 1);
            _ligadas.Add((i, chave));
            try { pesOrig = Mathf.Min(pesOrig, src.bounds.min.y); } catch { }
        }
        // Without pe2D, the lowest bounds of the lit parts are used. With nothing lit, the
        // fallback is 0.36 below the origin.
        if (float.IsNaN(pe2D) && pesOrig < float.MaxValue) pe2D = pesOrig;
        else if (float.IsNaN(pe2D)) pe2D = org.y - 0.36f;
        _ligadas.Sort(static (a, b) => a.chave.CompareTo(b.chave));

        for (int k = 0; k < _ligadas.Count; k++)
        {
            var (src, dst) = _partes[_ligadas[k].indice];
            if (!dst.enabled) dst.enabled = true;
            algumaViva = true;
            if (dst.sprite != src.sprite) dst.sprite = src.sprite;
            dst.flipX = src.flipX; dst.flipY = src.flipY;
            dst.color = src.color;
            var mat = MaterialDeTeste ?? src.sharedMaterial;
            if (dst.sharedMaterial != mat) dst.sharedMaterial = mat;
            // Com material próprio de teste, o bloco de propriedades do jogo não se aplica.
            if (MaterialDeTeste == null && Compat12.TemBloco(src))
            {
                _mpb ??= new MaterialPropertyBlock();
                // One static block is shared by all parts. Each Get overwrites it before the
                // matching Set.
                src.GetPropertyBlock(_mpb);
                dst.SetPropertyBlock(_mpb);
            }
            // Uma ordem por peça, na ordem da chave, a partir da ordem base.
            dst.sortingOrder = ordemBase + k;
            var tt = src.transform;
            // A peça mora dentro do agrupador: offset local em relação à origem, com rotação e escala da peça.
            var off = tt.position - org;
            var cdt = dst.transform;
            // The added org.y - pe2D lifts the parts so the feet land at local y = 0, the floor
            // point. Example: org.y = 2 and pe2D = 1.6 raise every part by 0.4.
            cdt.localPosition = new Vector3(off.x, off.y + (org.y - pe2D), 0f);
            cdt.localRotation = Quaternion.Euler(0f, 0f, tt.eulerAngles.z);
            var ls = tt.lossyScale;
            cdt.localScale = new Vector3(ls.x, ls.y, 1f);
        }

        // Nome sobre a cabeça, copiado do original.
        if (_nomeSrc != null)
        {
            bool mostrar = permitido && (algumaViva || NomeSemPeca)
                && _nomeSrc.gameObject.activeInHierarchy && _nomeSrc.enabled;
            if (mostrar && _nome == null) CriarNome();
            if (_nome != null)
            {
                if (_nome.gameObject.activeSelf != mostrar) _nome.gameObject.SetActive(mostrar);
                if (mostrar)
                {
                    if (_nome.text != _nomeSrc.text) _nome.text = _nomeSrc.text;
                    _nome.color = _nomeSrc.color;
                    var tn = _nomeSrc.transform;
                    var pn = tn.position - org;
                    _nome.transform.localPosition = new Vector3(pn.x,
                        pn.y + (org.y - pe2D) - 0.05f, 0f);
                    var ln = tn.lossyScale;
                    // Abs on x keeps the text readable when the original is flipped.
                    _nome.transform.localScale = new Vector3(Mathf.Abs(ln.x), ln.y, 1f) * 0.55f;
                    _nome.sortingOrder = ordemBase + 49;
                }
            }
        }
        // Visivel reflects lit parts only. A name shown through NomeSemPeca does not count.
        Visivel = algumaViva;
    }

    private void CriarNome()
    {
        try
        {
            var go = Espaco.Objeto("nome", null);
            _nome = go.AddComponent<TextMeshPro>();
            _nome.font = _nomeSrc.font;
            _nome.fontSharedMaterial = _nomeSrc.fontSharedMaterial;
            _nome.fontSize = _nomeSrc.fontSize;
            _nome.alignment = _nomeSrc.alignment;
            _nome.enableWordWrapping = false;
            _nome.rectTransform.sizeDelta = _nomeSrc.rectTransform.sizeDelta;
            _nome.text = _nomeSrc.text;
            // Parenting is done last with worldPositionStays false, so the name takes the mirror's
            // local space.
            go.transform.SetParent(_t, false);
        }
        catch (Exception ex)
        {
            Plugin.Registro.LogWarning("[fp] nome: " + ex.Message);
            // Clearing the source stops creation from being retried every frame.
            _nomeSrc = null;
        }
    }

    /// <summary>Diagnóstico: o que cada peça espelhada está ou não está fazendo.</summary>
    public string Diag(int mascara)
    {
        var sb = new StringBuilder();
        sb.Append("partes=" + _partes.Count + " contagem=" + _contagem + " visivel=" + Visivel
                  + " dist=" + Distancia.ToString("0.00") + " pos3d=" + _t.position
                  + " ativo=" + _go.activeInHierarchy + " camada=" + _go.layer);
        int n = 0;
        foreach (var (src, dst) in _partes)
        {
            // Only the first 8 parts are listed.
            if (n++ >= 8) break;
            if (src == null) { sb.Append(" | (src nulo)"); continue; }
            sb.Append(" | " + src.name
                + " lig=" + src.enabled + " ativo=" + src.gameObject.activeInHierarchy
                + " sprite=" + (src.sprite != null ? src.sprite.name : "-")
                + " cam=" + src.gameObject.layer + " naMascara=" + ((mascara & (1 << src.gameObject.layer)) != 0)
                + " cor=" + src.color.a.ToString("0.00")
                + " mat=" + (src.sharedMaterial != null ? src.sharedMaterial.shader.name : "-")
                + " dst=" + (dst != null ? dst.enabled + "/" + dst.gameObject.layer + "/ord" + dst.sortingOrder + "/" + dst.transform.position.ToString("0.00") + "/esc" + dst.transform.lossyScale.ToString("0.00") : "nulo"));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Sobe os sortingOrder deste espelho inteiro (peças ligadas, nome e voz) por um delta.
    /// </summary>
    public void SomarOrdem(int baseOrdem)
    {
        // Only lit parts, an active name and an enabled icon are shifted. Atualizar rewrites
        // absolute orders each frame, so the shift lasts only until the next call.
        if (baseOrdem == 0) return;
        foreach (var (_, dst) in _partes)
        {
            if (dst == null || !dst.enabled) continue;
            dst.sortingOrder += baseOrdem;
        }
        if (_nome != null && _nome.gameObject.activeSelf) _nome.sortingOrder += baseOrdem;
        if (_voz != null && _voz.enabled) _voz.sortingOrder += baseOrdem;
    }

    public void Esconder()
    {
        foreach (var (_, dst) in _partes) if (dst != null && dst.enabled) dst.enabled = false;
        if (_nome != null && _nome.gameObject.activeSelf) _nome.gameObject.SetActive(false);
        if (_voz != null && _voz.enabled) _voz.enabled = false;
        Visivel = false;
    }

    public void Destruir() => Espaco.Destruir(_go);
}
