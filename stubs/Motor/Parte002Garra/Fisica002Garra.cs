// Stand-in da física 2D do motor (UnityEngine.Physics2D) para a garra do 002: o par de colisores que o
// código mandou ignorar (Physics2D.IgnoreCollision) não se bate, como no motor: o buraco da pista
// segura o jogador no chão e o deixa passar no ar ou pendurado.
using System.Linq;

namespace UnityEngine
{
    public static partial class Physics2D
    {
        /// <summary>Se a colisão entre os dois está desligada (em qualquer ordem).</summary>
        internal static bool Ignorada(Collider2D a, Collider2D b) => _ignorados.Contains((a, b)) || _ignorados.Contains((b, a));

        /// <summary>Algum colisor da máscara encosta no círculo, fora os que o colisor <paramref name="eu"/> ignora.</summary>
        internal static bool Encosta(Vector2 p, float r, int mascara, Collider2D eu)
            => OverlapCircleAll(p, r, mascara).Any(c => eu == null || !Ignorada(eu, c));
    }
}
