using System;
using System.Collections.Generic;
using UnityEngine;

namespace JalveTro;

/// <summary>
/// O bichinho de estimação em 3D, no lugar do cartão 2D (Espelho): o desenho atual do pet vira
/// uma forma em blocos (cada bloco com a cor do pixel do desenho, com espessura), de pé no chão
/// onde o pet está e virada para onde ele anda. As formas ficam guardadas por desenho, então a
/// animação do pet troca entre formas já feitas.
/// </summary>
internal sealed class Pet3D
{
    /// <summary>Liga os pets 3D (desligado, ficam os cartões 2D).</summary>
    public static bool Ligado = true;
    public static int Formas => _formas.Count;
    public static int Feitas, Falhas;
    public static string UltimoErro = "";

    // Quantos blocos no lado maior do desenho, e quanto o desenho do jogo encolhe no 3D.
    const int Blocos = 16;
    const float Escala = 0.55f;

    static readonly Dictionary<IntPtr, Mesh> _formas = new();

    readonly Transform _origem;
    readonly GameObject _go;
    readonly MeshFilter _mf;
    Vector2 _ultimaPos;
    bool _temPos;
    float _yaw = 180f;

    public bool Visivel { get; private set; }
    public string Diag = "";

    public Pet3D(Transform petOrigem, Transform pai, string nome)
    {
        _origem = petOrigem;
        _go = Espaco.Objeto(nome, pai);
        _mf = _go.AddComponent<MeshFilter>();
        var r = _go.AddComponent<MeshRenderer>();
        r.sharedMaterial = MalhaCor.Material;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        _go.SetActive(false);
    }

    /// <summary>O desenho do pet agora: o primeiro sprite ligado dele.</summary>
    SpriteRenderer Desenho()
    {
        foreach (var sr in _origem.GetComponentsInChildren<SpriteRenderer>(false))
            if (sr != null && sr.enabled && sr.sprite != null) return sr;
        return null;
    }

    /// <summary>
    /// Põe o pet no lugar; falso (e escondido) quando não deve aparecer: pedido escondido, sem
    /// desenho, camada fora da máscara do jogo ou a forma não pôde ser feita.
    /// </summary>
    public bool Atualizar(bool visivel, int mascara, float dt)
    {
        if (_origem == null || !visivel) { Esconder(); return false; }
        var sr = Desenho();
        if (sr == null || (mascara & (1 << sr.gameObject.layer)) == 0) { Esconder(); Diag = "sem desenho"; return false; }
        var forma = Forma(sr.sprite);
        if (forma == null) { Esconder(); Diag = "sem forma"; return false; }
        if (_mf.sharedMesh != forma) _mf.sharedMesh = forma;
        Vector2 pos = _origem.position;
        // Vira para onde anda; parado, fica como estava (o desenho virado decide o começo).
        if (!_temPos) { _temPos = true; _yaw = sr.flipX ? 90f : 270f; }
        else
        {
            Vector2 d = pos - _ultimaPos;
            if (d.sqrMagnitude > 1e-6f)
                _yaw = Mathf.MoveTowardsAngle(_yaw, Mathf.Atan2(d.x, d.y) * Mathf.Rad2Deg, dt * 540f);
        }
        _ultimaPos = pos;
        float pe = sr.bounds.min.y;
        _go.transform.SetPositionAndRotation(Espaco.P(pos.x, pe, 0f), Quaternion.Euler(0f, _yaw, 0f));
        if (!_go.activeSelf) _go.SetActive(true);
        Visivel = true;
        Diag = sr.sprite.name + " em " + pos.ToString("0.00");
        return true;
    }

    /// <summary>A forma em blocos do desenho, feita uma vez por desenho.</summary>
    static Mesh Forma(Sprite s)
    {
        if (_formas.TryGetValue(s.Pointer, out var pronta)) return pronta;
        Mesh m = null;
        try
        {
            var tex = s.texture;
            Rect r = s.textureRect;
            float lado = Mathf.Max(r.width, r.height) / Blocos;
            int nx = Mathf.Max(1, Mathf.RoundToInt(r.width / lado)), ny = Mathf.Max(1, Mathf.RoundToInt(r.height / lado));
            // Um bloco do desenho, em metros do 3D.
            float b = lado / s.pixelsPerUnit * Escala;
            float meio = nx * b * 0.5f;
            var f = new Formas();
            for (int j = 0; j < ny; j++)
                for (int i = 0; i < nx; i++)
                {
                    Color c = tex.GetPixel((int)(r.x + (i + 0.5f) * lado), (int)(r.y + (j + 0.5f) * lado));
                    if (c.a < 0.5f) continue;
                    c.a = 1f;
                    // De frente o desenho fica em x (largura) e y (altura); a espessura vai em z.
                    f.Caixa(new Vector3((i + 0.5f) * b - meio, (j + 0.5f) * b, 0f), new Vector3(b, b, b * 3f), c);
                }
            if (f.V.Count == 0) throw new InvalidOperationException("desenho vazio: " + s.name);
            m = f.Fazer("JalveTro_Pet_" + s.name);
            Feitas++;
        }
        catch (Exception e)
        {
            Falhas++;
            UltimoErro = e.Message;
        }
        _formas[s.Pointer] = m;
        return m;
    }

    public void Esconder()
    {
        Visivel = false;
        if (_go != null && _go.activeSelf) _go.SetActive(false);
    }

    public void Destruir()
    {
        Visivel = false;
        Espaco.Destruir(_go);
    }
}
