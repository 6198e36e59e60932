using UnityEngine;

namespace JalveTro;

/// <summary>
/// O visor (cosmético) do jogador no corpo 3D do tripulante: o desenho do visor do jogo, na frente
/// do vidro do capacete, virado para a frente do corpo. Some no fantasma e no morto, e quando o
/// jogador não usa visor.
/// </summary>
internal sealed class Visor3D
{
    // O centro e a frente do vidro do capacete no corpo (MoldeTripulante: elipsoide em
    // (0, 0,588, 0,204) com 0,094 de fundo) e quanto o desenho do jogo encolhe no 3D.
    static readonly Vector3 NoVidro = new Vector3(0f, 0.588f, 0.204f + 0.094f + 0.012f);
    const float Escala = 0.55f;

    readonly GameObject _go;
    readonly SpriteRenderer _sr;

    public Visor3D(Transform corpoT)
    {
        _go = Espaco.Objeto("visor", corpoT);
        _go.transform.localPosition = NoVidro;
        // O quad do sprite olha para -z; girado, mostra a face para a frente do corpo (+z).
        _go.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
        _sr = _go.AddComponent<SpriteRenderer>();
        _go.SetActive(false);
    }

    public void Atualizar(PlayerControl pc, bool esconder)
    {
        SpriteRenderer fonte = null;
        try { fonte = pc.cosmetics != null && pc.cosmetics.visor != null ? pc.cosmetics.visor.Image : null; } catch { }
        if (esconder || fonte == null || fonte.sprite == null || !fonte.enabled) { Esconder(); return; }
        if (_sr.sprite != fonte.sprite) _sr.sprite = fonte.sprite;
        if (_sr.sharedMaterial != fonte.sharedMaterial) _sr.sharedMaterial = fonte.sharedMaterial;
        _sr.color = fonte.color;
        // O desenho do jogo olha para um lado; de frente no 3D, o virado não muda nada.
        _sr.flipX = false;
        _go.transform.localScale = Vector3.one * Escala;
        if (!_go.activeSelf) _go.SetActive(true);
    }

    public void Esconder()
    {
        if (_go != null && _go.activeSelf) _go.SetActive(false);
    }

    public void Destruir() => Espaco.Destruir(_go);
}
