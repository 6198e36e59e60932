/*
 * Draws first-person arms for every player whose state block is marked active in a shared float
 * array under ChaveEstado. Each arm is a tube mesh plus an outline, with a posed hand model at its
 * end. Quadro is the per-frame entry point: it publishes the aim point, reads the state, picks
 * each player's layer and path, and hides pairs not seen that frame. The local arms are anchored
 * to the camera by Minha and blend from a rest pose toward the aim. Other players' arms, and the
 * local ones inside a duct, are built in world space from the state's wrist and elbow coordinates.
 * Data is exchanged only through arrays stored with AppDomain.SetData/GetData.
 */
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace JalveTro;

// Braços em primeira pessoa: do ombro colado na câmera sai um tubo Bézier que termina numa
// mão posada, lida do estado que o Arms publica (16 campos por jogador).
internal static class BracosFP {
 public const string ChaveMira = "belreren.fp.mira"; // [x, y, ligada, pronto, frenteX, frenteY]
 public const string ChaveEstado = "belreren.arms.estado";
 public const string ChaveSemArms = "belreren.fp.semarms";
 private const int Campos = 16;
 public static bool LocalAtivo { get; private set; }
 public static bool LocalEsticado { get; private set; }
 // A mão LOCAL em 3D (mundo) quando está fora do duto.
 public static Vector3? MaoForaDoDuto;
 /// <summary>
 /// World hand position and arm direction per arm, keyed by playerId * 2 + side, stamped with
 /// Time.frameCount so a reader can tell whether an entry was written this frame.
 /// </summary>
 public static readonly Dictionary<int, (Vector3 mao, Vector3 dir, int quadro)> MaosNoMundo = new();
 /// <summary>
 /// One pair of arms per PlayerId, created once and reused; entries are only removed by Destruir.
 /// </summary>
 private static readonly Dictionary<int, Par> _pares = new();
 public static string Diag = "";

 /// <summary>
 /// One arm: body tube, outline tube, their meshes, the hand model and smoothing state. Camada
 /// caches the last layer set, and -1 forces the next assignment.
 /// </summary>
 private sealed class Lado {
  public GameObject Tubo, TuboContorno; public Mesh Malha, MalhaContorno; public MaoModelo M; public Transform Mao => M.Raiz; public float T; public bool Esticada; public Vector3 Alvo; public bool TemAlvo; public int Camada = -1;
 }

 private sealed class Par {
  public bool Visto;
  public Lado E = new(), D = new();
  /// <summary>
  /// A red of -1 makes the first colour from Colorir differ, so the hand models are always coloured
  /// once.
  /// </summary>
  public Color Cor = new(-1, 0, 0);
 }

 private static float[] _mira;
 private static bool? _armsCarregado;
 private static float[] _semArms;
 private static GameObject _raiz;
 private static Material _matContorno;
 private static GameObject _vistaGo;
 private static Camera _vista;

 // Testes ao vivo: fingem o estado do Arms para o jogador local (e, opcionalmente, para um outro).
 public static bool TesteFingir, TesteAtras, TesteParadas, TesteFechada, TesteOutro, TesteOscilar; private static float[] _falso;
 // Contadores do quadro (vão para o Diag).
 public static int Desenhados, Trocas; private static float _tE, _tD;

 /// <summary>
 /// Camera-local offsets for the right arm; Minha negates x for the left arm.
 /// </summary>
 private static readonly UnityEngine.Vector3 OmbroVista = new(0.40f, -0.50f, 0.16f), MaoParada = new(0.30f, -0.22f, 0.44f);
 /// <summary>
 /// Scratch per-finger curl values reused by Pose to avoid a per-frame allocation.
 /// </summary>
 private static readonly float[] _curva = new float[5];
 /// <summary>
 /// Holds the N + 1 = 15 Bézier samples of a tube.
 /// </summary>
 private static readonly UnityEngine.Vector3[] _pts = new UnityEngine.Vector3[15];

 private const float EscalaMinha = 0.9f;
 /// <summary>
 /// N is the number of segments along the tube and S the vertices per ring, so each tube mesh has
 /// 15 * 10 = 150 vertices.
 /// </summary>
 private const int N = 14, S = 10;

 public static bool ArmsCarregado {
  get {
   // The test switch reports the module as present, so the drawing can be exercised without it.
   if (TesteFingir) return true;
   if (_armsCarregado == null) {
    // Set to false before the scan so the result stays cached even when no matching assembly is
    // found.
    _armsCarregado = false;
    var lista = AppDomain.CurrentDomain.GetAssemblies(); // o scan é caro — uma vez basta
    for (int i = 0; i < lista.Length; i++) if (lista[i].GetName().Name == "RaldeVel") { _armsCarregado = true; break; }
   }
   return _armsCarregado.Value;
  }
 }
 /// <summary>
 /// Any exception while reading the setting is treated as integration off.
 /// </summary>
 public static bool Integrar { get { try { return ArmsCarregado && Ajustes.ArmsNo3D != null && Ajustes.ArmsNo3D.Value; } catch { return false; } } }

 // A câmera de visão dos braços: acompanha a do jogo, só na camada de mãos, desenhada
 // POR CIMA do 3D. Criada sob demanda.
 private static void Vista(Camera olho, bool ligar) {
  if (!ligar || olho == null) {
   if (_vista != null && _vista.enabled) _vista.enabled = false;
   return;
  }
  if (_vistaGo == null) {
   _vistaGo = new GameObject("JalveTro_BracosVista") { hideFlags = HideFlags.HideAndDontSave };
   UnityEngine.Object.DontDestroyOnLoad(_vistaGo);
   _vista = _vistaGo.AddComponent<Camera>();
   // Clearing only depth keeps the game image and draws the arms over it; depth + 0.12 makes this
   // camera render after the game camera.
   _vista.clearFlags = CameraClearFlags.Depth;
   _vista.nearClipPlane = 0.01f; _vista.farClipPlane = 4f; _vista.allowHDR = false;
   _vista.useOcclusionCulling = false;
  }
  _vistaGo.transform.SetPositionAndRotation(olho.transform.position, olho.transform.rotation);
  _vista.fieldOfView = olho.fieldOfView;
  _vista.depth = olho.depth + 0.12f;
  // Follows the game camera's render target so both draw into the same image.
  if (_vista.targetTexture != olho.targetTexture) _vista.targetTexture = olho.targetTexture;
  _vista.allowMSAA = olho.allowMSAA;
  _vista.cullingMask = 1 << Espaco.CamadaMaos; // só os braços
  // Se a camada de mãos for a mesma do 3D, a câmera do 3D já as desenha: sem esta, nada sai em dobro.
  bool liga = Espaco.CamadaMaos != Espaco.Camada;
  if (_vista.enabled != liga) _vista.enabled = liga;
 }

 /// <summary>
 /// Recursively sets the layer on a transform and all its descendants.
 /// </summary>
 private static void PorCamada(Transform t, int camada) {
  t.gameObject.layer = camada;
  for (int i = 0; i < t.childCount; i++) PorCamada(t.GetChild(i), camada);
 }

 private static void Camada(Lado l, int camada) {
  // Skips work when the layer is unchanged or the tube has not been built yet.
  if (l.Camada == camada || l.Tubo == null) return;
  l.Camada = camada;
  l.Tubo.layer = camada; l.TuboContorno.layer = camada; l.M.PorCamada(camada);
 }

 // A mira CABE NA TELA: fora da viewport (ou atrás da câmera) o ponto é trazido de volta
 // para dentro das margens, a uma distância limitada.
 private static Vector3 NaTela(Camera cam, Vector3 mundo) {
  var vp = cam.WorldToViewportPoint(mundo);
  // Points in front of the camera (depth ≥ 0.35) and within 7% of the viewport edges are returned
  // unchanged.
  if (vp.z >= 0.35f && vp.x >= 0.07f && vp.x <= 0.93f && vp.y >= 0.07f && vp.y <= 0.93f) return mundo;
  float z = Mathf.Clamp(vp.z, 0.45f, 2.2f);
  // Behind or too close: x is mirrored about the centre and y is capped at 0.35. For example,
  // viewport (1.2, 0.5, -1) becomes x = -0.2 clamped to 0.07, y = 0.35, depth 0.45.
  if (vp.z < 0.35f) { vp.x = 0.5f + (vp.x - 0.5f) * -1f; vp.y = Mathf.Min(vp.y, 0.35f); }
  return cam.ViewportToWorldPoint(new Vector3(Mathf.Clamp(vp.x, 0.07f, 0.93f), Mathf.Clamp(vp.y, 0.07f, 0.93f), z));
 }

 // A mira em 3D: o raio da câmera vai até o chão, o teto ou a primeira parede (colisor 2D
 // não-gatilho que não é de jogador) e é publicado em ChaveMira.
 static void PublicarMira(Camera cam, PlayerControl eu, bool ligada, out Vector3 alvo3D)
 {
  alvo3D = Vector3.zero;
  // The array is registered once and then updated in place every frame, so readers holding it see
  // new values.
  if (_mira == null) { _mira = new float[6]; AppDomain.CurrentDomain.SetData(ChaveMira, _mira); }
  _mira[3] = 1f;
  var frente = PrimeiraPessoa.Frente;
  _mira[4] = frente.x; _mira[5] = frente.y;
  // Ready and forward are written even when the aim is off; only the on flag is cleared.
  if (!ligada || cam == null) { _mira[2] = 0f; return; }
  var origem = cam.transform.position;
  var olhar = cam.transform.forward;
  float dist = 2.4f;
  // Camera height measured from the plane y = -5000. A downward ray is cut where it crosses that
  // plane, and an upward ray where it reaches parede above it.
  float altura = origem.y + 5000f;
  if (olhar.y < -0.001f) dist = Mathf.Min(dist, altura / -olhar.y);
  float parede = PrimeiraPessoa.Mundo != null ? PrimeiraPessoa.Mundo.AlturaParede : 1.32f;
  if (olhar.y > 0.001f) dist = Mathf.Min(dist, (parede - altura) / olhar.y);
  var plano = new Vector2(olhar.x, olhar.z);
  float mag = plano.magnitude;
  if (mag > 0.0001f)
  {
   try
   {
    int mascara = Compat12.MascaraDe(eu.Collider.gameObject.layer);
    // The wall test is a 2D raycast in the XZ plane. Ray length is scaled to planar length and
    // back. With planar magnitude 0.8 and dist 2.4, the cast reaches 1.92, and a hit at 1.0 gives
    // a 3D distance of 1.25.
    var hits = Compat12.RaycastAll(new Vector2(origem.x, origem.z), plano / mag, dist * mag, mascara);
    for (int k = 0; k < hits.Length; k++)
    {
     var col = hits[k].collider;
     // Triggers and colliders belonging to any player are ignored, so the shooter's own body does
     // not stop the ray.
     if (col == null || col.isTrigger || col.GetComponentInParent<PlayerControl>() != null) continue;
     dist = Mathf.Min(dist, hits[k].distance / mag);
    }
   }
   catch { }
  }
  alvo3D = origem + olhar * dist;
  // The published y is the world z plus 0.36. This is the offset subtracted again when state
  // coordinates are mapped back through Espaco.P.
  _mira[0] = alvo3D.x; _mira[1] = alvo3D.z + 0.36f; _mira[2] = 1f;
 }

 /// <summary>
 /// Places the hand at the wrist and sets the five finger curls. Closed uses the fist curl.
 /// Otherwise curl runs from relaxed to open by esticada, then is pulled toward the gesture's curls
 /// by pesoGesto.
 /// </summary>
 static void Pose(Lado l, Vector3 pulso, Quaternion rot, float escala, bool fechada, float esticada, float[] gesto, float pesoGesto, float dt)
 {
  var r = l.M.Raiz;
  if (!r.gameObject.activeSelf) r.gameObject.SetActive(true);
  r.SetPositionAndRotation(pulso, rot);
  r.localScale = Vector3.one * escala;
  for (int i = 0; i < 5; i++)
  {
   float c = fechada ? MaoModelo.Punho[i] : MaoModelo.Relaxada[i] + (MaoModelo.Aberta[i] - MaoModelo.Relaxada[i]) * esticada;
   if (gesto != null) c += (gesto[i] - c) * pesoGesto;
   _curva[i] = c;
  }
  // The second argument is 0 for a fist. Otherwise it shrinks as the arm extends or a gesture
  // takes over.
  l.M.Posar(_curva, fechada ? 0f : (1 - esticada) * (1 - pesoGesto), dt);
 }

 /// <summary>
 /// Creates a child with a mesh and renderer that neither casts nor receives shadows.
 /// </summary>
 private static GameObject Objeto(string nome, Transform pai, Mesh m, Material mat)
 {
  var go = Espaco.Objeto(nome, pai);
  go.AddComponent<MeshFilter>().sharedMesh = m;
  var mr = go.AddComponent<MeshRenderer>(); mr.sharedMaterial = mat;
  mr.shadowCastingMode = ShadowCastingMode.Off; mr.receiveShadows = false;
  return go;
 }

 // Cria o par de braços de um jogador antes da primeira vez que ele aparece.
 public static void Aquecer(int id)
 {
  // Needs integration on; ids that already have a pair are left alone.
  if (!Integrar || _pares.ContainsKey(id)) return;
  if (_raiz == null) { _raiz = Espaco.Objeto("JalveTro_Bracos", null); UnityEngine.Object.DontDestroyOnLoad(_raiz); }
  // The root is created first because Criar parents every object under it. It is left inactive
  // until Quadro turns it on.
  Criar(id); if (_raiz.activeSelf) _raiz.SetActive(false);
 }

 private static Par Criar(int id)
 {
  // The dark outline material is made once and shared by every arm and hand. If the shader is not
  // found, the tubes fall back to the colour material.
  if (_matContorno == null) { var sh = Materiais.Achar("Unlit/Color"); if (sh != null) { _matContorno = new Material(sh) { name = "JalveTro_BracosContorno", hideFlags = HideFlags.HideAndDontSave }; _matContorno.color = new Color(0.03f, 0.03f, 0.04f); } }
  var par = new Par();
  foreach (var (l, esq) in new[] { (par.E, true), (par.D, false) })
  {
   l.Malha = new Mesh { name = "JalveTro_BracoTubo", hideFlags = HideFlags.HideAndDontSave }; l.Malha.MarkDynamic();
   l.MalhaContorno = new Mesh { name = "JalveTro_BracoTuboContorno", hideFlags = HideFlags.HideAndDontSave }; l.MalhaContorno.MarkDynamic();
   l.Tubo = Objeto("BracoTubo" + id + (esq ? "E" : "D"), _raiz.transform, l.Malha, MalhaCor.Material);
   l.TuboContorno = Objeto("BracoTuboContorno" + id + (esq ? "E" : "D"), _raiz.transform, l.MalhaContorno, _matContorno ?? MalhaCor.Material);
   // The local check is wrapped because reading the local player can throw. A failure counts as
   // not local.
   bool minha = false; try { minha = PlayerControl.LocalPlayer != null && PlayerControl.LocalPlayer.PlayerId == id; } catch { }
   l.M = MaoModelo.Criar("BracoMao" + id + (esq ? "E" : "D"), _raiz.transform, esq, Espaco.Camada, MalhaCor.Material, _matContorno, 0.0045f, !minha, "mao");
   // Camada = -1 forces Camada to actually assign the default layer to the new objects.
   l.Camada = -1; Camada(l, Espaco.Camada);
  }
  _pares[id] = par; return par;
 }

 private static void Tubo(Lado l, Vector3 a, Vector3 cotovelo, Vector3 b, float rOmbro, float rPulso, Color cor, Color sombra)
 {
  // Quadratic Bézier from shoulder through the elbow control point to the wrist, sampled at N + 1
  // points.
  for (int i = 0; i <= N; i++)
  {
   float t = i / (float)N, u = 1 - t;
   _pts[i] = a * (u * u) + cotovelo * (2 * u * t) + b * (t * t);
  }
  const int quad = S;
  int nv = (N + 1) * quad;
  var vert = new Il2CppStructArray<Vector3>(nv);
  var verto = new Il2CppStructArray<Vector3>(nv);
  var cores = new Il2CppStructArray<Color32>(nv);
  var luz = new Vector3(0.3f, 0.85f, -0.4f).normalized;
  var meio = Color.Lerp(sombra, cor, 0.35f);
  for (int i = 0; i <= N; i++)
  {
   // The tangent uses the next point, or the previous one at the last ring, so every ring has a
   // direction.
   var frente = (i < N ? _pts[i + 1] - _pts[i] : _pts[i] - _pts[i - 1]).normalized;
   var u = Vector3.Cross(frente, Vector3.up);
   // When the tangent is nearly vertical, the cross product with up collapses, so world right is
   // used as the ring's side axis.
   if (u.sqrMagnitude < 1e-4f) u = Vector3.right;
   u.Normalize(); var v = Vector3.Cross(frente, u).normalized;
   float f = i / (float)N;
   // O braço afina do ombro até o pulso; o trecho final (o toco do pulso) engrossa um pouco.
   float raio = Mathf.Lerp(rOmbro, rPulso, f * f * (3 - 2 * f));
   // f > 0.84 holds for the last three rings (12/14, 13/14, 14/14).
   bool toco = f > 0.84f; if (toco) raio *= 1.16f;
   for (int j = 0; j < quad; j++)
   {
    float ang = j * Mathf.PI * 2 / quad;
    var dir = u * Mathf.Cos(ang) + v * Mathf.Sin(ang);
    vert[i * quad + j] = _pts[i] + dir * raio;
    // The outline ring is the same ring pushed 0.0045 outward.
    verto[i * quad + j] = _pts[i] + dir * (raio + 0.0045f);
    // Simple directional shading: a vertex facing the fixed light gets up to the full colour, and
    // one facing away goes toward the shadow colour.
    float ilum = Mathf.Clamp01(0.45f + 0.6f * Vector3.Dot(dir, luz));
    var c = toco ? Color.Lerp(meio * 0.8f, meio, ilum) : Color.Lerp(sombra, cor, ilum);
    c.a = 1; cores[i * quad + j] = c;
   }
  }
  int trian = N * quad * 6;
  // Triangle indices are built only when the vertex count differs, which happens on first use.
  // Later frames upload just positions and colours.
  if (l.Malha.vertexCount != nv)
  {
   var tri = new Il2CppStructArray<int>(trian); var trio = new Il2CppStructArray<int>(trian);
   int k = 0;
   for (int i = 0; i < N; i++) for (int j = 0; j < quad; j++)
   {
    int p = i * quad + j, q = i * quad + (j + 1) % quad, p2 = p + quad, q2 = q + quad;
    tri[k] = p; tri[k + 1] = q; tri[k + 2] = p2; tri[k + 3] = q; tri[k + 4] = q2; tri[k + 5] = p2;
    // The outline mesh uses reversed winding, so its inner faces show around the body tube.
    trio[k] = p; trio[k + 1] = p2; trio[k + 2] = q; trio[k + 3] = q; trio[k + 4] = p2; trio[k + 5] = q2;
    k += 6;
   }
   l.Malha.Clear(); l.Malha.vertices = vert; l.Malha.colors32 = cores; l.Malha.triangles = tri;
   l.MalhaContorno.Clear(); l.MalhaContorno.vertices = verto; l.MalhaContorno.triangles = trio;
  }
  else { l.Malha.vertices = vert; l.Malha.colors32 = cores; l.MalhaContorno.vertices = verto; }
  // Bounds must be recomputed after moving vertices, or the tube can be culled while visible.
  l.Malha.RecalculateBounds(); l.MalhaContorno.RecalculateBounds();
  if (!l.Tubo.activeSelf) { l.Tubo.SetActive(true); l.TuboContorno.SetActive(true); }
 }

 private static void Colorir(Par p, Color cor, Color sombra)
 {
  // Skips recolouring the hand models when the body colour is unchanged.
  if (cor == p.Cor) return;
  p.Cor = cor;
  p.E.M.Colorir(cor, sombra); p.D.M.Colorir(cor, sombra);
 }

 private static void EsconderLado(Lado l)
 {
  if (l.Tubo != null && l.Tubo.activeSelf) { l.Tubo.SetActive(false); l.TuboContorno.SetActive(false); }
  if (l.M != null && l.Mao.gameObject.activeSelf) l.Mao.gameObject.SetActive(false);
 }

 // Um quadro: publica a mira, lê o estado do Arms e desenha os braços de cada jogador visível.
 public static void Quadro(Camera cam, PlayerControl eu, bool ui, float raioLuz, Vector2 luz)
 {
  // Without integration, the flags and the aim's on/ready are reset, everything is hidden, and the
  // separate flag reports whether the module is loaded.
  if (!Integrar)
  {
   LocalAtivo = false; LocalEsticado = false; MaoForaDoDuto = null;
   if (_mira != null && (_mira[2] != 0f || _mira[3] != 0f)) { _mira[2] = 0f; _mira[3] = 0f; }
   if (_raiz != null && _raiz.activeSelf) Esconder();
   SemArms(ArmsCarregado);
   Diag = ArmsCarregado ? "Arms instalado, fora do 3D ([Arms] BracosNo3D desligado)" : "sem Arms";
   return;
  }
  SemArms(false);
  bool miraLigada = !ui && cam != null && eu != null && !Garra.Ativa;
  PublicarMira(cam, eu, miraLigada, out var alvo3D);
  // Must run after PublicarMira, because Fingir reads the aim values written there.
  if (TesteFingir && eu != null) Fingir(eu, alvo3D);
  float[] est; try { est = AppDomain.CurrentDomain.GetData(ChaveEstado) as float[]; } catch { est = null; }
  // The state must hold at least 16 blocks of 16 floats (256 values). It is also hidden while
  // Garra is active.
  if (est == null || est.Length < Campos * Campos || Garra.Ativa) { LocalAtivo = false; Esconder(); return; }
  if (_raiz == null) { _raiz = Espaco.Objeto("JalveTro_Bracos", null); UnityEngine.Object.DontDestroyOnLoad(_raiz); }
  if (!_raiz.activeSelf) _raiz.SetActive(true);
  // Every pair starts unseen. Any pair not reached in the loop is hidden at the end.
  foreach (var p in _pares.Values) p.Visto = false;
  LocalAtivo = false; LocalEsticado = false; MaoForaDoDuto = null;
  bool dentroDuto = DutoFP.Dentro; // dentro do duto a câmera de visão sai
  Vista(cam, cam != null && !dentroDuto);
  // Capping dt at 0.1 s stops a long frame from jumping the smoothing.
  float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
  int n = 0;
  float hMira = Mathf.Clamp(alvo3D.y + 5000f, 0.05f, 1.2f); // altura da mira sobre o chão
  var todos = PlayerControl.AllPlayerControls;
  try
  {
   for (int k = 0; k < todos.Count; k++)
   {
    var p = todos[k]; if (p == null) continue;
    int id = p.PlayerId, b0 = id * Campos;
    // Skips blocks past the end of the array and players whose field 15 is below 0.5.
    if (b0 + Campos > est.Length || est[b0 + 15] < 0.5f) continue;
    bool minha = p.Pointer == eu.Pointer;
    var posJogador = (Vector2)p.transform.position;
    // Other players farther than the light radius plus 1.5 from the light centre are not drawn.
    if (!minha && (posJogador - luz).magnitude > raioLuz + 1.5f) continue;
    try { if (!minha && p.Data != null && p.Data.IsDead) continue; } catch { }
    if (!_pares.TryGetValue(id, out var par) || par.E.Tubo == null) par = Criar(id);
    par.Visto = true;
    if (minha) LocalAtivo = true;
    try
    {
     if (Tripulante3D.LerCores(p.cosmetics.currentBodySprite.BodySprite, out var corpo, out var tras, out _, out _, out _))
      Colorir(par, corpo, tras);
    }
    catch { }
    // Hand scale comes from field 14. Values up to 0.01 mean 1, and the rest are clamped to
    // 0.5–2.5, so 3.0 becomes 2.5.
    float escMao = Mathf.Clamp(est[b0 + 14] > 0.01f ? est[b0 + 14] : 1f, 0.5f, 2.5f);
    float rPulso = 0.42f * escMao;
    for (int lado = 0; lado < 2; lado++)
    {
     var l = lado == 0 ? par.E : par.D;
     // Outside a duct, the local arms go on the hand layer and follow the camera. Every other case
     // is drawn in world space below.
     if (minha && !dentroDuto)
     {
      Camada(l, Espaco.CamadaMaos);
      Minha(l, par, cam, est, b0, lado, hMira, id, escMao, dt);
      continue;
     }
     Camada(l, Espaco.Camada);
     float esticadaAlvo = est[b0 + 4 + lado];
     // The local player inside a duct uses the same 0.3 on / 0.2 off hysteresis as Minha, and
     // hides an arm that is not extended.
     if (minha) { l.Esticada = l.Esticada ? esticadaAlvo > 0.2f : esticadaAlvo > 0.3f; if (!l.Esticada) { EsconderLado(l); continue; } LocalEsticado = true; }
     var pulso = new Vector2(est[b0 + lado * 2], est[b0 + 1 + lado * 2]);
     var cot = new Vector2(est[b0 + 10 + lado * 2], est[b0 + 11 + lado * 2]);
     bool fech = est[b0 + 6 + lado] > 0.5f;
     Vector3 om, pl;
     // In a duct, the local arm uses fixed heights 0.05 and 0.25; other players use rPulso as
     // height for both ends.
     if (minha) { om = Espaco.P(cot.x, cot.y - 0.36f, 0.05f); pl = Espaco.P(pulso.x, pulso.y - 0.36f, 0.25f); MaoForaDoDuto = pl; }
     else { om = Espaco.P(cot.x, cot.y - 0.36f, rPulso); pl = Espaco.P(pulso.x, pulso.y - 0.36f, rPulso); }
     var arm = pl - om; float alc = arm.magnitude; var dirArm = alc > 1e-4f ? arm / alc : Vector3.forward;
     MaosNoMundo[id * 2 + lado] = (pl, dirArm, Time.frameCount);
     // The elbow sags less as reach grows. Reach 1 gives 0.08, and reach 0 gives 0.14, clamped to
     // 0.12, each times the hand scale.
     var cotovelo = (om + pl) * 0.5f + Vector3.down * Mathf.Clamp(0.14f - alc * 0.06f, 0.02f, 0.12f) * escMao;
     // The tube stops 0.05 × scale short of the hand point so the hand model covers its end.
     var pc = pl - dirArm * 0.05f * escMao;
     Tubo(l, om, cotovelo, pc, 0.042f * escMao, 0.027f * escMao, par.Cor, par.Cor * 0.55f);
     var rot = Quaternion.LookRotation((pc - cotovelo).normalized, Vector3.up);
     Pose(l, pc, rot, 1.15f * escMao, fech, 1f, null, 0f, dt);
    }
    n++;
   }
  }
  catch (Exception e) { Diag = "erro " + e.Message; }
  foreach (var p in _pares.Values) if (!p.Visto) { EsconderLado(p.E); EsconderLado(p.D); }
  Desenhados = n; Diag = "mira=" + (_mira != null ? _mira[0].ToString("0.00") + "," + _mira[1].ToString("0.00") + " lig=" + _mira[2] : "-") + " desenhados=" + n + " local=" + LocalAtivo + " trocas=" + Trocas + " tE=" + _tE.ToString("0.00") + " tD=" + _tD.ToString("0.00");
 }

 // O braço do jogador local, preso à câmera: do repouso até a mira conforme estica.
 private static void Minha(Lado l, Par par, Camera cam, float[] est, int b0, int lado, float hMira, int id, float H, float dt)
 {
  var t = cam.transform;
  bool esq = lado == 0; float s = esq ? -1f : 1f;
  float esticadaAlvo = est[b0 + 4 + lado];
  bool fechada = est[b0 + 6 + lado] > 0.5f;
  bool antes = l.Esticada;
  // Switching on needs more than 0.3, and switching off needs 0.2 or less. A value of 0.25 keeps
  // whatever state the arm already had.
  l.Esticada = l.Esticada ? esticadaAlvo > 0.2f : esticadaAlvo > 0.3f; // histerese PRÓPRIA de cada braço
  if (antes != l.Esticada) Trocas++;
  if (esq) _tE = l.T; else _tD = l.T;
  // T moves at 1/0.2 per second, so a full reach or retract takes 0.2 s. Smoothstep then eases it
  // into p.
  l.T = Mathf.MoveTowards(l.T, l.Esticada ? 1f : 0f, dt / 0.2f);
  float p = l.T * l.T * (3f - 2f * l.T);
  if (l.Esticada) LocalEsticado = true;
  var ombro = t.TransformPoint(new Vector3(OmbroVista.x * s, OmbroVista.y, OmbroVista.z));
  var repouso = t.TransformPoint(new Vector3(MaoParada.x * s, MaoParada.y, MaoParada.z) + MolaDasMaos.Pos(esq));
  var intent = t.TransformDirection(new Vector3(0.10f * s, 1.0f, 0.28f));
  // Conjugating by the camera rotation applies the spring offset in camera-local axes. The rest
  // pose looks along the camera-local intent with its up facing backward.
  var rot = t.rotation * MolaDasMaos.Rot(esq) * Quaternion.Inverse(t.rotation) * Quaternion.LookRotation(intent, -t.forward);
  var uv = new Vector2(est[b0 + lado * 2], est[b0 + 1 + lado * 2]);
  var mira = NaTela(cam, Espaco.P(uv.x, uv.y - 0.36f, hMira));
  // The target snaps instead of sliding when there is none yet or the arm is fully retracted. This
  // stops the hand from sweeping in from a stale position.
  if (!l.TemAlvo || p <= 0.001f) { l.Alvo = l.Esticada ? mira : repouso; l.TemAlvo = true; }
  // Exponential smoothing toward the aim. At 60 fps, about 23% of the remaining gap closes each
  // frame.
  l.Alvo = Vector3.Lerp(l.Alvo, mira, 1 - Mathf.Exp(-dt * 16));
  var alvo = Vector3.Lerp(repouso, l.Alvo, p);
  var arm = alvo - ombro; var alc = arm.magnitude; var dirArm = alc > 1e-4f ? arm / alc : t.forward;
  var rotMira = Quaternion.LookRotation(dirArm, t.up);
  rot = Compat12.Slerp(rot, rotMira, p);
  // The wrist sits 0.035 × H behind the target along the hand's forward.
  var pulso = alvo - rot * Vector3.forward * 0.035f * H;
  // O gesto do Arms, quando houver, puxa a mão para a pose dele.
  float w = 0f; float[] pesosGesto = null;
  if (Maos.PoseDoGesto(esq, out var mro, out var qro, out var pesos, out w))
  {
   // The gesture weight is eased with smoothstep before moving the wrist, rotation and target
   // toward the gesture pose.
   w = w * w * (3f - 2f * w);
   pesosGesto = pesos;
   pulso = Vector3.Lerp(pulso, t.TransformPoint(mro * (1.3636363f * H)), w);
   rot = Compat12.Slerp(rot, t.rotation * qro, w); alvo = Vector3.Lerp(alvo, pulso, w);
  }
  MaosNoMundo[id * 2 + lado] = (alvo, dirArm, Time.frameCount);
  // Cotovelo abaixo da linha do braço e jogado pra fora.
  var cotovelo = (ombro + pulso) * 0.5f + t.right * (s * Mathf.Lerp(0.07f, 0.03f, p)) - t.up * Mathf.Lerp(0.06f, 0.025f, p) * H;
  Tubo(l, ombro, cotovelo, pulso, 0.04f * H, 0.025f * H, par.Cor, par.Cor * 0.55f);
  // The fist is kept only while the gesture weight is below half.
  Pose(l, pulso, rot, EscalaMinha * H, fechada && w < 0.5f, p, pesosGesto, w, dt);
 }

 // Escreve um estado falso do Arms para testar o desenho sem ele.
 private static void Fingir(PlayerControl eu, Vector3 alvo3D)
 {
  // The fake array is sized for 256 players, well above the 256-value minimum Quadro checks, and
  // registered once under the state key.
  if (_falso == null) { _falso = new float[Campos * 256]; AppDomain.CurrentDomain.SetData(ChaveEstado, _falso); }
  int b = eu.PlayerId * Campos;
  var pos = (Vector2)eu.transform.position;
  var frente = pos + PrimeiraPessoa.Girar(new Vector2(-0.22f, 0f));
  var o = pos + PrimeiraPessoa.Girar(new Vector2(0.22f, 0f));
  var alvo = new Vector2(_mira[0], _mira[1]);
  if (TesteAtras) alvo = pos - PrimeiraPessoa.Frente * 1.2f;
  // Reach from the left shoulder toward the aim is capped at 1.1. Extension is reach / 1.1, so a
  // reach of 0.55 gives 0.5.
  var dir = alvo - frente; if (dir.magnitude > 1.1f) dir = dir.normalized * 1.1f;
  var f2 = frente + dir;
  _falso[b] = f2.x; _falso[b + 1] = f2.y; _falso[b + 2] = o.x; _falso[b + 3] = o.y - 0.15f;
  _falso[b + 4] = TesteParadas ? 0.1f : Mathf.Clamp01(dir.magnitude / 1.1f);
  // Oscillating, the right arm stays between 0.21 and 0.29. That never crosses 0.3, so it
  // exercises the hysteresis band without switching the arm on.
  _falso[b + 5] = TesteOscilar ? 0.25f + 0.04f * Mathf.Sin(Time.time * 9f) : 0.1f;
  _falso[b + 6] = TesteFechada ? 1f : 0f;
  _falso[b + 7] = 0f;
  _falso[b + 10] = frente.x; _falso[b + 11] = frente.y; _falso[b + 12] = o.x; _falso[b + 13] = o.y;
  _falso[b + 14] = 1f; _falso[b + 15] = 1f;
  // With TesteOutro, only the first other non-null player gets a fixed pose; the loop returns
  // after it.
  if (!TesteOutro) return;
  var todos = PlayerControl.AllPlayerControls;
  for (int k = 0; k < todos.Count; k++)
  {
   var p = todos[k]; if (p == null || p.Pointer == eu.Pointer) continue;
   int b2 = p.PlayerId * Campos;
   var pos2 = (Vector2)p.transform.position;
   _falso[b2] = pos2.x - 0.85f; _falso[b2 + 1] = pos2.y + 0.05f; _falso[b2 + 2] = pos2.x + 0.32f; _falso[b2 + 3] = pos2.y - 0.42f;
   _falso[b2 + 4] = 0.8f; _falso[b2 + 5] = 0.4f; _falso[b2 + 6] = 1f; _falso[b2 + 7] = 0f;
   _falso[b2 + 10] = pos2.x - 0.22f; _falso[b2 + 11] = pos2.y; _falso[b2 + 12] = pos2.x + 0.22f; _falso[b2 + 13] = pos2.y;
   _falso[b2 + 14] = 1f; _falso[b2 + 15] = 1f;
   return; // um basta
  }
 }

 // Publica em ChaveSemArms se o Arms está instalado mas fora do 3D.
 private static void SemArms(bool ligado)
 {
  // The flag array is created only when it first needs to be set; until then, a false request does
  // nothing.
  if (_semArms == null)
  {
   if (!ligado) return;
   _semArms = new float[1];
   try { AppDomain.CurrentDomain.SetData(ChaveSemArms, _semArms); } catch { }
  }
  _semArms[0] = ligado ? 1f : 0f;
 }

 public static void Esconder()
 {
  SemArms(false);
  // Turning the view camera off first means no separate hand camera keeps rendering while the arms
  // are hidden.
  Vista(null, false);
  if (_mira != null) { _mira[2] = 0f; _mira[3] = 0f; }
  if (_raiz != null && _raiz.activeSelf) _raiz.SetActive(false);
 }

 /// <summary>
 /// Destroys the root and with it every arm object. Clearing the dictionary makes later frames
 /// rebuild pairs from scratch.
 /// </summary>
 public static void Destruir() { if (_raiz != null) Espaco.Destruir(_raiz); _raiz = null; _pares.Clear(); }
}
