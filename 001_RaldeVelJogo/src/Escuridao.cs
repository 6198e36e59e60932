/*
 * Darkens everything outside a circle with one static vertex-coloured mesh of concentric rings,
 * built on the first Mostrar. The mesh is laid out for a unit radius, so Mostrar only moves and
 * scales the object to give the clear circle the requested radius. Esconder deactivates it.
 */
using System;
using RaldeVel.Nucleo;
using UnityEngine;

namespace RaldeVel.Jogo;

/// <summary>A escuridao do duto: fora do circulo tudo escurece.
/// Tres aneis (1, 1.7 e 120 raios) com alfa crescente; o ultimo e o "fora do alcance".</summary>
internal static class Escuridao
{
    private const int Seg = 48;
    private static GameObject _go;
    private static Mesh _mesh;

    // Mesh estatica (desenhada uma vez): raios e alfa sao constantes; centro e escala
    // vao no transform do objeto.
    public static void Mostrar(V2 centro, float raio)
    {
        // If creation failed, _go stays null, this call returns, and the next call tries Criar
        // again.
        if (_go == null) Criar();
        if (_go == null) return;
        if (!_go.activeSelf) _go.SetActive(true);
        _go.transform.position = new Vector3(centro.X, centro.Y, -5f);
        // Scaling by raio maps the unit inner ring to raio world units, so the outer ring reaches
        // 120 × raio.
        _go.transform.localScale = new Vector3(raio, raio, 1f);
    }

    public static void Esconder() { if (_go != null && _go.activeSelf) _go.SetActive(false); }

    private static void Criar()
    {
        try
        {
            _go = new GameObject("RaldeVel_escuro");
            _go.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(_go);
            var mf = _go.AddComponent<MeshFilter>();
            var mr = _go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = DesenhoDoBraco.MaterialComum();
            mr.sortingOrder = 999;

            _mesh = new Mesh();
            float[] raios = { 1f, 1.7f, 120f };
            // The interpolated alpha is clear at the inner ring and ramps to 235 by 1.7 radii,
            // then stays nearly flat up to 245 far out. The inner disc has no triangles, so it is
            // never drawn.
            byte[] alfas = { 0, 235, 245 };

            int nv = raios.Length * Seg;
            var v = new Vector3[nv];
            var c = new Color32[nv];
            for (int r = 0; r < raios.Length; r++)
                for (int i = 0; i < Seg; i++)
                {
                    float ang = 2f * Mathf.PI * i / Seg;
                    v[r * Seg + i] = new Vector3(Mathf.Cos(ang) * raios[r], Mathf.Sin(ang) * raios[r], 0);
                    c[r * Seg + i] = new Color32(4, 5, 8, alfas[r]);
                }
            // Two bands lie between the three rings, each with 48 quads of two triangles, for 576
            // indices.
            int[] t = new int[(raios.Length - 1) * Seg * 6];
            int ii = 0;
            for (int r = 0; r < raios.Length - 1; r++)
                for (int i = 0; i < Seg; i++)
                {
                    // a and b lie on the inner ring of the band, d and e on the outer; the modulo
                    // wraps the last segment back to index 0.
                    int a = r * Seg + i, b = r * Seg + (i + 1) % Seg;
                    int d = (r + 1) * Seg + i, e = (r + 1) * Seg + (i + 1) % Seg;
                    t[ii++] = a; t[ii++] = d; t[ii++] = b;
                    t[ii++] = b; t[ii++] = d; t[ii++] = e;
                }
            _mesh.vertices = v;
            _mesh.colors32 = c;
            _mesh.triangles = t;
            // The fixed bounds cover the 240-unit-wide outer ring in local space.
            _mesh.bounds = new Bounds(Vector3.zero, new Vector3(300, 300, 1));
            mf.mesh = _mesh;
            _go.SetActive(false);
        }
        catch (Exception e)
        {
            Plugin.Registro.LogWarning("[arms] escuro do duto: " + e.Message);
            // Clearing _go makes Mostrar treat the overlay as absent and retry creation.
            _go = null;
        }
    }
}
