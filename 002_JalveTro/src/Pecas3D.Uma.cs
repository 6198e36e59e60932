using UnityEngine;

namespace JalveTro;

internal static partial class Pecas3D
{
    /// <summary>
    /// Uma peça publicada: { id, Renderer, deitada? }. Um sprite deitado fica no chão, virado pra
    /// cima; em pé, fica de pé sobre a base dele e vira pro olho; uma malha vira um objeto no
    /// chão com a mesma malha e material. Só aparece dentro da luz (ou tudo, pro fantasma) e se a
    /// camada dela está na máscara do jogo.
    /// </summary>
    private static void Uma(object peca, Vector3 cam, Vector2 luz, float raioLuz, int mascara, bool fantasmaVeTudo)
    {
        if (peca is not object[] dados || dados.Length < 2 || dados[0] is not string id) return;
        var r = dados[1] as Renderer;
        if (r == null) return;
        bool deitada = dados.Length > 2 && dados[2] is bool b && b;
        // Marcada antes de olhar se aparece: escondida fica, só sai quem não veio.
        if (!_copias.TryGetValue(id, out var c) || c.Go == null)
        {
            c = new Copia { Go = Espaco.Objeto("JalveTro_Peca_" + id, _raiz.transform) };
            if (r is SpriteRenderer) c.Sr = c.Go.AddComponent<SpriteRenderer>();
            else { c.Mf = c.Go.AddComponent<MeshFilter>(); c.Mr = c.Go.AddComponent<MeshRenderer>(); }
            _copias[id] = c;
        }
        c.Visto = true;
        bool ativo = r.enabled && r.gameObject.activeInHierarchy && (mascara & (1 << r.gameObject.layer)) != 0;
        Bounds caixa = r.bounds;
        Vector2 centro = caixa.center;
        bool vis = ativo && (fantasmaVeTudo || (centro - luz).magnitude <= raioLuz + 0.15f);
        if (c.R != null && c.R.enabled != vis) c.R.enabled = vis;
        if (!vis) return;
        Transform o = r.transform;
        Vector3 e = o.lossyScale;
        if (r is SpriteRenderer sr && c.Sr != null)
        {
            if (c.Sr.sprite != sr.sprite) c.Sr.sprite = sr.sprite;
            c.Sr.color = sr.color;
            c.Sr.flipX = sr.flipX; c.Sr.flipY = sr.flipY;
            if (c.Sr.sharedMaterial != sr.sharedMaterial) c.Sr.sharedMaterial = sr.sharedMaterial;
            if (Compat12.TemBloco(sr)) { sr.GetPropertyBlock(_bloco); c.Sr.SetPropertyBlock(_bloco); }
            c.Sr.sortingOrder = sr.sortingOrder;
            if (deitada)
            {
                // deitada no chão: o "cima" do sprite aponta pro norte do mapa
                c.Go.transform.SetPositionAndRotation(Espaco.P(o.position, 0.01f), Quaternion.Euler(90f, 0f, -o.eulerAngles.z));
                NoChao++;
            }
            else
            {
                // de pé: a base do sprite no chão, o resto sobe
                Vector3 pos = Espaco.P(o.position.x, caixa.min.y, o.position.y - caixa.min.y);
                Vector3 pra = pos - cam; pra.y = 0f;
                if (pra.sqrMagnitude < 1e-6f) pra = Vector3.forward;
                c.Go.transform.SetPositionAndRotation(pos, Quaternion.LookRotation(pra.normalized, Vector3.up));
                EmPe++;
            }
            c.Go.transform.localScale = new Vector3(e.x, e.y, 1f);
        }
        else if (c.Mr != null)
        {
            var mf = r.GetComponent<MeshFilter>();
            if (mf != null && c.Mf.sharedMesh != mf.sharedMesh) c.Mf.sharedMesh = mf.sharedMesh;
            if (c.Mr.sharedMaterial != r.sharedMaterial) c.Mr.sharedMaterial = r.sharedMaterial;
            c.Go.transform.SetPositionAndRotation(Espaco.P(o.position, 0f), Quaternion.Euler(0f, -o.eulerAngles.z, 0f));
            c.Go.transform.localScale = e;
            Objetos++;
        }
        Mostrando++;
    }
}
