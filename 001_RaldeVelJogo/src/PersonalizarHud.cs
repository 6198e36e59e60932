using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace RaldeVel.Jogo;

/// <summary>
/// O que o editor de HUD (de outro mod) publica no AppDomain: se ele está aberto
/// ("belreren.hud.editor", bool) e onde o jogador pôs cada controle ("belreren.hud.layout",
/// string[] com uma linha "chave:x:y:escala:opacidade" por controle; x e y no mundo da câmera do HUD,
/// vazios quando só a escala e a opacidade mudaram). Lidos no máximo uma vez por quadro.
/// </summary>
internal static class PersonalizarHud
{
    public const string ChaveEditor = "belreren.hud.editor", ChaveLayout = "belreren.hud.layout";

    private static int _quadro = -1;
    private static bool _aberto;
    private static readonly Dictionary<string, (bool temPos, Vector2 pos, float escala, float opacidade)> _layout = new();

    public static bool EditorAberto { get { Atualizar(); return _aberto; } }

    /// <summary>O que o editor guardou pra esse controle; falso se nada.</summary>
    public static bool Ler(string chave, out bool temPosicao, out Vector2 pos, out float escala, out float opacidade)
    {
        Atualizar();
        if (_layout.TryGetValue(chave, out var v))
        {
            temPosicao = v.temPos; pos = v.pos; escala = v.escala; opacidade = v.opacidade;
            return true;
        }
        temPosicao = false; pos = default; escala = 1f; opacidade = 1f;
        return false;
    }

    private static void Atualizar()
    {
        if (Time.frameCount == _quadro) return;
        _quadro = Time.frameCount;
        _layout.Clear();
        _aberto = false;
        try { _aberto = AppDomain.CurrentDomain.GetData(ChaveEditor) is bool b && b; } catch { }
        string[] linhas = null;
        try { linhas = AppDomain.CurrentDomain.GetData(ChaveLayout) as string[]; } catch { }
        if (linhas == null) return;
        var ci = CultureInfo.InvariantCulture;
        foreach (var l in linhas)
        {
            var p = (l ?? "").Split(':');
            if (p.Length < 5 || p[0].Length == 0) continue;
            bool temPos = float.TryParse(p[1], NumberStyles.Float, ci, out float x) & float.TryParse(p[2], NumberStyles.Float, ci, out float y);
            if (!float.TryParse(p[3], NumberStyles.Float, ci, out float esc)) esc = 1f;
            if (!float.TryParse(p[4], NumberStyles.Float, ci, out float op)) op = 1f;
            _layout[p[0]] = (temPos, new Vector2(x, y), Mathf.Clamp(esc, 0.3f, 3f), Mathf.Clamp01(op));
        }
    }
}
