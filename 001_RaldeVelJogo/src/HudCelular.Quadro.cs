#nullable disable
using UnityEngine;

namespace RaldeVel.Jogo;

static partial class HudCelular
{
    static readonly string[] _nomesDasAncoras = { "arms_analogico_e", "arms_analogico_d", "arms_analogico_a" };

    /// <summary>
    /// O quadro do HUD de toque: ligado (celular, ou HudNoPc) e com os braços do jogador local, cria
    /// a malha sobre o HUD, põe a entrada de toque no lugar da do PC, acompanha as âncoras dos três
    /// analógicos e desenha. Desligado, some e devolve a entrada.
    /// </summary>
    internal static void Quadro()
    {
        var hud = HudManager.Instance;
        var l = Bracos.Local;
        if (!Ligado || hud == null || hud.UICamera == null || l == null || !Bracos.Ativos)
        {
            if (_mostrando && _raiz != null) _raiz.SetActive(false);
            _mostrando = false;
            if (Bracos.EntradaForcada == Entrada) Bracos.EntradaForcada = null;
            return;
        }
        if (_raiz == null || _raiz.transform.parent != hud.transform) Criar(hud);
        if (!_raiz.activeSelf) _raiz.SetActive(true);
        Bracos.EntradaForcada = Entrada;
        _mostrando = true;
        Desenhar(hud, l);
        Ancoras(hud.UICamera);
    }

    /// <summary>
    /// Um objeto invisível no centro de cada analógico, com o nome do botão do editor do HUD
    /// (arms_analogico_e/_d/_a), pra quem quiser achar e mover os controles.
    /// </summary>
    static void Ancoras(Camera cam)
    {
        if (_invisivel == null)
        {
            var t = new Texture2D(1, 1) { name = "RaldeVel_invisivel" };
            t.SetPixel(0, 0, new Color(0f, 0f, 0f, 0f));
            t.Apply();
            _invisivel = Sprite.Create(t, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f), 100f);
        }
        var an = new[] { Entrada.E, Entrada.D, Entrada.A };
        for (int i = 0; i < 3; i++)
        {
            if (_ancoras[i] == null)
            {
                _ancoras[i] = new GameObject(_nomesDasAncoras[i]);
                _ancoras[i].transform.SetParent(_raiz.transform, false);
                _ancoras[i].AddComponent<SpriteRenderer>().sprite = _invisivel;
            }
            if (an[i] == null) continue;
            var p = cam.ScreenToWorldPoint(new Vector3(an[i].Centro.X, an[i].Centro.Y, cam.nearClipPlane + 1f));
            _ancoras[i].transform.position = new Vector3(p.x, p.y, _raiz.transform.position.z);
        }
    }
}
