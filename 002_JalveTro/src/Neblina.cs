using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace JalveTro;

/// <summary>
/// A neblina em volta da lanterna: N cascas esféricas de cor preta, de 1.1 (a de fora) a 0.8 (a de dentro) do raio
/// pedido, com a mesma opacidade cada uma, de modo que a soma delas dá o escuro que se pediu.
/// </summary>
internal sealed class Neblina
{
    /// <summary>
    /// Read once when the instance is built: quality 0 gives 4 shells, anything else 7. Changing
    /// the setting later does not change an existing fog.
    /// </summary>
    private readonly int N = Ajustes.QualidadeChao.Value == 0 ? 4 : 7;
    private readonly List<(Transform tr, MeshRenderer mr, Material mat, float rel)> _cascas = new();
    private GameObject _raiz;
    private static Mesh _esfera;

    /// <summary>O escuro somado de todas as cascas.</summary>
    public float EscuroMax = 0.93f;

    /// <summary>O raio relativo da casca de dentro.</summary>
    public float Abre = 0.8f;

    public const int OrdemNormal = -30000;

    public void Criar(Transform pai)
    {
        if (_raiz != null) return;

        _raiz = Espaco.Objeto("JalveTro_Neblina", pai);
        // Sem pai, sobrevive à troca de cena.
        if (pai == null) Object.DontDestroyOnLoad(_raiz);

        var mesh = Esfera();
        for (int i = 0; i < N; i++)
        {
            // O raio vai de 1.1 (a primeira casca, a de fora) a 0.8 (a última, a de dentro).
            float rel = 0.8f + 0.3f * (N - 1 - i) / (N - 1);
            var casca = Espaco.Objeto("JalveTro_Casca" + i, _raiz.transform);
            casca.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = casca.AddComponent<MeshRenderer>();
            // The alpha here is overwritten by AjustarEscuro at the end of Criar.
            var mat = Materiais.Sprite(new Color(0, 0, 0, 0.3f), "JalveTro_Casca" + i);
            renderer.sharedMaterial = mat;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // Inner shells get higher orders, so they draw after the outer ones.
            renderer.sortingOrder = OrdemNormal + i;
            _cascas.Add((casca.transform, renderer, mat, rel));
        }

        AjustarEscuro(EscuroMax);
    }

    /// <summary>Reparte o escuro pedido pelas cascas.</summary>
    public void AjustarEscuro(float escuro)
    {
        EscuroMax = Mathf.Clamp(escuro, 0.3f, 0.99f);
        // Each shell lets 1 - a through, so N shells let (1 - a)^N = 1 - EscuroMax through. For
        // 0.93 and N = 4: a = 1 - 0.07^0.25 ≈ 0.486.
        float a = 1f - Mathf.Pow(1f - EscuroMax, 1f / N);
        foreach (var (_, _, mat, _) in _cascas)
            mat.color = new Color(0, 0, 0, a);
    }

    /// <summary>Põe as cascas na ordem de desenho a partir de `primeira`, uma por casca.</summary>
    public void Ordem(int primeira)
    {
        for (int i = 0; i < _cascas.Count; i++)
            _cascas[i].mr.sortingOrder = primeira + i;
    }

    /// <summary>Liga ou desliga a neblina pelo objeto (não pela opacidade).</summary>
    public void Mostrar(bool sim) { if (_raiz != null && _raiz.activeSelf != sim) _raiz.SetActive(sim); }

    public bool Viva => _raiz != null;

    /// <summary>Reposiciona as cascas no olho, no raio pedido, e liga ou desliga a neblina.</summary>
    public void Quadro(Vector3 olho, float raio, bool ligada)
    {
        if (_raiz == null) return;
        if (_raiz.activeSelf != ligada)
            _raiz.SetActive(ligada);

        if (!ligada) return;

        raio = Mathf.Max(0.5f, raio);
        foreach (var (tr, _, _, rel) in _cascas)
        {
            tr.position = olho;
            // Com `Abre` em 0.8 vale o raio relativo da casca; senão a de dentro vai a `Abre` e a de fora fica em 1.1.
            float f = Abre == 0.8f ? rel : Abre + (1.1f - Abre) * (rel - 0.8f) / 0.3f;
            float d = raio * f;
            // The mesh has radius 1, so the scale is the shell's radius.
            tr.localScale = new Vector3(d, d, d);
        }
    }

    public void Destruir()
    {
        // Only the per-shell materials are destroyed; the static sphere mesh stays for other
        // instances.
        foreach (var (_, _, mat, _) in _cascas)
            Espaco.Destruir(mat);
        _cascas.Clear();
        Espaco.Destruir(_raiz);
        _raiz = null;
    }

    /// <summary>Uma esfera de raio 1 compartilhada por todas as cascas.</summary>
    private static Mesh Esfera()
    {
        if (_esfera != null) return _esfera;

        // Has (16+1)×(24+1) = 425 vertices and 16×24×2 = 768 triangles. Bounds of size 2 fit the
        // unit sphere.
        var v = new List<Vector3>();
        var t = new List<int>();
        const int meridianos = 16, paralelos = 24;
        for (int i = 0; i <= meridianos; i++)
        {
            float a = Mathf.PI * i / meridianos;
            for (int j = 0; j <= paralelos; j++)
            {
                float b = 2f * Mathf.PI * j / paralelos;
                v.Add(new Vector3(Mathf.Sin(a) * Mathf.Cos(b), Mathf.Cos(a), Mathf.Sin(a) * Mathf.Sin(b)));
            }
        }
        for (int i = 0; i < meridianos; i++)
        for (int j = 0; j < paralelos; j++)
        {
            // k is vertex (i, j) and n is the same column on the next ring.
            int k = i * (paralelos + 1) + j;
            int n = k + paralelos + 1;
            t.Add(k); t.Add(n); t.Add(k + 1);
            t.Add(k + 1); t.Add(n); t.Add(n + 1);
        }

        var mesh = new Mesh
        {
            name = "JalveTro_Esfera",
            hideFlags = HideFlags.HideAndDontSave,
            vertices = Espaco.Arr(v), triangles = Espaco.Arr(t),
            bounds = new Bounds(Vector3.zero, Vector3.one * 2),
        };
        _esfera = mesh;
        return mesh;
    }
}
