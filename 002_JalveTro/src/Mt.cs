/*
 * Float math helpers over System.MathF, with Clamp01, Min, Max and Sign written out by hand.
 */
using System;
using UnityEngine;

namespace JalveTro;

// Funções de matemática em float, sobre System.MathF.
internal static class Mt
{
    public const float PI = MathF.PI;

    public static float Sin(float x) => MathF.Sin(x);
    public static float Exp(float x) => MathF.Exp(x);
    public static float Clamp01(float x) => x < 0 ? 0 : x > 1 ? 1 : x;
    /// <summary>
    /// t is clamped first, so Lerp(0, 10, 1.5) returns 10.
    /// </summary>
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    /// <summary>
    /// Zero counts as positive and returns 1.
    /// </summary>
    public static float Sign(float x) => x >= 0 ? 1 : -1;
    public static float Pow(float a, float b) => MathF.Pow(a, b);
    public static float Abs(float x) => MathF.Abs(x);
    public static float Max(float a, float b) => a > b ? a : b;
    public static int Max(int a, int b) => a > b ? a : b;
    public static float Min(float a, float b) => a < b ? a : b;
}
