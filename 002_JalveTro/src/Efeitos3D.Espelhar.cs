using UnityEngine;

namespace JalveTro
{
    internal static partial class Efeitos3D
    {
        /// <summary>
        /// Copia um sprite de efeito do jogo para o mundo 3D: a mesma arte, cor e bloco de
        /// propriedades, de pé sobre a base do corpo (fundoY), na altura que ele tem acima dela,
        /// virada para o olho só no plano horizontal. Falso se o original não aparece (desligado,
        /// sem sprite ou numa camada fora da máscara do jogo).
        /// </summary>
        private static bool Espelhar(SpriteRenderer orig, float fundoY, Vector3 cam, int mascara)
        {
            if (orig == null || !orig.enabled || orig.sprite == null || !orig.gameObject.activeInHierarchy) return false;
            if ((mascara & (1 << orig.gameObject.layer)) == 0) return false;
            nint chave = orig.Pointer;
            if (!_copias.TryGetValue(chave, out Copia c) || c.Dst == null)
            {
                var go = Espaco.Objeto("JalveTro_Efeito", _raiz.transform);
                c = new Copia { Dst = go.AddComponent<SpriteRenderer>() };
                _copias[chave] = c;
            }
            SpriteRenderer d = c.Dst;
            if (d.sprite != orig.sprite) d.sprite = orig.sprite;
            d.color = orig.color;
            d.flipX = orig.flipX; d.flipY = orig.flipY;
            if (d.sharedMaterial != orig.sharedMaterial) d.sharedMaterial = orig.sharedMaterial;
            if (Compat12.TemBloco(orig))
            {
                orig.GetPropertyBlock(_bloco);
                d.SetPropertyBlock(_bloco);
            }
            d.sortingOrder = orig.sortingOrder;
            Transform o = orig.transform;
            Vector3 p = o.position;
            // A altura acima da base do corpo vira altura no mundo; o x e o chão seguem o jogo.
            Vector3 pos = Espaco.P(p.x, fundoY, Mathf.Max(0f, p.y - fundoY));
            Vector3 pra = pos - cam; pra.y = 0f;
            if (pra.sqrMagnitude < 1e-6f) pra = Vector3.forward;
            d.transform.SetPositionAndRotation(pos, Quaternion.LookRotation(pra.normalized, Vector3.up) * Quaternion.Euler(0f, 0f, o.eulerAngles.z));
            Vector3 e = o.lossyScale;
            d.transform.localScale = new Vector3(e.x, e.y, 1f);
            if (!d.enabled) d.enabled = true;
            c.Visto = true;
            return true;
        }
    }
}
