/*
 * Links a replay player and the first-person camera through AppDomain data slots. Registrar stores
 * the Receber delegate under ChaveTocar so code holding that key can push messages: "inicio" with
 * an id map, "c" with options, "o" with packed look samples and "fim" to reset. Each sample starts
 * a 0.2 s blend from the player's current angle to the new one. LerCamera parses the settings
 * string under ChaveCamera. While a replay is playing, Ativo finds the PlayerControl named by
 * "boneco" and returns the recorded look of "quem", or that player's walking heading if no look
 * was recorded. PublicarOlhar works the other way and exposes the live look under ChaveOlhar.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace JalveTro;

// Câmera do replay: recebe os olhares gravados e diz à câmera quem seguir e para onde olhar
internal static class ReplayFP
{
    /// <summary>
    /// These four slot keys must match, character for character, on the side that sets or reads
    /// them.
    /// </summary>
    public const string ChaveTocar = "belreren.mod.pp.tocar";
    public const string ChaveCamera = "belreren.replay.camera";
    public const string ChaveTocando = "belreren.replay.tocando";
    public const string ChaveOlhar = "belreren.pp.olhar";

    // segundos para o olhar ir da amostra anterior à nova
    private const float Suave = 0.2f;

    /// <summary>
    /// Id pairs from the "inicio" payload, e.g. "0=3,1=5" maps 0→3 and 1→5.
    /// </summary>
    private static readonly Dictionary<int, int> _mapa = new();
    /// <summary>
    /// Latest look blend per player id byte from "o" samples; cleared only by "fim".
    /// </summary>
    private static readonly Dictionary<int, Olhar> _olhares = new();
    public static string Opcoes = "";
    /// <summary>
    /// Counters and the last status text, shown by Resumo.
    /// </summary>
    public static int Recebidos, Amostras;
    public static string Diag = "";

    /// <summary>
    /// Holding the delegate in a static field makes Registrar run once.
    /// </summary>
    private static Action<string, string> _receptor;

    /// <summary>
    /// Last camera string read; it is compared by reference, so the same string object is not
    /// parsed twice.
    /// </summary>
    private static string _textoLido;
    private static string _estilo = "";
    /// <summary>
    /// -1 means no player is named.
    /// </summary>
    private static int _quem = -1;
    private static int _boneco = -1;

    /// <summary>
    /// Followed player, its previous position, and the heading derived from how it moved.
    /// </summary>
    private static PlayerControl _alvo;
    private static Vector2 _antes;
    private static bool _temAntes;
    private static float _yawAndar;

    private static float[] _olhar;
    /// <summary>
    /// True while _olhar is stored under ChaveOlhar.
    /// </summary>
    private static bool _olharNoAr;

    /// <summary>
    /// A blend from (Yaw0, Pitch0) to (Yaw1, Pitch1), starting at time T1 and lasting Suave
    /// seconds.
    /// </summary>
    private sealed class Olhar
    {
        public float Yaw0, Pitch0, Yaw1, Pitch1, T1;
        public byte Flags;
    }

    public static void Registrar()
    {
        if (_receptor != null) return;
        _receptor = Receber;
        // Failures to store the delegate are ignored, leaving the receiver unreachable from
        // outside.
        try { AppDomain.CurrentDomain.SetData(ChaveTocar, _receptor); } catch { }
    }

    private static void Receber(string k, string d)
    {
        try
        {
            Recebidos++;
            if (k == "inicio")
            {
                _mapa.Clear();
                foreach (var par in (d ?? "").Split(','))
                {
                    int i = par.IndexOf('=');
                    // i > 0 rejects pairs with an empty key; pairs that are not two integers are
                    // skipped.
                    if (i > 0 && int.TryParse(par[..i], out int de) && int.TryParse(par[(i + 1)..], out int para)) _mapa[de] = para;
                }
            }
            else if (k == "c")
            {
                Opcoes = d ?? "";
            }
            else if (k == "o")  // amostras de 5 bytes: jogador, yaw em 16 bits, flags, pitch
            {
                byte[] b = Convert.FromBase64String(d ?? "");
                float agora = Time.unscaledTime;
                // Only whole 5-byte records are read, e.g. 12 bytes give two samples and two bytes
                // are ignored.
                for (int j = 0; j + 4 < b.Length; j += 5)
                {
                    int id = b[j];
                    // Little-endian 16 bits scaled to a full turn, e.g. bytes 0x00 0x40 give 16384
                    // × 360/65536 = 90°.
                    float yaw = (b[j + 1] | b[j + 2] << 8) * (360f / 65536f);
                    float pitch = PitchDe(b[j + 4]);
                    if (!_olhares.TryGetValue(id, out var o))
                    {
                        // First sample for this id: start and end are equal, so nothing blends.
                        o = new Olhar { Yaw0 = yaw, Pitch0 = pitch, Yaw1 = yaw, Pitch1 = pitch, T1 = agora };
                        _olhares[id] = o;
                    }
                    else
                    {
                        // The new blend starts from where the old one is right now, so a sample
                        // arriving mid-blend does not jump.
                        Agora(o, agora, out float yawAgora, out float pitchAgora);
                        o.Yaw0 = yawAgora;
                        o.Pitch0 = pitchAgora;
                        o.Yaw1 = yaw;
                        o.Pitch1 = pitch;
                        o.T1 = agora;
                    }
                    o.Flags = b[j + 3];
                    Amostras++;
                }
            }
            else if (k == "fim")
            {
                _mapa.Clear();
                _olhares.Clear();
                Opcoes = "";
            }
        }
        catch (Exception e) { Diag = $"receber {k}: {e.GetType().Name}"; }
    }

    private static void Agora(Olhar o, float agora, out float yaw, out float pitch)
    {
        // t goes from 0 to 1 over 0.2 s. E.g. 0.1 s after a sample t = 0.5: yaw is halfway along
        // the shorter arc via LerpAngle, and pitch is halfway in a straight line.
        float t = Math.Clamp((agora - o.T1) / Suave, 0f, 1f);
        yaw = Compat12.LerpAngle(o.Yaw0, o.Yaw1, t);
        pitch = o.Pitch0 + (o.Pitch1 - o.Pitch0) * t;
    }

    public static byte PitchByte(float graus)
    {
        // Maps ±90° to ±127 as a signed byte stored in a byte. E.g. 45° gives 63.5, rounded to
        // even as 64; −30° gives −42, stored as 214; 120° clamps to 127.
        return (byte)(sbyte)Math.Clamp((int)Math.Round(graus / 90f * 127f), -127, 127);
    }

    public static float PitchDe(byte b)
    {
        // Reverses PitchByte: byte 64 gives 64 × 90/127 ≈ 45.35°.
        return (sbyte)b * (90f / 127f);
    }

    private static bool Tocando()
    {
        // True only when the slot holds a boolean true.
        try { return AppDomain.CurrentDomain.GetData(ChaveTocando) is bool tocando && tocando; }
        catch { return false; }
    }

    private static void LerCamera()
    {
        string texto = null;
        try { texto = AppDomain.CurrentDomain.GetData(ChaveCamera) as string; } catch { }
        if (ReferenceEquals(texto, _textoLido)) return;
        _textoLido = texto;
        // Fields are reset before parsing, so a key missing from the new string falls back to "no
        // style, nobody".
        _estilo = "";
        _quem = -1;
        _boneco = -1;
        if (string.IsNullOrEmpty(texto)) return;
        string versao = "";
        // Expected form is "v=1;estilo=primeira;quem=2;boneco=2"; entries without a name before
        // "=" are skipped.
        foreach (var par in texto.Split(';'))
        {
            int i = par.IndexOf('=');
            if (i <= 0) continue;
            string nome = par[..i];
            string valor = par[(i + 1)..];
            if (nome == "v") versao = valor;
            else if (nome == "estilo") _estilo = valor;
            else if (nome == "quem") int.TryParse(valor, out _quem);
            else if (nome == "boneco") int.TryParse(valor, out _boneco);
        }
        // The style survives only with version "1" and a value of "primeira" or "atras"; otherwise
        // the camera mode is off.
        if (versao != "1" || (_estilo != "primeira" && _estilo != "atras")) _estilo = "";
    }

    public static bool Quer
    {
        get
        {
            // The camera string is read only while the playing flag is true.
            if (!Tocando()) return false;
            LerCamera();
            return _estilo.Length > 0;
        }
    }

    public static bool Ativo(out PlayerControl alvo, out bool atras, out float yaw, out float pitch)
    {
        alvo = null;
        atras = false;
        yaw = 0f;
        pitch = 0f;
        if (!Quer)
        {
            // The previous position is dropped too, so a later start does not compute a heading
            // from a stale spot.
            _alvo = null;
            _temAntes = false;
            return false;
        }
        // Searches again when "boneco" names another player or the cached one was destroyed, since
        // Unity's == null also covers destroyed objects.
        if (_alvo == null || _alvo.PlayerId != _boneco)
        {
            _alvo = null;
            _temAntes = false;
            try
            {
                foreach (var pc in PlayerControl.AllPlayerControls)
                {
                    if (pc != null && pc.PlayerId == _boneco) { _alvo = pc; break; }
                }
            }
            catch { }
        }
        if (_alvo == null)
        {
            Diag = $"sem o boneco {_boneco}";
            return false;
        }
        alvo = _alvo;
        atras = _estilo == "atras";
        Vector2 pos = _alvo.transform.position;
        if (_temAntes)
        {
            float dx = pos.x - _antes.x;
            float dy = pos.y - _antes.y;
            // Only moves longer than 0.02 units (0.0004 squared) update the heading. Atan2(dx, dy)
            // measures from +y toward +x, so moving right gives 90° and moving down gives 180°.
            if (dx * dx + dy * dy > 0.0004f) _yawAndar = (float)(Math.Atan2(dx, dy) * 180d / Math.PI);
        }
        _antes = pos;
        _temAntes = true;
        // The look comes from "quem", which need not be the same player as "boneco".
        if (_olhares.TryGetValue(_quem, out var o))
        {
            Agora(o, Time.unscaledTime, out yaw, out pitch);
            Diag = $"olhar gravado de {_quem}";
        }
        else
        {
            yaw = _yawAndar;
            pitch = 0f;
            Diag = $"sem olhar gravado: o andar de {_quem}";
        }
        return true;
    }

    public static byte Escondido
    {
        get
        {
            // 255 means no player is hidden; the target's id is returned only in the "primeira"
            // style while the replay plays.
            if (_alvo == null || _estilo != "primeira" || !Tocando()) return 255;
            return _alvo.PlayerId;
        }
    }

    public static void PublicarOlhar(bool ligado, float yaw, float pitch, int flags)
    {
        if (!ligado)
        {
            if (_olharNoAr)
            {
                _olharNoAr = false;
                try { AppDomain.CurrentDomain.SetData(ChaveOlhar, null); } catch { }
            }
            return;
        }
        // The same array is reused and the slot is set only when publishing starts. Later calls
        // change its contents in place, and readers holding the array see them without another
        // SetData.
        _olhar ??= new float[3];
        _olhar[0] = yaw;
        _olhar[1] = pitch;
        _olhar[2] = flags;
        if (!_olharNoAr)
        {
            _olharNoAr = true;
            try { AppDomain.CurrentDomain.SetData(ChaveOlhar, _olhar); } catch { }
        }
    }

    public static string Resumo()
    {
        return $"quer={Quer} estilo={_estilo} quem={_quem} boneco={_boneco} alvo={(_alvo != null ? _alvo.PlayerId.ToString() : "-")}"
            + $" recebidos={Recebidos} amostras={Amostras} mapa={_mapa.Count} olhares={_olhares.Count} {Diag}";
    }

    public static void TesteReceber(string k, string d)
    {
        // Sends a message through the same delegate the replay uses, registering it first if
        // needed.
        Registrar();
        _receptor(k, d);
    }
}
