/*
 * Keeps arms attached to dead bodies instead of letting them vanish. Guardar snapshots a living
 * player's two arm ropes by player id. Each Quadro call expires old snapshots and binds each new
 * DeadBody, from the caller's array or a throttled scene search, to a Morto. That Morto's ropes
 * come from the snapshot, from a pose left by an earlier body of the same id, or from a default
 * outstretched pose. Bodies that are present and active then step their ropes around shoulders
 * taken from renderer bounds and draw them. Vanished bodies leave their pose in _formas, and
 * Limpar drops all state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using RaldeVel.Nucleo;

namespace RaldeVel.Jogo;

internal static class BracosDosMortos {
// Em vez de sumir ao virar morto, o braço segue existindo preso ao corpo.
private static readonly Dictionary<byte, Foto> _fotos = new Dictionary<byte, Foto>();
/// <summary>
/// Last poses of bodies that disappeared, keyed by player id; the next body of that id takes and
/// removes its entry, and Quadro never expires these.
/// </summary>
private static readonly Dictionary<byte, Foto> _formas = new Dictionary<byte, Foto>();
/// <summary>
/// Keyed by DeadBody.Pointer, so a body reached through both arrays in Quadro is bound only once.
/// </summary>
private static readonly Dictionary<nint, Morto> _mortos = new Dictionary<nint, Morto>();

private sealed class Foto {
public List<V2> E, D;
public V2 OmbroE, OmbroD;
public float H;
public Color32 Cor, Sombra;
/// <summary>
/// Unscaled time of the snapshot, compared against the 8 s limit in Quadro.
/// </summary>
public float T;
}

private sealed class Morto {
public DeadBody Corpo;
public byte Id;
public DesenhoDoBraco DesE, DesD;
public readonly Corda E = new Corda(), D = new Corda();
public Color32 Cor, Sombra;
public float H;
public V2 AntesE, AntesD; // ombros registrados, para seguir o corpo
}

private static float _proxBusca;

/// <summary>
/// Counts bodies bound by Ligar; Limpar does not reset it.
/// </summary>
public static int Feitos;

public static void Guardar(byte id, BracoFisica e, BracoFisica d, float H, Color32 cor, Color32 sombra) {
_fotos[id] = new Foto {
E = Copia(e), D = Copia(d),
OmbroE = e.Ombro, OmbroD = d.Ombro,
H = H, Cor = cor, Sombra = sombra,
T = Time.unscaledTime,
};
}

/// <summary>
/// Downsamples to about 40 points. With 100 points, passo is 2, so indices 0 through 98 are taken
/// and then point 99 is appended. Fewer than 2 points returns null, which Montar treats as having
/// no snapshot.
/// </summary>
private static List<V2> Copia(BracoFisica br) {
var s = br.Corda.P;
if (s == null || s.Count < 2) return null;
var lista = new List<V2>(s.Count);
int passo = Math.Max(1, s.Count / 40);
// sempre a partir do ombro, nunca a partir da ponta
for (int i = 0; i < s.Count; i += passo) lista.Add(s[i]);
// Keeps the hand tip even when the stride skips it.
if (lista[lista.Count - 1].X != s[s.Count - 1].X || lista[lista.Count - 1].Y != s[s.Count - 1].Y)
lista.Add(s[s.Count - 1]);
return lista;
}

public static void Limpar() {
foreach (var m in _mortos.Values) { m.DesE?.Destruir(); m.DesD?.Destruir(); }
_mortos.Clear();
_fotos.Clear();
_formas.Clear();
_vistos = new DeadBody[0];
}

private static DeadBody[] _vistos = new DeadBody[0];

public static void Quadro(float dt, DeadBody[] corpos) {
float agora = Time.unscaledTime;
// Fotos com mais de 8 s vencem.
if (_fotos.Count > 0) {
var tirar = new List<byte>();
foreach (var kv in _fotos) if (agora - kv.Value.T > 8f) tirar.Add(kv.Key);
foreach (var k in tirar) _fotos.Remove(k);
}
// FindObjectsOfType caro: só quando há algo à espera de virar braço, e de
// 0,12 em 0,12 s.
if (_fotos.Count > 0 && agora > _proxBusca) {
_proxBusca = agora + 0.12f;
// A failed search leaves the previous _vistos in place.
try { _vistos = UnityEngine.Object.FindObjectsOfType<DeadBody>(); } catch {}
}
Ligar(corpos);
Ligar(_vistos);

List<nint> remover = null;
foreach (var kv in _mortos) {
var m = kv.Value;
bool ativo = false;
// Counts as active only when the object is active in the hierarchy and its y scale exceeds 0.6.
try { ativo = m.Corpo != null && m.Corpo.gameObject.activeInHierarchy
&& m.Corpo.transform.localScale.y > 0.6f * Math.Abs(m.Corpo.transform.localScale.x > 0 ? 1 : 1); } catch {}
// Unity's overloaded null test also catches destroyed bodies.
if (m.Corpo == null) {
// Desapareceu: guarda a última pose e destrói o desenho.
// A forma fica para um novo corpo do mesmo jogador.
if (m.E.Nos >= 2 && m.D.Nos >= 2) {
_formas[m.Id] = new Foto {
E = new List<V2>(m.E.P), D = new List<V2>(m.D.P),
OmbroE = m.AntesE, OmbroD = m.AntesD,
H = m.H, Cor = m.Cor, Sombra = m.Sombra, T = agora,
};
}
m.DesE?.Destruir(); m.DesD?.Destruir();
(remover ??= new List<nint>()).Add(kv.Key);
continue;
}
// Afundou no chão ou acabou de ser engolido pela cratera: o braço some junto.
if (Vibora.AfundandoOuFoi(m.Id)) { m.DesE?.Esconder(); m.DesD?.Esconder(); continue; }
// Corpo inativo ou encolhido: esconde o braço.
bool encolhido = false;
try { encolhido = m.Corpo.transform.localScale.y < 0.6f; } catch {}
if (!ativo || encolhido) { m.DesE?.Esconder(); m.DesD?.Esconder(); continue; }
Passo(m, dt);
}
// Removal waits until the loop ends because a Dictionary cannot change while it is being
// enumerated.
if (remover != null) foreach (var k in remover) _mortos.Remove(k);
}

private static void Ligar(DeadBody[] corpos) {
if (corpos == null) return;
foreach (var c in corpos) {
if (c == null) continue;
nint ptr;
try { ptr = c.Pointer; } catch { continue; }
if (_mortos.ContainsKey(ptr)) continue;
byte id;
try { id = c.ParentId; } catch { continue; }
// A snapshot is used only once; without one, the leftover pose from a vanished body is used and
// removed.
_fotos.TryGetValue(id, out Foto foto); _fotos.Remove(id);
Foto forma; if (foto == null && _formas.TryGetValue(id, out forma)) { foto = forma; _formas.Remove(id); }
var m = new Morto { Corpo = c, Id = id };
Ombros(c, out V2 oe, out V2 od, out _, out _, out _);
// Arm scale defaults to 0.8 when nothing was saved.
float Hh = foto != null ? foto.H : 0.8f;
m.H = Hh;
if (foto != null) { m.Cor = foto.Cor; m.Sombra = foto.Sombra; }
else CoresDe(id, out m.Cor, out m.Sombra);
// Sem foto, o braço sai esticado para fora do corpo.
Montar(m.E, foto?.E, foto != null ? foto.OmbroE : V2.Zero, oe, new V2(-0.32f * Hh, -0.12f * Hh));
Montar(m.D, foto?.D, foto != null ? foto.OmbroD : V2.Zero, od, new V2( 0.32f * Hh, -0.12f * Hh));
// Records the shoulders so Passo can detect a jump on the next frame.
m.AntesE = oe; m.AntesD = od;
var q = Desempenho.Qualidade;
m.DesE = new DesenhoDoBraco("RaldeVel_mortoE_" + id, q, 24);
m.DesD = new DesenhoDoBraco("RaldeVel_mortoD_" + id, q, 24);
_mortos[ptr] = m;
Feitos++;
}
}

// Translada a forma da foto para o ombro de agora: o braço fica na mesma
// posição relativa ao corpo.
private static void Montar(Corda c, List<V2> pontos, V2 ombroAntes, V2 ombro, V2 jogado) {
var lista = new List<V2>();
if (pontos != null && pontos.Count >= 2) {
// Example: snapshot shoulder (1,0), point (1.5,-0.3), new shoulder (4,2) gives (4.5,1.7).
foreach (var p in pontos) lista.Add(ombro + (p - ombroAntes));
} else {
// Eight evenly spaced points. With Hh 0.8, the left arm ends at (-0.256,-0.096) from the shoulder.
for (int i = 0; i < 8; i++) lista.Add(ombro + jogado * (i / 7f));
}
c.Definir(lista);
}

// Ombros a partir dos limites do primeiro bodyRenderer; sem ele, tamanho
// padrão em torno da posição do corpo.
private static void Ombros(DeadBody c, out V2 e, out V2 d, out V2 centro, out float rx, out float ry) {
Vector3 p = c.transform.position;
var tam = new Vector3(0.3f, 0.2f, 0);
try {
var rs = c.bodyRenderers;
if (rs != null && rs.Length > 0 && rs[0] != null) { var b = rs[0].bounds; p = b.center; tam = b.extents; }
} catch {}
centro = new V2(p.x, p.y); rx = tam.x; ry = tam.y;
// Shoulders sit at 80% of the half-width to each side and a quarter of the half-height above the
// center.
e = centro + new V2(-tam.x * 0.8f, tam.y * 0.25f);
d = centro + new V2( tam.x * 0.8f, tam.y * 0.25f);
}

private static void Passo(Morto m, float dt) {
Ombros(m.Corpo, out V2 e, out V2 d, out V2 centro, out float rx, out float ry);
// O corpo saltou longe: o braço vai junto.
if (V2.Dist(e, m.AntesE) > 1.2f) m.E.Transladar(e - m.AntesE);
if (V2.Dist(d, m.AntesD) > 1.2f) m.D.Transladar(d - m.AntesD);
m.AntesE = e; m.AntesD = d;
m.E.PassoSolto(dt, e, 7f);
m.D.PassoSolto(dt, d, 7f);
int layer = 0, ordem = 0;
float z = 0;
try {
var r = m.Corpo.bodyRenderers[0];
layer = r.sortingLayerID; ordem = r.sortingOrder;
z = r.transform.position.z - Profundidade.Frente;
} catch { z = m.Corpo.transform.position.z - Profundidade.Frente; }
Color32 cor = m.Cor, som = m.Sombra;
float alfa = 1f;
float p = Vibora.Progresso(m.Id);
if (p >= 0f) {
// a cratera tinge o braço de verde e o apaga
float k = Nucleo.M.Clamp01(p / 0.8f);
cor = Mistura(m.Cor, 128, 214, 52, 0.85f * k);
som = Mistura(m.Sombra, 58, 128, 26, 0.85f * k);
alfa = 1f - 0.75f * k;
}
var perfil = Ajustes.Perfil;
// (0,-1) is the fallback direction.
var luz = new V2(0.5f, -0.86f).Norm(new V2(0, -1));
Desenhar(m.DesE, m.E, perfil, -1, m.H, luz, centro, rx, ry, z, cor, som, alfa, layer, ordem);
Desenhar(m.DesD, m.D, perfil, 1, m.H, luz, centro, rx, ry, z, cor, som, alfa, layer, ordem);
}

private static Color32 Mistura(Color32 a, byte r, byte g, byte b, float k) {
var c = a;
// Because k is in [0,1], each channel stays between the two inputs before the byte cast truncates
// it.
c.r = (byte)(a.r + (r - a.r) * k); c.g = (byte)(a.g + (g - a.g) * k); c.b = (byte)(a.b + (b - a.b) * k);
return c;
}

private static void Desenhar(DesenhoDoBraco des, Corda c, PerfilDoBraco perfil, int lado,
float H, V2 sombraDir, V2 centro, float rx, float ry, float z, Color32 cor, Color32 sombra,
float alfa, int camada, int ordem) {
if (des == null || c.Nos < 2) return;
var pts = c.P;
var mao = pts[pts.Count - 1];
// The hand direction runs from the third-from-last point to the tip; the fallback points sideways
// by lado.
var dirMao = (mao - pts[Math.Max(0, pts.Count - 3)]).Norm(new V2(lado, 0));
var pose = new PoseDesenho {
Ombro = pts[0], C1 = V2.Lerp(pts[0], mao, 0.33f), C2 = V2.Lerp(pts[0], mao, 0.66f), Mao = mao, DirMao = dirMao,
Linha = pts,
Escala = H, Lado = lado, Fechamento = 0.2f, Aponta = 0f, Virada = 0f, Tensao = 0f,
SombraDir = sombraDir,
TemCorpo = true, CorpoCentro = centro, CorpoRx = rx * 0.9f, CorpoRy = ry * 0.9f,
};
des.Desenhar(perfil, pose, z, cor, sombra, alfa, camada, ordem);
}

private static void CoresDe(byte id, out Color32 cor, out Color32 sombra) {
// Grey is used when the player or the color index is unavailable.
cor = new Color32(200, 200, 200, 255); sombra = new Color32(120, 120, 120, 255);
try {
var b = Bracos.DoJogador(id);
int i = b != null ? b.Pc.cosmetics.ColorId : -1;
var pal = Palette.PlayerColors; var ps = Palette.ShadowColors;
if (i >= 0 && i < pal.Length) cor = pal[i];
if (i >= 0 && i < ps.Length) sombra = ps[i];
} catch {}
}
/// <summary>
/// Returns the hand tip nearer to de. Returns null if the body is unbound, if both ropes have fewer
/// than 2 points, or if anything throws.
/// </summary>
public static System.Nullable<V2> MaoDe(DeadBody c, V2 de) {
try {
if (c == null || !_mortos.TryGetValue(c.Pointer, out var m)) return null;
V2? best = null; float bd = float.MaxValue;
foreach (var b in new[] { m.E, m.D }) {
if (b.Nos < 2) continue;
var mao = b.P[b.Nos - 1];
float d = V2.Dist(mao, de);
if (d < bd) { bd = d; best = mao; }
}
return best;
} catch { return null; }
}

/// <summary>
/// Reports the counts of bound bodies, pending snapshots and bodies made.
/// </summary>
public static string Resumo() =>
"mortosComBraco=" + _mortos.Count + " fotos=" + _fotos.Count + " feitos=" + Feitos;
}
