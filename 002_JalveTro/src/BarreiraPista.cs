/*
 * Holds plain data for track obstacles: a barrier area with its 2D collider, a door with its
 * scanners and opening state, and a seesaw whose geometry is derived from its pivot, axis and tilt
 * angle. Gangorra's members project a point onto the plank axis to decide whether it stands on the
 * plank and at what height.
 */
using BepInEx;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace JalveTro;

internal sealed class BarreiraPista
{
    public Rect Area;
    public float Topo;
    public GameObject ColGo;
    public BoxCollider2D Col;
    public bool Ignorando;
}

internal sealed class PortaPista
{
    public string Nome;
    public Rect Area;
    public bool Energia;
    public GameObject ColGo;
    public BoxCollider2D Col;
    public Transform Folha;
    public readonly List<Alvo> Scanners = [];
    public int Precisa = 1;
    public float Abre;
    public bool Aberta;
    public float Teto;
}

internal sealed class Gangorra
{
    public BuracoPista Buraco;
    public Vector2 Pivo, Eixo;
    public float Meia = 1.35f, Largura = 1f, AlturaPivo = .25f;
    public float Angulo = 40f;
    public const float Repouso = 40f;
    public bool Travada, Puxando;
    public Transform Tabua;
    public Alvo AlcaA;
    public Quaternion Giro = Quaternion.identity;
    /// <summary>
    /// Min and Max are the tilts where a plank end touches ground, asin(AlturaPivo/Meia); with the
    /// defaults, asin(.25/1.35) is about 10.7 degrees.
    /// </summary>
    public float Min => -Compat12.Asin(AlturaPivo / Meia) * Mathf.Rad2Deg;
    public float Max => Compat12.Asin(AlturaPivo / Meia) * Mathf.Rad2Deg;
    /// <summary>
    /// The resting 40 degrees is far above Max, so the plank counts as a bridge only once lowered
    /// to within one degree of it.
    /// </summary>
    public bool Ponte => Angulo <= Max + 1f;
    /// <summary>
    /// S is the signed distance along Eixo from the pivot, and Lado is the 2D cross product, the
    /// sideways distance when Eixo is unit length.
    /// </summary>
    public float S(Vector2 p) => Vector2.Dot(p - Pivo, Eixo);
    public float Lado(Vector2 p) => Mathf.Abs(Eixo.x * (p.y - Pivo.y) - Eixo.y * (p.x - Pivo.x));
    /// <summary>
    /// Height drops as S grows, so the end at negative S, used by PontaA, is the raised one.
    /// </summary>
    public float AlturaEm(Vector2 p) => AlturaPivo - S(p) * Mathf.Sin(Angulo * Mathf.Deg2Rad);
    /// <summary>
    /// The plank's extent along the axis shrinks with tilt to Meia times cos(Angulo).
    /// </summary>
    public bool NaTabua(Vector2 p, float folgaPonta = 0) =>
        Mathf.Abs(S(p)) <= Meia * Mathf.Cos(Angulo * Mathf.Deg2Rad) + folgaPonta && Lado(p) <= Largura * .5f;
    public Vector3 PontaA()
    {
        float a = Angulo * Mathf.Deg2Rad;
        return Espaco.P(Pivo - Eixo * (Meia * Mathf.Cos(a)), AlturaPivo + Meia * Mathf.Sin(a) + .07f);
    }
}
