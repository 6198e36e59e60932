using TMPro;
using UnityEngine;

namespace RaldeVel.Jogo;

internal static partial class PecasDoJogo
{
    internal sealed partial class Botao
    {
        /// <summary>
        /// Mostra o desenho do estado (escolhido vale sempre; senão sobre ou normal) e pinta o texto
        /// na cor dele.
        /// </summary>
        public void Pintar()
        {
            bool esc = EhEscolhido && Escolhido != null;
            if (Escolhido != null) Escolhido.SetActive(esc);
            if (Sobre != null) Sobre.SetActive(!esc && _em);
            if (Normal != null) Normal.SetActive(!esc && (!_em || Sobre == null));
            if (Texto != null) Texto.color = EhEscolhido ? CorEscolhido : _em ? CorSobre : CorNormal;
        }

        /// <summary>
        /// Redimensiona o botão: os desenhos fatiados dos três estados ficam largura × altura, e o
        /// texto ocupa a mesma caixa, com o alinhamento e o tamanho de letra dados.
        /// </summary>
        public void Tamanho(float largura, float altura, TextAlignmentOptions alinhamento, float fonte)
        {
            foreach (var g in new[] { Normal, Sobre, Escolhido })
            {
                if (g == null) continue;
                foreach (var sr in g.GetComponentsInChildren<SpriteRenderer>(true))
                {
                    if (sr.drawMode == SpriteDrawMode.Simple) sr.drawMode = SpriteDrawMode.Sliced;
                    sr.size = new Vector2(largura, altura);
                }
            }
            var col = Go != null ? Go.GetComponent<BoxCollider2D>() : null;
            if (col != null) col.size = new Vector2(largura, altura);
            if (Texto == null) return;
            Texto.alignment = alinhamento;
            Texto.enableAutoSizing = false;
            Texto.fontSize = fonte;
            if (Texto.rectTransform != null) Texto.rectTransform.sizeDelta = new Vector2(largura, altura);
        }
    }
}
