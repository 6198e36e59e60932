/*
 * Draws a horizontal grip-strength bar as one dynamic mesh of three stacked capsules: a dark
 * outline, a grey track and a coloured fill whose length follows the value. The constructor builds
 * a fixed triangle-fan layout once. Each Desenhar call updates the fade, rewrites the 57 vertex
 * positions and colours in the order that layout expects, and hides the object once it has faded
 * out. Esconder resets the fade, so the next showing starts from transparent.
 */
using System;
using RaldeVel.Nucleo;
using UnityEngine;

namespace RaldeVel.Jogo;

/// <summary>Barra fina do "apertar mais firme": vermelho = solta, verde = firmeza maxima.</summary>
internal sealed class BarraDeForca
{
    /// <summary>
    /// Segments per half-circle cap, so each cap gets Seg+1 points.
    /// </summary>
    private const int Seg = 8;
    private readonly GameObject _go;
    private readonly Transform _tr;
    private readonly MeshRenderer _mr;
    private readonly Mesh _mesh;
    private readonly Vector3[] _pts;
    private readonly Color32[] _cores;
    private float _alfa;
    private readonly int _n;

    public BarraDeForca()
    {
        _go = new GameObject("RaldeVel_forca");
        _go.hideFlags = HideFlags.HideAndDontSave;
        UnityEngine.Object.DontDestroyOnLoad(_go);
        _tr = _go.transform;
        var mf = _go.AddComponent<MeshFilter>();
        _mr = _go.AddComponent<MeshRenderer>();
        _mesh = new Mesh();
        _mesh.MarkDynamic();
        mf.mesh = _mesh;
        _mr.sharedMaterial = DesenhoDoBraco.MaterialComum();

        // Each capsule has one centre plus two caps of 9 points, giving 19 vertices; three
        // capsules give 57 vertices, and 3 × 18 triangles give 162 indices.
        int verts = 1 + (Seg + 1) + (Seg + 1);
        _n = 3 * verts;
        _pts = new Vector3[_n];
        _cores = new Color32[_n];
        var tris = new int[3 * (Seg + 1) * 2 * 3];
        int k = 0;
        for (int fase = 0; fase < 3; fase++)
        {
            int b = fase * verts;
            int centro = b;
            int a = b + 1;
            int volta = 2 * (Seg + 1);
            // Fan from the centre to each rim point; the modulo closes the loop from the last rim
            // point back to the first.
            for (int i = 0; i < volta; i++)
            {
                tris[k++] = centro;
                tris[k++] = a + i;
                tris[k++] = a + (i + 1) % volta;
            }
        }
        // Vertices are assigned before triangles because the triangle indices are checked against
        // the current vertex count.
        _mesh.vertices = _pts;
        _mesh.triangles = tris;
        _go.SetActive(false);
    }

    public void Desenhar(float valor, bool relevante, V2 centro, float escala, float z, int camada, int ordem, float dt)
    {
        // The fade moves toward 1 when relevant and toward 0 otherwise, with rate argument 12 or
        // 4; below 0.02 the object is hidden and the mesh is not rebuilt.
        _alfa = M.Aproxima(_alfa, relevante ? 1f : 0f, relevante ? 12f : 4f, dt);
        if (_alfa < 0.02f) { if (_go.activeSelf) _go.SetActive(false); return; }
        if (!_go.activeSelf) _go.SetActive(true);

        float larg = 0.5f * escala, grossa = 0.075f * escala, borda = 0.018f * escala;
        V2 a = centro + new V2(-larg * 0.5f, 0), b = centro + new V2(larg * 0.5f, 0);
        float v = M.Clamp01(valor);
        byte al = (byte)(255f * _alfa);
        var cor = new Color32(); cor.a = al;
        // The colour runs from red through yellow to green: v 0.25 gives red 245 and green 110; v
        // 0.75 gives red 127 and green 220.
        if (v > 0.5f) { cor.r = (byte)(255f * (1f - v) * 2f); cor.g = 220; cor.b = 60; }
        else { cor.r = 245; cor.g = (byte)(220f * v * 2f); cor.b = 50; }
        // Below 20% the fill flashes white for the first half of each 0.3 s period.
        if (v < 0.2f && (Time.unscaledTime % 0.3f) < 0.15f) { cor.r = 255; cor.g = 255; cor.b = 255; }
        var cBorda = new Color32(); cBorda.a = al;
        var cTrilho = new Color32(); cTrilho.r = 40; cTrilho.g = 44; cTrilho.b = 52; cTrilho.a = al;

        // Order matters: each Capsula call fills the next 19 slots to match the fans built in the
        // constructor, and later capsules draw over earlier ones.
        int ip = 0;
        Capsula(ref ip, a, b, grossa * 0.5f + borda, cBorda);
        Capsula(ref ip, a, b, grossa * 0.5f, cTrilho);
        V2 c2 = V2.Lerp(a, b, Math.Max(0.001f, v));
        // At 2% or less the fill radius is zero, so the fill collapses to nothing visible.
        Capsula(ref ip, a, c2, grossa * 0.5f * (v > 0.02f ? 1f : 0f), cor);

        _mesh.vertices = _pts;
        _mesh.colors32 = _cores;
        _mesh.RecalculateBounds();
        // Points are already in world X/Y, so the transform only supplies depth.
        _tr.position = new Vector3(0f, 0f, z);
        _mr.sortingLayerID = camada;
        _mr.sortingOrder = ordem;
    }

    /// <summary>
    /// Writes one capsule: the midpoint, then the right cap around b from bottom to top, then the
    /// left cap around a from top to bottom, closing the outline.
    /// </summary>
    private void Capsula(ref int i, V2 a, V2 b, float r, Color32 cor)
    {
        Ponto(ref i, V2.Lerp(a, b, 0.5f), cor);
        for (int k = 0; k <= Seg; k++)
        {
            float ang = -MathF.PI / 2 + MathF.PI * k / Seg;
            Ponto(ref i, b + new V2(Mathf.Cos(ang), Mathf.Sin(ang)) * r, cor);
        }
        for (int k = 0; k <= Seg; k++)
        {
            float ang = MathF.PI / 2 + MathF.PI * k / Seg;
            Ponto(ref i, a + new V2(Mathf.Cos(ang), Mathf.Sin(ang)) * r, cor);
        }
    }

    private void Ponto(ref int i, V2 p, Color32 c)
    {
        _pts[i] = new Vector3(p.X, p.Y, 0);
        _cores[i] = c;
        i++;
    }

    public void Esconder()
    {
        _alfa = 0;
        if (_go != null && _go.activeSelf) _go.SetActive(false);
    }
}
