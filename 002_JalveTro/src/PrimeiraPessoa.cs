/*
 * Runs a first-person 3D view on top of the 2D game map. `Update` polls the on/off key and the
 * hands key. `Quadro` advances one frame: it averages FPS, updates the world, and sets up optional
 * MSAA smoothing. It then takes yaw and pitch from input or a replay, works out a head-bobbed eye
 * position that is kept off walls, and places the camera. Last it drives hands, light, fog and
 * every 3D overlay. `Desligar` hides and releases all of those subsystems and restores the main
 * camera's culling mask. `Yaw`, `Pitch`, `RaioLuz` and `LuzPos` are static state written during a
 * frame and read by other code through this class.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace JalveTro
{
    internal static partial class PrimeiraPessoa
    {
        /// <summary>
        /// Base eye height above the foot point. `Quadro` adds bob, jump, body and crouch terms to
        /// it.
        /// </summary>
        public const float AlturaOlho = 0.52f;
        /// <summary>
        /// Wall count below which `Mapa2D` reports the map as 2D. The lobby uses 12 instead.
        /// </summary>
        public const int ParedesMinimas = 40;

        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator in diagnostic and log text on any
        /// system locale.
        /// </summary>
        private static readonly CultureInfo Ci = CultureInfo.InvariantCulture;

        /// <summary>
        /// `_ligadoIni` records that `_ligadoPeloJogador` has been set, so the saved setting is
        /// read at most once.
        /// </summary>
        private static bool _ligadoIni;
        private static bool _ligadoPeloJogador;
        private static Mundo3D _mundo;
        /// <summary>
        /// Root pointer that `Refazer` clears back to zero.
        /// </summary>
        private static IntPtr _raizPtr;
        private static IntPtr _avisouRaiz;
        private static IntPtr _avisou2D;
        /// <summary>
        /// Set as a side effect of `RaizDoMapa`. It selects the lobby wall threshold and the lobby
        /// bounds check in `Pausa`.
        /// </summary>
        private static bool _ehLobby;
        /// <summary>
        /// Time of the last layer switch in `CamadaTomada`, taken from unscaled time.
        /// </summary>
        private static float _raizDesde;
        private static Camera _cam;
        private static GameObject _camGo;
        private static Neblina _neblina;
        public static float Yaw;
        public static float Pitch;
        private static Camera _principal;
        /// <summary>
        /// While `_mascaraTirada` is true, `_mascaraJogo` holds the main camera's original culling
        /// mask so `DevolverMascara` can put it back.
        /// </summary>
        private static int _mascaraJogo;
        private static bool _mascaraTirada;
        /// <summary>
        /// `_fase` is the head-bob phase in radians and `_bob` the bob weight from 0 to 1. Both are
        /// also passed to hand code.
        /// </summary>
        private static float _fase;
        private static float _bob;
        public static float RaioLuz;
        public static Vector2 LuzPos;
        public static float CustoMs;
        public static float CustoPior;
        public static bool SemNeblinaTeste;
        public static float FpsMedio;
        private static int _quadros;
        private static float _tempo;
        private static float _proxFps;
        private static IntPtr _avisoSemModelo;
        /// <summary>
        /// Smoothed push-away offset on x/z that `Afastar` eases toward its target each frame.
        /// </summary>
        private static float _afX;
        private static float _afY;
        public static bool PausaTeste;
        public static bool SemAfastarTeste;
        private static int _aquecido;
        private static IntPtr _bonecosAquecidos;
        /// <summary>
        /// Counts layer takeovers. On the third one `CamadaTomada` gives up and sets `_desistiu`.
        /// </summary>
        private static int _trocasDeCamada;
        private static int _errosCeu;
        /// <summary>
        /// Per-subsystem error counters. Each subsystem logs only its first three exceptions.
        /// </summary>
        private static int _errosSombra;
        private static int _errosPecas;
        private static int _errosTelaCam;
        private static int _errosMonitor;
        private static bool _desistiu;
        /// <summary>
        /// `_rt`, `_camTela`, `_quadGo` and `_matTela` form the smoothing path. The main camera
        /// renders into `_rt`, and a second camera shows it on a full-screen quad.
        /// </summary>
        private static RenderTexture _rt;
        private static int _rtAA;
        private static Camera _camTela;
        private static GameObject _telaGo;
        private static GameObject _quadGo;
        private static Material _matTela;
        /// <summary>
        /// `_perfT` is the last `Marca` timestamp. `_perf` collects the slow sections of the
        /// current frame.
        /// </summary>
        private static long _perfT;
        private static readonly StringBuilder _perf = new StringBuilder();

        /// <summary>
        /// Diagnostic text: why first person paused, the wall push result, and which UI is blocking
        /// input.
        /// </summary>
        public static string PorQuePausou = "";
        public static string AfastouDiag = "";
        public static string PorQueUi = "";

        public static bool LigadoPeloJogador
        {
            get
            {
                // First read loads `Ajustes.ComecarLigado`. After that the in-memory value wins,
                // including any value set before the first read.
                if (!_ligadoIni)
                {
                    _ligadoIni = true;
                    _ligadoPeloJogador = Ajustes.ComecarLigado.Value;
                }
                return _ligadoPeloJogador;
            }
            set
            {
                _ligadoIni = true;
                _ligadoPeloJogador = value;
            }
        }

        public static bool Forcado => SalaBelrerenBr.PrimeiraPessoaNaSala;

        public static bool PodeTecla => Acoes.NoFreeplay;

        public static bool Ativo { get; private set; }

        public static Mundo3D Mundo => _mundo;

        public static Camera Cam => _cam;

        /// <summary>
        /// Null world counts as not 2D. Example: a ship map with 30 walls gives 30 &lt; 40, so 2D;
        /// a lobby with 15 walls gives 15 &lt; 12 false, so 3D.
        /// </summary>
        public static bool Mapa2D
        {
            get
            {
                if (_mundo != null)
                {
                    return _mundo.NParedes < (_ehLobby ? 12 : ParedesMinimas);
                }
                return false;
            }
        }

        public static Modelo3D ModeloDeAgora => _mundo?.Modelo;

        /// <summary>
        /// Returns the saved game mask while it is taken, else the live mask of `Camera.main`.
        /// Without a main camera it returns -1, which has every layer bit set.
        /// </summary>
        public static int MascaraDoJogo
        {
            get
            {
                if (_mascaraTirada)
                {
                    return _mascaraJogo;
                }
                Camera principal = Camera.main;
                if (principal == null)
                {
                    return -1;
                }
                return principal.cullingMask;
            }
        }

        /// <summary>
        /// Yaw is in degrees. Yaw 0 faces +y (0,1); yaw 90 faces (1,0).
        /// </summary>
        public static Vector2 Frente =>
            new Vector2(Mathf.Sin(Yaw * Mathf.Deg2Rad), Mathf.Cos(Yaw * Mathf.Deg2Rad));

        /// <summary>
        /// Frente turned 90° clockwise. Yaw 0 gives (1,0); yaw 90 gives (0,-1).
        /// </summary>
        public static Vector2 Direita =>
            new Vector2(Mathf.Cos(Yaw * Mathf.Deg2Rad), -Mathf.Sin(Yaw * Mathf.Deg2Rad));

        /// <summary>
        /// `ReplayFP.Registrar` runs on every call before the key checks. Keys are ignored on
        /// mobile, and the hands key only works while first person is active.
        /// </summary>
        public static void Update()
        {
            ReplayFP.Registrar();
            if (!Application.isMobilePlatform && Input.GetKeyDown(Ajustes.TeclaLiga.Value))
            {
                ApertouTeclaLiga();
            }
            if (!Application.isMobilePlatform && Input.GetKeyDown(Ajustes.TeclaGarra.Value) && Ativo)
            {
                ApertouTeclaMaos();
            }
        }

        /// <summary>
        /// Checks run in priority order: room-forced mode, not in freeplay, workshop map without
        /// 3D. Only when all pass does it toggle. The same message is both shown and returned.
        /// </summary>
        public static string ApertouTeclaLiga()
        {
            string msg;
            if (Forcado)
            {
                msg = "A sala está em primeira pessoa (opção do dono da sala).";
            }
            else if (!PodeTecla)
            {
                msg = "Modo 3D: quem escolhe e a sala (opcao do dono, no lobby)";
            }
            else if (OficinaFP.EmUso && !OficinaFP.Ativo)
            {
                msg = "Mapa da Oficina: para jogar em 1ª pessoa, ligue o 3D no editor e aperte JOGAR.";
            }
            else
            {
                LigadoPeloJogador = !LigadoPeloJogador;
                // Saving the preference may fail. The toggle still holds for this session.
                try
                {
                    Ajustes.ComecarLigado.Value = LigadoPeloJogador;
                }
                catch
                {
                }
                msg = LigadoPeloJogador
                    ? "Primeira pessoa LIGADA (" + Ajustes.TeclaLiga.Value.ToString() + " desliga)"
                    : "Primeira pessoa desligada (" + Ajustes.TeclaLiga.Value.ToString() + " liga)";
            }
            Aviso.Mostrar(msg);
            return msg;
        }

        /// <summary>
        /// Outside freeplay only a notice is shown. Otherwise it flips the saved hands setting,
        /// marks it as requested this session, and calls `Refazer`.
        /// </summary>
        public static string ApertouTeclaMaos()
        {
            string msg;
            if (!Acoes.NoFreeplay)
            {
                msg = "Maos: quem escolhe e a sala (opcao do dono, no lobby)";
            }
            else
            {
                Ajustes.Garra.Value = !Ajustes.Garra.Value;
                Garra.PedidaNaSessao = true;
                msg = Ajustes.Garra.Value
                    ? "Maos de lancar LIGADAS: botoes do mouse lancam, " + Ajustes.TeclaTrocarMao.Value.ToString() + " troca a mao direita"
                    : "Maos de lancar desligadas (" + Ajustes.TeclaGarra.Value.ToString() + " liga)";
                Refazer();
            }
            Aviso.Mostrar(msg);
            return msg;
        }

        public static void Refazer()
        {
            _raizPtr = IntPtr.Zero;
        }

        /// <summary>
        /// Prefers the ship instance, then the lobby, and records which one was found in
        /// `_ehLobby`. Exceptions from either lookup are swallowed. Returns null when neither
        /// exists, in which case `_ehLobby` keeps its old value.
        /// </summary>
        private static Transform RaizDoMapa()
        {
            try
            {
                ShipStatus nave = ShipStatus.Instance;
                if (nave != null)
                {
                    _ehLobby = false;
                    return nave.transform;
                }
            }
            catch
            {
            }
            try
            {
                LobbyBehaviour lobby = LobbyBehaviour.Instance;
                if (lobby != null)
                {
                    _ehLobby = true;
                    return lobby.transform;
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Keeps the eye out of walls. When the current spot fails the check, it searches outward
        /// for a nearby free spot and eases the camera toward it. The search is skipped in a duct,
        /// in a non-default body state, or under the test flag. In those cases the target offset is
        /// zero, so any earlier push eases back out.
        /// </summary>
        private static Vector3 Afastar(Vector3 olho, float dt)
        {
            float recuoX = 0f;
            float recuoY = 0f;
            Modelo3D mod = _mundo != null ? _mundo.Modelo : null;
            if (mod != null && !DutoFP.Dentro && Corpo.Estado == default && !SemAfastarTeste)
            {
                float x = olho.x;
                float z = olho.z;
                float ang = Yaw * Mathf.Deg2Rad;
                float fx = (float)Math.Sin(ang);
                float fy = (float)Math.Cos(ang);

                // A spot passes when it is free with 0.1 clearance and the point 0.13 ahead along
                // the facing is not occupied. This keeps the view from starting inside a wall.
                bool Ok(float px, float py)
                {
                    return mod.Livre(px, py, 0.1f) && !mod.Ocupado(px + fx * 0.13f, py + fy * 0.13f);
                }

                // `(dirX, dirY)` equals `Direita`, the camera's right on the map plane.
                float dirX = fy;
                float dirY = -fx;
                if (!Ok(x, z))
                {
                    // Candidate directions in preference order: back, back-right, back-left,
                    // right, left, forward. The diagonals are scaled by 0.7071 to unit length.
                    float[] dx = { -fx, (-fx + dirX) * 0.7071f, (-fx - dirX) * 0.7071f, dirX, -dirX, fx };
                    float[] dy = { -fy, (-fy + dirY) * 0.7071f, (-fy - dirY) * 0.7071f, dirY, -dirY, fy };
                    bool achou = false;
                    // Distances grow in 0.04 steps up to 0.6. The first passing spot wins, so a
                    // nearer spot always beats a preferred direction.
                    for (float passo = 0.04f; passo <= 0.6f && !achou; passo += 0.04f)
                    {
                        for (int idx = 0; idx < dx.Length; idx++)
                        {
                            if (Ok(x + dx[idx] * passo, z + dy[idx] * passo))
                            {
                                recuoX = dx[idx] * passo;
                                recuoY = dy[idx] * passo;
                                achou = true;
                                break;
                            }
                        }
                    }
                    AfastouDiag = achou
                        ? "recuo " + ((float)Math.Sqrt(recuoX * recuoX + recuoY * recuoY)).ToString("0.00")
                        : "sem lugar livre perto";
                }
                else
                {
                    AfastouDiag = "";
                }
            }
            // Exponential easing. At 60 FPS dt ≈ 0.0167, so k ≈ 0.23 and the offset closes about
            // 23% of the gap per frame. dt ≥ 1/14 snaps it fully.
            float k = Mathf.Clamp01(dt * 14f);
            _afX += (recuoX - _afX) * k;
            _afY += (recuoY - _afY) * k;
            return new Vector3(olho.x + _afX, olho.y, olho.z + _afY);
        }

        /// <summary>
        /// Handles a culling mask on our camera that no longer matches our layer. It logs the
        /// change, pauses, and destroys the world, figures, arms, fog and marker. On the third time
        /// it stops and leaves the game's 2D view. Earlier times move to another layer and restamp
        /// `_raizDesde`.
        /// </summary>
        private static void CamadaTomada()
        {
            int camada = Espaco.Camada;
            int mascara = _cam.cullingMask;
            _trocasDeCamada++;
            Plugin.Registro.LogWarning("[fp] outro mod mexeu na máscara da nossa câmera (camada " + camada.ToString() + ": esperava " + (1 << camada).ToString("X") + ", achei " + mascara.ToString("X") + "), vez " + _trocasDeCamada.ToString());
            Desligar("outro mod tirou a camada " + camada.ToString());
            if (_mundo != null)
            {
                _mundo.Destruir();
                _mundo = null;
            }
            Bonecos.DestruirTudo();
            BracosFP.Destruir();
            _neblina?.Destruir();
            _neblina = null;
            Marcador.Destruir();
            if (_trocasDeCamada >= 3)
            {
                _desistiu = true;
                Aviso.Mostrar("Primeira pessoa pausada: outro mod apaga a camera dela");
                Plugin.Registro.LogWarning("[fp] desisti: 3 camadas tomadas (" + Espaco.Tomadas.ToString("X") + "); fica o 2D do jogo");
                return;
            }
            Espaco.TrocarCamada();
            _raizDesde = Time.unscaledTime;
        }

        /// <summary>
        /// Returns why first person should pause, or null. Each check is guarded so one failing
        /// lookup does not block the next.
        /// </summary>
        private static string Pausa(PlayerControl eu)
        {
            try
            {
                if (eu.onLadder)
                {
                    return "na escada";
                }
                if (_ehLobby)
                {
                    Vector2 pos = eu.transform.position;
                    // In the lobby, a position outside the box x from -3.4 to 3.5 and y from -4.4
                    // to 4.2 counts as the 2D lobby menu.
                    if (pos.x < -3.4f || pos.x > 3.5f || pos.y < -4.4f || pos.y > 4.2f)
                    {
                        return "menu do saguão (2D)";
                    }
                }
            }
            catch
            {
            }
            try
            {
                // The replay state is read from shared AppDomain data. It only counts when it is a
                // boxed `true` and `ReplayFP.Quer` is false.
                object tocando = AppDomain.CurrentDomain.GetData("belreren.replay.tocando");
                if (tocando is bool sim && sim && !ReplayFP.Quer)
                {
                    return "replay tocando";
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Reads the smoothing level, with 1 as the fallback. It is capped to 1 when floor quality
        /// is the default value, then rounded down to 1, 2, 4 or 8. Examples: 6 gives 4, 12 gives
        /// 8, 0 or a negative gives 1.
        /// </summary>
        private static int NivelSuave()
        {
            int nivel = 1;
            try
            {
                nivel = Ajustes.Suavizar.Value;
            }
            catch
            {
            }
            try
            {
                if (Ajustes.QualidadeChao.Value == default)
                {
                    nivel = Mathf.Min(nivel, 1);
                }
            }
            catch
            {
            }
            if (nivel >= 8)
            {
                return 8;
            }
            if (nivel >= 4)
            {
                return 4;
            }
            if (nivel >= 2)
            {
                return 2;
            }
            return 1;
        }

        /// <summary>
        /// Level 1, off, or no camera: the main camera renders straight to screen again and the
        /// screen camera is disabled. Otherwise it sets up or refreshes the MSAA render target and
        /// the camera that shows it.
        /// </summary>
        private static void Suave(bool liga)
        {
            int nivel = liga ? NivelSuave() : 1;
            if (nivel <= 1 || _cam == null)
            {
                if (_cam != null && _cam.targetTexture != null)
                {
                    _cam.targetTexture = null;
                }
                if (_camTela != null && _camTela.enabled)
                {
                    _camTela.enabled = false;
                }
                return;
            }
            try
            {
                // Screen size is clamped to at least 64 per side. The texture is rebuilt when size
                // or AA level changes, or when `Compat12.Criada` reports it is no longer created.
                int largura = Mathf.Max(64, Screen.width);
                int altura = Mathf.Max(64, Screen.height);
                if (_rt == null || _rt.width != largura || _rt.height != altura || _rtAA != nivel || !Compat12.Criada(_rt))
                {
                    if (_rt != null)
                    {
                        // The camera is detached before release so it never targets a released
                        // texture.
                        _cam.targetTexture = null;
                        _rt.Release();
                        Espaco.Destruir(_rt);
                    }
                    _rt = new RenderTexture(largura, altura, 24, RenderTextureFormat.ARGB32);
                    Compat12.AA(_rt, nivel);
                    _rtAA = nivel;
                    _rt.name = "JalveTro_Tela";
                    _rt.hideFlags = HideFlags.HideAndDontSave;
                    _rt.Create();
                    if (_matTela != null)
                    {
                        // An existing quad material is repointed to the new texture. On first
                        // creation the material is built further down from `_rt`.
                        _matTela.mainTexture = _rt;
                    }
                    Plugin.Registro.LogInfo("[fp] bordas suaves: " + largura.ToString() + "x" + altura.ToString() + " MSAA " + nivel.ToString() + "x");
                }
                if (_camTela == null)
                {
                    _telaGo = new GameObject("JalveTro_CameraTela");
                    _telaGo.hideFlags = HideFlags.HideAndDontSave;
                    UnityEngine.Object.DontDestroyOnLoad(_telaGo);
                    _telaGo.layer = Espaco.Camada;
                    // Placed far below the world and limited to our layer, so the screen camera
                    // sees only its quad.
                    _telaGo.transform.position = new Vector3(0f, -8000f, 0f);
                    _camTela = _telaGo.AddComponent<Camera>();
                    // An orthographic size of 1 gives a view 2 units tall. A quad scaled to
                    // (2·aspect, 2) at z = 1 then fills the screen exactly; 1920×1080 gives width
                    // about 3.56.
                    _camTela.orthographic = true;
                    _camTela.orthographicSize = 1f;
                    _camTela.nearClipPlane = 0.01f;
                    _camTela.farClipPlane = 2f;
                    // Clearing depth only keeps what is already on screen. The quad covers all of
                    // it anyway.
                    _camTela.clearFlags = CameraClearFlags.Depth;
                    _camTela.allowHDR = false;
                    _camTela.allowMSAA = false;
                    _camTela.useOcclusionCulling = false;
                    _quadGo = Espaco.Objeto("JalveTro_QuadTela", _telaGo.transform);
                    _quadGo.transform.localPosition = new Vector3(0f, 0f, 1f);
                    Mesh malha = new Mesh { name = "JalveTro_QuadTela", hideFlags = HideFlags.HideAndDontSave };
                    malha.vertices = Espaco.Arr(new List<Vector3>
                    {
                        new Vector3(-0.5f, -0.5f, 0f),
                        new Vector3(0.5f, -0.5f, 0f),
                        new Vector3(0.5f, 0.5f, 0f),
                        new Vector3(-0.5f, 0.5f, 0f)
                    });
                    malha.uv = Espaco.Arr(new List<Vector2>
                    {
                        new Vector2(0f, 0f),
                        new Vector2(1f, 0f),
                        new Vector2(1f, 1f),
                        new Vector2(0f, 1f)
                    });
                    malha.triangles = Espaco.Arr(new List<int> { 0, 2, 1, 0, 3, 2 });
                    _quadGo.AddComponent<MeshFilter>().sharedMesh = malha;
                    MeshRenderer rend = _quadGo.AddComponent<MeshRenderer>();
                    _matTela = Materiais.Opaco(_rt, "JalveTro_Tela");
                    rend.sharedMaterial = _matTela;
                    rend.shadowCastingMode = ShadowCastingMode.Off;
                    rend.receiveShadows = false;
                }
                _camTela.cullingMask = 1 << Espaco.Camada;
                _quadGo.layer = Espaco.Camada;
                _telaGo.layer = Espaco.Camada;
                _quadGo.transform.localScale = new Vector3(2f * largura / altura, 2f, 1f);
                _cam.allowMSAA = true;
                if (_cam.targetTexture != _rt)
                {
                    _cam.targetTexture = _rt;
                }
                // A higher depth makes the screen camera render after the main camera has filled
                // `_rt`.
                _camTela.depth = _cam.depth + 0.25f;
                if (!_camTela.enabled)
                {
                    _camTela.enabled = true;
                }
            }
            catch (Exception ex)
            {
                // On failure it saves level 1. The next `NivelSuave` call then returns 1 and takes
                // the plain path.
                Plugin.Registro.LogWarning("[fp] bordas suaves falharam, sigo sem: " + ex.Message);
                try
                {
                    Ajustes.Suavizar.Value = 1;
                }
                catch
                {
                }
                if (_cam != null)
                {
                    _cam.targetTexture = null;
                }
                if (_camTela != null)
                {
                    _camTela.enabled = false;
                }
            }
        }

        /// <summary>
        /// Takes darkness from the game's shadow quad colour as alpha × (1 − mean RGB). Opaque
        /// black gives 1, which is applied. Grey (0.5) at alpha 0.5 gives 0.25, which is below 0.3
        /// and ignored. Any exception, including a null `_neblina`, is swallowed.
        /// </summary>
        private static void EscuroDaSombra()
        {
            try
            {
                MeshRenderer sombra = DestroyableSingleton<HudManager>.Instance.ShadowQuad;
                if (sombra != null && sombra.sharedMaterial != null && sombra.sharedMaterial.HasProperty("_Color"))
                {
                    Color cor = sombra.sharedMaterial.GetColor("_Color");
                    float escuro = cor.a * (1f - (cor.r + cor.g + cor.b) / 3f);
                    if (escuro > 0.3f)
                    {
                        _neblina.AjustarEscuro(escuro);
                    }
                    Plugin.Registro.LogInfo("[fp] cor da sombra do jogo: " + cor.ToString() + " → escuro " + _neblina.EscuroMax.ToString("0.00", Ci));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The reason and the cleared replay look are published even when already inactive. The
        /// rest runs only once per activation. The camera is disabled first, then smoothing, input
        /// and grips are released and each 3D subsystem is hidden.
        /// </summary>
        private static void Desligar(string motivo)
        {
            PorQuePausou = motivo;
            ReplayFP.PublicarOlhar(false, 0f, 0f, 0);
            if (!Ativo)
            {
                return;
            }
            Ativo = false;
            if (_cam != null)
            {
                _cam.enabled = false;
            }
            Suave(false);
            Acoes.Soltar();
            Maos.Esconder();
            Maos.Parar();
            Garra.Soltar();
            BracosFP.Esconder();
            DevolverMascara();
            _neblina?.Quadro(Vector3.zero, 1f, false);
            Bonecos.Esconder();
            MundoArms.Esconder();
            AlvoArms3D.Esconder();
            Efeitos3D.Esconder();
            Pecas3D.Esconder();
            Fumaca3D.Esconder();
            MonitorTarefa3D.Esconder();
            SombraDoDuto.Esconder();
            Cameras3D.Esconder();
            TelaCameras3D.Soltar();
            DutoFP.Soltar();
            Entrada.Soltar();
            Marcador.Esconder();
            Plugin.Registro.LogInfo("[fp] primeira pessoa pausada: " + motivo);
        }

        /// <summary>
        /// The flag is cleared even if restoring the mask throws, so a restore is never retried.
        /// </summary>
        private static void DevolverMascara()
        {
            if (!_mascaraTirada)
            {
                return;
            }
            try
            {
                if (_principal != null)
                {
                    _principal.cullingMask = _mascaraJogo;
                }
            }
            catch
            {
            }
            _mascaraTirada = false;
        }

        /// <summary>
        /// Measures the time since the previous mark and appends "name=ms " only when it reaches 15
        /// ms. The start always resets, so each label times only its own section. Example: 22 ms
        /// between "ui" and "entrada" appends "entrada=22 ".
        /// </summary>
        private static void Marca(string nome)
        {
            long agora = Stopwatch.GetTimestamp();
            float ms = (agora - _perfT) * 1000f / Stopwatch.Frequency;
            if (ms >= 15f)
            {
                _perf.Append(nome).Append('=').Append(ms.ToString("0", CultureInfo.InvariantCulture)).Append(' ');
            }
            _perfT = agora;
        }

        /// <summary>
        /// Assumes `_mundo`, `_cam`, `_camGo` and `_neblina` already exist. Order matters: input
        /// and actions run before the eye is placed, and light and fog are computed after the
        /// camera moves.
        /// </summary>
        private static void Quadro(PlayerControl eu)
        {
            _perf.Clear();
            _perfT = Stopwatch.GetTimestamp();
            float dt = Time.unscaledDeltaTime;
            _quadros++;
            _tempo += dt;
            // FPS averages over windows of about one second. Example: 58 frames in 1.02 s gives
            // about 56.9.
            if (Time.unscaledTime >= _proxFps)
            {
                _proxFps = Time.unscaledTime + 1f;
                FpsMedio = _quadros / Mathf.Max(0.001f, _tempo);
                _quadros = 0;
                _tempo = 0f;
            }
            if (Application.isMobilePlatform)
            {
                TirarMascara();
            }
            _mundo.Quadro();
            Marca("mundo");
            Suave(true);
            Marca("suave");
            // Clipping uses `LuzPos`/`RaioLuz` from the previous frame, because both are
            // recomputed further down this method.
            _mundo.Modelo?.Recortar(LuzPos, RaioLuz);
            Marca("recortar");
            bool ui = UiAberta(eu);
            Marca("ui");
            Diagnostico.Movimento(eu, ui ? PorQueUi : "");

            // A replay supplies yaw and pitch and skips local input and actions. Pitch is clamped
            // to ±80°.
            bool replay = ReplayFP.Ativo(out PlayerControl alvo, out bool deFora, out float yawReplay, out float pitchReplay);
            if (replay)
            {
                Yaw = yawReplay;
                Pitch = Mathf.Clamp(pitchReplay, -80f, 80f);
            }
            else
            {
                Entrada.Quadro(eu, ui, dt);
                Marca("entrada");
                Acoes.Quadro(eu, ui || DutoFP.NoDuto(eu), dt);
            }
            Marca("acoes");
            Garra.Antes(eu, ui, dt);
            Marca("garraAntes");

            PlayerControl quem = replay ? alvo : eu;
            Vector2 pos = quem.transform.position;
            // The foot point sits 0.36 below the player's transform; `Niveis` uses the same
            // offset.
            Vector2 pe = new Vector2(pos.x, pos.y - 0.36f);
            float velocidade = 0f;
            try
            {
                velocidade = quem.MyPhysics.body.velocity.magnitude;
            }
            catch
            {
            }
            // Bob phase advances with speed, more slowly when crouched (3 vs 4.2). The weight
            // eases to 1 at rate 8 and back to 0 at rate 6.
            if (Ajustes.Balanco.Value && velocidade > 0.2f && !ui && !Acoes.Deslizando)
            {
                _fase += dt * velocidade * (Acoes.Agachado ? 3f : 4.2f);
                _bob = Mathf.Lerp(_bob, 1f, dt * 8f);
            }
            else
            {
                _bob = Mathf.Lerp(_bob, 0f, dt * 6f);
            }
            // |sin| gives two vertical bumps per cycle and cos one sideways sway. Example: weight
            // 1 at phase π/2 gives rise 0.028 and sway 0.
            float subida = Mathf.Abs(Mathf.Sin(_fase)) * 0.028f * _bob;
            float lado = Mathf.Cos(_fase) * 0.012f * _bob;
            MolaDasMaos.Quadro(eu, _fase, _bob, dt);
            // Pitch is negated because a positive x rotation tilts the view down in Unity. Roll
            // comes from lean.
            Quaternion rot = Quaternion.Euler(-Pitch, Yaw, Acoes.Inclina);
            if (Corpo.Estado != default)
            {
                subida = 0f;
            }
            float altura = AlturaOlho + subida + Acoes.Altura + Corpo.H - Acoes.Abaixar;
            if (Garra.Ativa && _mundo != null)
            {
                // With the claw active, the eye stays at least 0.07 below the wall height.
                altura = Mathf.Min(altura, _mundo.AlturaParede - 0.07f);
            }
            altura = DutoFP.Altura(eu, altura, dt);
            Vector3 olho = Espaco.P(pe, altura) + rot * Vector3.right * lado;

            // Third-person replay view. The camera moves back horizontally up to 1.5, stopping 0.2
            // short of the first blocked sample, then rises 0.3. Example: first blocked at 0.6
            // gives a pullback of 0.4. Looking straight up or down skips this, since there is no
            // horizontal back direction.
            if (replay && deFora)
            {
                Vector3 frente = rot * Vector3.forward;
                float trasX = -frente.x;
                float trasZ = -frente.z;
                float comp = Mathf.Sqrt(trasX * trasX + trasZ * trasZ);
                float recuo = 1.5f;
                if (comp > 0.001f)
                {
                    trasX /= comp;
                    trasZ /= comp;
                    Modelo3D modelo = _mundo != null ? _mundo.Modelo : null;
                    if (modelo != null)
                    {
                        for (float dist = 0.1f; dist <= 1.5f; dist += 0.05f)
                        {
                            if (!modelo.Livre(olho.x + trasX * dist, olho.z + trasZ * dist, 0.12f))
                            {
                                recuo = Mathf.Max(0f, dist - 0.2f);
                                break;
                            }
                        }
                    }
                    olho = new Vector3(olho.x + trasX * recuo, olho.y + 0.3f, olho.z + trasZ * recuo);
                }
            }
            // After the push-away, a focus pose from `MundoArms` replaces position and rotation.
            // The duct, shake and monitor steps then adjust that result in turn.
            olho = Afastar(olho, dt);
            if (MundoArms.Foco(dt, out Vector3 focoPos, out Quaternion focoRot))
            {
                olho = focoPos;
                rot = focoRot;
            }
            DutoFP.Camera(eu, ref olho, ref rot, RaioLuz, dt);
            rot = Pecas3D.Tremer(rot, _cam != null ? _cam.fieldOfView : 70f);
            MonitorTarefa3D.Camera(olho, ref rot, dt);
            _camGo.transform.SetPositionAndRotation(olho, rot);
            if (replay)
            {
                ReplayFP.PublicarOlhar(false, 0f, 0f, 0);
            }
            else
            {
                // Only the local view is published. Flag bit 2 means crouched, bit 4 means
                // sliding.
                ReplayFP.PublicarOlhar(true, Yaw, Pitch, (Acoes.Agachado ? 2 : 0) | (Acoes.Deslizando ? 4 : 0));
            }
            _mundo.TetoVisivel(!DutoFP.VistaDeFora);
            Marca("camera");
            DutoFP.Quadro(eu, _cam, ui, dt);
            Marca("duto");
            // `SetActive` is called only when the world object's state disagrees with
            // `!DutoFP.Embaixo`.
            if (_mundo.Obj != null && _mundo.Obj.activeSelf == DutoFP.Embaixo)
            {
                _mundo.Obj.SetActive(!DutoFP.Embaixo);
            }
            // The setting is clamped to 50–110 before the extra is added. Example: 120 plus an
            // extra of 5 gives 115.
            _cam.fieldOfView = Mathf.Clamp(Ajustes.CampoDeVisao.Value, 50f, 110f) + Acoes.FovExtra;
            try
            {
                MonitorTarefa3D.Quadro(_cam, dt);
            }
            catch (Exception ex)
            {
                // Post-increment, so the log fires at counts 0, 1 and 2, then stays silent.
                if (_errosMonitor++ < 3)
                {
                    Plugin.Registro.LogWarning("[fp] monitor da tarefa: " + ex.Message);
                }
            }
            Maos.AvancarGesto(dt);
            BracosFP.Quadro(_cam, eu, ui, RaioLuz, LuzPos);
            Marca("bracos");
            MundoArms.Quadro(_mundo, eu, _cam, dt);
            AlvoArms3D.Quadro(dt);
            Marca("arms");
            RedeGarra.Quadro(!Acoes.NoFreeplay && SalaBelrerenBr.PrimeiraPessoaNaSala, !Acoes.NoFreeplay && SalaBelrerenBr.GarraNaSala);
            Marca("redeGarra");
            GarrasDosOutros.Quadro(dt, RaioLuz, LuzPos, Garra.Ativa || (!Acoes.NoFreeplay && SalaBelrerenBr.GarraNaSala));
            Marca("garrasOutros");
            // Exactly one hand path runs per frame: hidden during replay, claw when active, hidden
            // when arms or a duct take over, else normal hands.
            if (replay)
            {
                Maos.Esconder();
            }
            else if (Garra.Ativa)
            {
                Maos.Esconder();
                Garra.Quadro(_cam, eu, ui, _fase, _bob, dt);
            }
            else if (BracosFP.LocalAtivo || DutoFP.Dentro)
            {
                Maos.Esconder();
            }
            else
            {
                Maos.Quadro(_cam, eu, ui, _fase, _bob, dt);
            }
            Marca("maosGarra");

            bool morto = false;
            try
            {
                morto = eu.Data.IsDead;
            }
            catch
            {
            }
            // The light radius defaults to 6 without a light source. Dead players and replays get
            // at least 30.
            float raio = 6f;
            try
            {
                if (eu.lightSource != null)
                {
                    raio = eu.lightSource.ViewDistance;
                }
            }
            catch
            {
            }
            if (morto || replay)
            {
                raio = Mathf.Max(raio, 30f);
            }
            RaioLuz = raio;
            // In replay the light centre is the replayed player's position. Otherwise it is the
            // local light source when one exists.
            Vector2 luz = pos;
            if (!replay)
            {
                try
                {
                    if (eu.lightSource != null)
                    {
                        luz = eu.lightSource.transform.position;
                    }
                }
                catch
                {
                }
            }
            LuzPos = luz;
            Marca("luz");
            // O apagão é pedido enquanto as luzes estão sabotadas (a sabotagem da Elétrica nas tarefas).
            Apagao.Pedido = Apagao.LuzesSabotadas(eu);
            float raioNeblina = Apagao.Quadro(_cam, eu, raio, _neblina, ui, morto);
            // The fog radius never drops below 0.52. Example: 6 gives sqrt(36.2704) ≈ 6.022.
            _neblina.Quadro(DutoFP.CentroDaLuz(olho), Mathf.Sqrt(raioNeblina * raioNeblina + 0.2704f), !SemNeblinaTeste);
            Marca("neblina");
            try
            {
                SombraDoDuto.Quadro(DutoFP.VistaDeFora && !morto && !SemNeblinaTeste, _mundo != null ? _mundo.AlturaParede : 1.32f);
            }
            catch (Exception ex)
            {
                if (_errosSombra++ < 3)
                {
                    Plugin.Registro.LogWarning("[fp] sombra do duto: " + ex.Message);
                }
            }
            try
            {
                CeuFP.Quadro(_cam, olho);
            }
            catch (Exception ex)
            {
                if (_errosCeu++ < 3)
                {
                    Plugin.Registro.LogWarning("[fp] céu: " + ex.Message);
                }
            }
            Marca("ceu");
            Bonecos.Quadro(olho, luz, Apagao.RaioDosBonecos(raio), MascaraDoJogo, morto);
            Marca("bonecos");
            Efeitos3D.Quadro(olho, MascaraDoJogo);
            try
            {
                Pecas3D.Quadro(olho, luz, raio, MascaraDoJogo, morto);
            }
            catch (Exception ex)
            {
                if (_errosPecas++ < 3)
                {
                    Plugin.Registro.LogWarning("[fp] peças da roleta: " + ex.Message);
                }
            }
            Fumaca3D.Quadro(dt);
            Cameras3D.Quadro(_mundo);
            try
            {
                TelaCameras3D.Quadro(_cam, _neblina, eu);
            }
            catch (Exception ex)
            {
                if (_errosTelaCam++ < 3)
                {
                    Plugin.Registro.LogWarning("[fp] tela das câmeras: " + ex.Message);
                }
            }
            Marca("efeitos");
            if (DutoFP.Dentro)
            {
                Marcador.Esconder();
            }
            else
            {
                Marcador.Quadro(eu, olho);
            }
            Marca("marcador");
            // UI state is evaluated again here, after everything earlier in the frame has run.
            Contornos.Quadro(_mundo, eu, UiAberta(eu));
            Marca("contornos");
            Setas.Quadro(_cam);
            Marca("setas");
        }

        /// <summary>
        /// The first match sets `PorQueUi` and returns true. Being unable to move counts as UI
        /// except in a duct. Any exception gives false with an empty reason.
        /// </summary>
        public static bool UiAberta(PlayerControl eu)
        {
            try
            {
                if (Minigame.Instance != null)
                {
                    PorQueUi = "tarefa";
                    return true;
                }
                if (MeetingHud.Instance != null)
                {
                    PorQueUi = "reuniao";
                    return true;
                }
                if (ExileController.Instance != null)
                {
                    PorQueUi = "expulsao";
                    return true;
                }
                if (MapBehaviour.Instance != null && MapBehaviour.Instance.IsOpen)
                {
                    PorQueUi = "mapa";
                    return true;
                }
                if (DestroyableSingleton<HudManager>.InstanceExists)
                {
                    HudManager hud = DestroyableSingleton<HudManager>.Instance;
                    if (hud.Chat != null && hud.Chat.IsOpenOrOpening)
                    {
                        PorQueUi = "chat";
                        return true;
                    }
                    if (hud.GameMenu != null && hud.GameMenu.IsOpen)
                    {
                        PorQueUi = "menu";
                        return true;
                    }
                }
                if (!eu.CanMove && !DutoFP.NoDuto(eu))
                {
                    PorQueUi = "nao pode andar";
                    return true;
                }
            }
            catch
            {
            }
            PorQueUi = "";
            return false;
        }

        /// <summary>
        /// Maps local (right, forward) to map space. Example: yaw 90 turns (0,1) into (1,0).
        /// </summary>
        public static Vector2 Girar(Vector2 d)
        {
            return Direita * d.x + Frente * d.y;
        }

        /// <summary>
        /// One-line status for diagnostics. The wall push part appears only when `AfastouDiag` is
        /// set.
        /// </summary>
        public static string Estado()
        {
            return "ativo=" + Ativo.ToString()
                + " pausa='" + PorQuePausou
                + "' ligadoJogador=" + LigadoPeloJogador.ToString()
                + " forcado=" + Forcado.ToString()
                + " yaw=" + Yaw.ToString("0", Ci)
                + " pitch=" + Pitch.ToString("0", Ci)
                + " raioLuz=" + RaioLuz.ToString("0.00", Ci)
                + " luz=" + LuzPos.ToString("0.00")
                + " fps=" + FpsMedio.ToString("0", Ci)
                + " custo=" + CustoMs.ToString("0.00", Ci)
                + "ms(pior " + CustoPior.ToString("0.0", Ci)
                + ") bonecos=" + Bonecos.Mostrados.ToString()
                + " entrada=" + Entrada.Resumo()
                + " lotes=" + (_mundo != null && _mundo.Modelo != null ? _mundo.Modelo.Desenhando.ToString() + "/" + _mundo.Modelo.Lotes.ToString() : "-")
                + " folego=" + Acoes.Folego.ToString("0.00", Ci)
                + " correndo=" + Acoes.Correndo.ToString()
                + " fov+" + Acoes.FovExtra.ToString("0.0", Ci)
                + " pulo=" + Acoes.Altura.ToString("0.00", Ci)
                + (AfastouDiag.Length > 0 ? " parede=" + AfastouDiag : "")
                + Niveis();
        }

        /// <summary>
        /// Reports floor height under the local foot point via `Espaco.Chao`; a null delegate means
        /// a flat floor. `camY` is the camera height above `Espaco.BaseY`.
        /// </summary>
        private static string Niveis()
        {
            try
            {
                Func<float, float, float> chao = Espaco.Chao;
                string camY = _cam != null
                    ? " camY=" + (_cam.transform.position.y - Espaco.BaseY).ToString("0.00", Ci)
                    : "";
                if (chao == null)
                {
                    return " chao=reto" + camY;
                }
                PlayerControl local = PlayerControl.LocalPlayer;
                if (local == null)
                {
                    return " chao=niveis" + camY;
                }
                Vector2 pe = local.transform.position;
                pe.y -= 0.36f;
                return " chao=" + chao(pe.x, pe.y).ToString("0.00", Ci) + " em " + pe.ToString("0.0") + camY;
            }
            catch (Exception ex)
            {
                return " chao=erro(" + ex.GetType().Name + ")";
            }
        }
    }
}
