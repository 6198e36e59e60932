/*
 * Depth offsets; Frente is subtracted from body z to place dead arms.
 */
namespace RaldeVel.Jogo;

internal static class Profundidade {
public static float Frente = 0.00015f;
public static float Tras   = 0.0006f;
}
