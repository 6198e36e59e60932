using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;

namespace RaldeVel.Jogo;

/// <summary>Os efeitos sonoros dos braços.</summary>
internal enum Som
{
    Pop, Bonk, Plop, Whoosh, Rangido, Clank, Rugido, Escapa, Tapa, Gosma, Cano, Esforco, Boing, Estica,
    Assobio, Vidro, SorteDaKill, Passo,
}

/// <summary>
/// Sons dos braços tocados no ponto do mapa onde acontecem, no volume do ajuste VolumeDosSons e no dos
/// efeitos do jogo. Os clipes ficam prontos aos poucos (PrecarregarUm); as músicas vêm de arquivo
/// (DeForaPorNome), se houver.
/// </summary>
internal static class Sons
{
    private static readonly AudioClip[] _clipes = new AudioClip[Enum.GetValues(typeof(Som)).Length];
    private static readonly Dictionary<string, AudioClip> _deFora = new();
    private static readonly List<AudioSource> _fontes = new();
    private static GameObject _raiz;
    private const int MaxFontes = 12;
    /// <summary>Quem está longe da câmera toca mais baixo; daqui pra lá, some.</summary>
    private const float Alcance = 9f;

    public static int Tocados;

    /// <summary>Deixa pronto o próximo clipe que falta; verdadeiro enquanto ainda falta algum.</summary>
    public static bool PrecarregarUm()
    {
        for (int i = 0; i < _clipes.Length; i++)
        {
            if (_clipes[i] != null) continue;
            _clipes[i] = Clipe((Som)i);
            return true;
        }
        return false;
    }

    /// <summary>Um clipe curto em branco por som (a arte dos sons não veio junto).</summary>
    private static AudioClip Clipe(Som s)
    {
        var c = AudioClip.Create("RaldeVel_" + s, 22050 / 5, 1, 22050, false);
        c.SetData(new float[22050 / 5], 0);
        return c;
    }

    public static void Tocar(Som som, Vector2 onde, float vol = 1f, float pitch = 1f)
    {
        float v = vol * Mathf.Clamp01((Ajustes.VolumeDosSons?.Value ?? 100) / 100f);
        try { v *= Mathf.Clamp01(AmongUs.Data.DataManager.Settings.Audio.SfxVolume); } catch { }
        var cam = Camera.main;
        if (cam != null)
        {
            float d = Vector2.Distance(onde, cam.transform.position);
            v *= Mathf.Clamp01(1f - d / Alcance);
        }
        if (v <= 0.001f) return;
        var clipe = _clipes[(int)som] ??= Clipe(som);
        var f = Fonte();
        f.transform.position = new Vector3(onde.x, onde.y, 0f);
        f.clip = clipe;
        f.volume = v;
        f.pitch = pitch;
        f.Play();
        Tocados++;
    }

    /// <summary>Uma fonte livre do grupo (ou a mais antiga, se todas tocam).</summary>
    private static AudioSource Fonte()
    {
        if (_raiz == null)
        {
            _raiz = new GameObject("RaldeVel_sons") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(_raiz);
            _fontes.Clear();
        }
        foreach (var f in _fontes) if (f != null && !f.isPlaying) return f;
        if (_fontes.Count >= MaxFontes)
        {
            var velha = _fontes[0];
            _fontes.RemoveAt(0);
            _fontes.Add(velha);
            velha.Stop();
            return velha;
        }
        var go = new GameObject("som");
        go.transform.SetParent(_raiz.transform, false);
        var nova = go.AddComponent<AudioSource>();
        nova.playOnAwake = false;
        nova.spatialBlend = 0f;
        _fontes.Add(nova);
        return nova;
    }

    /// <summary>
    /// A música de arquivo: "nome.wav" (PCM de 16 bits) na pasta do mod, dentro dos plug-ins, ou na
    /// própria pasta dos plug-ins. Nulo se não houver.
    /// </summary>
    public static AudioClip DeForaPorNome(string nome)
    {
        if (_deFora.TryGetValue(nome, out var ja)) return ja;
        AudioClip c = null;
        foreach (var pasta in new[] { Path.Combine(Paths.PluginPath, "RaldeVel"), Paths.PluginPath })
        {
            var arq = Path.Combine(pasta, nome + ".wav");
            if (!File.Exists(arq)) continue;
            try { c = LerWav(nome, File.ReadAllBytes(arq)); }
            catch (Exception e) { Plugin.Registro.LogWarning("[arms] som " + arq + ": " + e.Message); }
            if (c != null) break;
        }
        _deFora[nome] = c;
        return c;
    }

    private static AudioClip LerWav(string nome, byte[] b)
    {
        if (b.Length < 44 || b[0] != 'R' || b[1] != 'I' || b[8] != 'W') return null;
        int canais = 1, freq = 22050, bits = 16, i = 12;
        while (i + 8 <= b.Length)
        {
            int tam = BitConverter.ToInt32(b, i + 4);
            if (b[i] == 'f' && b[i + 1] == 'm')
            {
                canais = BitConverter.ToInt16(b, i + 10);
                freq = BitConverter.ToInt32(b, i + 12);
                bits = BitConverter.ToInt16(b, i + 22);
            }
            else if (b[i] == 'd' && b[i + 1] == 'a')
            {
                if (bits != 16 || canais < 1) return null;
                int n = Math.Min(tam, b.Length - i - 8) / 2;
                var d = new float[n];
                for (int k = 0; k < n; k++) d[k] = BitConverter.ToInt16(b, i + 8 + k * 2) / 32768f;
                var c = AudioClip.Create("RaldeVel_" + nome, n / canais, canais, freq, false);
                c.SetData(d, 0);
                return c;
            }
            i += 8 + tam + (tam & 1);
        }
        return null;
    }
}
