using System.Collections.Generic;
using UnityEngine;

namespace JalveTro;

internal static partial class ContornoExato
{
    /// <summary>
    /// Monta de novo a lista de alvos para este mundo: os dutos (com a malha da moldura de cada
    /// um) e, com <paramref name="consoles"/>, os consoles da nave, recortados do modelo em volta
    /// do desenho deles. As peças do mundo anterior saem.
    /// </summary>
    private static void Refazer(Mundo3D m, bool consoles)
    {
        Limpar();
        _alvos.Clear();
        if (_raiz != null) Espaco.Destruir(_raiz);
        _raiz = null;
        _mundo = m;
        _dutos = m != null ? m.Dutos : null;
        if (m == null) return;
        _raiz = Espaco.Objeto("JalveTro_ContornoExato", m.Obj != null ? m.Obj.transform : null);
        if (_dutos != null)
        {
            _dutos.ParaContorno(_dutosLista);
            foreach (var (v, qual, raiz, malha) in _dutosLista)
            {
                if (qual == null || malha == null) continue;
                _alvos.Add(new Alvo
                {
                    Nome = "duto " + (v != null ? v.Id.ToString() : "?"),
                    Fonte = qual.sharedMaterial,
                    Caixa = qual.bounds,
                    Ancora = qual.bounds.center,
                    Pai = raiz,
                    Malha = malha,
                });
            }
        }
        // Recortar precisa do modelo; sem ele os consoles ficam com o contorno das fotos.
        if (consoles && m.Modelo != null)
        {
            ShipStatus nave = null;
            try { nave = ShipStatus.Instance; } catch { }
            if (nave != null)
                foreach (Console c in nave.AllConsoles)
                {
                    if (c == null || c.Image == null) continue;
                    Bounds b = c.Image.bounds;
                    // A caixa de recorte: o desenho do console mais uma folga, do chão ao alto da parede.
                    float alto = m.AlturaParede;
                    var caixa = new Bounds(Espaco.P(b.center.x, b.center.y, alto * 0.5f),
                        new Vector3(b.size.x + 1.2f, alto + 0.2f, b.size.y + 1.2f));
                    _alvos.Add(new Alvo
                    {
                        Nome = c.name,
                        Fonte = c.Image.sharedMaterial,
                        Caixa = caixa,
                        Ancora = b.center,
                        X0 = b.min.x, X1 = b.max.x,
                        Y0 = b.min.y, Y1 = b.max.y,
                    });
                }
        }
        Diag = _alvos.Count + " alvos";
    }
}
