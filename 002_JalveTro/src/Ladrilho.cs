using UnityEngine;

namespace JalveTro
{
    /// <summary>
    /// Um ladrilho da tela da seleção: a área da célula e a área com folga que a malha pinta.
    /// </summary>
    internal sealed class Ladrilho
    {
        /// <summary>A célula.</summary>
        public Rect Nucleo;
        /// <summary>O que a malha pinta (a célula + folga).</summary>
        public Rect Ext;
        /// <summary>Textura renderizada do ladrilho.</summary>
        public RenderTexture Rt;
        /// <summary>Material do ladrilho.</summary>
        public Material Mat;
        /// <summary>Objeto Unity do quadrado na malha.</summary>
        public GameObject Obj;

        /// <summary>
        /// 0 at Ext.xMin/yMin and 1 at xMax/yMax. Example: Ext x 10..30, p.x 15 gives 0.25. A zero
        /// width or height divides by zero.
        /// </summary>
        public Vector2 Uv(Vector2 p)
        {
            return new Vector2((p.x - Ext.xMin) / Ext.width, (p.y - Ext.yMin) / Ext.height);
        }

        /// <summary>
        /// Bounds are inclusive and pulled in by folga on every side. A negative folga widens them,
        /// and a folga over half the size never matches.
        /// </summary>
        public bool Contem(Vector2 p, float folga)
        {
            return p.x >= Ext.xMin + folga && p.x <= Ext.xMax - folga
                && p.y >= Ext.yMin + folga && p.y <= Ext.yMax - folga;
        }
    }

    /// <summary>
    /// Uma porta do jogo com o objeto 3-D que a representa.
    /// </summary>
    internal sealed class Porta3D
    {
        public PlainDoor Porta;
        public GameObject Obj;
        public bool Fechada;
        public float F;
    }
}
