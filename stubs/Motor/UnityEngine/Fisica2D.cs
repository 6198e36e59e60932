// Stand-in do motor (UnityEngine): Physics2D responde às consultas sobre os colisores 2D ligados da cena
// (caixa, círculo, aresta, polígono), com máscara de camadas. Os corpos só se movem pelo que o código põe.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial struct RaycastHit2D
    {
        public Collider2D collider { get; set; }
        public Vector2 point { get; set; }
        public Vector2 normal { get; set; }
        public float distance { get; set; }
        public float fraction { get; set; }
        public Vector2 centroid { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody2D rigidbody => collider != null ? collider.attachedRigidbody : null;
        public static implicit operator bool(RaycastHit2D h) => h.collider != null;
    }

    public enum RigidbodyType2D { Dynamic, Kinematic, Static }

    public partial class Rigidbody2D : Component
    {
        public Rigidbody2D() { }
        public Rigidbody2D(IntPtr p) : base(p) { }
        public Vector2 velocity { get; set; }
        public float angularVelocity { get; set; }
        public Vector2 position { get => transform.position; set => transform.position = new Vector3(value.x, value.y, transform.position.z); }
        /// <summary>
        /// rotation is stored apart from the transform and never turns it, whereas in Unity it
        /// follows and sets the Transform's z angle.
        /// </summary>
        public float rotation { get; set; }
        public bool isKinematic { get => bodyType == RigidbodyType2D.Kinematic; set => bodyType = value ? RigidbodyType2D.Kinematic : RigidbodyType2D.Dynamic; }
        public RigidbodyType2D bodyType { get; set; }
        public bool simulated { get; set; } = true;
        public float gravityScale { get; set; } = 1f;
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        /// <summary>
        /// Moves the transform at once, while Unity's MovePosition moves the body during the next
        /// physics step.
        /// </summary>
        public void MovePosition(Vector2 p) => position = p;
        /// <summary>
        /// The force changes velocity immediately by force divided by mass, with no time step,
        /// where Unity's default force mode spreads it over the physics step. With mass 2, a force
        /// of (4, 0) adds (2, 0) at once.
        /// </summary>
        public void AddForce(Vector2 f) => velocity += f / Math.Max(1e-4f, mass);
    }

    public abstract partial class Collider2D : Behaviour
    {
        protected Collider2D() { }
        protected Collider2D(IntPtr p) : base(p) { }
        public bool isTrigger { get; set; }
        public Vector2 offset { get; set; }
        public Rigidbody2D attachedRigidbody => GetComponentInParent<Rigidbody2D>();
        public Bounds bounds { get { var c = Contorno(); if (c.Count == 0) { var (o, r) = Circulo(); return new Bounds(o, new Vector3(2 * r, 2 * r)); } var b = new Bounds(c[0], Vector3.zero); foreach (var p in c) b.Encapsulate(p); return b; } }

        /// <summary>O contorno no mundo (vértices em ordem); vazio para o círculo.</summary>
        internal virtual List<Vector2> Contorno() => new();
        /// <summary>Fechado (caixa, polígono) ou só linha (aresta).</summary>
        internal virtual bool Solido => true;
        internal virtual (Vector2 centro, float raio) Circulo() => (Vector2.zero, 0f);
        internal virtual float Espessura => 0f;

        protected Vector2 Mundo(Vector2 local) => transform.TransformPoint(local + offset);

        public bool OverlapPoint(Vector2 p) => Fisica.Distancia(this, p) <= 0f;
    }

    public partial class BoxCollider2D : Collider2D
    {
        public BoxCollider2D() { }
        public BoxCollider2D(IntPtr p) : base(p) { }
        public Vector2 size { get; set; } = Vector2.one;
        public float edgeRadius { get; set; }
        internal override float Espessura => edgeRadius;
        internal override List<Vector2> Contorno()
        {
            var h = size * 0.5f;
            return new() { Mundo(new(-h.x, -h.y)), Mundo(new(h.x, -h.y)), Mundo(new(h.x, h.y)), Mundo(new(-h.x, h.y)) };
        }
    }

    public partial class CircleCollider2D : Collider2D
    {
        public CircleCollider2D() { }
        public CircleCollider2D(IntPtr p) : base(p) { }
        public float radius { get; set; } = 0.5f;
        internal override (Vector2, float) Circulo()
        {
            var e = transform.lossyScale;
            return (Mundo(Vector2.zero), radius * Math.Max(Math.Abs(e.x), Math.Abs(e.y)));
        }
    }

    public partial class EdgeCollider2D : Collider2D
    {
        public EdgeCollider2D() { }
        public EdgeCollider2D(IntPtr p) : base(p) { }
        public Vector2[] points { get; set; } = { new(-0.5f, 0), new(0.5f, 0) };
        public int pointCount => points.Length;
        public float edgeRadius { get; set; }
        internal override float Espessura => edgeRadius;
        internal override bool Solido => false;
        internal override List<Vector2> Contorno() => points.Select(Mundo).ToList();
    }

    public partial class PolygonCollider2D : Collider2D
    {
        List<Vector2[]> _caminhos = new() { new Vector2[] { new(-0.5f, -0.5f), new(0.5f, -0.5f), new(0.5f, 0.5f), new(-0.5f, 0.5f) } };
        public PolygonCollider2D() { }
        public PolygonCollider2D(IntPtr p) : base(p) { }
        public Vector2[] points { get => _caminhos[0]; set => _caminhos[0] = value; }
        public int pathCount { get => _caminhos.Count; set { while (_caminhos.Count < value) _caminhos.Add(new Vector2[0]); if (_caminhos.Count > value) _caminhos.RemoveRange(value, _caminhos.Count - value); } }
        public Vector2[] GetPath(int i) => _caminhos[i];
        public void SetPath(int i, Vector2[] p) => _caminhos[i] = p;
        /// <summary>
        /// Only the first path is used for queries, so extra paths added through SetPath or
        /// pathCount never block rays or overlaps, unlike Unity.
        /// </summary>
        internal override List<Vector2> Contorno() => _caminhos[0].Select(Mundo).ToList();
    }

    public static partial class Physics2D
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        public static bool queriesHitTriggers { get; set; } = true;
        public static bool queriesStartInColliders { get; set; } = true;
        static readonly HashSet<(Collider2D, Collider2D)> _ignorados = new();

        public static void IgnoreCollision(Collider2D a, Collider2D b, bool ignorar = true)
        { if (ignorar) _ignorados.Add((a, b)); else { _ignorados.Remove((a, b)); _ignorados.Remove((b, a)); } }
        /// <summary>
        /// Always returns every layer and consults no collision matrix, unlike Unity, which returns
        /// the configured mask.
        /// </summary>
        public static int GetLayerCollisionMask(int camada) => -1;

        public static RaycastHit2D Raycast(Vector2 origem, Vector2 dir, float dist = float.PositiveInfinity, int mascara = DefaultRaycastLayers)
            => Fisica.Raios(origem, dir, dist, mascara, 0f).FirstOrDefault();
        public static RaycastHit2D[] RaycastAll(Vector2 origem, Vector2 dir, float dist = float.PositiveInfinity, int mascara = DefaultRaycastLayers)
            => Fisica.Raios(origem, dir, dist, mascara, 0f).ToArray();
        public static int RaycastNonAlloc(Vector2 origem, Vector2 dir, RaycastHit2D[] res, float dist = float.PositiveInfinity, int mascara = DefaultRaycastLayers)
            => Fisica.Copiar(Fisica.Raios(origem, dir, dist, mascara, 0f), res);
        public static RaycastHit2D Linecast(Vector2 a, Vector2 b, int mascara = DefaultRaycastLayers)
            => Raycast(a, b - a, (b - a).magnitude, mascara);
        public static RaycastHit2D[] LinecastAll(Vector2 a, Vector2 b, int mascara = DefaultRaycastLayers)
            => RaycastAll(a, b - a, (b - a).magnitude, mascara);
        public static RaycastHit2D CircleCast(Vector2 origem, float raio, Vector2 dir, float dist = float.PositiveInfinity, int mascara = DefaultRaycastLayers)
            => Fisica.Raios(origem, dir, dist, mascara, raio).FirstOrDefault();
        public static RaycastHit2D[] CircleCastAll(Vector2 origem, float raio, Vector2 dir, float dist = float.PositiveInfinity, int mascara = DefaultRaycastLayers)
            => Fisica.Raios(origem, dir, dist, mascara, raio).ToArray();
        public static int CircleCastNonAlloc(Vector2 origem, float raio, Vector2 dir, RaycastHit2D[] res, float dist = float.PositiveInfinity, int mascara = DefaultRaycastLayers)
            => Fisica.Copiar(Fisica.Raios(origem, dir, dist, mascara, raio), res);

        public static Collider2D OverlapPoint(Vector2 p, int mascara = DefaultRaycastLayers) => Fisica.Perto(p, 0f, mascara).FirstOrDefault();
        public static Collider2D[] OverlapPointAll(Vector2 p, int mascara = DefaultRaycastLayers) => Fisica.Perto(p, 0f, mascara).ToArray();
        public static Collider2D OverlapCircle(Vector2 p, float r, int mascara = DefaultRaycastLayers) => Fisica.Perto(p, r, mascara).FirstOrDefault();
        public static Collider2D[] OverlapCircleAll(Vector2 p, float r, int mascara = DefaultRaycastLayers) => Fisica.Perto(p, r, mascara).ToArray();
        public static int OverlapCircleNonAlloc(Vector2 p, float r, Collider2D[] res, int mascara = DefaultRaycastLayers)
        {
            int n = 0;
            foreach (var c in Fisica.Perto(p, r, mascara)) { if (n >= res.Length) break; res[n++] = c; }
            return n;
        }
    }

    /// <summary>A geometria das consultas.</summary>
    static class Fisica
    {
        static IEnumerable<Collider2D> Ativos(int mascara)
            => Motor.Laco.Todos(true).OfType<Collider2D>()
                .Where(c => c.enabled && (mascara & (1 << c.gameObject.layer)) != 0 && (Physics2D.queriesHitTriggers || !c.isTrigger));

        /// <summary>Distância de p até o colisor (0 ou menos: dentro ou encostado).</summary>
        internal static float Distancia(Collider2D c, Vector2 p)
        {
            var cont = c.Contorno();
            if (cont.Count == 0) { var (o, r) = c.Circulo(); return (p - o).magnitude - r; }
            float d = float.MaxValue;
            int n = c.Solido ? cont.Count : cont.Count - 1;
            for (int i = 0; i < n; i++) d = Math.Min(d, DistSegmento(p, cont[i], cont[(i + 1) % cont.Count]));
            if (c.Solido && Dentro(p, cont)) return -d;
            return d - c.Espessura;
        }

        static bool Dentro(Vector2 p, List<Vector2> pol)
        {
            bool dentro = false;
            for (int i = 0, j = pol.Count - 1; i < pol.Count; j = i++)
                if ((pol[i].y > p.y) != (pol[j].y > p.y) && p.x < (pol[j].x - pol[i].x) * (p.y - pol[i].y) / (pol[j].y - pol[i].y) + pol[i].x)
                    dentro = !dentro;
            return dentro;
        }

        static float DistSegmento(Vector2 p, Vector2 a, Vector2 b)
        {
            var ab = b - a; float l = ab.sqrMagnitude;
            float t = l > 0 ? Math.Clamp(Vector2.Dot(p - a, ab) / l, 0f, 1f) : 0f;
            return (p - (a + ab * t)).magnitude;
        }

        internal static IEnumerable<Collider2D> Perto(Vector2 p, float r, int mascara)
            => Ativos(mascara).Where(c => Distancia(c, p) <= r);

        /// <summary>Raio (ou círculo, se raio > 0) varrido de origem na direção: acertos em ordem de distância.</summary>
        internal static List<RaycastHit2D> Raios(Vector2 origem, Vector2 dir, float dist, int mascara, float raio)
        {
            var hits = new List<RaycastHit2D>();
            if (dir.sqrMagnitude < 1e-12f) return hits;
            dir = dir.normalized;
            // An infinite distance is cut to 1000 units, so a collider farther than that along the
            // ray is missed, while Unity's query is unbounded.
            float max = float.IsInfinity(dist) ? 1000f : Math.Max(0f, dist);
            foreach (var c in Ativos(mascara))
            {
                if (!Physics2D.queriesStartInColliders && Distancia(c, origem) <= raio) continue;
                // Marcha: passos curtos, depois bisseção até o ponto do primeiro contato.
                float passo = Math.Max(0.01f, Math.Min(0.05f, raio > 0 ? raio * 0.5f : 0.05f));
                // Um raio fino (raio 0) acerta uma aresta, que não tem espessura, a menos de meio passo dela.
                float toque = raio > 0 ? raio : passo * 0.5f;
                float antes = 0f; bool achou = Distancia(c, origem) <= raio;
                float t = 0f;
                if (!achou)
                    for (t = passo; t <= max + passo * 0.5f; t += passo)
                    {
                        float tt = Math.Min(t, max);
                        if (Distancia(c, origem + dir * tt) <= toque) { achou = true; t = tt; break; }
                        antes = tt;
                        if (tt >= max) break;
                    }
                if (!achou) continue;
                float lo = antes, hi = t;
                if (t > 0) for (int i = 0; i < 20; i++) { float m = (lo + hi) / 2; if (Distancia(c, origem + dir * m) <= toque) hi = m; else lo = m; }
                else hi = 0;
                var centro = origem + dir * hi;
                // A normal sai de um ponto um pouco antes do contato (no contato a distância não tem direção).
                var normal = Normal(c, origem + dir * Math.Max(0f, hi - 0.01f));
                hits.Add(new RaycastHit2D { collider = c, distance = hi, fraction = max > 0 ? hi / max : 0, point = centro - normal * raio, normal = normal, centroid = centro });
            }
            return hits.OrderBy(h => h.distance).ToList();
        }

        static Vector2 Normal(Collider2D c, Vector2 p)
        {
            const float e = 0.001f;
            var g = new Vector2(Distancia(c, p + new Vector2(e, 0)) - Distancia(c, p - new Vector2(e, 0)),
                                Distancia(c, p + new Vector2(0, e)) - Distancia(c, p - new Vector2(0, e)));
            return g.sqrMagnitude > 1e-12f ? g.normalized : Vector2.up;
        }

        internal static int Copiar(List<RaycastHit2D> hits, RaycastHit2D[] res)
        {
            int n = Math.Min(hits.Count, res.Length);
            for (int i = 0; i < n; i++) res[i] = hits[i];
            return n;
        }
    }
}
