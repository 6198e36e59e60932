using UnityEngine;

namespace RaldeVel.Jogo;

internal static partial class AgarrarAlvo
{
    /// <summary>
    /// O contorno do objeto (ou da câmera) que a mão pode pegar: uma cópia do sprite um pouco maior,
    /// na cor dos contornos, logo atrás dele. Nulo esconde.
    /// </summary>
    private static void Destaque(SpriteRenderer sr)
    {
        if (sr == null || sr.sprite == null)
        {
            if (_dest != null) _dest.SetActive(false);
            return;
        }
        if (_dest == null)
        {
            _dest = new GameObject("RaldeVel_destaque") { hideFlags = HideFlags.HideAndDontSave };
            _destSr = _dest.AddComponent<SpriteRenderer>();
        }
        var t = sr.transform;
        _dest.transform.position = t.position + new Vector3(0f, 0f, 0.0005f);
        _dest.transform.rotation = t.rotation;
        _dest.transform.localScale = t.lossyScale * 1.12f;
        _destSr.sprite = sr.sprite;
        _destSr.flipX = sr.flipX;
        _destSr.flipY = sr.flipY;
        _destSr.color = Contornos.Cor;
        _destSr.sortingLayerID = sr.sortingLayerID;
        _destSr.sortingOrder = sr.sortingOrder - 1;
        if (!_dest.activeSelf) _dest.SetActive(true);
    }
}
