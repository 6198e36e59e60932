/*
 * Runs a first-person blackout mode. Each frame, Quadro builds the scene once per ship while
 * Pedido holds, tears it down when Pedido drops or the ship changes, and otherwise hands over to
 * Andar. Andar updates the two light towers, the battery box, the hand flashlight's charge, two
 * dark sheets fixed in front of the camera and the fog, then returns the vision radius. Every
 * model is a vertex-colored mesh built in code by MalhaSombreada with a dark outline shell, plus
 * tinted glow overlays. Materials, meshes and textures are recorded through Meu so that Desligar
 * can destroy them. All state is static: Ligar must run before Andar, and most commands return
 * early while Ativo is false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace JalveTro;

// apagao: duas torres de luz (eletrica e medbay) e uma caixinha de bateria, paradas no chao.
// numa sala so a torre daquela sala acende; no corredor a luz de cada torre cai com a distancia.
// no escuro a lanterna da mao gasta carga, na luz ela recarrega. a bateria da caixa liga uma torre apagada.
internal static class Apagao
{
    /// <summary>
    /// Read only by Quadro. Once it goes false, the next Quadro call tears the whole mode down and
    /// returns the radius it was given.
    /// </summary>
    public static bool Pedido;
    /// <summary>
    /// Set by Pegar and cleared when Usar places the cell in a tower, and by both Ligar and
    /// Desligar. It also decides whether Pose moves the left hand and whether the cell in the hand
    /// is shown.
    /// </summary>
    public static bool TemBateria;

    /// <summary>
    /// Charge runs from 0 to 1, so each frame with the flashlight on removes dt/60. At dt = .016
    /// that is about .00027 per frame.
    /// </summary>
    public const float Dura = 60f;       // segundos de carga com a lanterna ligada
    /// <summary>
    /// Recharging only happens while the room's target light is above .9, and it fills from empty
    /// to full in 8 s whether the switch is on or off.
    /// </summary>
    public const float Enche = 8f; // segundos pra recarregar na luz
    /// <summary>
    /// Brightness left where the hole texture is opaque (outside the beam) once the beam is fully
    /// on. Andar blends toward it from .165 as _facho rises.
    /// </summary>
    const float ForaDoFacho = .055f;
    /// <summary>
    /// Whole-view brightness in the dark with the beam off. It is also the shading factor for hand
    /// level 0.
    /// </summary>
    const float SemLanterna = .22f;

    // alcance da visao conforme a lanterna
    const float AlcanceLigada   = 6.2f;
    const float AlcanceFraca    = 3.4f;   // alcance no uso fraco da lanterna
    /// <summary>
    /// Vision radius with the beam fully out. Andar lerps from it toward the charge-based range by
    /// _facho.
    /// </summary>
    const float AlcanceApagada  = 2.2f;

    /// <summary>
    /// Fog darkness used at zero light, and also the threshold: while _luz is below it, Andar
    /// treats the scene as dark and moves the fog's order.
    /// </summary>
    const float EscuroDaNeblina = .985f;
    /// <summary>
    /// While dark the fog is drawn at 30800, under the sheets at 30900/30901, which sit under the
    /// glows at 31200. Glows therefore stay visible through the darkness.
    /// </summary>
    const int OrdemNeblina = 30800;
    const int OrdemFolha = 30900;
    // o que acende (aneis, halo no bulbo, brilho do chao) vai na frente das folhas
    const int OrdemBrilho = 31200;

    /// <summary>
    /// Local depth of both sheets in front of the camera. It also scales the tangent offset that
    /// shifts the hole sheet sideways.
    /// </summary>
    const float Z = .045f;
    const float SpanTan = .6494f;

    /// <summary>
    /// Ground position and yaw of the battery box. They are set from CaixaPref in Ligar and changed
    /// by Mover.
    /// </summary>
    static Vector2 _caixaPos;
    static float _caixaYaw;
    /// <summary>
    /// Seconds until the box shows its cell again after Pegar. Andar counts it down and reactivates
    /// _celaCaixa when it reaches zero.
    /// </summary>
    static float _caixaVolta;
    static GameObject _raiz, _caixa, _celaCaixa, _caixaCol, _folhaLisa, _folhaFuro;

    static Material _mLisa, _mFuro, _mHaloCaixa;
    static Material _mVert, _mContorno;
    static Transform _haloCaixa;
    static Texture2D _tFuro, _tHalo;
    /// <summary>
    /// Native pointer of the ship seen in Ligar. Quadro compares it with the current one so that a
    /// ship change forces a rebuild.
    /// </summary>
    static IntPtr _nave;

    /// <summary>
    /// Smoothed beam strength from 0 to 1, including flicker. It drives the sheets, the vision
    /// radius, the hand level and the lens glow.
    /// </summary>
    static float _facho;
    /// <summary>
    /// Last radius returned by Andar. RaioDosBonecos and Info read it.
    /// </summary>
    static float _raioV;
    static float _tempo;
    /// <summary>
    /// Time at which LuzDaqui next runs. Zero forces a check on the first frame.
    /// </summary>
    static float _proxSala;
    /// <summary>
    /// Light level the player's spot should reach, from 0 to 1. LuzDaqui sets it; _luz follows it
    /// gradually.
    /// </summary>
    static float _luzAlvo;
    /// <summary>
    /// Yaw and pitch from the previous frame, used to measure how far the camera turned this frame.
    /// </summary>
    static float _yawAnt;
    static float _pitchAnt;
    /// <summary>
    /// Lag of the hole in degrees, clamped to ±13 yaw and ±9 pitch, decaying back toward zero.
    /// </summary>
    static float _desX;
    static float _desY;
    /// <summary>
    /// Whether the fog is currently moved to OrdemNeblina. Andar calls neblina.Ordem only when this
    /// flips.
    /// </summary>
    static bool _ordemTrocada;
    /// <summary>
    /// Counts exceptions so that Quadro logs only the first three.
    /// </summary>
    static int _erros;
    /// <summary>
    /// Milliseconds spent in the last Quadro call, measured in its finally block.
    /// </summary>
    public static float CustoMs;

    static GameObject _lanterna;
    static GameObject _cela;
    static Mesh _malhaLanterna;
    static Mesh _malhaCela;
    /// <summary>
    /// Three color arrays per mesh, indexed by NivelDaMao (0, 1, 2), built once by Niveis and
    /// swapped into the mesh when the level changes.
    /// </summary>
    static Il2CppStructArray<Color32>[] _coresLanterna;
    static Il2CppStructArray<Color32>[] _coresCela;
    static Material _mLente;
    static Transform _lente;

    const float Tamanho = .88f;
    const float TamanhoCaixa = .78f;

    /// <summary>
    /// True between Ligar and Desligar. Commands check it, and Quadro uses it to decide between
    /// building and tearing down.
    /// </summary>
    public static bool Ativo { get; private set; }

    public static void Pose(ref Vector3 pd, ref Vector3 rd, ref float[] cd, ref Vector3 pe, ref Vector3 re, ref float[] ce)
    {
        // The right hand always takes the flashlight pose while active. The left hand is changed
        // only when it holds the cell, and otherwise keeps the caller's values.
        if (!Ativo) return;
        pd = MaoDPos;
        // Each pose is a local position plus a rotation built with LookRotation from a fingers
        // direction and a back-of-hand direction, then turned into Euler angles.
        rd = Quaternion.LookRotation(MaoDDedos, MaoDCostas).eulerAngles;
        cd = CurvaLanterna;
        if (!TemBateria) return;
        pe = MaoEPos;
        re = Quaternion.LookRotation(MaoEDedos, MaoECostas).eulerAngles;
        ce = CurvaCela;
    }

    static int NivelDaMao
    {
        get
        {
            // Level 2 (full brightness) when inactive or when _luz is above .55. Otherwise level 1
            // with a beam above .4, else level 0. Example: _luz .3, _facho .5 gives level 1.
            if (Ativo && !(_luz > .55f)) return _facho > .4f ? 1 : 0;
            return 2;
        }
    }

    static float LuzDoNivel(int n)
    {
        // Level 2 gives 1, level 1 gives .62, and any other value gives SemLanterna (.22).
        if (n == 2) return 1f;
        if (n == 1) return .62f;
        return SemLanterna;
    }

    /// <summary>
    /// Same factor the hand meshes are shaded with, for use outside this class.
    /// </summary>
    public static float LuzDaMao => LuzDoNivel(NivelDaMao);

    public static float RaioDosBonecos(float raio)
    {
        if (!Ativo) return raio;
        // Other players are cut off at 1.2 times the player's own vision radius. Example: radius
        // 5, _raioV 2.2 gives 2.64.
        return Mathf.Min(raio, _raioV * 1.2f);
    }

    /// <summary>
    /// Todo quadro da primeira pessoa: liga (uma vez por nave) enquanto o apagão é pedido, desliga
    /// quando deixa de ser ou a nave muda, e anda. Devolve o raio da neblina: o da visão, ou o da
    /// lanterna no escuro.
    /// </summary>
    public static float Quadro(Camera cam, PlayerControl eu, float raio, Neblina neblina, bool ui, bool morto)
    {
        var cron = Stopwatch.GetTimestamp();
        try
        {
            // Any failure while reading the ship leaves the pointer at zero, which counts as "not
            // wanted" and tears the mode down.
            IntPtr nave = IntPtr.Zero;
            try { if (ShipStatus.Instance != null) nave = ShipStatus.Instance.Pointer; } catch { }
            bool quer = Pedido && nave != IntPtr.Zero && cam != null && eu != null;
            // A ship change tears down here, and the Ligar below rebuilds on the same frame for
            // the new ship.
            if (Ativo && (!quer || nave != _nave)) Desligar(neblina);
            if (!quer) return raio;
            if (!Ativo) Ligar(cam, eu);
            // The try block wraps this call so that one failing frame logs a warning and falls
            // back to the unchanged radius.
            return Andar(cam, eu, raio, neblina, ui, morto);
        }
        catch (Exception e)
        {
            if (_erros++ < 3) Plugin.Registro.LogWarning("[apagao] " + e.Message);
            return raio;
        }
        finally
        {
            // Runs on return and on exception alike, so CustoMs always covers the whole call.
            CustoMs = (Stopwatch.GetTimestamp() - cron) * 1000f / Stopwatch.Frequency;
        }
    }

    /// <summary>As luzes estão sabotadas: o jogador tem a tarefa de sabotagem da Elétrica.</summary>
    public static bool LuzesSabotadas(PlayerControl eu)
    {
        try
        {
            // True as soon as one task is a SabotageTask starting at Electrical. Any exception,
            // including a null player, ends in false.
            foreach (var t in eu.myTasks)
                if (t != null && t.TryCast<SabotageTask>() != null && t.StartAt == SystemTypes.Electrical) return true;
        }
        catch { }
        return false;
    }

    static float Andar(Camera cam, PlayerControl eu, float raio, Neblina neblina, bool ui, bool morto)
    {
        // dt is capped at .1 s so that a long frame cannot drain a big chunk of charge or skip
        // tower light phases.
        var dt = Mathf.Min(.1f, Time.deltaTime);
        _tempo += dt;
        Vector2 pos = eu.transform.position;
        // Feet point .36 below the transform. ChaoDoJogador uses the same offset, and Ir adds it
        // back when snapping.
        var chao = new Vector2(pos.x, pos.y - .36f);
        // Keys are read only when no UI is open and not on mobile. There, Usar and the flashlight
        // switch must be called from elsewhere.
        if (!ui && !Application.isMobilePlatform)
        {
            if (Input.GetKeyDown(KeyCode.F)) LanternaLigada = !LanternaLigada;
            if (Input.GetKeyDown(KeyCode.E)) Usar();
        }
        // Towers update before LuzDaqui, so the room check reads this frame's tower light.
        foreach (var t in _torres) AndarTorre(t, dt, cam);
        if (_caixaVolta > 0f)
        {
            _caixaVolta -= dt;
            if (_caixaVolta <= 0f) _celaCaixa.SetActive(true);
        }
        if (_haloCaixa != null)
        {
            // The box halo sits .3354 above the box, which is the cell's local height .43 times
            // TamanhoCaixa .78, and is pulled .36 toward the camera.
            NaFrente(_haloCaixa, _caixa.transform.position + new Vector3(0f, .3354f, 0f), cam, .36f);
            // Fades the halo out up close: 0 at .9 units or less, 1 at 2.5 or more. At 1.7 units
            // it is .5.
            var longe = Mathf.Clamp01(((cam.transform.position - _haloCaixa.position).magnitude - .9f) / 1.6f);
            // The pulse between .32 and .48 appears only while the cell sits on the box, so the
            // halo disappears once the cell is taken.
            var alfa = _celaCaixa.activeSelf ? (.4f + .08f * Mathf.Sin(_tempo * 2.2f)) * longe : 0f;
            _mHaloCaixa.color = new Color(1f, .8f, .25f, alfa);
        }
        // Room lookup runs every .1 s rather than every frame.
        if (_tempo >= _proxSala)
        {
            _proxSala = _tempo + .1f;
            LuzDaqui(chao);
        }
        var alvo = _luzAlvo;
        // Dead players and players in a vent see full light, whatever the room.
        if (morto || DutoFP.Dentro) alvo = 1f;
        // _luz moves by at most dt/.35, so going from dark to lit takes .35 s.
        _luz = Mathf.MoveTowards(_luz, alvo, dt / .35f);

        var acesa = LanternaLigada && Carga > 0f;
        // Standing in light recharges whether the switch is on or off. Drain only happens when not
        // recharging, and the log fires once because Carga at 0 makes acesa false on the next
        // frame.
        if (_luzAlvo > .9f) Carga = Mathf.Min(1f, Carga + dt / Enche);
        else if (acesa)
        {
            Carga = Mathf.Max(0f, Carga - dt / Dura);
            if (Carga <= 0f) Plugin.Registro.LogInfo("[apagao] a lanterna apagou (sem carga)");
        }
        var facho = acesa ? 1f : 0f;
        if (acesa && Carga < .18f) // pisca quando a carga esta acabando
            facho = Mathf.Sin(_tempo * 23f) + Mathf.Sin(_tempo * 37f + 1.3f) + Mathf.Sin(_tempo * 7.1f + .4f) > 1.1f ? .12f : .45f + .55f * (Carga / .18f);
        // Beam changes settle within about .06 s, so flicker stays sharp but not instant.
        _facho = Mathf.MoveTowards(_facho, facho, dt / .06f);

        // o furo fica um pouco pra tras quando a camera gira
        var dYaw = Compat12.DeltaAngle(_yawAnt, PrimeiraPessoa.Yaw);
        var dPitch = PrimeiraPessoa.Pitch - _pitchAnt;
        _yawAnt = PrimeiraPessoa.Yaw;
        _pitchAnt = PrimeiraPessoa.Pitch;
        var amortece = Mathf.Exp(-dt * 9f);
        _desX = Mathf.Clamp((_desX - dYaw) * amortece, -13f, 13f);
        _desY = Mathf.Clamp((_desY - dPitch) * amortece, -9f, 9f);

        // The plain sheet with alpha 1 − fora leaves fora of the scene. The hole sheet on top
        // leaves dentro/fora of that, so the covered area ends at brightness dentro.
        var fora = Mathf.Lerp(Mathf.Lerp(SemLanterna, 1f, _facho), 1f, _luz);
        // Example: in the dark with the beam off, fora is .22 and dentro is .165. That gives plain
        // alpha .78 and hole alpha .25. With the beam on, fora is 1 and dentro .055, so the plain
        // sheet hides and the hole alpha is .945.
        var dentro = Mathf.Lerp(Mathf.Min(Mathf.Lerp(.165f, ForaDoFacho, _facho), fora), 1f, _luz);
        var alfaLisa = 1f - fora;
        var alfaFuro = 1f - dentro / Mathf.Max(.001f, fora);
        // Sheets with almost no alpha are switched off instead of being drawn invisible. SetActive
        // is called only on a change.
        var lisa = alfaLisa > .004f;
        var furo = alfaFuro > .004f;
        if (_folhaLisa.activeSelf != lisa) _folhaLisa.SetActive(lisa);
        if (_folhaFuro.activeSelf != furo) _folhaFuro.SetActive(furo);
        if (lisa) _mLisa.color = new Color(.01f, .013f, .03f, alfaLisa);
        if (furo)
        {
            _mFuro.color = new Color(1f, 1f, 1f, alfaFuro);
            var balanco = .25f * Mathf.Sin(_tempo * 1.3f);
            // Tangent turns an angle in degrees into a sideways offset at depth Z. The fixed
            // +1.2/−1.5 degrees place the hole slightly right and low, and the .25-degree sway
            // drifts it.
            _folhaFuro.transform.localPosition = new Vector3(Z * Mathf.Tan((_desX + 1.2f + balanco) * Mathf.Deg2Rad), Z * Mathf.Tan((_desY - 1.5f) * Mathf.Deg2Rad), Z);
        }

        // Charge at or above .18 gives the full 6.2 range. Below that it falls linearly to 3.4 at
        // empty. Example: Carga .09 gives 4.8.
        var alcance = Mathf.Lerp(AlcanceFraca, AlcanceLigada, Mathf.Clamp01(Carga / .18f));
        var r = Mathf.Lerp(AlcanceApagada, alcance, _facho);
        // Weight _luz² keeps the radius short until the spot is well lit. At _luz .5 only a
        // quarter of the way back to the normal radius is restored.
        _raioV = Mathf.Lerp(Mathf.Min(raio, r), raio, _luz * _luz);

        var escuro = _luz < EscuroDaNeblina;
        if (neblina != null)
        {
            // The fog's own darkness is remembered once per activation so that it can be blended
            // back here and restored in Desligar.
            if (_escuroAntes < 0f) _escuroAntes = neblina.EscuroMax;
            if (escuro != _ordemTrocada)
            {
                _ordemTrocada = escuro;
                neblina.Ordem(escuro ? OrdemNeblina : -30000);
            }
            // Fog opening is .3 to .6 in the dark depending on the beam, rising to .8 as light
            // comes back, and .8 when not dark.
            neblina.Abre = escuro ? Mathf.Lerp(Mathf.Lerp(.3f, .6f, _facho), .8f, _luz) : .8f;
            var e = Mathf.Lerp(EscuroDaNeblina, _escuroAntes, _luz);
            // Small changes are skipped. Once no longer dark, any remaining difference is applied
            // so that the fog ends exactly at its remembered value.
            if (Mathf.Abs(e - neblina.EscuroMax) > .004f || !escuro && e != neblina.EscuroMax) neblina.AjustarEscuro(e);
        }
        // Hand models are updated after _facho, _luz and Carga are final for this frame.
        Maozinhas();
        return _raioV;
    }

    // estado 0 apagada, 1 ligando, 2 ligada
    static void AndarTorre(Torre t, float dt, Camera cam)
    {
        // Towers not built (outside Ligar..Desligar) are skipped, even if LigarTorre changed their
        // state.
        if (t.Go == null) return;
        t.T += dt;
        // A starting tower counts as on after 2.2 s, although its light is still ramping until
        // 2.86 s.
        if (t.Estado == 1 && t.T >= 2.2f)
        {
            t.Estado = 2;
            Plugin.Registro.LogInfo("[apagao] torre " + t.Nome + " LIGADA");
        }
        float luz;
        // An off tower fades to zero over .35 s from wherever it was, so switching off mid-start
        // fades out instead of cutting.
        if (t.Estado == 0) luz = Mathf.MoveTowards(t.Luz, 0f, dt / .35f);
        else
        {
            var tt = t.Estado == 2 ? t.T + .001f : t.T;
            // Starting timeline: dark until 1.1 s, a .1 s flash at .55, a dip to .04 until 1.36 s,
            // then a smoothstep to full over 1.5 s.
            if (tt < 1.1f) luz = 0f;
            else if (tt < 1.2f) luz = .55f;
            else if (tt < 1.36f) luz = .04f;
            else
            {
                // Example: at 2.11 s s is .5, and smoothstep gives .5.
                var s = Mathf.Clamp01((tt - 1.36f) / 1.5f);
                luz = s * s * (3f - 2f * s);
            }
        }
        t.Luz = luz;

        var ouro = new Color(1f, .76f, .28f);
        for (var i = 0; i < 3; i++)
        {
            var a = 0f;
            // While starting, ring i lights at .25 + .28i s, ramps over .18 s and flickers fast.
            // Once on, all three pulse between .76 and .96 with staggered phase.
            if (t.Estado == 1) a = Mathf.Clamp01((t.T - .25f - i * .28f) / .18f) * (.75f + .25f * Mathf.Sin(_tempo * 26f + i));
            else if (t.Estado == 2) a = .86f + .1f * Mathf.Sin(_tempo * 2.4f - i * .9f);
            t.MAnel[i].color = new Color(ouro.r, ouro.g, ouro.b, a * .95f);
        }
        // Phase repeats every .55 s while starting and every 2.6 s when on. It drives both the
        // height and the fade of the rising ring.
        var fase = t.Estado == 1 ? Mathf.Repeat(t.T / .55f, 1f) : t.Estado == 2 ? Mathf.Repeat(_tempo / 2.6f, 1f) : 0f;
        var subida = t.Estado == 1 ? .9f * Mathf.Sin(fase * Mathf.PI) : t.Estado == 2 ? .4f * Mathf.Sin(fase * Mathf.PI) : 0f;
        t.MSubida.color = new Color(1f, .9f, .6f, subida);
        // The ring climbs from .26 to .86 local height and is brightest in the middle of each
        // rise.
        t.Subida.localPosition = new Vector3(0f, .26f + .6f * fase, 0f);
        // While starting, the bulb ramps in from .95 s over .2 s. It drops to .25 between 1.2 and
        // 1.36 s, matching the dip in t.Luz.
        var bulbo = t.Estado == 2 ? 1f : t.Estado == 1 ? Mathf.Clamp01((t.T - .95f) / .2f) * (t.T < 1.36f && t.T > 1.2f ? .25f : 1f) : 0f;
        t.MBulbo.color = new Color(1f, .9f, .62f, bulbo * .96f);
        t.MHalo.color = new Color(1f, .8f, .4f, bulbo * (.5f + .04f * Mathf.Sin(_tempo * 3f)));
        t.MChao.color = new Color(1f, .78f, .36f, bulbo * .26f);
        // LED color: pulsing red when off, amber while starting, green when on.
        t.MLed.color = t.Estado == 0 ? new Color(1f, .16f, .12f, .55f + .45f * Mathf.Sin(_tempo * 3.4f))
            : t.Estado == 1 ? new Color(1f, .75f, .15f, 1f)
            : new Color(.25f, 1f, .35f, 1f);
        // .93720007 is the bulb's local height 1.065 times the tower scale Tamanho .88, so the
        // billboard is placed in world space at the bulb.
        NaFrente(t.Halo, t.Go.transform.position + new Vector3(0f, .93720007f, 0f), cam, .28f);
        // The cell shows in the tower both while starting and when on.
        var comCela = t.Estado != 0;
        if (t.Cela.activeSelf != comCela) t.Cela.SetActive(comCela);
    }

    // puxa o sprite um pouco pra camera e vira ele de frente pra ela
    static void NaFrente(Transform t, Vector3 p, Camera cam, float d)
    {
        // The pull is at most half the distance to the camera, so the sprite never passes it. When
        // closer than .01 there is no pull.
        var paraCam = cam.transform.position - p;
        var dist = paraCam.magnitude;
        if (dist > .01f) p += paraCam * (Mathf.Min(d, dist * .5f) / dist);
        // Copying the camera rotation makes the quad face the view every frame.
        t.SetPositionAndRotation(p, cam.transform.rotation);
    }

    static void LuzDaqui(Vector2 chao)
    {
        // Starts dark each check: a room with no tower stays at 0, and so does a corridor with no
        // lit tower nearby.
        _luzAlvo = 0f;
        var sala = "corredor";
        var numaSala = false;
        foreach (var r in ShipStatus.Instance.AllRooms)
        {
            // Feet are tested against each room's area collider. The first non-hallway room hit
            // ends the search. A hallway hit keeps looking and falls through to the corridor rule.
            if (r == null || r.roomArea == null || !r.roomArea.OverlapPoint(chao)) continue;
            sala = r.RoomId.ToString();
            numaSala = r.RoomId != SystemTypes.Hallway;
            foreach (var t in _torres)
                if (t.Sala == r.RoomId) _luzAlvo = t.Luz;
            if (numaSala) break;
        }
        if (!numaSala)
        {
            // no corredor cada torre acesa clareia um pouco, caindo com a distancia da sala dela
            foreach (var t in _torres)
            {
                // Each lit tower lights the corridor from the nearest point of its room area. The
                // light is .75 of the tower's light and falls to zero at 3 units.
                if (t.Area == null || t.Luz <= .01f) continue;
                var p = Compat12.ClosestPoint(t.Area, chao);
                var dx = p.x - chao.x;
                var dy = p.y - chao.y;
                var dist = (float)Math.Sqrt(dx * dx + dy * dy);
                // Example: tower fully on, 1.5 units from its room gives .75 × .5 = .375. The
                // brightest tower wins, and lights are not added together.
                var l = t.Luz * .75f * Mathf.Clamp01(1f - dist / 3f);
                if (l > _luzAlvo) _luzAlvo = l;
            }
        }
        // Stored only for Info.
        _salaDoJogador = sala;
    }

    static Vector2 ChaoDoJogador()
    {
        // Reads LocalPlayer directly, because Usar and Pegar may be called without the player
        // instance passed to Quadro.
        Vector2 p = PlayerControl.LocalPlayer.transform.position;
        return new Vector2(p.x, p.y - .36f);
    }

    public static string Usar()
    {
        if (!Ativo) return "apagao desligado";
        var aqui = ChaoDoJogador();
        // While holding the cell, Usar only tries towers: the first off tower within 1.5 units of
        // the feet takes it and restarts its timer in state 1.
        if (TemBateria)
        {
            foreach (var t in _torres)
            {
                if (t.Estado == 0 && (t.Pos - aqui).magnitude < 1.5f)
                {
                    TemBateria = false;
                    t.Estado = 1;
                    t.T = 0f;
                    return "bateria na torre " + t.Nome;
                }
            }
            return "longe de torre apagada";
        }
        // Without a cell, the box counts only within 1.5 units and only while its cell is visible.
        if ((_caixaPos - aqui).magnitude < 1.5f && _celaCaixa.activeSelf) return Pegar();
        return "nada perto";
    }

    public static string Pegar()
    {
        if (!Ativo) return "apagao desligado";
        if (TemBateria) return "ja tem bateria";
        TemBateria = true;
        _celaCaixa.SetActive(false);
        // Andar counts this 12 s down and then shows the cell on the box again.
        _caixaVolta = 12f;
        return "pegou a bateria";
    }

    public static string LigarTorre(string nome, bool sim)
    {
        foreach (var t in _torres)
        {
            if (t.Nome != nome) continue;
            // Starting (state 1) counts as on here. Turning on again does not restart a tower
            // already starting.
            if (sim == (t.Estado != 0)) return nome + " ja esta assim";
            t.Estado = sim ? 1 : 0;
            // T resets so a newly started tower runs the full start sequence from zero.
            t.T = 0f;
            return nome + (sim ? " ligando" : " apagada");
        }
        return "sem torre " + nome;
    }

    public static string Ir(string nome, float d, float lado)
    {
        if (!Ativo) return "apagao desligado";
        // Defaults to the box, with a lower look height. A tower with a matching name replaces the
        // target, yaw and height.
        var alvo = _caixaPos;
        var yaw = _caixaYaw;
        var altura = .3f;
        var achou = nome == "bateria";
        foreach (var t in _torres)
        {
            if (t.Nome == nome)
            {
                alvo = t.Pos;
                yaw = t.Yaw;
                altura = .62f;
                achou = true;
            }
        }
        if (!achou) return "sem " + nome;
        // Yaw 0 points along +y because sin goes to x and cos to y. lado turns around the object,
        // and d is the distance from it.
        var ang = (yaw + lado) * Mathf.Deg2Rad;
        var onde = alvo + new Vector2(Mathf.Sin(ang), Mathf.Cos(ang)) * d;
        // .36 is added back so the feet, not the transform, land at the computed spot.
        PlayerControl.LocalPlayer.NetTransform.SnapTo(new Vector2(onde.x, onde.y + .36f));
        var olhar = alvo - onde;
        PrimeiraPessoa.Yaw = Mathf.Atan2(olhar.x, olhar.y) * Mathf.Rad2Deg;
        // Pitch aims from an eye height of .8 at the object's height. Example: tower (.62) at d 1
        // gives atan2(−.18, 1), about −10°.
        PrimeiraPessoa.Pitch = Mathf.Atan2(altura - .8f, d) * Mathf.Rad2Deg;
        return "em " + onde.ToString("0.00") + " olhando " + nome + " yaw " + PrimeiraPessoa.Yaw.ToString("0") + " pitch " + PrimeiraPessoa.Pitch.ToString("0");
    }

    public static string Mover(string nome, float x, float y, float yaw)
    {
        if (!Ativo) return "apagao desligado";
        // The box moves without a collider. Assentar skips the null _caixaCol.
        if (nome == "bateria")
        {
            _caixaPos = new Vector2(x, y);
            _caixaYaw = yaw;
            Assentar(_caixa, _caixaCol, _caixaPos, yaw);
            return "caixa movida";
        }
        foreach (var t in _torres)
        {
            if (t.Nome == nome)
            {
                t.Pos = new Vector2(x, y);
                t.Yaw = yaw;
                // Model and collider move together, so the tower stays solid where it is drawn.
                Assentar(t.Go, t.Colisor, t.Pos, yaw);
                return nome + " movida";
            }
        }
        return "sem " + nome;
    }

    public static string Info()
    {
        // Dumps mode state, charge, beam, radius, held cell and frame cost in one line, then each
        // tower's placement, state and room bounds.
        var s = "apagao pedido=" + Pedido + " ativo=" + Ativo + " sala=" + _salaDoJogador + " luz=" + _luz.ToString("0.00") + "(alvo " + _luzAlvo.ToString("0.00") + ") lanterna=" + LanternaLigada + " carga=" + Carga.ToString("0.00") + " f=" + _facho.ToString("0.00") + " raio=" + _raioV.ToString("0.00") + " bateriaNaMao=" + TemBateria + " custoMeu=" + CustoMs.ToString("0.000") + "ms";
        foreach (var t in _torres)
            s = s + " | " + t.Nome + " em " + t.Pos.ToString("0.00") + " yaw " + t.Yaw.ToString("0") + " estado=" + t.Estado + " luz=" + t.Luz.ToString("0.00")
                + (t.Area != null ? " area " + ((Vector2)t.Area.bounds.min).ToString("0.0") + ".." + ((Vector2)t.Area.bounds.max).ToString("0.0") : " SEM AREA");
        return s + " | caixa em " + _caixaPos.ToString("0.00") + " yaw " + _caixaYaw.ToString("0");
    }

    static void Ligar(Camera cam, PlayerControl eu)
    {
        var cron = Stopwatch.GetTimestamp();
        // Remembered so that Quadro can spot a ship change and rebuild.
        _nave = ShipStatus.Instance.Pointer;

        _raiz = Espaco.Objeto("JalveTro_Apagao");
        UnityEngine.Object.DontDestroyOnLoad(_raiz);

        // Opaque vertex-color material for every model; the outlines use the near-black flat color
        // below.
        _mVert = Meu(new Material(Materiais.Achar("ProBuilder/UnlitVertexColor")) { name = "JalveTro_ApagaoPeca", hideFlags = HideFlags.HideAndDontSave, renderQueue = 2000 });
        _mContorno = Meu(new Material(Materiais.Achar("Unlit/Color")) { name = "JalveTro_ApagaoContorno", hideFlags = HideFlags.HideAndDontSave });
        _mContorno.color = new Color(.02f, .02f, .03f); // quase preto
        _tFuro = Meu(TexturaDoFuro());
        _tHalo = Meu(TexturaDoHalo());

        _mLisa = Meu(Materiais.Sprite(new Color(0f, 0f, 0f, 0f), "JalveTro_ApagaoLisa")); // parte visivel, so muda alpha
        _mFuro = Meu(Materiais.Sprite(new Color(1f, 1f, 1f, 0f), "JalveTro_ApagaoFuro")); // ruido por cima do buraco
        _mFuro.mainTexture = _tFuro;

        // duas folhas na frente da camera: a lisa escurece tudo, a do furo recorta o facho da lanterna
        _folhaLisa = Peca("folhaLisa", cam.transform, Quadrado(.15300001f, .5f), _mLisa, OrdemFolha);
        _folhaFuro = Peca("folhaFuro", cam.transform, Quadrado(.15300001f, 2.6178012f), _mFuro, OrdemFolha + 1);

        _folhaLisa.transform.localPosition = new Vector3(0f, 0f, Z);
        _folhaFuro.transform.localPosition = new Vector3(0f, 0f, Z);
        _folhaLisa.SetActive(false);
        _folhaFuro.SetActive(false);

        // uma torre por sala: acha a area da sala dela e um lugar livre perto da posicao preferida
        var msC = Compat12.MascaraDe(eu.Collider.gameObject.layer);
        foreach (var torre in _torres)
        {
            torre.Area = null;
            // The last matching room's area is kept. Encaixar then keeps the tower inside it.
            foreach (var sala in ShipStatus.Instance.AllRooms)
            {
                if (sala != null && sala.RoomId == torre.Sala && sala.roomArea != null) torre.Area = sala.roomArea;
            }
            // Searches outward from the preferred spot with a clearance radius of .4.
            torre.Pos = Encaixar(torre.Pref, .4f, torre.Area, msC);
            torre.Yaw = torre.YawPref;
            torre.Estado = 0; torre.T = 0f; torre.Luz = 0f;
            CriarTorre(torre);
        }
        // Box uses its preferred spot directly, without a free-spot search.
        _caixaPos = CaixaPref; _caixaYaw = 0f;
        CriarCaixa();
        TemBateria = false;
        // Each activation starts with a full charge and the flashlight on.
        Carga = 1f; LanternaLigada = true;
        _caixaVolta = 0f;
        // Starting at full light makes the scene fade toward the room's real light over .35 s
        // instead of snapping dark.
        _luz = 1f;
        _facho = 0f; _proxSala = 0f;
        // −1 means the fog's own darkness is not recorded yet. Andar records it on the first
        // frame.
        _escuroAntes = -1f;
        _ordemTrocada = false;
        // Copying the current view makes the first frame's turn delta zero, so the hole does not
        // jump.
        _yawAnt = PrimeiraPessoa.Yaw; _pitchAnt = PrimeiraPessoa.Pitch;
        _desX = _desY = 0f;
        Ativo = true;
        Plugin.Registro.LogInfo("[apagao] LIGADO em " + ((Stopwatch.GetTimestamp() - cron) * 1000f / Stopwatch.Frequency).ToString("0") + " ms. " + Info());
    }

    static void Desligar(Neblina neblina)
    {
        Ativo = false;
        // Fog restore is wrapped so that a failing fog object cannot stop the rest of the
        // teardown.
        try { if (neblina != null) { neblina.Ordem(-30000); neblina.Abre = .8f; if (_escuroAntes > 0f) neblina.AjustarEscuro(_escuroAntes); } } catch { }
        _escuroAntes = -1f; _ordemTrocada = false;
        TemBateria = false;
        // Tower colliders sit outside _raiz (see Colisor), so each is destroyed on its own. Tower
        // models go with _raiz below.
        foreach (var torre in _torres) { Espaco.Destruir(torre.Colisor); torre.Colisor = null; torre.Go = null; torre.Area = null; torre.Estado = 0; torre.Luz = 0f; }
        // Sheets live under the camera and hand models under the hand roots, so they are destroyed
        // explicitly as well.
        Espaco.Destruir(_caixaCol); Espaco.Destruir(_folhaLisa); Espaco.Destruir(_folhaFuro); Espaco.Destruir(_lanterna); Espaco.Destruir(_cela);
        Espaco.Destruir(_raiz);
        // Everything registered through Meu (materials, meshes, textures) is destroyed, and the
        // list is cleared for the next Ligar.
        foreach (var o in _meus) Espaco.Destruir(o);
        _meus.Clear();
        // Nulling these makes Maozinhas rebuild the hand models and AndarTorre skip towers until
        // the next Ligar.
        _celaCaixa = null; _caixa = null; _raiz = null; _cela = null; _lanterna = null; _folhaFuro = null; _folhaLisa = null; _caixaCol = null; _lente = null; _haloCaixa = null;
        Plugin.Registro.LogInfo("[apagao] desligado (tudo destruido)");
    }

    // materiais, texturas e malhas criados aqui, destruidos no Desligar
    static readonly List<UnityEngine.Object> _meus = new List<UnityEngine.Object>();
    /// <summary>
    /// Registers an object for destruction in Desligar and returns it, so creation and registration
    /// fit in one expression.
    /// </summary>
    static T Meu<T>(T o) where T : UnityEngine.Object { _meus.Add(o); return o; }

    // ------------- lugar livre: sem colisor solido e com chao -------------

    static bool Livre(Vector2 p, float r, int mascara)
    {
        // Trigger colliders are ignored. Any solid collider in the circle rejects the point, and
        // then Cameras3D must report floor and room at that spot.
        var t = Physics2D.OverlapCircleAll(p, r, mascara);
        foreach (var c in t) if (c != null && !c.isTrigger) return false;
        if (Cameras3D.TemChao(p)) return Cameras3D.Livre(p, r);
        return false;
    }

    // procura em aneis em volta da posicao preferida: 14 aneis de 16 pontos
    static Vector2 Encaixar(Vector2 pref, float r, Collider2D area, int mascara)
    {
        // Ring 0 is the preferred point itself. Rings step out by .15 to a radius of 2.1, each
        // holding 16 points 22.5° apart. The first free point inside the room wins.
        var pos = pref;
        var achou = false;
        for (var passo = 0; passo <= 14 && !achou; passo++)
        {
            var tent = passo == 0 ? 1 : 16;
            for (var i = 0; i < tent && !achou; i++)
            {
                var ang = i * Math.PI * 2 / tent;
                var z = new Vector2(pref.x + (float)Math.Cos(ang) * passo * .15f, pref.y + (float)Math.Sin(ang) * passo * .15f);
                if (area != null && !area.OverlapPoint(z)) continue; // tem que ficar NA SALA dela
                if (Livre(z, r, mascara)) { pos = z; achou = true; }
            }
        }
        // If nothing is free, the preferred point is used anyway and a warning is logged.
        if (!achou) Plugin.Registro.LogWarning("[apagao] sem lugar livre perto de " + pref.ToString("0.00"));
        return pos;
    }

    static void Assentar(GameObject go, GameObject col, Vector2 pos, float yaw)
    {
        // The model turns about its vertical axis for yaw, while the collider stays on the 2D
        // plane at z 0.
        if (go != null) go.transform.SetPositionAndRotation(Espaco.P(pos, 0f), Quaternion.Euler(0f, yaw, 0f));
        if (col != null) col.transform.position = new Vector3(pos.x, pos.y, 0f);
    }

    // ------------- colisao -------------

    static GameObject Colisor(string nome, float raio)
    {
        // Created at scene root and kept across loads, so Desligar must destroy it by itself. The
        // layer becomes ShortObjects only when that layer exists.
        var go = new GameObject(nome) { hideFlags = HideFlags.HideAndDontSave };
        UnityEngine.Object.DontDestroyOnLoad(go);
        var c = LayerMask.NameToLayer("ShortObjects");
        if (c >= 0) go.layer = c;
        var d = go.AddComponent<CircleCollider2D>();
        d.radius = raio;
        return go;
    }

    // ------------- pecas -------------

    static GameObject Peca(string nome, Transform pai, Mesh m, Material mat, int ordem)
    {
        // Order 0 leaves the renderer's default sorting order, which is what the models use.
        // Sheets and glows pass explicit orders.
        var go = Espaco.Objeto("JalveTro_Apagao_" + nome, pai);
        go.AddComponent<MeshFilter>().sharedMesh = m;
        var r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = global::UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        if (ordem != 0) r.sortingOrder = ordem;
        return go;
    }

    // ------------- a bateria, a caixa e as torres -------------

    static Material Brilho(string nome) { return Meu(Materiais.Sprite(new Color(1f, 1f, 1f, 0f), "JalveTro_Apagao" + nome)); }

    static void CriarTorre(Torre t)
    {
        // Scaling the root by Tamanho scales every part, including glows and the cell, so local
        // offsets below are in unscaled units.
        t.Go = Espaco.Objeto("JalveTro_Torre_" + t.Nome, _raiz.transform);
        t.Go.transform.localScale = Vector3.one * Tamanho;
        var b = new MalhaSombreada();

        // base
        b.Torno(new float[] { .34f, 0f, .34f, .07f, .31f, .1f, .31f, .19f, .27f, .23f, .13f, .26f }, new Color32[] { Escuro, Escuro, Amarelo, Aco, Aco }, 20, false, 0f, 0f, 0f);
        // coluna
        b.Torno(new float[] { .11f, .25f, .11f, .85f, .2f, .89f, .2f, .93f, .14f, .96f, 0f, .965f }, new Color32[] { Aco, Aco, Amarelo, Escuro, Escuro }, 18, false, 0f, 0f, 0f);
        for (var i = 0; i < 3; i++)
        {
            // Three struts and clamps at 60°, 180° and 300°, so none sits at 0° where the front
            // panel is.
            var lado = (60f + i * 120f) * (float)Math.PI / 180f;
            b.Caixa(.245f * Mathf.Sin(lado), .55f, .245f * Mathf.Cos(lado), .05f, .66f, .05f, Escuro, 60f + i * 120f);
            b.Caixa(.19f * Mathf.Sin(lado), .89f, .19f * Mathf.Cos(lado), .05f, .06f, .16f, Escuro, 60f + i * 120f);
        }
        for (var i = 0; i < 3; i++) // aneis de cobre
            b.Toro(.18f, .028f, 22, 8, .37f + .17f * i, Cobre);
        b.Caixa(0f, .3f, .27f, .28f, .4f, .16f, Escuro, 0f);
        // painel aberto na frente
        b.Caixa(0f, .315f, .352f, .23f, .31f, .01f, AcoClaro, 0f);
        b.Caixa(0f, .3f, .358f, .16f, .24f, .01f, Preto, 0f);
        b.Caixa(0f, .165f, .385f, .18f, .03f, .07f, Aco, 0f);
        b.Caixa(0f, .515f, .27f, .28f, .03f, .16f, Amarelo, 0f);
        // bulbo
        b.Esfera(0f, 1.065f, 0f, .125f, 18, 12, Vidro);
        Vestir(t.Go.transform, b, "torre_" + t.Nome, .01f);

        for (var i = 0; i < 3; i++)
        {
            t.MAnel[i] = Brilho("Anel" + i);
            var a = new MalhaSombreada();
            // Glow rings are slightly thicker than the copper ones (.0295 against .028) and drawn
            // at OrdemBrilho, so their color covers the copper when lit.
            a.Toro(.18f, .0295f, 22, 8, 0f, Amarelo);
            // No vertex colors on glow meshes: the material color alone sets tint and alpha each
            // frame.
            var go = Peca("anel" + i, t.Go.transform, a.Malha("anel", false, true), t.MAnel[i], OrdemBrilho);
            go.transform.localPosition = new Vector3(0f, .37f + .17f * i, 0f);
        }
        t.MSubida = Brilho("Subida");
        var c = new MalhaSombreada();
        c.Toro(.128f, .016f, 20, 6, 0f, Amarelo);
        t.Subida = Peca("subida", t.Go.transform, c.Malha("subida", false, true), t.MSubida, OrdemBrilho + 1).transform;

        t.MBulbo = Brilho("Bulbo");
        var d = new MalhaSombreada();
        // Glow bulb radius .127 wraps the glass bulb of .125 at the same height.
        d.Esfera(0f, 0f, 0f, .127f, 18, 12, Amarelo);
        var bulbo = Peca("bulbo", t.Go.transform, d.Malha("bulbo", false, true), t.MBulbo, OrdemBrilho);
        bulbo.transform.localPosition = new Vector3(0f, 1.065f, 0f);
        t.MHalo = Brilho("Halo");
        t.MHalo.mainTexture = _tHalo;
        // Quad with uv .5 maps the whole halo texture once. NaFrente turns it toward the camera
        // each frame.
        t.Halo = Peca("halo", t.Go.transform, Quadrado(.44f, .5f), t.MHalo, OrdemBrilho + 2).transform;
        t.Halo.localPosition = new Vector3(0f, 1.065f, 0f);
        t.MChao = Brilho("Chao");
        t.MChao.mainTexture = _tHalo;
        var chao = Peca("chao", t.Go.transform, Quadrado(1.5f, .5f), t.MChao, OrdemBrilho - 1).transform;
        chao.localPosition = new Vector3(0f, .02f, 0f);
        // The floor glow fades with the bulb, at .26 of its alpha.
        chao.localRotation = Quaternion.Euler(90f, 0f, 0f); // deitado no chao
        t.MLed = Brilho("Led");
        var f = new MalhaSombreada();
        f.Caixa(0f, 0f, 0f, .05f, .03f, .012f, Amarelo, 0f);
        var led = Peca("led", t.Go.transform, f.Malha("led", false, true), t.MLed, OrdemBrilho);
        led.transform.localPosition = new Vector3(.085f, .462f, .36f); // do lado do painel
        // a celula que o jogador ve na torre quando ela esta ligada.
        t.Cela = Espaco.Objeto("JalveTro_CelaDaTorre", t.Go.transform);
        t.Cela.transform.localPosition = new Vector3(0f, .265f, .385f);
        t.Cela.transform.localScale = Vector3.one * 1.05f;
        Vestir(t.Cela.transform, MalhaDaCela(), "celaTorre", .006f);
        t.Cela.SetActive(false);

        // Radius .3 at tower scale. Only towers are solid.
        t.Colisor = Colisor("JalveTro_TorreCol_" + t.Nome, .3f);
        Assentar(t.Go, t.Colisor, t.Pos, t.Yaw);
    }

    static void CriarCaixa()
    {
        _caixa = Espaco.Objeto("JalveTro_CaixaDeBateria", _raiz.transform);
        // Box parts use TamanhoCaixa, so the cell's .43 becomes .3354 world height, matching the
        // halo offset in Andar.
        _caixa.transform.localScale = Vector3.one * TamanhoCaixa;

        var b = new MalhaSombreada();
        b.Caixa(0f, .15f, 0f, .56f, .3f, .36f, Escuro, 0f);
        b.Caixa(0f, .31f, 0f, .6f, .04f, .4f, Aco, 0f);          // tampa
        b.Caixa(0f, .015f, 0f, .6f, .03f, .4f, Aco, 0f);         // base
        b.Caixa(0f, .332f, 0f, .2f, .012f, .2f, Preto, 0f);      // slot na tampa
        for (var i = 0; i < 6; i++) b.Caixa(-.225f + i * .09f, .235f, .181f, .045f, .06f, .01f, Amarelo, 0f); // faixas amarelas
        b.Caixa(0f, .12f, .181f, .16f, .1f, .01f, Preto, 0f);     // tela
        b.Caixa(0f, .12f, .187f, .12f, .015f, .01f, Lima, 0f);
        Vestir(_caixa.transform, b, "caixa", .009f);

        // a celula que o jogador ve em cima da caixa quando ela ainda tem bateria
        _celaCaixa = Espaco.Objeto("JalveTro_CelaDaCaixa", _caixa.transform);
        _celaCaixa.transform.localPosition = new Vector3(0f, .43f, 0f);
        _celaCaixa.transform.localScale = Vector3.one * 1.25f;
        // Visible on the box until Pegar hides it.
        Vestir(_celaCaixa.transform, MalhaDaCela(), "celaCaixa", .006f);

        _mHaloCaixa = Brilho("HaloCaixa");
        _mHaloCaixa.mainTexture = _tHalo;
        var go = Peca("haloCaixa", _caixa.transform, Quadrado(.34f, .5f), _mHaloCaixa, OrdemBrilho);
        go.transform.localPosition = new Vector3(0f, .46f, 0f);
        _haloCaixa = go.transform;

        // sem colisor na caixa: so as torres sao solidas.
        Assentar(_caixa, _caixaCol, _caixaPos, _caixaYaw);
    }

    // a peca com as cores nos vertices e uma casca escura um pouco maior por tras, de contorno
    static void Vestir(Transform pai, MalhaSombreada b, string nome, float contorno)
    {
        // Outline shell is the same shape pushed out along normals with flipped winding. Its back
        // faces show around the edges as a dark border.
        Peca(nome, pai, b.Malha(nome, false), _mVert, 0);
        Peca(nome + "_borda", pai, b.Casca(nome + "_borda", contorno), _mContorno, 0);
    }

    // a celula de bateria
    static MalhaSombreada MalhaDaCela()
    {
        var b = new MalhaSombreada();
        // Profile of 16 pairs gives 15 segments, one per color. It starts and ends at radius 0 so
        // that both ends are closed.
        b.Torno(new float[]
        {
            0f, -.092f, .054f, -.092f, .06f, -.082f, .06f, -.05f, .056f, -.046f, .056f, -.02f, .057f, -.018f, .057f, .018f, .056f, .02f, .056f, .046f, .06f, .05f, .06f, .082f, .052f, .092f,
            .026f, .094f, .026f, .112f, 0f, .113f
        }, new Color32[] { Escuro, Escuro, Escuro, Escuro, Verde, Preto, Lima, Preto, Verde, Escuro, Escuro, Escuro, Aco, AcoClaro, AcoClaro }, 18, false, 0f, 0f, 0f);
        return b;
    }

    // a lanterna da mao direita
    static MalhaSombreada MalhaDaLanterna()
    {
        var b = new MalhaSombreada();
        // Built around the Z axis, so the flashlight's length runs along local Z. Its 16 pairs
        // give 15 segments for the 15 colors.
        b.Torno(new float[]
        {
            0f, -.175f, .024f, -.175f, .03f, -.165f, .03f, -.14f, .026f, -.134f, .026f, .07f, .031f, .074f, .031f, .086f, .028f, .09f, .05f, .125f, .05f, .185f, .054f, .188f, .054f,
            .205f, .044f, .206f, .04f, .196f, 0f, .192f
        }, new Color32[] { Preto, Preto, Amarelo, Escuro, Escuro, Aco, Amarelo, Aco, Escuro, Escuro, Aco, AcoClaro, AcoClaro, Aco, AcoClaro }, 20, true, 0f, 0f, 0f);
        // Single-segment bands just above the body radius (.0295 over .026, .0535 over .05) read
        // as separate rings.
        for (var i = 0; i < 4; i++) // aneis pretos do cabo
            b.Torno(new float[] { .0295f, -.056f + i * .03f, .0295f, -.046f + i * .03f }, new Color32[] { Preto }, 18, true, 0f, 0f, 0f);
        for (var i = 0; i < 4; i++) // aneis pretos da cabeça
            b.Torno(new float[] { .0535f, .132f + i * .013f, .0535f, .138f + i * .013f }, new Color32[] { Preto }, 20, true, 0f, 0f, 0f);
        b.Caixa(0f, .028f, -.1f, .028f, .012f, .086f, Preto, 0f);
        b.Caixa(0f, .03f, .08f, .02f, .01f, .024f, Amarelo, 0f);
        return b;
    }

    // ------------- a lanterna e a celula nas maos -------------

    static void Maozinhas()
    {
        // Hand models are built lazily because the hand roots may not exist yet. Nothing happens
        // until both exist.
        var direita = Maos.RaizD;
        var esquerda = Maos.RaizE;
        if (direita == null || esquerda == null) return;
        if (_lanterna == null)
        {
            _lanterna = Espaco.Objeto("JalveTro_Lanterna", direita);
            _lanterna.transform.localPosition = new Vector3(0f, -.052f, .088f);
            _lanterna.transform.localRotation = Quaternion.LookRotation(Vector3.left, Vector3.down) * Quaternion.Euler(0f, 0f, 62f);
            var b = MalhaDaLanterna();
            // Marked dynamic because Maozinhas swaps its vertex colors whenever the hand level
            // changes.
            _malhaLanterna = b.Malha("JalveTro_Lanterna", true);
            // Precomputed shading for levels .22, .62 and 1. The cell uses .34 at level 0 so that
            // it stays a bit brighter in the dark.
            _coresLanterna = b.Niveis(LuzDoNivel(0), LuzDoNivel(1), 1f);
            NaMao(_lanterna.transform, _malhaLanterna, _mVert, 0);
            NaMao(_lanterna.transform, b.Casca("JalveTro_LanternaBorda", .0032f), _mContorno, 0);
            for (var i = 0; i < 4; i++) // LEDs da carga
            {
                _mLed[i] = Meu(new Material(Materiais.Achar("Unlit/Color")) { name = "JalveTro_Led" + i, hideFlags = HideFlags.HideAndDontSave });
                var l = new MalhaSombreada();
                l.Caixa(0f, .0355f, -.1285f + i * .019f, .018f, .004f, .011f, Lima, 0f);
                NaMao(_lanterna.transform, l.Malha("JalveTro_Led", false), _mLed[i], 0);
            }
            _mLente = Brilho("Lente");
            _mLente.mainTexture = _tHalo;
            _lente = NaMao(_lanterna.transform, Quadrado(.13f, .5f), _mLente, 10).transform;
            _lente.localPosition = new Vector3(0f, 0f, .215f);
            // −1 forces the first level comparison to upload colors.
            _nivelLanterna = -1;
        }
        if (_cela == null)
        {
            _cela = Espaco.Objeto("JalveTro_CelaNaMao", esquerda);
            _cela.transform.localPosition = new Vector3(.004f, -.064f, .088f);
            _cela.transform.localScale = new Vector3(.66f, .92f, .66f);
            _cela.transform.localRotation = Quaternion.FromToRotation(Vector3.up, Vector3.right);
            var b = MalhaDaCela();
            _malhaCela = b.Malha("JalveTro_Cela", true);
            _coresCela = b.Niveis(LuzDoNivel(0) + .12f, LuzDoNivel(1), 1f);
            NaMao(_cela.transform, _malhaCela, _mVert, 0);
            NaMao(_cela.transform, b.Casca("JalveTro_CelaBorda", .0032f), _mContorno, 0);
            _nivelCela = -1;
        }
        // The cell in the left hand shows exactly while TemBateria is true.
        if (_cela.activeSelf != TemBateria) _cela.SetActive(TemBateria);

        var nivel = NivelDaMao;
        // Colors are uploaded only when the level changes, not every frame.
        if (nivel != _nivelLanterna)
        {
            _nivelLanterna = nivel;
            _malhaLanterna.colors32 = _coresLanterna[nivel];
        }
        if (nivel != _nivelCela)
        {
            _nivelCela = nivel;
            _malhaCela.colors32 = _coresCela[nivel];
        }
        for (var i = 0; i < 4; i++)
        {
            // LED i lights above .25i, plus .02 for i > 0, and only above .04 overall. Example:
            // Carga .6 lights LEDs 0, 1 and 2 in green.
            var aceso = Carga > .04f && Carga > i * .25f + (i == 0 ? 0f : .02f);
            var cor = Carga > .5f ? new Color(.45f, 1f, .35f) : Carga > .18f ? new Color(1f, .82f, .2f) : new Color(1f, .2f, .14f);
            // Below .18 all LEDs blink, off for .22 s of every .5 s.
            if (Carga <= .18f && Mathf.Repeat(_tempo, .5f) > .28f) aceso = false;
            _mLed[i].color = aceso ? cor : new Color(.1f, .11f, .13f);
        }
        // Lens glow follows the beam and loses up to 55% of its alpha in full light.
        _mLente.color = new Color(1f, .93f, .74f, _facho * .75f * (1f - .55f * _luz));
        _lente.rotation = PrimeiraPessoa.Cam.transform.rotation;
    }

    static GameObject NaMao(Transform pai, Mesh m, Material mat, int ordem)
    {
        var go = Peca(m.name, pai, m, mat, ordem);
        // Hand parts go on the hands layer so they render with the hands.
        go.layer = Espaco.CamadaMaos;
        return go;
    }

    // ------------- malhas e texturas -------------

    static Mesh Quadrado(float meio, float uv)
    {
        // Square of half-size meio. uv is the half-extent around .5, so uv .5 maps the texture
        // once. Larger values shrink it to the center and Clamp repeats the border beyond it.
        var m = Meu(new Mesh { name = "JalveTro_ApagaoQuad", hideFlags = HideFlags.HideAndDontSave });
        m.vertices = Espaco.Arr(new List<Vector3> { new Vector3(-meio, -meio, 0f), new Vector3(meio, -meio, 0f), new Vector3(meio, meio, 0f), new Vector3(-meio, meio, 0f) });
        m.uv = Espaco.Arr(new List<Vector2> { new Vector2(.5f - uv, .5f - uv), new Vector2(.5f + uv, .5f - uv), new Vector2(.5f + uv, .5f + uv), new Vector2(.5f - uv, .5f + uv) });
        // Winding 0,2,1 and 0,3,2 sets which side of the quad faces front.
        m.triangles = Espaco.Arr(new List<int> { 0, 2, 1, 0, 3, 2 });
        m.RecalculateBounds();
        return m;
    }

    static float Suave(float a, float b, float x)
    {
        // Smoothstep: 0 below a, 1 above b, a smooth S-curve between. Example: x halfway gives .5.
        var t = (x - a) / (b - a);
        t = t < 0f ? 0f : t > 1f ? 1f : t;
        return t * t * (3f - 2f * t);
    }

    // o furo: transparente no meio, escuro pra fora, com um brilho quente fraco e um pouco de ruido
    static Texture2D TexturaDoFuro()
    {
        // Seeded Random(7) makes the noise identical on every activation. d is 0 at the center and
        // 1 at the middle of each edge.
        const int n = 512;
        var px = new Color32[n * n];
        var ruido = new System.Random(7);
        for (var y = 0; y < n; y++)
        {
            for (var x = 0; x < n; x++)
            {
                var u = (x + .5f) / n * 2f - 1f;
                var v = (y + .5f) / n * 2f - 1f;
                var d = (float)Math.Sqrt(u * u + v * v);
                // Darkness rises in two steps: .24 between .16 and .46, then .76 more between .44
                // and .97, so the corners and outer rim are fully dark.
                var escuro = .24f * Suave(.16f, .46f, d) + .76f * Suave(.44f, .97f, d);
                // A narrow Gaussian dip of .07 at d .6 leaves a faint lighter ring inside the dark
                // edge.
                escuro -= .07f * (float)Math.Exp(-Math.Pow((d - .6f) / .05f, 2));
                if (escuro < 0f) escuro = 0f;
                var brilho = .075f * (1f - Suave(.05f, .62f, d));
                // Warm glow of up to .075 at the center, fading by d .62, is laid over the
                // darkness. Example: at the center escuro is 0 and alfa about .075.
                var alfa = escuro + brilho * (1f - escuro);
                // Noise of ±1/220 is added only inside d .98, so the fully dark rim stays clean.
                alfa += d < .98f ? ((float)ruido.NextDouble() - .5f) / 110f : 0f;
                alfa = alfa < 0f ? 0f : alfa > 1f ? 1f : alfa;
                // k is the glow's share of the alpha. Color blends from blue-black toward warm. At
                // the center k is 1, giving (255, 234, 188).
                var k = escuro + brilho > .0001f ? brilho * (1f - escuro) / (escuro + brilho * (1f - escuro)) : 0f;
                var cor = default(Color32);
                cor.r = (byte)(255f * (.01f * (1f - k) + k));
                cor.g = (byte)(255f * (.013f * (1f - k) + .92f * k));
                cor.b = (byte)(255f * (.03f * (1f - k) + .74f * k));
                cor.a = (byte)(alfa * 255f + .5f);
                px[y * n + x] = cor;
            }
        }
        return Textura("JalveTro_ApagaoFuro", n, px);
    }

    static Texture2D TexturaDoHalo()
    {
        const int n = 128;
        var px = new Color32[n * n];
        for (var y = 0; y < n; y++)
        {
            for (var x = 0; x < n; x++)
            {
                var u = (x + .5f) / n * 2f - 1f;
                var v = (y + .5f) / n * 2f - 1f;
                var d = (float)Math.Sqrt(u * u + v * v);
                // Alpha (1 − d)², zero outside the circle. Example: d .5 gives .25, stored as 64.
                var a = d >= 1f ? 0f : (1f - d) * (1f - d);
                px[y * n + x] = new Color32(255, 255, 255, (byte)(a * 255f + .5f));
            }
        }
        return Textura("JalveTro_ApagaoHalo", n, px);
    }

    static Texture2D Textura(string nome, int n, Color32[] px)
    {
        var t = new Texture2D(n, n, TextureFormat.RGBA32, false) { name = nome, hideFlags = HideFlags.HideAndDontSave };
        t.wrapMode = TextureWrapMode.Clamp;
        t.filterMode = FilterMode.Bilinear;
        t.SetPixels32(px);
        // No mipmaps. The second argument releases the CPU-side pixel copy after upload.
        t.Apply(false, true);
        return t;
    }

    /// <summary>
    /// Both are reset by Ligar to a full charge with the flashlight on. Andar flips LanternaLigada
    /// on F.
    /// </summary>
    public static float Carga = 1f;
    public static bool LanternaLigada = true;

    /// <summary>
    /// One tower per room, each with a preferred spot and yaw that Encaixar adjusts to a free point
    /// in that room.
    /// </summary>
    static readonly Torre[] _torres = new Torre[]
    {
        new Torre { Nome = "eletrica", Sala = SystemTypes.Electrical, Pref = new Vector2(-7f, -12.35f), YawPref = 288f },
        new Torre { Nome = "medbay", Sala = SystemTypes.MedBay, Pref = new Vector2(-9.4f, -4f), YawPref = 20f },
    };
    static readonly Vector2 CaixaPref = new Vector2(-7.6f, -15.62f);
    /// <summary>
    /// Smoothed light at the player's spot, from 0 to 1, following _luzAlvo. Sheets, fog and radius
    /// blend on it.
    /// </summary>
    static float _luz = 1f;
    /// <summary>
    /// −1 means not recorded. Only a positive value is written back in Desligar.
    /// </summary>
    static float _escuroAntes = -1f;
    static string _salaDoJogador = "?";
    static readonly Material[] _mLed = new Material[4];
    static int _nivelLanterna = -1;
    static int _nivelCela = -1;

    /// <summary>
    /// Local hand poses used by Pose: a position plus fingers and back-of-hand directions for
    /// LookRotation.
    /// </summary>
    public static Vector3 MaoDPos = new Vector3(.245f, -.225f, .36f);
    public static Vector3 MaoDDedos = new Vector3(-.8f, .58f, .1f);
    public static Vector3 MaoDCostas = new Vector3(-.55f, -.82f, 0f);
    public static Vector3 MaoEPos = new Vector3(-.285f, -.205f, .36f);
    public static Vector3 MaoEDedos = new Vector3(.9f, .2f, .38f);
    public static Vector3 MaoECostas = new Vector3(-.39f, -.1f, .92f);
    /// <summary>
    /// Values handed to Pose for the right (flashlight) and left (cell) hands.
    /// </summary>
    static readonly float[] CurvaLanterna = new float[] { .45f, .82f, .82f, .82f, .82f };
    static readonly float[] CurvaCela = new float[] { .3f, .66f, .66f, .66f, .66f };

    /// <summary>
    /// Base colors before baked shading; MalhaSombreada scales them by the fixed light.
    /// </summary>
    static readonly Color32 Escuro = new Color32(46, 50, 60, 255);
    static readonly Color32 Aco = new Color32(96, 104, 118, 255);
    static readonly Color32 AcoClaro = new Color32(140, 150, 164, 255);
    static readonly Color32 Amarelo = new Color32(232, 178, 44, 255);
    static readonly Color32 Preto = new Color32(20, 21, 26, 255);
    static readonly Color32 Cobre = new Color32(122, 78, 46, 255);
    static readonly Color32 Vidro = new Color32(70, 84, 92, 255);
    static readonly Color32 Verde = new Color32(98, 178, 74, 255);
    static readonly Color32 Lima = new Color32(196, 240, 96, 255);

    /// <summary>
    /// Estado is 0 off, 1 starting and 2 on. T counts seconds since the state was last set, and Luz
    /// is the resulting light that LuzDaqui reads. The rest is built by CriarTorre and cleared by
    /// Desligar.
    /// </summary>
    sealed class Torre
    {
        public string Nome;
        public SystemTypes Sala;
        public Vector2 Pref;
        public Vector2 Pos;
        public float Yaw;
        public float YawPref;
        public int Estado;
        public float T;
        public float Luz;
        public Collider2D Area;
        public GameObject Go;
        public GameObject Colisor;
        public GameObject Cela;
        public Material MSubida;
        public Material MBulbo;
        public Material MHalo;
        public Material MChao;
        public Material MLed;
        public Transform Subida;
        public Transform Halo;
        public readonly Material[] MAnel = new Material[3];
    }

    // monta malhas com cor por vertice, ja sombreadas por uma luz fixa
    sealed class MalhaSombreada
    {
        /// <summary>
        /// Parallel lists: position, normal and shaded color per vertex, and triangle indices in
        /// groups of three.
        /// </summary>
        readonly List<Vector3> _v = new List<Vector3>();
        readonly List<Vector3> _n = new List<Vector3>();
        readonly List<Color32> _c = new List<Color32>();
        readonly List<int> _t = new List<int>();

        int Ponto(float x, float y, float z, float nx, float ny, float nz, Color32 cor)
        {
            _v.Add(new Vector3(x, y, z));
            _n.Add(new Vector3(nx, ny, nz));
            // Fixed light direction (−.36, .8, .48) has length 1. An upward normal gives k 1.012,
            // a downward one .468, and k is clamped to .42..1.08.
            var luz = nx * -.36f + ny * .8f + nz * .48f;
            var k = .74f + .34f * luz;
            if (k < .42f) k = .42f;
            if (k > 1.08f) k = 1.08f;
            var c = default(Color32);
            c.a = 255;
            c.r = (byte)Math.Min(255f, cor.r * k);
            c.g = (byte)Math.Min(255f, cor.g * k);
            c.b = (byte)Math.Min(255f, cor.b * k);
            _c.Add(c);
            return _v.Count - 1;
        }

        // triangulo virado pro lado da normal do primeiro vertice
        void Tri(int a, int b, int c)
        {
            // Cross product of the two edges, dotted with the first vertex's normal. If negative,
            // b and c are swapped so that the face points the same way as that normal.
            var pa = _v[a];
            var pb = _v[b];
            var pc = _v[c];
            var na = _n[a];
            var ux = pb.x - pa.x; var uy = pb.y - pa.y; var uz = pb.z - pa.z;
            var vx = pc.x - pa.x; var vy = pc.y - pa.y; var vz = pc.z - pa.z;
            var lado = (uy * vz - uz * vy) * na.x + (uz * vx - ux * vz) * na.y + (ux * vy - uy * vx) * na.z;
            _t.Add(a);
            if (lado >= 0f)
            {
                _t.Add(b);
                _t.Add(c);
                return;
            }
            _t.Add(c);
            _t.Add(b);
        }

        // gira um perfil (pares raio, altura) em volta do eixo Y, ou do Z
        public void Torno(float[] perfil, Color32[] cores, int seg, bool eixoZ, float ox, float oy, float oz)
        {
            // Each consecutive pair of profile points makes one band. Its normal is perpendicular
            // to the profile line, and zero-length steps are skipped.
            for (var i = 0; i + 3 < perfil.Length; i += 2)
            {
                var r0 = perfil[i];
                var h0 = perfil[i + 1];
                var r1 = perfil[i + 2];
                var h1 = perfil[i + 3];
                var nr = h1 - h0;
                var nh = -(r1 - r0);
                var len = (float)Math.Sqrt(nr * nr + nh * nh);
                if (len < 1e-06f) continue;
                nr /= len;
                nh /= len;
                // Color index is the segment index, clamped to the last color when the array is
                // short.
                var cor = cores[Math.Min(i / 2, cores.Length - 1)];
                var ini = _v.Count;
                // seg + 1 columns repeat the seam vertex so that the ring closes without shared
                // indices.
                for (var k = 0; k <= seg; k++)
                {
                    var ang = k * Math.PI * 2 / seg;
                    var s = (float)Math.Sin(ang);
                    var c = (float)Math.Cos(ang);
                    if (eixoZ)
                    {
                        Ponto(ox + c * r0, oy + s * r0, oz + h0, c * nr, s * nr, nh, cor);
                        Ponto(ox + c * r1, oy + s * r1, oz + h1, c * nr, s * nr, nh, cor);
                    }
                    else
                    {
                        Ponto(ox + s * r0, oy + h0, oz + c * r0, s * nr, nh, c * nr, cor);
                        Ponto(ox + s * r1, oy + h1, oz + c * r1, s * nr, nh, c * nr, cor);
                    }
                }
                for (var k = 0; k < seg; k++)
                {
                    var o = ini + k * 2;
                    // Triangles that would collapse onto the axis (radius 0) are left out.
                    if (r0 > 1e-05f) Tri(o, o + 1, o + 2);
                    if (r1 > 1e-05f) Tri(o + 1, o + 3, o + 2);
                }
            }
        }

        public void Toro(float R, float r, int seg, int sec, float h, Color32 cor)
        {
            // Grid of (seg + 1) × (sec + 1) vertices: R is the ring radius, r the tube radius, h
            // the height.
            var ini = _v.Count;
            for (var i = 0; i <= seg; i++)
            {
                var a = i * Math.PI * 2 / seg;
                var s = (float)Math.Sin(a);
                var c = (float)Math.Cos(a);
                for (var j = 0; j <= sec; j++)
                {
                    var b = j * Math.PI * 2 / sec;
                    var sb = (float)Math.Sin(b);
                    var cb = (float)Math.Cos(b);
                    var raio = R + r * cb;
                    Ponto(s * raio, h + r * sb, c * raio, s * cb, sb, c * cb, cor);
                }
            }
            var linha = sec + 1;
            for (var i = 0; i < seg; i++)
            {
                for (var j = 0; j < sec; j++)
                {
                    var m = ini + i * linha + j;
                    Tri(m, m + 1, m + linha);
                    Tri(m + 1, m + linha + 1, m + linha);
                }
            }
        }

        public void Esfera(float ox, float oy, float oz, float r, int seg, int an, Color32 cor)
        {
            var ini = _v.Count;
            // Latitude runs from −90° to 90°. The top and bottom rows sit at the poles, where the
            // degenerate triangles are skipped.
            for (var i = 0; i <= an; i++)
            {
                var lat = -Math.PI / 2 + Math.PI * i / an;
                var cl = (float)Math.Cos(lat);
                var sl = (float)Math.Sin(lat);
                for (var j = 0; j <= seg; j++)
                {
                    var lon = j * Math.PI * 2 / seg;
                    var s = (float)Math.Sin(lon);
                    var c = (float)Math.Cos(lon);
                    Ponto(ox + r * cl * s, oy + r * sl, oz + r * cl * c, cl * s, sl, cl * c, cor);
                }
            }
            var linha = seg + 1;
            for (var i = 0; i < an; i++)
            {
                for (var j = 0; j < seg; j++)
                {
                    var k = ini + i * linha + j;
                    if (i > 0) Tri(k, k + 1, k + linha);
                    if (i < an - 1) Tri(k + 1, k + linha + 1, k + linha);
                }
            }
        }

        public void Caixa(float cx, float cy, float cz, float sx, float sy, float sz, Color32 cor, float yaw)
        {
            // Unit cube scaled by size, then turned about Y by yaw: 6 faces, 4 own vertices each,
            // so every face has a flat normal and flat shading.
            var ang = yaw * Mathf.PI / 180f;
            var co = (float)Math.Cos(ang);
            var si = (float)Math.Sin(ang);
            for (var eixo = 0; eixo < 3; eixo++)
            {
                for (var lado = -1; lado <= 1; lado += 2)
                {
                    var ini = _v.Count;
                    for (var k = 0; k < 4; k++)
                    {
                        var u = k == 0 || k == 3 ? -.5f : .5f;
                        var v = k < 2 ? -.5f : .5f;
                        float x, y, z;
                        float nx = 0f, ny = 0f, nz = 0f;
                        if (eixo == 0)
                        {
                            x = .5f * lado; y = u; z = v; nx = lado;
                        }
                        else if (eixo == 1)
                        {
                            x = u; y = .5f * lado; z = v; ny = lado;
                        }
                        else
                        {
                            x = u; y = v; z = .5f * lado; nz = lado;
                        }
                        x *= sx;
                        y *= sy;
                        z *= sz;
                        Ponto(cx + x * co + z * si, cy + y, cz - x * si + z * co, nx * co + nz * si, ny, -nx * si + nz * co, cor);
                    }
                    Tri(ini, ini + 1, ini + 2);
                    Tri(ini, ini + 2, ini + 3);
                }
            }
        }

        public Mesh Malha(string nome, bool muda, bool semCor = false)
        {
            var m = Meu(new Mesh { name = nome, hideFlags = HideFlags.HideAndDontSave });
            // muda marks the mesh for frequent updates. semCor leaves out vertex colors so that
            // only the material color shows.
            if (muda) m.MarkDynamic();
            m.vertices = Espaco.Arr(_v);
            if (!semCor) m.colors32 = Espaco.Arr(_c);
            m.triangles = Espaco.Arr(_t);
            m.RecalculateBounds();
            return m;
        }

        // a mesma malha inchada pela normal e com os triangulos invertidos
        public Mesh Casca(string nome, float g)
        {
            // Each vertex is pushed out by g along its normal. Flipped winding then shows the
            // shell's inside faces behind the model as a border.
            var vs = new List<Vector3>(_v.Count);
            var ts = new List<int>(_t.Count);
            for (var i = 0; i < _v.Count; i++)
            {
                var p = _v[i];
                var n = _n[i];
                p.x += n.x * g;
                p.y += n.y * g;
                p.z += n.z * g;
                vs.Add(p);
            }
            for (var i = 0; i < _t.Count; i += 3)
            {
                ts.Add(_t[i]);
                ts.Add(_t[i + 2]);
                ts.Add(_t[i + 1]);
            }
            var m = Meu(new Mesh { name = nome, hideFlags = HideFlags.HideAndDontSave });
            m.vertices = Espaco.Arr(vs);
            m.triangles = Espaco.Arr(ts);
            m.RecalculateBounds();
            return m;
        }

        // as cores escurecidas para cada nivel de luz da mao
        public Il2CppStructArray<Color32>[] Niveis(float a, float b, float c)
        {
            // Three copies of the baked colors, scaled by a, b and c, one per hand level. Alpha
            // stays 255.
            var niveis = new Il2CppStructArray<Color32>[3];
            for (var i = 0; i < 3; i++)
            {
                var k = i == 0 ? a : i == 1 ? b : c;
                var cores = new List<Color32>(_c.Count);
                foreach (var cor in _c)
                {
                    var nova = default(Color32);
                    nova.a = 255;
                    nova.r = (byte)(cor.r * k);
                    nova.g = (byte)(cor.g * k);
                    nova.b = (byte)(cor.b * k);
                    cores.Add(nova);
                }
                niveis[i] = Espaco.Arr(cores);
            }
            return niveis;
        }
    }
}
