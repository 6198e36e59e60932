using System;
using UnityEngine;
using RaldeVel.Nucleo;

namespace RaldeVel.Jogo
{
    // as paredes do mapa visto do chao do navio
    internal sealed class ParedesDoMapa : IParedesComNormal, IParedes
    {
        // portas fechadas contam como paredes: os raycasts so pegam collider solido, entao cada porta
        // fechada vira um retangulo de colisao, lido do estado do navio so p/ LER, sem aplicar nada.
        // o corte por segmento vale p/ a linha de visao e p/ o passo.
        private static readonly Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<RaycastHit2D> _hits = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<RaycastHit2D>(24);
        /// <summary>
        /// both buffers are shared statics, so each query must read its hits before another query
        /// runs.
        /// </summary>
        private static readonly Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Collider2D> _cols = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Collider2D>(24);

        // p/ o braco pula os hits de collider registrado como escalavel (Porao.Escalaveis), senao o
        // raycast calha na cara de um tubo de escada. sem registro (Escalaveis.Count 0) nada muda.
        // o primeiro hit que conta: nao-nulo, nao-trigger e (p/ o braco) nao escalavel.
        static int PrimeiroSolido(int n, bool doBraco)
        {
            int melhor = -1;
            float melhordist = float.MaxValue;
            // never reads past the 24-slot buffer whatever count is passed in.
            for (int i = 0; i < n && i < _hits.Length; i++)
            {
                RaycastHit2D h = _hits[i];
                Collider2D hc = h.collider;
                if (hc == null || hc.isTrigger) continue;
                if (doBraco && Porao.Escalaveis.Count > 0 && Porao.Escalaveis.Contains(hc.Pointer)) continue;
                // keeps the nearest qualifying hit by distance, not by index. -1 when none
                // qualifies.
                if (h.distance < melhordist) { melhordist = h.distance; melhor = i; }
            }
            return melhor;
        }

        /// <summary>
        /// -1 makes the very first query refresh.
        /// </summary>
        private static float _proxPortas = -1f;
        private static readonly System.Collections.Generic.List<(float x0, float y0, float x1, float y1, bool vertical)> _fechadas
            = new System.Collections.Generic.List<(float, float, float, float, bool)>();

        // refaz a lista de portas fechadas (leve, estado so lido, 10 Hz).
        private static void AtualizarPortas()
        {
            float agora = Time.unscaledTime;
            if (agora < _proxPortas) return;
            // the next refresh is set before the try, so a failed read also waits 0.1 s.
            // unscaledTime keeps refreshing while timeScale is 0.
            _proxPortas = agora + 0.1f;
            // cleared first, so with no ship the list stays empty and no door blocks.
            _fechadas.Clear();
            try
            {
                ShipStatus s = ShipStatus.Instance;
                if (s == null) return;
                foreach (var od in s.AllDoors)
                {
                    PlainDoor p = od != null ? od.TryCast<PlainDoor>() : null;
                    if (p == null) continue;
                    bool aberta;
                    // a door whose IsOpen read throws is left out for this refresh.
                    try { aberta = p.IsOpen; } catch { continue; }
                    if (aberta) continue;
                    // the rectangle is pos ± meio. It counts as vertical when it is at least as
                    // tall as it is wide, e.g. meio (0.1, 0.5).
                    if (Portas.Vao(p, out Vector2 pos, out Vector2 meio))
                        _fechadas.Add((pos.x - meio.x, pos.y - meio.y, pos.x + meio.x, pos.y + meio.y, meio.y >= meio.x));
                }
            }
            catch { }
        }

        // slab de um eixo p/ um segmento (origem a, delta d) contra a faixa [lo, hi]. devolve se ainda ha
        // intervalo (tmin, tmax) que cruza a faixa; d perto do zero no eixo e, se a origem tambem esta
        // fora da faixa neste eixo, nao ha corte possivel.
        private static bool Faixa(float a, float d, float lo, float hi, ref float tmin, ref float tmax)
        {
            // axis delta near zero means the segment runs parallel to this slab, so it crosses
            // only if the origin already lies inside [lo, hi].
            if (Math.Abs(d) < 1e-7f) return a >= lo && a <= hi;
            float t1 = (lo - a) / d;
            float t2 = (hi - a) / d;
            // a negative d gives t1 > t2, so swap to keep entry before exit.
            if (t1 > t2) { float tr = t1; t1 = t2; t2 = tr; }
            if (t1 > tmin) tmin = t1;
            if (t2 < tmax) tmax = t2;
            return tmin <= tmax;
        }

        // corta o segmento de a a b contra as portas fechadas (alargadas pela folga); devolve o primeiro
        // corte em 0..1 e a normal. origem ja dentro de um retangulo nao corta (fica 1, sem normal).
        private static float CortaPorta(V2 a, V2 b, float folga, out V2 normal)
        {
            normal = V2.Zero;
            AtualizarPortas();
            float melhor = 1f;
            V2 d = b - a;
            foreach (var r in _fechadas)
            {
                float rx0 = r.x0 - folga, ry0 = r.y0 - folga, rx1 = r.x1 + folga, ry1 = r.y1 + folga;
                // origem dentro deste retangulo: sem corte
                if (a.X > rx0 && a.X < rx1 && a.Y > ry0 && a.Y < ry1) continue;
                // starting at 0..1 limits the cut to the segment itself, so walls behind a or past
                // b never count.
                float tmin = 0f, tmax = 1f;
                if (!Faixa(a.X, d.X, rx0, rx1, ref tmin, ref tmax)) continue;
                if (!Faixa(a.Y, d.Y, ry0, ry1, ref tmin, ref tmax)) continue;
                if (tmin < melhor)
                {
                    // the normal points against the direction of travel.
                    melhor = tmin;
                    // porta vertical: a normal e no eixo x, e vice-versa p/ uma horizontal.
                    normal = r.vertical ? new V2(d.X > 0 ? -1f : 1f, 0f) : new V2(0f, d.Y > 0 ? -1f : 1f);
                }
            }
            return melhor;
        }

        private static bool DentroDePorta(V2 p, float raio)
        {
            AtualizarPortas();
            foreach (var r in _fechadas)
                if (p.X > r.x0 - raio && p.X < r.x1 + raio && p.Y > r.y0 - raio && p.Y < r.y1 + raio)
                    return true;
            return false;
        }

        // linha de visao: o raycast da geometria + o corte das portas fechadas. a normal e a do
        // corte mais proximo.
        public float Livre(V2 de, V2 para) { return Livre(de, para, out _); }

        public float Livre(V2 de, V2 para, out V2 normal)
        {
            normal = V2.Zero;
            V2 d = para - de;
            float dist = d.Len;
            // a near-zero segment counts as fully clear and avoids dividing by zero for dir.
            if (dist < 0.0001f) return 1f;
            // any exception counts as fully clear (1).
            try
            {
                Vector2 o = new Vector2(de.X, de.Y), dir = new Vector2(d.X / dist, d.Y / dist);
                int n = PrimeiroSolido(Physics2D.RaycastNonAlloc(o, dir, _hits, dist, Constants.ShipOnlyMask), true);
                float f = 1f;
                if (n >= 0)
                {
                    RaycastHit2D h = _hits[n];
                    normal = new V2(h.normal.x, h.normal.y);
                    // fraction of the segment, e.g. a hit at 1.5 on a 3-unit segment gives 0.5.
                    f = Mathf.Clamp01(h.distance / dist);
                }
                float fp = CortaPorta(de, para, 0f, out V2 np);
                if (fp < f) { f = fp; normal = np; }
                return f;
            }
            catch { return 1f; }
        }

        public bool Sobrepoe(V2 pes, float raio)
        {
            // any exception counts as no overlap.
            try
            {
                Vector2 c = new Vector2(pes.X, pes.Y);
                int n = Physics2D.OverlapCircleNonAlloc(c, raio, _cols, Constants.ShipOnlyMask);
                for (int i = 0; i < n && i < _cols.Length; i++)
                {
                    Collider2D col = _cols[i];
                    if (col != null && !col.isTrigger) return true;
                }
                return DentroDePorta(pes, raio);
            }
            catch { return false; }
        }

        // varre o circulo de raio pelo deslocamento contra a geometria do navio e as portas fechadas;
        // devolve a fracao livre e a normal do corte.
        public float Varrer(V2 pes, V2 desl, float raio, out V2 normal)
        {
            normal = V2.Zero;
            float len = desl.Len;
            if (len < 1e-5f) return 1f;
            try
            {
                Vector2 o = new Vector2(pes.X, pes.Y), dir = new Vector2(desl.X / len, desl.Y / len);
                // unlike Livre, this uses ShipAndObjectsMask and does not skip climbable
                // colliders.
                int n = PrimeiroSolido(Compat.CircleCast(o, raio, dir, _hits, len, Constants.ShipAndObjectsMask), false);
                // o corte da porta fechada via segmento do centro, alargado pelo raio; o menor corte ganha
                float f;
                V2 np;
                f = CortaPorta(pes, pes + desl, raio, out np);
                if (n < 0)
                {
                    if (f < 1f) normal = np;
                    return f;
                }
                RaycastHit2D h = _hits[n];
                Vector2 nrm = h.normal;
                normal = new V2(nrm.x, nrm.y);
                // already touching at the start: moving along the normal (away from the wall) is
                // free (1), anything else is fully blocked (0).
                if (h.distance <= 0.0001f) return V2.Dot(desl, normal) > 0 ? 1f : 0f;
                float f2 = Mathf.Clamp01(h.distance / len);
                if (f < f2) { f2 = f; normal = np; }
                return f2;
            }
            catch { return 1f; }
        }
    }
}
