/*
 * Each frame, reads the pieces another package publishes as an object[] under Chave in the
 * AppDomain and passes each one to Uma, keeping one Copia per string key in _copias. Copies whose
 * key did not come back in that frame are destroyed. The public counters are reset on every Quadro
 * call and feed Resumo. Tremer separately reads a float[] under ChaveTremor and turns it into a
 * small camera rotation.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JalveTro;

/// <summary>
/// As peças da roleta que outro pacote publica no `AppDomain`, copiadas na cena a cada quadro, e o tremor da câmera
/// que ele pede pela mesma via.
/// </summary>
internal static partial class Pecas3D
{
    public const string Chave = "belreren.pecas3d";
    public const string ChaveTremor = "belreren.tremor";

    private static GameObject _raiz;
    private static int _erros;

    public static int Mostrando;
    public static int NoChao;
    public static int EmPe;
    public static int Objetos;
    public static int Tremidas;
    public static float MaiorTremor;

    private static readonly Dictionary<string, Copia> _copias = new();
    private static readonly List<string> _fora = new();
    private static readonly MaterialPropertyBlock _bloco = new();

    /// <summary>
    /// Counters are zeroed first, so they describe only the current frame.
    /// </summary>
    public static void Quadro(Vector3 cam, Vector2 luz, float raioLuz, int mascara, bool fantasmaVeTudo)
    {
        Mostrando = NoChao = EmPe = Objetos = 0;
        object[] pecas = null;
        try { pecas = AppDomain.CurrentDomain.GetData(Chave) as object[]; }
        catch { }
        // If nothing is published and no copies exist, it returns before the root object is
        // created. If copies do exist, it carries on, and since none gets marked seen, all of them
        // are removed.
        if (pecas == null && _copias.Count == 0) return;

        if (_raiz == null)
        {
            _raiz = Espaco.Objeto("JalveTro_PecasDaRoleta", null);
            UnityEngine.Object.DontDestroyOnLoad(_raiz);
        }
        if (!_raiz.activeSelf) _raiz.SetActive(true);

        // Only copies marked again during this frame survive the sweep below.
        foreach (var copia in _copias.Values)
            copia.Visto = false;

        if (pecas != null)
        {
            foreach (var peca in pecas)
            {
                // A failure in one piece does not stop the rest. Only the first three failures are
                // logged, for as long as the program runs.
                try { Uma(peca, cam, luz, raioLuz, mascara, fantasmaVeTudo); }
                catch (Exception e)
                {
                    if (_erros++ < 3) Plugin.Registro.LogWarning("[fp] peças da roleta: " + e.Message);
                }
            }
        }

        // As cópias que não vieram neste quadro saem.
        _fora.Clear();
        // Keys are gathered into _fora first because the dictionary cannot be changed while it is
        // being enumerated.
        foreach (var kv in _copias)
            if (!kv.Value.Visto) _fora.Add(kv.Key);
        foreach (var chave in _fora)
        {
            Espaco.Destruir(_copias[chave].Go);
            _copias.Remove(chave);
        }
    }

    public static string Resumo() =>
        Mostrando + " (chão " + NoChao + ", em pé " + EmPe + ", objetos " + Objetos + ") tremor="
        + (Tremidas > 0 ? Tremidas + " quadros, maior " + MaiorTremor.ToString("0.00") + "°" : "0");

    /// <summary>Gira a câmera pelo tremor publicado, em graus proporcionais ao campo de visão, até 4°.</summary>
    public static Quaternion Tremer(Quaternion rot, float fov)
    {
        float[] tremor = null;
        try { tremor = AppDomain.CurrentDomain.GetData(ChaveTremor) as float[]; }
        catch { }
        // Fewer than two values, or both zero, leaves the rotation and the counters untouched.
        if (tremor == null || tremor.Length < 2 || (tremor[0] == 0f && tremor[1] == 0f)) return rot;

        // Example: a fov of 90 gives a meio of 45. A tremor[0] of 0.05 gives a giro of -2.25°, and
        // a tremor[1] of 0.2 gives 9°, which is clamped to 4°.
        float meio = Mathf.Clamp(fov, 40f, 120f) * 0.5f;
        float giro = Mathf.Clamp(-tremor[0] * meio, -4f, 4f);
        float inclina = Mathf.Clamp(tremor[1] * meio, -4f, 4f);
        Tremidas++;
        MaiorTremor = Mathf.Max(MaiorTremor, Mathf.Max(Mathf.Abs(giro), Mathf.Abs(inclina)));
        return rot * Quaternion.Euler(inclina, giro, 0f);
    }

    public static void Esconder()
    {
        if (_raiz != null && _raiz.activeSelf) _raiz.SetActive(false);
    }

    public static void Destruir()
    {
        if (_raiz != null) Espaco.Destruir(_raiz);
        _raiz = null;
        _copias.Clear();
    }

    private sealed class Copia
    {
        public GameObject Go;
        public SpriteRenderer Sr;
        public MeshFilter Mf;
        public MeshRenderer Mr;
        public bool Visto;

        /// <summary>
        /// Prefers the SpriteRenderer and falls back to the MeshRenderer.
        /// </summary>
        public Renderer R => Sr != null ? Sr : Mr;
    }
}
