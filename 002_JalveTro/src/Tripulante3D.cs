/*
 * Builds a 3D body for one crewmate and drives it every frame from the player's 2D state. The body
 * is a hip pivot holding a torso mesh, plus two thigh and shin chains for a living crewmate or a
 * single dead-body mesh. Atualizar reads the sprite's visibility, colours and opacity, picks the
 * materials, and tracks speed and facing from ground positions. It then layers the walk cycle or a
 * named pose, the vent motion, the role-effect scale and the death animation onto the hip and root
 * transforms, and finally updates clothing and visor. Materials are static and created by Pronto,
 * and Peca reads them when the constructor runs. Destruir releases the per-instance mesh copies
 * and removes the body from DoJogador.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Unity.IL2CPP.Utils;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Runtime;
using PowerTools;
using UnityEngine;
using UnityEngine.Rendering;

namespace JalveTro
{
    // O tripulante visto de fora em primeira pessoa, no mesmo molde do corpo da
    // primeira pessoa (MoldeTripulante): o corpo e uma coxa e uma canela por perna.
    internal sealed partial class Tripulante3D
    {
        /// <summary>
        /// Counts death animations started across all instances. ComecarMorte is the only place
        /// that increments it.
        /// </summary>
        public static int MortesAnimadas;

        // ---------------------------------------------------------------- morte
        private GameObject _cimaGo;
        /// <summary>
        /// The detached top piece of a dead body. CimaCriar parents it to the body's parent, not to
        /// _go, so the squash scale and tilt written to _t never reach it.
        /// </summary>
        private Transform _cimaT;
        /// <summary>
        /// A private copy of MoldeTripulante.Cima. MorteQuadro rewrites its vertex colours when the
        /// body colour changes, and MorteDestruir releases it.
        /// </summary>
        private Mesh _mCima;
        private MeshRenderer _rCima;
        private MeshRenderer _rCimaCont;
        /// <summary>
        /// Makes the blood splash at the end of the kick fire once per death. ComecarMorte clears
        /// it.
        /// </summary>
        private bool _morteRespingou;
        /// <summary>
        /// Makes the puff near the end of the landing fire once per death. ComecarMorte clears it.
        /// </summary>
        private bool _morteSumiu;
        /// <summary>
        /// Seconds of squash before the top piece launches.
        /// </summary>
        private const float MorteCorte = 0.1f;
        /// <summary>
        /// Seconds of flight. At v = 0.707 the height formula in MorteQuadro gives 0.42 + 2.050 -
        /// 2.249 ≈ 0.221, so the landing phase starts from its 0.22 base with no jump.
        /// </summary>
        private const float MorteVoo = 0.707f;
        /// <summary>
        /// A 0.1 s kick plus a 0.707 s flight leaves 0.5 s of landing. The top starts fading 0.3 s
        /// into the landing.
        /// </summary>
        private const float MorteFim = MorteCorte + MorteVoo + 0.5f;

        // ---------------------------------------------------------------- partes
        private readonly GameObject _go;
        /// <summary>
        /// Root transform, placed on the ground each frame. Its rotation and scale carry the
        /// whole-body deformations from vents, effects and death.
        /// </summary>
        private readonly Transform _t;
        /// <summary>
        /// Hip pivot. Its local Y drops by the amount the legs fold so the lowest foot stays on the
        /// ground, and poses also rotate and offset it.
        /// </summary>
        private readonly Transform _quadT;
        /// <summary>
        /// Torso transform. It takes the walk sway and breathing scale, and clothing and the visor
        /// are attached to it.
        /// </summary>
        private readonly Transform _corpoT;
        /// <summary>
        /// The torso or dead-body mesh, instantiated per body so Pintar can write colors32 without
        /// touching the shared mould.
        /// </summary>
        private readonly Mesh _mCorpo;
        /// <summary>
        /// Thigh and shin copies are shared by both legs of this body. They stay null for a dead
        /// body.
        /// </summary>
        private readonly Mesh _mCoxa;
        private readonly Mesh _mCanela;
        /// <summary>
        /// Fixed at construction. A dead body has no legs and no clothing, and it is the only kind
        /// ComecarMorte acts on.
        /// </summary>
        private readonly bool _morto;
        /// <summary>
        /// Null for dead bodies, so the clothing step in Atualizar is skipped for them.
        /// </summary>
        private readonly RoupaModelada _roupa;
        /// <summary>
        /// Per-instance phase offset that desynchronises idle breathing, ghost bobbing and pose
        /// jitter between crewmates.
        /// </summary>
        private readonly float _semente;
        /// <summary>
        /// The last colours painted. Atualizar compares against them so it repaints only on change,
        /// and the death splash and effects reuse them.
        /// </summary>
        private Color _corC;
        private Color _corS;
        private Color _corV;
        /// <summary>
        /// The previous ground position used for speed. _temUlt marks whether it is valid, and it
        /// is cleared after hiding or vents so a jump in position is not read as motion.
        /// </summary>
        private Vector2 _ult;
        private bool _temUlt;
        /// <summary>
        /// Smoothed ground speed in game units per second. It drives the walk and run blends and
        /// the step rate.
        /// </summary>
        private float _vel;
        /// <summary>
        /// Walk-cycle phase in radians. The two legs run at _fase and _fase + π.
        /// </summary>
        private float _fase;
        /// <summary>
        /// Walk weight from 0 to 1, eased toward a target that depends on speed.
        /// </summary>
        private float _andar;
        /// <summary>
        /// Run weight from 0 to 1. It widens the steps, adds the back kick and adds bounce.
        /// </summary>
        private float _corrida;

        /// <summary>
        /// Builds the hierarchy root → quadril → corpo. A living body also gets coxaE/coxaD under
        /// quadril, each with a joelho child holding the shin.
        /// </summary>
        public Tripulante3D(Transform pai, string nome, bool morto = false)
        {
            _morto = morto;
            // Successive bodies step the seed by 2.399 modulo 6.283. For example, the seeds run 0,
            // 2.399, 4.798, then 7.197 − 6.283 = 0.914.
            _semente = (_contaSemente++ * 2.399f) % 6.283f;
            _go = Espaco.Objeto(nome, pai);
            _t = _go.transform;
            // o QUADRIL, pivo das pernas: baixo quando ele esta sentado.
            GameObject quad = Espaco.Objeto("quadril", _t);
            _quadT = quad.transform;
            GameObject corpo = Espaco.Objeto("corpo", _quadT);
            _corpoT = corpo.transform;
            // A copy of the mould so its vertex colours can be changed for this player only.
            _mCorpo = UnityEngine.Object.Instantiate(morto ? MoldeTripulante.Morto : MoldeTripulante.Corpo);
            _mCorpo.hideFlags = HideFlags.HideAndDontSave;
            Peca(corpo, _mCorpo, morto ? MoldeTripulante.ContornoMorto : MoldeTripulante.ContornoCorpo);
            if (!morto)
            {
                _mCoxa = UnityEngine.Object.Instantiate(MoldeTripulante.Coxa);
                _mCoxa.hideFlags = HideFlags.HideAndDontSave;
                _mCanela = UnityEngine.Object.Instantiate(MoldeTripulante.Canela);
                _mCanela.hideFlags = HideFlags.HideAndDontSave;
                for (int lado = 0; lado < 2; lado++)
                {
                    float sinal = lado == 0 ? -1f : 1f;
                    GameObject coxa = Espaco.Objeto(lado == 0 ? "coxaE" : "coxaD", _quadT);
                    _coxa[lado] = coxa.transform;
                    // The hip joint sits 0.213 up and 0.115 to each side. Pernas and Animar use
                    // the same 0.213 when they compute foot height.
                    _coxa[lado].localPosition = new Vector3(sinal * 0.115f, 0.213f, 0f);
                    Peca(coxa, _mCoxa, MoldeTripulante.ContornoCoxa);
                    GameObject canela = Espaco.Objeto(lado == 0 ? "joelhoE" : "joelhoD", _coxa[lado]);
                    _joelho[lado] = canela.transform;
                    // The knee sits 0.085 below the thigh pivot, which is the 0.085 thigh term in
                    // the foot-height formula.
                    _joelho[lado].localPosition = new Vector3(0f, -0.085f, 0f);
                    Peca(canela, _mCanela, MoldeTripulante.ContornoCanela);
                }
                // Clothing follows the torso and all four leg transforms, so it bends with the
                // legs.
                _roupa = new RoupaModelada(_corpoT, _coxa[0], _coxa[1], _joelho[0], _joelho[1]);
            }
        }

        /// <summary>
        /// Adds a mesh filter and renderer with the shared colour material and records the renderer
        /// in _rCor. The torso always adds one, so _rCor[0] exists for Atualizar's material check.
        /// An outline child is added and recorded in _rCont only when both the outline material and
        /// mesh exist, so _rCont may be empty.
        /// </summary>
        private void Peca(GameObject go, Mesh m, Mesh contorno)
        {
            go.AddComponent<MeshFilter>().sharedMesh = m;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = _matCor;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            _rCor.Add(r);
            if (_matContorno == null || contorno == null)
            {
                return;
            }
            GameObject w = Espaco.Objeto("contorno", go.transform);
            w.AddComponent<MeshFilter>().sharedMesh = contorno;
            MeshRenderer rc = w.AddComponent<MeshRenderer>();
            rc.sharedMaterial = _matContorno;
            rc.shadowCastingMode = ShadowCastingMode.Off;
            rc.receiveShadows = false;
            _rCont.Add(rc);
        }

        // ---------------------------------------------------------------- morte
        public bool Morrendo => _morteT >= 0f;

        /// <summary>
        /// Starts the death animation that MorteQuadro plays; calls on a living body are ignored. A
        /// direction shorter than 0.01 is replaced by a random unit vector. The timer is set to 0,
        /// and both one-shot flags are reset so a repeated death splashes again.
        /// </summary>
        public void ComecarMorte(Vector2 fugaJogo)
        {
            if (!_morto)
            {
                return;
            }
            // sem direcao de fuga: sorteia uma.
            if (fugaJogo.sqrMagnitude < 1e-4f)
            {
                float rd = UnityEngine.Random.value * Mathf.PI * 2f;
                fugaJogo = new Vector2(Mathf.Cos(rd), Mathf.Sin(rd));
            }
            fugaJogo.Normalize();
            // The game's 2D x and y map to world x and z.
            _fuga = new Vector3(fugaJogo.x, 0f, fugaJogo.y);
            _morteT = 0f;
            _morteRespingou = false;
            _morteSumiu = false;
            MortesAnimadas++;
        }

        private void CimaCriar()
        {
            // Idempotent: the top piece is built once and then only shown or hidden by MorteQuadro
            // and CimaEsconder.
            if (_cimaGo != null)
            {
                return;
            }
            // PrepararCima runs before MoldeTripulante.Cima and ContornoCima are read below.
            MoldeTripulante.PrepararCima();
            _cimaGo = Espaco.Objeto("JalveTro_MortoCima", _go.transform.parent);
            _cimaT = _cimaGo.transform;
            _mCima = UnityEngine.Object.Instantiate(MoldeTripulante.Cima);
            _mCima.hideFlags = HideFlags.HideAndDontSave;
            _cimaGo.AddComponent<MeshFilter>().sharedMesh = _mCima;
            _rCima = _cimaGo.AddComponent<MeshRenderer>();
            // Uses the same opaque colour material as the body. The outline child is added only
            // when the outline material exists.
            _rCima.sharedMaterial = _matCor;
            _rCima.shadowCastingMode = ShadowCastingMode.Off;
            _rCima.receiveShadows = false;
            if (_matContorno != null)
            {
                var w = Espaco.Objeto("contorno", _cimaT);
                w.AddComponent<MeshFilter>().sharedMesh = MoldeTripulante.ContornoCima;
                _rCimaCont = w.AddComponent<MeshRenderer>();
                _rCimaCont.sharedMaterial = _matContorno;
                _rCimaCont.shadowCastingMode = ShadowCastingMode.Off;
                _rCimaCont.receiveShadows = false;
            }
        }

        private void CimaEsconder()
        {
            // Deactivates the piece but keeps it, so a later frame of the same death can show it
            // again.
            if (_cimaGo != null && _cimaGo.activeSelf)
            {
                _cimaGo.SetActive(false);
            }
        }

        // No quadro do corpo: devolve false quando o corpo tem que voltar ao normal.
        // Quando devolve true, ajusta a escala e a inclinacao do proprio corpo, e o
        // corpo de CIMA voa num no proprio.
        private bool MorteQuadro(float dt, ref Vector3 escala, ref Quaternion extra)
        {
            // A negative timer means no death is playing, so Atualizar keeps the plain scale and
            // rotation.
            if (_morteT < 0f)
            {
                return false;
            }
            _morteT += dt;
            // A non-negative TesteMorteT freezes the animation at that time and also stops it from
            // ending.
            float t = TesteMorteT >= 0f ? TesteMorteT : _morteT;
            // Past MorteFim (1.307 s) the timer goes back to -1 and the top piece is hidden. The
            // body then returns to normal on this frame.
            if (TesteMorteT < 0f && t > MorteFim)
            {
                _morteT = -1f;
                CimaEsconder();
                return false;
            }
            CimaCriar();
            // Horizontal axis perpendicular to the flight direction. The top piece spins around
            // it, so it tumbles along _fuga, and the body's tilt uses it too.
            Vector3 lado = Vector3.Cross(Vector3.up, _fuga).normalized;
            Vector3 pos = _t.position;
            // The body's own height is the floor the particles land on.
            float chaoY = pos.y;
            if (t < MorteCorte)
            {
                // o coice: achata um pouco.
                float u = Mathf.Sin(t / MorteCorte * Mathf.PI);
                // At t = 0.05 the body is 1.08 wide and 0.9 tall.
                escala = new Vector3(1f + 0.08f * u, 1f - 0.1f * u, 1f + 0.08f * u);
            }
            else
            {
                // se estica numa oscilacao que amortece.
                float v = t - MorteCorte;
                // A damped wobble around 1. Near v = 0.071, exp(−0.357) ≈ 0.70 and the sine is 1,
                // so y ≈ 1.11 and the width is 1 − 0.5·0.11 ≈ 0.94, roughly keeping volume.
                float y = 1f + 0.16f * Mathf.Exp(-5f * v) * Mathf.Sin(v * 22f);
                escala = new Vector3(1f - 0.5f * (y - 1f), y, 1f - 0.5f * (y - 1f));
                // A tilt around the side axis that decays at the same rate as the stretch.
                extra = Quaternion.AngleAxis(
                    -14f * Mathf.Exp(-5f * v) * Mathf.Sin(v * 16f), lado);
                // The first frame after the kick fires one splash at chest height, mixing two reds
                // with the body colour.
                if (!_morteRespingou)
                {
                    _morteRespingou = true;
                    Color cc = new Color(0.78f, 0.25f, 0.27f, 1f);
                    Color[] cs = new[] { cc, new Color(0.62f, 0.18f, 0.2f, 1f),
                        new Color(_corC.r, _corC.g, _corC.b, 1f) };
                    Fumaca3D.Respingo(pos + Vector3.up * 0.44f, cs, 16,
                        0.8f, 0.05f, 0.025f, 0.7f, chaoY, 1, false, 0.9f, 0f);
                }
            }
            // _cimaCor starts with a red of −1, which no read colour equals, so the first frame
            // always paints the top piece.
            if (_corC != _cimaCor)
            {
                _cimaCor = _corC;
                _mCima.colors32 = MoldeTripulante.Cores(MoldeTripulante.ParteCima,
                    MoldeTripulante.LuzCima, MoldeTripulante.BrilhoCima, _corC, _corS, _corV, 1f);
            }

            // a posicao do corpo de cima no mundo.
            Quaternion rotE = Quaternion.Euler(0f, _yaw, 0f);
            // Scales the top piece down during the last part of the landing. A scale of zero hides
            // it.
            float alfa = 1f;
            Vector3 posCima;
            Quaternion rotCima;
            if (t < MorteCorte)
            {
                // During the kick the top stays on the body at 0.42 times the squashed height.
                posCima = pos + Vector3.up * (0.42f * escala.y);
                rotCima = rotE;
            }
            else
            {
                // a altura que levanta, e a roda em torno do eixo de lado.
                float v = t - MorteCorte;
                float h;
                float rv;
                float omega;
                if (v < MorteVoo)
                {
                    // A parabola in height. It starts at 0.42, peaks near v = 0.322 at about
                    // 0.887, and ends near 0.22. Horizontal travel reaches 1.2·0.707 ≈ 0.85, and
                    // the spin ramps linearly to 450°.
                    h = 0.42f + 2.9f * v - 4.5f * v * v;
                    rv = 1.2f * v;
                    omega = 450f * (v / MorteVoo);
                }
                else
                {
                    float w = v - MorteVoo;
                    // A small 0.07 hop during the first 0.18 s after landing.
                    h = 0.22f + (w < 0.18f ? 0.07f * Mathf.Sin(w / 0.18f * Mathf.PI) : 0f);
                    // continua de onde o voo parou.
                    rv = 1.2f * MorteVoo + 0.25f * (1f - Mathf.Exp(-6f * w));
                    omega = 450f + (w < 0.18f
                        ? 8f * Mathf.Sin(w / 0.18f * Mathf.PI) : 0f);
                    if (w > 0.3f)
                    {
                        // Shrinks from w = 0.3 to w = 0.5. For example, at w = 0.4, alfa = 0.5.
                        // MorteFim ends the animation exactly at w = 0.5.
                        alfa = Mathf.Clamp01(1f - (w - 0.3f) / 0.2f);
                    }
                    // One small puff where the piece lies, fired when w first passes 0.48.
                    if (w > 0.48f && !_morteSumiu)
                    {
                        _morteSumiu = true;
                        Fumaca3D.Respingo(
                            pos + _fuga * rv + Vector3.up * 0.12f,
                            new[] { new Color(_corC.r, _corC.g, _corC.b, 1f),
                                new Color(_corS.r, _corS.g, _corS.b, 1f) }, 8,
                            0.45f, 0.04f, 0.02f, 0.45f, chaoY, 1, false, 0.5f, 0f);
                    }
                }
                // The height is never below 0.22, so the piece never sinks under its resting
                // level.
                posCima = pos + _fuga * rv + Vector3.up * Mathf.Max(0.22f, h);
                rotCima = Quaternion.AngleAxis(omega, lado) * rotE;
            }
            // With the top piece fully shrunk it is hidden, but true is still returned so the body
            // keeps its settled scale until MorteFim.
            if (alfa <= 0.001f)
            {
                CimaEsconder();
                return true;
            }
            if (!_cimaGo.activeSelf)
            {
                _cimaGo.SetActive(true);
            }
            _cimaT.SetPositionAndRotation(posCima, rotCima);
            // The fade is a uniform shrink, not transparency, since the piece keeps the opaque
            // material.
            _cimaT.localScale = Vector3.one * alfa;
            return true;
        }

        private void MorteEsconder() => CimaEsconder();

        /// <summary>
        /// Drops both references after destroying them, so a later death would rebuild the piece
        /// through CimaCriar.
        /// </summary>
        private void MorteDestruir()
        {
            if (_cimaGo != null)
            {
                Espaco.Destruir(_cimaGo);
            }
            Espaco.Destruir(_mCima);
            _cimaGo = null;
            _mCima = null;
        }

        public bool Visivel { get; private set; }
        public Transform Corpo => _corpoT;
        public bool EhMorto => _morto;

        public string Pose => _pose;
        public float Velocidade => _vel;

        // Prepara os materiais na primeira vez; false enquanto o shader nao existe.
        public static bool Pronto
        {
            // Setup runs only while _matCor is null, and returns false until the vertex-colour
            // shader is found so callers can retry. The opaque material sits in queue 2000 and the
            // ghost copy in queue 3000; Atualizar switches to the ghost copy below opacity 0.98.
            // Outline and target materials exist only when Unlit/Color is found, otherwise Peca
            // builds no outlines. MoldeTripulante.Preparar runs once, after the materials.
            get
            {
                if (_matCor == null)
                {
                    Shader sh = Materiais.Achar(new[] { "ProBuilder/UnlitVertexColor" });
                    if (sh == null)
                    {
                        return false;
                    }
                    _matCor = new Material(sh) { name = "JalveTro_Trip", hideFlags = HideFlags.HideAndDontSave, renderQueue = 2000 };
                    _matFantasma = new Material(sh) { name = "JalveTro_TripFantasma", hideFlags = HideFlags.HideAndDontSave, renderQueue = 3000 };
                    Shader shCont = Materiais.Achar(new[] { "Unlit/Color" });
                    if (shCont != null)
                    {
                        _matContorno = new Material(shCont) { name = "JalveTro_TripContorno", hideFlags = HideFlags.HideAndDontSave };
                        _matContorno.color = new Color(0.03f, 0.03f, 0.04f);
                        _matAlvo = new Material(shCont) { name = "JalveTro_TripAlvo", hideFlags = HideFlags.HideAndDontSave };
                        _matAlvo.color = new Color(1f, 0.1f, 0.1f);
                    }
                    MoldeTripulante.Preparar();
                }
                return _matCor != null;
            }
        }

        // ---------------------------------------------------------------- locais
        public string Duto { get; private set; } = "";

        // ---------------------------------------------------------------- morte
        private float _morteT = -1f;
        /// <summary>
        /// Flight direction in world x/z. ComecarMorte always overwrites it before the death plays.
        /// </summary>
        private Vector3 _fuga = Vector3.forward;
        /// <summary>
        /// A sentinel that no read colour matches, forcing the first repaint of the top piece.
        /// </summary>
        private Color _cimaCor = new Color(-1f, 0f, 0f);

        // ---------------------------------------------------------------- partes

        private readonly Transform[] _coxa = new Transform[2];
        /// <summary>
        /// One knee transform per leg, with index 0 on the left and 1 on the right, matching _coxa.
        /// </summary>
        private readonly Transform[] _joelho = new Transform[2];
        /// <summary>
        /// Every colour renderer of the body. The material swap in Atualizar walks them all.
        /// </summary>
        private readonly List<MeshRenderer> _rCor = new List<MeshRenderer>();
        /// <summary>
        /// Outline renderers. They are enabled only at full opacity and switch to the target
        /// material when the player has a target outline.
        /// </summary>
        private readonly List<MeshRenderer> _rCont = new List<MeshRenderer>();
        /// <summary>
        /// −1 never matches a real opacity, so the first frame with colours always calls Pintar.
        /// </summary>
        private float _alfa = -1f;
        /// <summary>
        /// Current facing in degrees. It eases toward _yawAlvo at a capped rate or exponentially
        /// when the look comes from the network.
        /// </summary>
        private float _yaw = 180f;
        private float _yawAlvo = 180f;

        // ---------------------------------------------------------------- animacao

        private string _pose = "parado";
        /// <summary>
        /// Set by AplicarPose to the applied pose name and cleared by SemPose.
        /// </summary>
        public string PoseDaRoleta = "";  // a pose ligada no corpo (dancar, escalar...), ou "".

        // ---------------------------------------------------------------- efeitos
        // Se o olhar do corpo vem da rede, em vez da propria velocidade.
        public bool OlharDaRede;

        private nint _efPtr;
        private RoleEffectAnimation _efRa;
        private string _efTipo;
        /// <summary>
        /// Elapsed effect time. The visibility switch and EfeitoNoCorpo read it.
        /// </summary>
        private float _efT;
        private float _efDur;
        /// <summary>
        /// Effect time at which the next burst of lightning may fire for "carga", spacing the
        /// bursts 0.03 s apart.
        /// </summary>
        private float _efProxPuf;
        /// <summary>
        /// How many one-shot bursts of the current effect have fired. Metamorfo uses 1 for the
        /// shrink puff and 2 for the emerge burst.
        /// </summary>
        private int _efPufs;
        /// <summary>
        /// The colours captured on the first metamorfo frame. The cocoon and the early puffs keep
        /// them even after the body recolours.
        /// </summary>
        private Color[] _efCoresIni;
        private Casulo _casulo;

        // ---------------------------------------------------------------- recursos
        private static Material _matCor;
        private static Material _matFantasma;
        private static Material _matContorno;
        private static Material _matAlvo;
        /// <summary>
        /// One property block reused by every LerCores call instead of allocating one per read.
        /// </summary>
        private static MaterialPropertyBlock _mpb;
        private static readonly int IdCorpo = Shader.PropertyToID("_BodyColor");
        private static readonly int IdTras = Shader.PropertyToID("_BackColor");
        private static readonly int IdVisor = Shader.PropertyToID("_VisorColor");
        private static readonly int IdContorno = Shader.PropertyToID("_Outline");
        private static readonly int IdCorContorno = Shader.PropertyToID("_OutlineColor");

        /// <summary>Os tripulantes que existem, pelo PlayerId do jogador dono.</summary>
        public static readonly Dictionary<byte, Tripulante3D> DoJogador = new Dictionary<byte, Tripulante3D>();
        /// <summary>
        /// Incremented per constructed body to derive _semente.
        /// </summary>
        private static int _contaSemente;
        /// <summary>
        /// Makes the clothing warning log once per process, not once per body.
        /// </summary>
        private static bool _avisouRoupa;
        /// <summary>
        /// Created on the first frame that has a player and attached to the torso.
        /// </summary>
        private Visor3D _visor;

        /// <summary>Se a ultima pose mexeu na rotacao do quadril, para ter o que
        /// desfazer ao sair da pose.</summary>
        private bool _quadRodado;

        /// <summary>
        /// Lower-cased, trimmed pose name from DefinirPose. It is null when none is set, and it is
        /// only used when there is no PlayerControl.
        /// </summary>
        private string _poseExterna;
        private float _poseExternaT;

        /// <summary>O que o jogador esta fazendo no duto. Pelo Animations dele, e pela
        /// animacao que esta tocando no Animator.</summary>
        internal static bool LerDuto(PlayerControl pc, out bool entra, out float f)
        {
            // Returns true while a vent animation is playing. entra is true for entering, and f is
            // the animation's normalised progress from 0 to 1. A TesteDuto entry takes precedence
            // over the real animation.
            entra = false;
            f = 0f;
            if (pc == null)
            {
                return false;
            }
            try
            {
                if (TesteDuto.TryGetValue(pc.PlayerId, out var ti))
                {
                    entra = ti.entra;
                    f = ti.f;
                    return true;
                }
            }
            catch
            {
            }
            try
            {
                // Every missing link in physics → animations → animator ends the read as "not in a
                // vent".
                PlayerAnimations an = pc.MyPhysics != null ? pc.MyPhysics.Animations : null;
                if (an == null)
                {
                    return false;
                }
                global::PowerTools.SpriteAnim sa = an.Animator;
                if (sa == null)
                {
                    return false;
                }
                // While the enter animation plays, the progress is the animator's normalised time.
                if (an.IsPlayingEnterVentAnimation())
                {
                    entra = true;
                    f = Mathf.Clamp01(sa.NormalizedTime);
                    return true;
                }
                PlayerAnimationGroup grupo = an.group;
                AnimationClip ca = sa.Clip;
                // The exit clip is recognised by comparing native pointers with the group's
                // ExitVentAnim, not by comparing wrapper objects.
                if (grupo != null && ca != null && grupo.ExitVentAnim != null
                    && ca.Pointer == grupo.ExitVentAnim.Pointer && sa.Playing)
                {
                    f = Mathf.Clamp01(sa.NormalizedTime);
                    // Exit counts as finished from 99.5% on, so the body is released before the
                    // clip's last frame.
                    return f < 0.995f;
                }
            }
            catch
            {
            }
            return false;
        }

        // O corpo no duto, pelo progresso da animacao REAL do jogador: em pe, logo
        // depois baixado, afundando no chao, e (saindo) subindo de volta.
        private float DutoNoCorpo(bool entra, float f, ref Vector3 escala)
        {
            // The three values shape the body. dy is a height offset for the root, encolhe folds
            // the legs from 0 to 1, and tomba tips the hip forward in degrees.
            float dy = 0f;
            float encolhe = 0f;
            float tomba = 0f;
            if (entra)
            {
                if (f < 0.22f)
                {
                    // em pe, so encolhendo
                    float u = Mathf.Sin(f / 0.22f * Mathf.PI * 0.5f);
                    encolhe = u;
                    escala = new Vector3(1f + 0.1f * u, 1f - 0.16f * u, 1f + 0.1f * u);
                }
                else if (f < 0.45f)
                {
                    // se baixando e perdendo o prumo: o quadril desce, o corpo reclina
                    float u = (f - 0.22f) / 0.23f;
                    // Example at f = 0.30: u ≈ 0.348, so dy ≈ 0.28·sin(0.547) ≈ 0.146, encolhe ≈
                    // 0.861 and tomba ≈ 8.7°.
                    dy = 0.28f * Mathf.Sin(u * Mathf.PI * 0.5f);
                    encolhe = Mathf.Lerp(1f, 0.6f, u);
                    escala = new Vector3(0.92f, 1.12f, 0.92f);
                    tomba = 25f * u;
                }
                else
                {
                    // mergulha na tampa: afunda e tomba mais.
                    float u = (f - 0.45f) / 0.55f;
                    // At f = 1 this reaches 0.28 − 1.32 = −1.04. The exit starts from that same
                    // −1.04, so entering and leaving meet at one depth.
                    dy = 0.28f - 1.32f * u * u;
                    encolhe = 0.6f;
                    escala = Vector3.Lerp(new Vector3(0.92f, 1.12f, 0.92f),
                        new Vector3(0.78f, 1.05f, 0.78f), u);
                    tomba = 25f + 55f * u;
                }
            }
            else
            {
                if (f < 0.5f)
                {
                    // emerge da tampa
                    float u = f / 0.5f;
                    // Rises from −1.04 at f = 0 to −1.04 + 1.34 = 0.30 at f = 0.5, which is where
                    // the next phase begins.
                    dy = -1.04f + 1.34f * (1f - (1f - u) * (1f - u));
                    encolhe = 0.7f;
                    escala = new Vector3(0.9f, 1.14f, 0.9f);
                }
                else if (f < 0.78f)
                {
                    // se endireitando conforme sai
                    float u = (f - 0.5f) / 0.28f;
                    // Falls from 0.3 to 0 by f = 0.78. From there the settling phase only squashes
                    // the body.
                    dy = 0.3f * (1f - u * u);
                    encolhe = Mathf.Lerp(0.7f, 0.1f, u);
                    escala = Vector3.Lerp(new Vector3(0.9f, 1.14f, 0.9f), Vector3.one, u);
                }
                else
                {
                    // o assentar no chao ao final da saida
                    float u = Mathf.Sin((f - 0.78f) / 0.22f * Mathf.PI);
                    encolhe = 0.8f * u;
                    escala = new Vector3(1f + 0.12f * u, 1f - 0.18f * u, 1f + 0.12f * u);
                }
            }
            // pernas dobradas conforme o corpo encolhe
            float q0 = -58f * encolhe;
            float j0 = 104f * encolhe;
            float baixo = Pernas(q0, j0, q0, j0);
            _quadT.localPosition = new Vector3(0f, baixo, 0f);
            // The hip tilt replaces any pose rotation. The flag lets SemPose undo it later.
            _quadT.localRotation = Quaternion.Euler(tomba, 0f, 0f);
            _quadRodado = tomba != 0f;
            // A readable state such as "entra 0.30" for diagnostics. Atualizar also checks it is
            // non-empty to detect the frame after leaving a vent.
            Duto = (entra ? "entra " : "sai ") + f.ToString("0.00", CultureInfo.InvariantCulture);
            _pose = "duto";
            return dy;
        }

        // ---------------------------------------------------------------- teste

        /// <summary>Para teste: o duto forcado por jogador (entrando ou saindo, e o
        /// progresso).</summary>
        public static readonly Dictionary<byte, (bool entra, float f)> TesteDuto =
            new Dictionary<byte, (bool entra, float f)>();
        public static float TesteMorteT = -1f;

        // ---------------------------------------------------------------- cores

        public static bool LerCores(Renderer r, out Color corpo, out Color tras, out Color visor, out bool alvo, out Color corAlvo)
        {
            // Reads the player's body, back and visor colours from the sprite's material.
            // Per-renderer property-block colours override them when any of their channels is
            // above zero. It also reads whether a target outline is on (_Outline above 0.5) and
            // its colour. It returns false and leaves defaults when the renderer or the _BodyColor
            // property is missing, or when any call throws.
            corpo = default;
            tras = default;
            visor = default;
            corAlvo = default;
            alvo = false;
            if (r == null)
            {
                return false;
            }
            try
            {
                Material mat = r.sharedMaterial;
                if (mat == null || !mat.HasProperty(IdCorpo))
                {
                    return false;
                }
                corpo = mat.GetColor(IdCorpo);
                tras = mat.GetColor(IdTras);
                // The visor falls back to a fixed light blue when the material has no visor
                // colour.
                visor = mat.HasProperty(IdVisor) ? mat.GetColor(IdVisor) : new Color(0.58f, 0.79f, 0.86f);
                if (Compat12.TemBloco(r))
                {
                    if (_mpb == null)
                    {
                        _mpb = new MaterialPropertyBlock();
                    }
                    r.GetPropertyBlock(_mpb);
                    Compat12.CorDoBloco(_mpb, IdCorpo, out Color bc);
                    if (bc.a > 0f || bc.r + bc.g + bc.b > 0f)
                    {
                        corpo = bc;
                    }
                    Compat12.CorDoBloco(_mpb, IdTras, out Color bt);
                    if (bt.a > 0f || bt.r + bt.g + bt.b > 0f)
                    {
                        tras = bt;
                    }
                    Compat12.CorDoBloco(_mpb, IdVisor, out Color bv);
                    if (bv.a > 0f || bv.r + bv.g + bv.b > 0f)
                    {
                        visor = bv;
                    }
                }
                if (mat.HasProperty(IdContorno) && mat.GetFloat(IdContorno) > 0.5f)
                {
                    alvo = true;
                    corAlvo = mat.HasProperty(IdCorContorno) ? mat.GetColor(IdCorContorno) : Color.red;
                }
                // Alpha is forced to 1 so opacity is carried only by the separate op value from
                // the sprite.
                corpo.a = tras.a = visor.a = 1f;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes vertex colours into this body's mesh copies through MoldeTripulante.Cores. A dead
        /// body paints only its single mesh.
        /// </summary>
        private void Pintar(Color cc, Color cs, Color cv, float alfa)
        {
            if (_morto)
            {
                _mCorpo.colors32 = MoldeTripulante.Cores(MoldeTripulante.ParteMorto, MoldeTripulante.LuzMorto,
                    MoldeTripulante.BrilhoMorto, cc, cs, cv, alfa);
                return;
            }
            bool transparente = alfa < 0.98f;
            _mCorpo.colors32 = MoldeTripulante.Cores(MoldeTripulante.ParteCorpo, MoldeTripulante.LuzCorpo,
                transparente ? null : MoldeTripulante.BrilhoCorpo, cc, cs, cv, alfa);
            _mCoxa.colors32 = MoldeTripulante.Cores(MoldeTripulante.ParteCoxa, MoldeTripulante.LuzCoxa,
                MoldeTripulante.BrilhoCoxa, cc, cs, cv, alfa);
            _mCanela.colors32 = MoldeTripulante.Cores(MoldeTripulante.ParteCanela, MoldeTripulante.LuzCanela,
                MoldeTripulante.BrilhoCanela, cc, cs, cv, alfa);
        }

        // ---------------------------------------------------------------- corpo

        public void Atualizar(Vector2 chao, SpriteRenderer corpoJogo, bool permitido, bool fantasma, bool viradoEsquerda, float dt, CosmeticsLayer cos = null, PlayerControl pc = null)
        {
            // Each living body with a player re-registers itself under the player's id every
            // frame, replacing any earlier entry for that id. Dead bodies are never registered.
            try
            {
                if (pc != null && !_morto)
                {
                    DoJogador[pc.PlayerId] = this;
                }
            }
            catch
            {
            }
            // o estado visivel do jogador
            bool vis = permitido;
            // Opacity comes from the sprite's alpha. The body counts as visible only if the sprite
            // is enabled, active in the hierarchy and above 0.02 alpha.
            float op = 1f;
            try
            {
                if (corpoJogo != null)
                {
                    vis = vis && corpoJogo.enabled && corpoJogo.gameObject.activeInHierarchy
                        && corpoJogo.color.a > 0.02f;
                    op = corpoJogo.color.a;
                }
            }
            catch
            {
            }
            if (fantasma)
            {
                // Ghosts are capped at half opacity, which always selects the ghost material and
                // hides outlines.
                op = Math.Min(op, 0.5f);
            }

            // efeitos de jogo: o corpo some e reaparece com a animacao do efeito, e
            // ajusta a escala enquanto dura.
            float progFx = 0f;
            bool efeito = !_morto && !fantasma && LerEfeito(pc, dt);
            if (efeito)
            {
                // Progress is effect time over its duration, with the duration clamped to at least
                // 0.1 s. A positive normalised time from the effect's own animator replaces it.
                progFx = Mathf.Clamp01(_efT / Mathf.Max(0.1f, _efDur));
                try
                {
                    if (_efRa != null && _efRa.Animator != null)
                    {
                        float pAnim = _efRa.Animator.NormalizedTime;
                        if (pAnim > 0f)
                        {
                            progFx = Mathf.Clamp01(pAnim);
                        }
                    }
                }
                catch
                {
                }
                bool visFx;
                switch (_efTipo)
                {
                    // Vanish shows the body only for its first 0.22 s; appear shows it only after
                    // 12% progress. While the body is shown, op is forced to 1 so the effect's
                    // sprite fading does not turn it into a ghost.
                    case "sumico":
                        visFx = _efT < 0.22f;
                        break;
                    case "aparece":
                        visFx = progFx > 0.12f;
                        break;
                    default:
                        visFx = true;
                        break;
                }
                vis = permitido && visFx;
                if (visFx)
                {
                    op = 1f;
                }
            }
            if (!efeito)
            {
                // With no effect running, any cocoon from an earlier shapeshift is hidden.
                Ovo(false, default, default, default);
            }

            if (!vis)
            {
                // Hiding also clears the previous position, so the first visible frame does not
                // count the gap as speed.
                Esconder();
                return;
            }
            if (!_go.activeSelf)
            {
                _go.SetActive(true);
            }
            Visivel = true;

            if (LerCores(corpoJogo, out Color cc, out Color cs, out Color cv, out bool alvo, out Color corAlvo))
            {
                // Repaints only when a colour differs or opacity has moved by more than 0.01.
                bool mudou = cc != _corC || cs != _corS || cv != _corV || Math.Abs(op - _alfa) > 0.01f;
                if (mudou)
                {
                    _corC = cc;
                    _corS = cs;
                    _corV = cv;
                    _alfa = op;
                    Pintar(cc, cs, cv, op);
                }
                // com o contorno de alvo ligado no jogador, o contorno toma a cor dele.
                Material mc = alvo && _matAlvo != null ? _matAlvo : _matContorno;
                if (alvo && _matAlvo != null)
                {
                    _matAlvo.color = corAlvo;
                }
                if (_rCont.Count > 0 && _rCont[0].sharedMaterial != mc)
                {
                    foreach (MeshRenderer r in _rCont)
                    {
                        r.sharedMaterial = mc;
                    }
                }
            }
            // The same 0.98 threshold picks the ghost material and turns the outlines off.
            Material m = op < 0.98f ? _matFantasma : _matCor;
            if (_rCor[0].sharedMaterial != m)
            {
                foreach (MeshRenderer r in _rCor)
                {
                    r.sharedMaterial = m;
                }
            }
            bool contorno = op >= 0.98f;
            if (_rCont.Count > 0 && _rCont[0].enabled != contorno)
            {
                foreach (MeshRenderer r in _rCont)
                {
                    r.enabled = contorno;
                }
            }
            bool duto = false;
            bool dutoEntra = false;
            float dutoF = 0f;
            // Vents are read only for a living, non-ghost body of a real player that is not in a
            // role effect.
            if (!_morto && !fantasma && !efeito && pc != null)
            {
                duto = LerDuto(pc, out dutoEntra, out dutoF);
            }
            if (duto)
            {
                // no duto, o chao vem da posicao do no do jogador.
                try
                {
                    // In a vent the ground height comes from the player's transform minus a fixed
                    // 0.36.
                    chao.y = pc.transform.position.y - 0.36f;
                }
                catch
                {
                }
                // o corpo esta parado no duto: nao conta a posicao como velocidade.
                _temUlt = false;
                _vel = 0f;
            }
            else if (Duto.Length > 0)
            {
                // On the first frame out of a vent, clearing Duto and the previous position keeps
                // the exit jump from being read as motion.
                Duto = "";
                _temUlt = false;
            }
            if (!duto)
            {
                // Speed is distance over dt, smoothed by a factor of dt·10 capped at 1. For
                // example, 0.05 units in 0.016 s gives v = 3.125, and at 60 fps _vel moves 16% of
                // the way toward it per frame.
                if (_temUlt && dt > 0.0001f)
                {
                    Vector2 delta = chao - _ult;
                    float v = delta.magnitude / dt;
                    if (v > 20f)
                    {
                        v = 0f;            // teleporte, respawn: nao e deslocamento
                    }
                    _vel += (v - _vel) * Math.Clamp(dt * 10f, 0f, 1f);
                    // The facing target follows the motion only above 0.25 units per second.
                    // Atan2(x, y) measures from the game's +y axis, so moving along +x faces 90°.
                    if (v > 0.25f && v < 20f)
                    {
                        _yawAlvo = MathF.Atan2(delta.x, delta.y) * Mathf.Rad2Deg;
                    }
                }
                else
                {
                    // With no valid previous position, the body faces ±90° from the sprite's flip.
                    _yawAlvo = viradoEsquerda ? -90f : 90f;
                }
            }
            _ult = chao;
            _temUlt = !duto;

            // O olhar vindo da rede manda na rotacao; sem ele, o corpo vira para onde anda.
            float olharCabeca = 0f;
            // The network look eases exponentially at rate 16. Without it, the yaw turns toward
            // the motion at up to 720° per second.
            OlharDaRede = pc != null && !_morto
                && GarrasDosOutros.Olhar(pc.PlayerId, out olharCabeca);
            if (OlharDaRede)
            {
                _yawAlvo = olharCabeca;
                _yaw = Compat12.LerpAngle(_yaw, _yawAlvo, 1f - Mathf.Exp(-dt * 16f));
            }
            else
            {
                _yaw = Compat12.MoveTowardsAngle(_yaw, _yawAlvo, dt * 720f);
            }

            if (_morto)
            {
                _pose = "morto";
            }
            else
            {
                // Animar first sets the walk legs, hip height and torso sway. A pose chosen below
                // overwrites what it needs.
                Animar(fantasma, dt);
            }

            // The pose is chosen by priority. Dead or ghost bodies get no pose, and a charge
            // effect shakes the body. Otherwise a roulette pose wins, then a crouch or slide
            // posture from GarrasDosOutros, and last the external pose, which only bodies without
            // a player use.
            float yawPose;
            if (_morto || fantasma)
            {
                yawPose = SemPose();
            }
            else if (efeito && _efTipo == "carga")
            {
                yawPose = AplicarPose("tremer", _efT);
            }
            else if (pc != null)
            {
                if (PosesDaRoleta.De(pc.PlayerId, out string p, out float t))
                {
                    yawPose = AplicarPose(p, t);
                }
                else if (GarrasDosOutros.Postura(pc.PlayerId, out _, out bool desliza))
                {
                    // a postura do jogador, lida das garras dele.
                    yawPose = AplicarPose(desliza ? "deslizar" : "agachado", 0f);
                }
                else
                {
                    yawPose = SemPose();
                }
            }
            else if (_poseExterna != null)
            {
                // o tripulante sem jogador por tras: a pose pedida de fora.
                yawPose = AplicarPose(_poseExterna, _poseExternaT);
            }
            else
            {
                yawPose = SemPose();
            }

            Vector3 escala = Vector3.one;
            // Vent motion runs after the pose, so its leg fold and hip tilt win. Its dy is added
            // to the extra height from GarrasDosOutros.
            float dy = duto ? DutoNoCorpo(dutoEntra, dutoF, ref escala) : 0f;
            _t.position = Espaco.P(chao, (pc != null ? GarrasDosOutros.Altura(pc.PlayerId) : 0f) + dy);
            if (efeito)
            {
                yawPose += EfeitoNoCorpo(progFx, ref escala);
            }
            Quaternion extra = Quaternion.identity;
            if (_morto)
            {
                // Death runs last. Its extra tilt multiplies on the left, so it turns about the
                // world-space side axis rather than the body's turned frame.
                MorteQuadro(dt, ref escala, ref extra);
            }
            _t.rotation = extra * Quaternion.Euler(0f, _yaw + yawPose, 0f);
            // The scale is written only when it changes, so a normal frame leaves the transform
            // untouched.
            if (_t.localScale != escala)
            {
                _t.localScale = escala;
            }

            if (_roupa != null && pc != null)
            {
                // A roupa que o jogador mostra agora (CurrentOutfit), ou a padrao dele.
                string skinId = "";
                string hatId = "";
                int cor = 0;
                try
                {
                    // The outfit shown now. If reading it throws, the player's default outfit is
                    // used, and if that throws too the ids stay empty and the colour stays 0.
                    NetworkedPlayerInfo.PlayerOutfit f = pc.CurrentOutfit;
                    skinId = f.SkinId;
                    hatId = f.HatId;
                    cor = f.ColorId;
                }
                catch
                {
                    try
                    {
                        NetworkedPlayerInfo.PlayerOutfit f = pc.Data.DefaultOutfit;
                        skinId = f.SkinId;
                        hatId = f.HatId;
                        cor = f.ColorId;
                    }
                    catch
                    {
                    }
                }
                try
                {
                    // Ghosts lose their skin id but keep the hat. Any clothing error is logged
                    // once for all bodies and does not stop the frame.
                    _roupa.Atualizar(fantasma ? "" : skinId, hatId, cor, true);
                }
                catch (Exception e)
                {
                    if (!_avisouRoupa)
                    {
                        _avisouRoupa = true;
                        Plugin.Registro.LogWarning("[fp] roupa 3D: " + e.Message);
                    }
                }
            }
            // o visor do jogador, preso no corpo do tripulante.
            if (pc != null)
            {
                if (_visor == null)
                {
                    _visor = new Visor3D(_corpoT);
                }
                // The visor is hidden for ghosts and dead bodies through the flag passed here.
                _visor.Atualizar(pc, fantasma || _morto);
            }
        }

        // O passo: andar e correr pela velocidade, ou flutuar quando fantasma.
        private void Animar(bool flutua, float dt)
        {
            // Both blends ease toward their targets by dt·8 per frame. Walking ramps in between
            // speeds 0.12 and 1.22 and running between 3 and 3.8. For example, at speed 2 the
            // targets are 1 and 0.
            float k = Math.Clamp(dt * 8f, 0f, 1f);
            float alvoAndar = flutua ? 0f : Math.Clamp((_vel - 0.12f) / 1.1f, 0f, 1f);
            float alvoCorrida = flutua ? 0f : Math.Clamp((_vel - 3f) / 0.8f, 0f, 1f);
            _andar += (alvoAndar - _andar) * k;
            _corrida += (alvoCorrida - _corrida) * k;
            if (_andar > 0.02f)
            {
                // The phase advances only while walking, at 4 + 5·speed radians per second. At
                // speed 2 that is 14 rad/s, about 2.2 steps per leg each second.
                _fase += dt * (4f + _vel * 5f);
            }
            if (_fase > 1000f)
            {
                _fase -= 999.0265f;    // um multiplo de 2 pi: o passo nao salta
            }
            float anda = _andar;
            float corre = _corrida;
            float agora = Time.unscaledTime;
            // Ghosts hide both legs. The check flips visibility only on the frames where the state
            // changes.
            if (_coxa[0].gameObject.activeSelf == flutua)
            {
                _coxa[0].gameObject.SetActive(!flutua);
                _coxa[1].gameObject.SetActive(!flutua);
            }
            float baixo;
            if (!flutua)
            {
                // Steps widen with running. Thigh swing goes from 26° to 46° and the peak knee
                // bend from 40° to 78°, both scaled by the walk weight. A standing leg keeps a 4°
                // rest bend.
                float passoCoxa = (26f + 20f * corre) * anda;
                float passoJoelho = (40f + 38f * corre) * anda;
                float repouso = 4f * (1f - anda);
                float menor = float.MaxValue;
                for (int lado = 0; lado < 2; lado++)
                {
                    float fase = _fase + lado * Mathf.PI;
                    float s = MathF.Sin(fase);
                    float c = MathF.Cos(fase);
                    float q = -passoCoxa * s;
                    float frente = Math.Max(0f, c);
                    float volta = Math.Max(0f, -c) * Math.Max(0f, -s);
                    // The knee bends as the leg swings forward (positive cosine, squared). While
                    // running it also kicks back during the quarter where both sine and cosine are
                    // negative.
                    float j = repouso + passoJoelho * frente * frente + 22f * corre * anda * volta;
                    _coxa[lado].localRotation = Quaternion.Euler(q, 0f, 0f);
                    _joelho[lado].localRotation = Quaternion.Euler(j, 0f, 0f);
                    float qr = q * Mathf.Deg2Rad;
                    float jr = j * Mathf.Deg2Rad;
                    // The foot's height under the hip pivot, taking the lower of the two legs.
                    // Negating it lowers the hip so that foot touches the ground.
                    menor = Math.Min(menor, 0.213f - 0.085f * MathF.Cos(qr) - 0.128f * MathF.Cos(qr + jr));
                }
                baixo = -menor;
                // Running adds a bounce at twice the step rate, up to 0.045.
                baixo += corre * anda * 0.045f * Math.Max(0f, MathF.Sin(2f * _fase));
            }
            else
            {
                // A floating ghost bobs the hip around 0.12 by ±0.04, offset by the seed.
                baixo = 0.12f + MathF.Sin(agora * 2.2f + _semente) * 0.04f;
            }
            _quadT.localPosition = new Vector3(0f, baixo, 0f);
            float balanco = MathF.Sin(_fase);
            float inclina = anda * (4f + 7f * corre);
            // Roll follows the step while walking and blends into a slow idle sway as the walk
            // weight falls.
            float rola = anda * (3f - 1.2f * corre) * balanco + (1f - anda) * 1.2f * MathF.Sin(agora * 0.9f + _semente);
            float torce = anda * (3f + 2f * corre) * balanco;
            _corpoT.localRotation = Quaternion.Euler(inclina, torce, rola);
            float respira = flutua ? 0f : (1f - anda) * 0.013f * MathF.Sin(agora * 2.4f + _semente);
            _corpoT.localScale = new Vector3(1f - respira * 0.5f, 1f + respira, 1f - respira * 0.5f);
            _corpoT.localPosition = Vector3.zero;
            // The pose label uses 0.5 on running and 0.3 on walking as thresholds. Diag and Pose
            // expose it.
            _pose = flutua ? "fantasma" : corre > 0.5f ? "correr" : anda > 0.3f ? "andar" : "parado";
        }

        /// <summary>
        /// Clears any pose. The hip rotation is reset only when a pose set it, which leaves the hip
        /// height from Animar alone. It returns no extra yaw.
        /// </summary>
        private float SemPose()
        {
            if (_quadRodado)
            {
                _quadT.localRotation = Quaternion.identity;
                _quadRodado = false;
            }
            PoseDaRoleta = "";
            return 0f;
        }


        /// <summary>
        /// Sets both legs and returns the hip height that keeps the lowest foot on the ground. With
        /// the hip joint 0.213 above the pivot, a 0.085 thigh and a 0.128 shin, straight legs give
        /// a foot at 0 and a hip at 0. Angles of −58° and 104° give a foot at about 0.079 and a hip
        /// at about −0.079.
        /// </summary>
        private float Pernas(float q0, float j0, float q1, float j1)
        {
            float baixo = float.MaxValue;
            for (int lado = 0; lado < 2; lado++)
            {
                float q = lado == 0 ? q0 : q1;
                float j = lado == 0 ? j0 : j1;
                _coxa[lado].localRotation = Quaternion.Euler(q, 0f, 0f);
                _joelho[lado].localRotation = Quaternion.Euler(j, 0f, 0f);
                float qr = q * Mathf.Deg2Rad;
                float jr = j * Mathf.Deg2Rad;
                baixo = Math.Min(baixo, 0.213f - 0.085f * MathF.Cos(qr) - 0.128f * MathF.Cos(qr + jr));
            }
            return -baixo;    // o quadril desce o que a perna encolhe: o pe fica no chao
        }
        /// <summary>
        /// Replaces the torso rotation set by Animar, so poses that call it drop the walk sway.
        /// </summary>
        private void PorCorpo(float inclina, float torce, float rola) =>
            _corpoT.localRotation = Quaternion.Euler(inclina, torce, rola);

        // Pose pedida de fora: a dos tripulantes sem jogador por tras.
        public void DefinirPose(string pose, float t)
        {
            // Null or empty clears the request. Other names are trimmed and lower-cased so they
            // match AplicarPose's cases.
            _poseExterna = string.IsNullOrEmpty(pose) ? null : pose.Trim().ToLowerInvariant();
            _poseExternaT = t;
        }

        // Aplica uma pose pelo nome; devolve o giro extra do corpo em graus.
        private float AplicarPose(string pose, float t)
        {
            // Each case starts from the hip height Animar set, and most replace it with the result
            // of Pernas. Unknown names fall through to SemPose. Afterwards the hip gets the
            // offsets and rotation and is marked rotated, even when the rotation is identity. The
            // returned yaw is added to the body's turn.
            float altura = _quadT.localPosition.y;
            float dx = 0f;
            float dz = 0f;
            float giro = 0f;
            Quaternion rotQuad = Quaternion.identity;
            float agora = Time.unscaledTime + _semente;
            switch (pose)
            {
                case "agachar":
                    altura = Pernas(-64f, 122f, -64f, 122f);
                    PorCorpo(16f, 0f, 0f);
                    break;
                case "agachado":
                {
                    float passo = MathF.Sin(_fase) * _andar;
                    // The crouched walk keeps the legs at about −64°/118° and swings them in
                    // opposite directions with the walk phase and weight.
                    altura = Pernas(-64f - 18f * passo, 118f - 16f * passo, -64f + 18f * passo, 118f + 16f * passo);
                    PorCorpo(16f + 4f * _andar, 0f, 2.5f * passo);
                    break;
                }
                case "rastejar":
                {
                    float s = MathF.Sin(t * 6f);
                    Pernas(10f + 16f * s, 22f, 10f - 16f * s, 22f);
                    // Crawling tips the hip 80° forward and sets it at a fixed 0.17 height.
                    rotQuad = Quaternion.Euler(80f, 0f, 3f * s);
                    altura = 0.17f;
                    PorCorpo(0f, 5f * s, 0f);
                    break;
                }
                case "cair":
                {
                    // Squaring makes the fall ease in. It tips back to −84° and lowers the hip to
                    // 0.15 over 0.45 s.
                    float u = Mathf.Clamp01(t / 0.45f);
                    u *= u;
                    Pernas(-24f * u, 36f * u, -12f * u, 22f * u);
                    rotQuad = Quaternion.Euler(-84f * u, 0f, 0f);
                    altura = Mathf.Lerp(altura, 0.15f, u);
                    break;
                }
                case "tremer":
                    dx = MathF.Sin(agora * 61f) * 0.02f;
                    dz = MathF.Sin(agora * 47f) * 0.02f;
                    PorCorpo(MathF.Sin(agora * 53f) * 3f, 0f, MathF.Sin(agora * 67f) * 4f);
                    break;
                case "girar":
                    // One and a half turns per second. For example, t = 0.5 gives 270°.
                    giro = t * 540f % 360f;
                    break;
                case "dancar":
                {
                    float s = MathF.Sin(t * 7f);
                    float c = MathF.Cos(t * 7f);
                    altura = Pernas(-22f * Math.Max(0f, s), 40f * Math.Max(0f, s),
                        -22f * Math.Max(0f, -s), 40f * Math.Max(0f, -s)) + 0.03f * Math.Abs(c);
                    PorCorpo(4f, 14f * s, 12f * c);
                    giro = 22f * MathF.Sin(t * 3.5f);
                    break;
                }
                case "escalar":
                case "descer":
                {
                    // Climbing and descending share the leg cycle. A negative frequency runs it
                    // backwards for "descer".
                    float s = MathF.Sin(t * (pose == "escalar" ? 8f : -8f));
                    altura = Pernas(-58f * Math.Max(0f, s), 86f * Math.Max(0f, s),
                        -58f * Math.Max(0f, -s), 86f * Math.Max(0f, -s)) + 0.05f * Math.Abs(s);
                    PorCorpo(-6f, 0f, 5f * s);
                    // de frente para a camera
                    Camera cam = PrimeiraPessoa.Cam;
                    if (cam != null)
                    {
                        // This yaw makes _yaw + giro equal the camera's yaw, so the climber faces
                        // the same way as the camera.
                        giro = Compat12.DeltaAngle(_yaw, cam.transform.eulerAngles.y);
                    }
                    break;
                }
                case "mergulhar":
                {
                    float u = Mathf.Clamp01(t / 0.5f);
                    Pernas(-30f, 12f, -30f, 12f);
                    rotQuad = Quaternion.Euler(72f * u, 0f, 0f);
                    // Diving and appearing use a hip height of −1.1, sinking the body below the
                    // floor.
                    altura = Mathf.Lerp(altura, -1.1f, u * u);
                    break;
                }
                case "pular":
                {
                    float u = Mathf.Clamp01(t / 0.7f);
                    // A jump lasts 0.7 s. The knees bend over the first 20%, the body is airborne
                    // until 85% and lands after that. The arc peaks at 0.55 at u = 0.525, about
                    // 0.37 s in.
                    float dobra = u < 0.2f ? u / 0.2f : u > 0.85f ? (1f - u) / 0.15f : 0f;
                    altura = Pernas(-42f * dobra, 74f * dobra, -42f * dobra, 74f * dobra)
                        + (u > 0.2f && u < 0.85f ? 0.55f * MathF.Sin(Mathf.PI * (u - 0.2f) / 0.65f) : 0f);
                    break;
                }
                case "deslizar":
                    altura = Pernas(-80f, 12f, -34f, 92f) - 0.04f;
                    rotQuad = Quaternion.Euler(-30f, 0f, 0f);
                    PorCorpo(-6f, 0f, 0f);
                    break;
                case "aparecer":
                {
                    float u = Mathf.Clamp01(t / 1f);
                    altura = Mathf.Lerp(-1.1f, altura, 1f - (1f - u) * (1f - u));
                    break;
                }
                default:
                    return SemPose();
            }
            _quadT.localPosition = new Vector3(dx, altura, dz);
            _quadT.localRotation = rotQuad;
            _quadRodado = true;
            PoseDaRoleta = pose;
            _pose = "roleta:" + pose;
            return giro;
        }

        public float YawCorpo => _yaw;

        // Diagnostico do tripulante.
        public string Diag(CosmeticsLayer cos)
            => "visivel=" + Visivel + " pose=" + _pose + " vel=" + _vel.ToString("0.00", CultureInfo.InvariantCulture)
            + " yaw=" + _yaw.ToString("0", CultureInfo.InvariantCulture) + " alvo=" + _yawAlvo.ToString("0", CultureInfo.InvariantCulture)
            + " olharDaRede=" + OlharDaRede + " " + (_roupa != null ? _roupa.Diag() : "(sem roupa)");

        // ---------------------------------------------------------------- efeitos de jogo
        // O efeito de jogo que este tripulante esta acompanhando agora.
        public string Efeito => _efTipo;

        // O tipo do efeito pela animacao de papel, ou null se nao for um que o corpo acompanhe.
        public static string TipoDoEfeito(RoleEffectAnimation ra)
        {
            // Maps a role effect to the names the body follows. The order matters: Shapeshift is
            // checked first, then "appear" in the object name or type, then Charge, then Vanish.
            // Matching is a case-insensitive substring test. A failed read leaves an empty string,
            // which matches nothing.
            if (ra == null)
            {
                return null;
            }
            string tipo = "";
            string nome = "";
            try
            {
                tipo = ra.effectType.ToString();
            }
            catch
            {
            }
            try
            {
                nome = ra.name ?? "";
            }
            catch
            {
            }
            if (tipo.IndexOf("Shapeshift", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "metamorfo";
            }
            if (nome.IndexOf("appear", StringComparison.OrdinalIgnoreCase) >= 0
                || tipo.IndexOf("appear", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "aparece";
            }
            if (tipo.IndexOf("Charge", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "carga";
            }
            if (tipo.IndexOf("Vanish", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "sumico";
            }
            return null;
        }

        // O efeito de jogo no CORPO: escala, respingos e raios pelo progresso do efeito.
        private float EfeitoNoCorpo(float f, ref Vector3 escala)
        {
            // Chest height is 0.42 above the root. The effect colours list the body colour twice
            // and the back colour once.
            Vector3 peito = _t.position + Vector3.up * 0.42f;
            float chaoY = _t.position.y;
            Color[] cs = { new Color(_corC.r, _corC.g, _corC.b, 1f),
                new Color(_corC.r, _corC.g, _corC.b, 1f), new Color(_corS.r, _corS.g, _corS.b, 1f) };
            float rvMorto = 0f;
            Camera cam = PrimeiraPessoa.Cam;
            switch (_efTipo)
            {
                case "metamorfo":
                {
                    // O casulo se fecha sobre o corpo e, no fim, ele sai dele.
                    if (_efCoresIni == null)
                    {
                        // Captures the colours on the first frame of the shapeshift, so the cocoon
                        // and the early puff keep them after the body colours change.
                        _efCoresIni = cs;
                    }
                    Color[] ini = _efCoresIni;
                    if (_casulo == null)
                    {
                        _casulo = new Casulo();
                    }
                    Vector3 olho = cam != null ? cam.transform.position : peito + Vector3.forward;
                    _casulo.Quadro(_go.transform.parent, peito + Vector3.up * 0.03f, _yaw, f, _efT, ini[0], olho);
                    if (f < 0.8f)
                    {
                        // Shrinks from full size at f = 0.05 to almost nothing at f = 0.2. The
                        // scale stays at least 0.001 so the transform never becomes singular.
                        escala = Vector3.one * Mathf.Max(0.001f, 1f - Mathf.SmoothStep(0f, 1f, (f - 0.05f) / 0.15f));
                        if (_efPufs == 0)
                        {
                            _efPufs = 1;
                            Fumaca3D.Respingo(peito, ini, 8, 0.3f, 0.04f, 0.08f, 0.45f, chaoY, 1, false, 0.5f, 0f);
                        }
                    }
                    else
                    {
                        if (_efPufs < 2)
                        {
                            _efPufs = 2;
                            Fumaca3D.Respingo(peito, ini, 12, 0.6f, 0.05f, 0.1f, 0.8f, chaoY, 1, false, 0.5f, 0f);
                            Fumaca3D.Respingo(peito, cs, 18, 0.55f, 0.06f, 0.13f, 0.85f, chaoY, 1, false, 0.5f, 0f);
                            Fumaca3D.Respingo(peito, cs, 10, 0.55f, 0.018f, 0.22f, 0.45f, chaoY, 2, true, 0.5f, 0f);
                        }
                        // Emerging from f = 0.8 to 0.94, the scale grows from 0.55 to 1.12 over
                        // the first three quarters, then settles back to 1.
                        float u = Mathf.Clamp01((f - 0.8f) / 0.14f);
                        float tam = u < 0.75f ? Mathf.Lerp(0.55f, 1.12f, u / 0.75f)
                            : Mathf.Lerp(1.12f, 1f, (u - 0.75f) / 0.25f);
                        escala = Vector3.one * tam;
                    }
                    break;
                }
                case "carga":
                    // raios na direcao da camera, a cada 0.03 s.
                    if (_efT >= _efProxPuf)
                    {
                        // Spaces the bursts of lightning 0.03 s apart in effect time, aimed from
                        // the chest toward the camera.
                        _efProxPuf = _efT + 0.03f;
                        Vector3 eixo = cam != null ? cam.transform.position - peito : Vector3.forward;
                        Fumaca3D.Raios(peito, eixo, cs, 4, 0.32f, 0.34f, 0.06f, 0.36f, 0.45f);
                    }
                    break;
                case "sumico":
                    Vector3 eixoS = cam != null ? cam.transform.position - peito : Vector3.forward;
                    // The first vanish frame fires a floor puff, a chest puff and lightning once.
                    if (_efPufs == 0)
                    {
                        _efPufs = 1;
                        Fumaca3D.Respingo(_t.position + Vector3.up * 0.06f, cs, 24, 0.9f, 0.06f, 0.09f,
                            0.55f, chaoY, 1, true, 0.5f, 0.25f);
                        Fumaca3D.Respingo(peito, cs, 44, 0.9f, 0.06f, 0.12f, 0.9f, chaoY, 1, false, 0.5f, 0f);
                        Fumaca3D.Raios(peito, eixoS, cs, 12, 0.3f, 0.5f, 0.06f, 0.36f, 0.4f);
                    }
                    // 0.2 s de esmaecer
                    float p = Mathf.SmoothStep(0f, 1f, _efT / 0.2f);
                    // Over 0.2 s the body flattens and widens while shrinking. At p = 0.5 the
                    // scale is (1.125, 0.5, 1.125)·0.75 ≈ (0.84, 0.38, 0.84).
                    escala = new Vector3(1f + 0.25f * p, 1f - 1f * p, 1f + 0.25f * p)
                        * Mathf.Max(0.001f, 1f - p * p);
                    escala.y = Mathf.Max(0.001f, escala.y);
                    break;
                case "aparece":
                    if (_efPufs == 0)
                    {
                        _efPufs = 1;
                        Fumaca3D.Respingo(peito, cs, 22, 0.55f, 0.06f, 0.13f, 0.8f, chaoY, 1, false, 0.5f, 0f);
                        Fumaca3D.Respingo(_t.position + Vector3.up * 0.06f, cs, 16, 0.7f, 0.045f, 0.07f,
                            0.5f, chaoY, 1, true, 0.5f, 0f);
                    }
                    // The appear scale eases in from f = 0.1 to 0.55 and overshoots to 1.1 at 80%
                    // before settling to 1.
                    float q = Mathf.SmoothStep(0f, 1f, (f - 0.1f) / 0.45f);
                    float aa = q < 0.8f ? Mathf.Lerp(0.001f, 1.1f, q / 0.8f)
                        : Mathf.Lerp(1.1f, 1f, (q - 0.8f) / 0.2f);
                    escala = Vector3.one * Mathf.Max(0.001f, aa);
                    break;
            }
            return rvMorto;
        }

        // Desliga o casulo quando o efeito acaba.
        private void Ovo(bool liga, Vector3 pos, Vector3 tam, Color cor)
        {
            // Only the "off" request does anything here: it hides the cocoon when there is one.
            if (!liga)
            {
                _casulo?.Esconder();
            }
        }

        /// <summary>
        /// Hides the body, clothing, visor, cocoon and death piece but keeps them for reuse. The
        /// previous position is cleared so reappearing is not counted as motion.
        /// </summary>
        public void Esconder()
        {
            _roupa?.Esconder();
            _visor?.Esconder();
            Ovo(false, default, default, default);
            MorteEsconder();
            if (_go != null && _go.activeSelf)
            {
                _go.SetActive(false);
            }
            Visivel = false;
            _temUlt = false;
        }

        public void Destruir()
        {
            // Matching keys are collected first because the dictionary cannot be changed while it
            // is being enumerated. This removes every id that still points at this body.
            var remover = new List<byte>();
            foreach (var kv in DoJogador)
            {
                if (ReferenceEquals(kv.Value, this))
                {
                    remover.Add(kv.Key);
                }
            }
            foreach (byte k in remover)
            {
                DoJogador.Remove(k);
            }
            _roupa?.Destruir();
            _visor?.Destruir();
            _casulo?.Destruir();
            MorteDestruir();
            // Releases the per-instance mesh copies made in the constructor along with the root
            // object. Children such as the hip, legs and outlines go with the root.
            Espaco.Destruir(_mCorpo);
            Espaco.Destruir(_mCoxa);
            Espaco.Destruir(_mCanela);
            Espaco.Destruir(_go);
        }
    }
}
