using RaldeVel.Nucleo;
using UnityEngine;

namespace RaldeVel.Jogo
{
    /// <summary>
    /// As portas do navio: <c>PlainDoor</c> / <c>AutoOpenDoor</c>. Com a porta FECHADA, quem
    /// estiver agarrando a porta a SEGURA aberta, disputando com ela.
    /// </summary>
    internal static partial class Portas
    {
        /// <summary>Inventario das portas do navio, pelo ponteiro.</summary>
        private static readonly System.Collections.Generic.Dictionary<nint, Estado> _portas =
            new System.Collections.Generic.Dictionary<nint, Estado>();

        private sealed class Estado
        {
            public PlainDoor Porta;
            public bool Resistindo;
            /// <summary>Abertura da porta, 0..1: quem segura DISPUTA esse porcentual.</summary>
            public float Progresso;
            /// <summary>
            /// This is the unscaled time the hold began, used for the 12-second limit.
            /// </summary>
            public float Desde;
            public UnityEngine.Vector3 Pos0;
            public float ProxRangido;
            public int Maos;
            public bool AbertaAntes = true;
            public float FechouEm = -99f;
        }

        /// <summary>
        /// The fixed seed gives the same shake and creak sequence every run.
        /// </summary>
        private static readonly System.Random _rnd = new System.Random(5);

        /// <summary>Última porta mexida e o resultado.</summary>
        public static string Ultimo = "";

        /// <summary>Limpeza ao comecar/terminar a partida: solta as portas seguradas e esquece o navio.</summary>
        public static void Limpar()
        {
            // Doors still being held are reopened and put back in place before the inventory is
            // dropped.
            foreach (var e in _portas.Values)
            {
                if (e.Resistindo) Terminar(e, false);
            }
            _portas.Clear();
            _navio = System.IntPtr.Zero;
        }

        /// <summary>Navio do ultimo inventario das portas.</summary>
        private static nint _navio;
        /// <summary>
        /// This is the unscaled time of the next relist, set 3 seconds ahead by Listar.
        /// </summary>
        private static float _proxLista;

        /// <summary>Age como host no online: a mod decide as portas sozinha.</summary>
        internal static bool FingirHostOnline;

        /// <summary>Conta das portas que passaram pelo sistema do navio: a prova de que o jogo viu.</summary>
        public static int AbertasPeloSistema;

        /// <summary>Abre ou fecha a porta pelo sistema do navio. Se nao der, volta pro jeito antigo.</summary>
        private static void PorPorta(PlainDoor p, bool aberta)
        {
            // In freeplay without FingirHostOnline the door is set directly, skipping the ship's
            // door system.
            if (!Autoridade.Freeplay || FingirHostOnline)
            {
                try
                {
                    var ss = ShipStatus.Instance;
                    ISystemType sys = null;
                    if (ss != null && ss.Systems.TryGetValue(SystemTypes.Doors, out sys) && sys != null)
                    {
                        // Auto-open doors go through the door system's own SetDoor; other doors
                        // are set directly and the system is marked dirty.
                        var asd = sys.TryCast<AutoDoorsSystemType>();
                        var ao = p.TryCast<AutoOpenDoor>();
                        if (asd != null && ao != null)
                        {
                            asd.SetDoor(ao, aberta);
                            AbertasPeloSistema++;
                            return;
                        }
                        var dst = sys.TryCast<DoorsSystemType>();
                        if (dst != null)
                        {
                            p.SetDoorway(aberta);
                            dst.IsDirty = true;
                            AbertasPeloSistema++;
                            return;
                        }
                    }
                }
                catch (System.Exception e) { Ultimo = "porta: sistema " + e.Message; }
            }
            // This is reached when there is no ship, no door system, no matching cast, or the
            // system call threw.
            p.SetDoorway(aberta);
        }
        private static void Listar(ShipStatus ss)
        {
            _navio = ss.Pointer;
            _proxLista = UnityEngine.Time.unscaledTime + 3f;
            var vivas = new System.Collections.Generic.HashSet<nint>();
            try
            {
                foreach (var d in ss.AllDoors)
                {
                    PlainDoor pd = d != null ? d.TryCast<PlainDoor>() : null;
                    if (pd == null) continue;
                    vivas.Add(pd.Pointer);
                    // Known doors keep their state across relists; AbertaAntes is read only the
                    // first time a door is seen.
                    if (!_portas.ContainsKey(pd.Pointer))
                        _portas[pd.Pointer] = new Estado { Porta = pd, AbertaAntes = pd.IsOpen };
                }
            }
            catch { }
            // Stale keys are collected first because the dictionary can't be changed while it is
            // enumerated.
            var mortas = new System.Collections.Generic.List<nint>();
            foreach (var k in _portas.Keys)
                if (!vivas.Contains(k)) mortas.Add(k);
            foreach (var k in mortas) _portas.Remove(k);
        }

        /// <summary>
        /// Vao da porta no mundo: <c>size</c> e <c>offset</c> do collider, no espaco local,
        /// levados ao mundo pela posicao e pela escala.
        /// </summary>
        internal static bool Vao(PlainDoor p, out UnityEngine.Vector2 centro, out UnityEngine.Vector2 meia)
        {
            centro = default(UnityEngine.Vector2);
            meia = default(UnityEngine.Vector2);
            try
            {
                var col = p.myCollider;
                if (col == null) return false;
                var tr = col.transform;
                var off = col.offset;
                var size = col.size;
                var c = tr.TransformPoint(new UnityEngine.Vector3(off.x, off.y, 0f));
                var esc = tr.lossyScale;
                centro = new UnityEngine.Vector2(c.x, c.y);
                // Abs keeps the half extents positive under mirrored (negative) scale.
                meia = new UnityEngine.Vector2(UnityEngine.Mathf.Abs(size.x * esc.x) * 0.5f,
                                               UnityEngine.Mathf.Abs(size.y * esc.y) * 0.5f);
                return true;
            }
            catch { return false; }
        }

        /// <summary>Quantas maos estao agarradas a porta, e de quem.</summary>
        private static int MaosNaPorta(PlainDoor p, System.Collections.Generic.List<BracosDoJogador> quem)
        {
            if (!Vao(p, out var c, out var meia)) return 0;
            int n = 0;
            foreach (var bj in Bracos.Todos)
            {
                if (!bj.Visivel) continue;
                // The grip reaches 1.6 palm radii beyond the door's half extents.
                float raio = Ajustes.Perfil.RaioPalma * bj.Escala * 1.6f;
                int naPorta = 0;
                foreach (var b in new[] { bj.E, bj.D })
                {
                    if (!b.PegadaFechada) continue;
                    if (Faca.EhMaoDaFaca(bj, b)) continue;
                    if (System.Math.Abs(b.Mao.X - c.x) > meia.x + raio) continue;
                    if (System.Math.Abs(b.Mao.Y - c.y) > meia.y + raio) continue;
                    naPorta++;
                }
                // A player is listed once even when both hands are on the door.
                if (naPorta > 0) { n += naPorta; if (quem != null) quem.Add(bj); }
            }
            return n;
        }

        /// <summary>
        /// A porta fechada cede e reabre, e passa a ser SEGURADA.
        /// Quem estiver agarrando a porta disputa esse porcentual (Disputar).
        /// </summary>
        private static void Comecar(Estado e)
        {
            var p = e.Porta;
            // The resting position is saved before any shaking, so Terminar can put the door back.
            try { e.Pos0 = p.transform.localPosition; } catch { }
            // Reabre a porta pelo sistema do navio.
            try { PorPorta(p, true); }
            catch (System.Exception ex) { Ultimo = "porta: reabrir falhou " + ex.Message; return; }
            e.Resistindo = true;
            // The contest starts with the door 30% of the way closed.
            e.Progresso = 0.30f;
            e.Desde = UnityEngine.Time.unscaledTime;
            CongelarAnimacao(e);
            Ultimo = "porta " + p.Id + " segurada (" + e.Maos + " mão(s))";
            Vao(p, out var cc, out _);
            Sons.Tocar(Som.Esforco, cc, 0.9f, 1.0f);
        }

        /// <summary>
        /// Uma rodada da disputa: a porta vai fechando o quanto as maos deixarem.
        /// Cada mao na porta segura (pela forca, que se cansa); a porta empurra de volta.
        /// Termina quando soltam, quando a porta vence ou depois de 12 segundos.
        /// </summary>
        private static void Disputar(Estado e, float dt, float agora)
        {
            var p = e.Porta;
            _quem.Clear();
            e.Maos = MaosNaPorta(p, _quem);
            // Conta as maos que AINDA estao na porta antes de olhar forca.
            float seguram = 0f;
            foreach (var bj in _quem)
            {
                int naPorta = 0;
                foreach (var b in new[] { bj.E, bj.D })
                {
                    if (!b.PegadaFechada) continue;
                    if (Faca.EhMaoDaFaca(bj, b)) continue;
                    // This repeats the MaosNaPorta test per hand, so only hands actually on the
                    // door add hold and spend strength.
                    if (!Vao(p, out var c0, out var m0)) continue;
                    float raio = Ajustes.Perfil.RaioPalma * bj.Escala * 1.6f;
                    if (System.Math.Abs(b.Mao.X - c0.x) > m0.x + raio) continue;
                    if (System.Math.Abs(b.Mao.Y - c0.y) > m0.y + raio) continue;
                    naPorta++;
                }
                // Each hand on the door holds 0.62 × Fator × ForcaDoBraco. With Fator and
                // ForcaDoBraco at 1, one hand gives 0.62, so Progresso climbs (1 − 0.62) × 0.55 ≈
                // 0.21 per second. Two such hands give 1.24, so it falls about 0.13 per second
                // until the 0.12 floor.
                seguram += naPorta * 0.62f * bj.Forca.Fator * Gigante.ForcaDoBraco(bj.Pc.PlayerId);
                // Each hand on the door drains 0.11 strength per second.
                bj.Forca.Gastar(dt * 0.11f * naPorta);
                bj.E.Tremor = System.Math.Max(bj.E.Tremor, 0.35f);
                bj.D.Tremor = System.Math.Max(bj.D.Tremor, 0.35f);
            }
            // A porta empurra com forca 1; as maos descontam o que seguram.
            e.Progresso = UnityEngine.Mathf.Clamp(
                e.Progresso + (1f - seguram) * dt * 0.55f, 0.12f, 1f);
            CongelarAnimacao(e);
            try
            {
                // Treme a porta, mais forte quanto mais perto de fechar.
                float amp = 0.008f + 0.02f * e.Progresso;
                var lp = e.Pos0;
                lp.x += (float)(_rnd.NextDouble() * 2 - 1) * amp;
                lp.y += (float)(_rnd.NextDouble() * 2 - 1) * amp;
                p.transform.localPosition = lp;
            }
            catch { }
            Vao(p, out var c, out var size);
            if (agora >= e.ProxRangido)
            {
                // The next creak comes 0.45 to 0.75 seconds later. Volume runs 0.5 to 1 and pitch
                // 0.8 to 1.1 with Progresso.
                e.ProxRangido = agora + 0.45f + (float)_rnd.NextDouble() * 0.30f;
                Sons.Tocar(Som.Esforco, c, 0.5f + 0.5f * e.Progresso, 0.8f + 0.3f * e.Progresso);
                // Chispa da batalha: a mesma faisca das maos se atacando, no rangido da porta,
                // so quando a porta ja esta perto de vencer.
                if (Desempenho.Qualidade != RaldeVel.Nucleo.Qualidade.Baixa && e.Progresso > 0.55f)
                {
                    var pt = c
                        + new UnityEngine.Vector2((float)(_rnd.NextDouble() * 2 - 1) * size.x,
                                                  (float)(_rnd.NextDouble() * 2 - 1) * size.y);
                    // The spark sits slightly nearer the camera and one sorting order above the
                    // door so it draws over it.
                    float zz = p.transform.position.z - 0.010f;
                    var sr = p.GetComponent<UnityEngine.SpriteRenderer>();
                    Efeitos.Impacto(pt, zz, 0.10f, sr != null ? sr.sortingLayerID : 0,
                        sr != null ? sr.sortingOrder + 1 : 1, false);
                }
            }
            // Maos is also zero when the door's gap can't be read, which ends the hold as if
            // released.
            bool soltaram = e.Maos == 0;
            // Progresso is clamped to 1, so 0.999 catches the door reaching full closure.
            bool venceu = e.Progresso >= 0.999f;
            bool cedeu = agora - e.Desde > 12f;
            if (!(soltaram || venceu || cedeu)) return;
            Ultimo = "porta " + p.Id + (venceu ? ": a porta venceu" : soltaram ? ": soltaram" : ": tempo da porta acabou");
            // Only the 12-second timeout leaves the door open; letting go or losing closes it. If
            // the time is up in the same round the hands let go, the door still stays open.
            Terminar(e, !cedeu);
        }

        /// <summary>Fim da aguentada: solta tudo que estava na porta e deixa fechar se perdeu.</summary>
        private static void Terminar(Estado e, bool fecha)
        {
            var p = e.Porta;
            // Resistindo is cleared first, so a failure below cannot leave the door counted as
            // held.
            e.Resistindo = false;
            // Devolve a posicao da porta, que a disputa fez tremer.
            try { p.transform.localPosition = e.Pos0; } catch { }
            // This restores normal animator speed after the hold changed it.
            try { if (p.animator != null) p.animator.Speed = 1f; } catch { }
            if (fecha)
            {
                // Perdeu pra porta: fecha de verdade.
                try { PorPorta(p, false); } catch { }
                // As maos que estavam coladas na porta sao empurradas pra fora — nao ficam
                // presas atravessando a espessura da porta depois que ela volta a fechar.
                foreach (var bj in Bracos.Todos)
                {
                    foreach (var b in new[] { bj.E, bj.D })
                    {
                        if (!b.PegadaFechada) continue;
                        if (Faca.EhMaoDaFaca(bj, b)) continue;
                        if (!Vao(p, out var c, out var m)) continue;
                        // Hands are released inside twice the door's half extents, a wider box
                        // than the grip test, then pushed down by 2 × Escala.
                        if (System.Math.Abs(b.Mao.X - c.x) > m.x * 2f) continue;
                        if (System.Math.Abs(b.Mao.Y - c.y) > m.y * 2f) continue;
                        b.PegadaFechada = false;
                        b.Impulso(new V2(0f, -2.0f * bj.Escala), bj.Escala, Ajustes.Fisica);
                    }
                }
                Vao(p, out var cc, out _);
                Sons.Tocar(Som.Escapa, cc, 0.9f, 1.0f);
            }
            else
            {
                try { PorPorta(p, true); } catch { }
            }
        }

        private static bool PodeDecidir
        {
            get
            {
                // Freeplay: todo mundo e dono da propria visao da porta:
                // congela/segura local, sem esperar o host.
                if (Autoridade.Freeplay || FingirHostOnline) return true;
                try
                {
                    // No online so o host, dono do navio, decide a fisica da porta.
                    return RedeBracos.Online && AmongUsClient.Instance != null
                        && AmongUsClient.Instance.AmHost;
                }
                catch { return false; }
            }
        }

        /// <summary>As portas conhecidas do navio.</summary>
        internal static System.Collections.Generic.IEnumerable<PlainDoor> Todas()
        {
            foreach (var e in _portas.Values)
            {
                if (e.Porta == null) continue;
                yield return e.Porta;
            }
        }

        internal static PlainDoor MaisPerto(UnityEngine.Vector2 de,
            out UnityEngine.Vector2 centro, out UnityEngine.Vector2 meia)
        {
            centro = default; meia = default;
            PlainDoor melhor = null;
            // With no readable door this returns null and zeroed outputs. On equal distances the
            // first door found is kept.
            float melhorD = float.MaxValue;
            foreach (var e in _portas.Values)
            {
                if (e.Porta == null) continue;
                if (!Vao(e.Porta, out var c, out var m)) continue;
                float d = UnityEngine.Vector2.Distance(c, de);
                if (d < melhorD) { melhorD = d; melhor = e.Porta; centro = c; meia = m; }
            }
            return melhor;
        }

        /// <summary>Linha de fiscalizacao: portas resistindo e a ultima mexida.</summary>
        public static string Resumo()
        {
            int resistindo = 0;
            foreach (var e in _portas.Values) if (e.Resistindo) resistindo++;
            return "portas=" + _portas.Count + " resistindo=" + resistindo + " ultimo=[" + Ultimo + "]";
        }

        /// <summary>Quem esta agarrado a porta nesta rodada da disputa.</summary>
        private static readonly System.Collections.Generic.List<BracosDoJogador> _quem = new System.Collections.Generic.List<BracosDoJogador>();
    }
}
