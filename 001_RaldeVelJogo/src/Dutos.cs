using System;
using System.Collections.Generic;
using RaldeVel.Nucleo;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace RaldeVel.Jogo;

/// <summary>
/// Dutos com física. Cada <see cref="Vent"/> tem uma tampa que pode ser
/// agarrada e arrastada pra fora do encaixe. Com bastante força aberta, o
/// boneco vira na boca do duto e escorrega pra dentro; na outra ponta ele é
/// cuspido.
/// </summary>
internal static partial class Dutos
{
    private sealed class Tampa
    {
        public Vent Vent;
        public V2 Lugar;
        public V2 Meia;
        public V2 Offset;
        public bool Aberto;
        public BracosDoJogador Quem;
        public BracoFisica Braco;
        public V2 Pega;
        public GameObject Copia, Buraco;
        public SpriteRenderer CopiaSr, BuracoSr;
        public bool OriginalEscondido;
        public bool Agarravel;
        public Material MatCopia, MatBuraco;
        /// <summary>
        /// The radius is limited by the narrower of width and 1.6x half-height, then shrunk 5%. For
        /// example, Meia (0.5, 0.25) gives min(0.5, 0.4) * 0.95 = 0.38.
        /// </summary>
        public float Raio => Math.Min(Meia.X, Meia.Y * 1.6f) * 0.95f;
    }

    private enum Fase { Caindo, Pendurado, Saindo, Fundo }

    private sealed class Queda
    {
        public BracosDoJogador Quem;
        public Tampa Duto;
        public Fase Fase;
        public float T;
        public V2 Dir;
        /// <summary>Pontos onde as mãos ficaram agarradas na borda.</summary>
        public V2 AncoraE, AncoraD;
    }

    private static readonly Dictionary<nint, Tampa> _tampas = new();
    private static readonly List<Queda> _quedas = new();
    private static readonly Dictionary<BracoFisica, bool> _antes = new();
    public static string Ultimo = "";

    // --------------- visual no 3D ---------------

    /// <summary>
    /// Catálogo dos dutos (tampa) vistos nos olhos 3D. 8 floats por duto:
    /// [id, jogoX, jogoY, aberto, offX, offY, donoDaTampa, presoNoDuto].
    /// donoDaTampa = 0 sem ninguém segurando, senão PlayerId+1.
    /// </summary>
    internal static int ParaO3D(float[] m, int ini, int max)
    {
        int g = 0;
        foreach (Tampa t in _tampas.Values)
        {
            if (g >= max) break;
            if (t.Vent == null) continue;
            // Entry g starts at ini + g*8, so m must hold at least ini + max*8 floats. For
            // example, ini 2 and g 3 start at index 26.
            int i = ini + g * 8;
            m[i] = t.Vent.Id;
            m[i + 1] = t.Lugar.X;
            m[i + 2] = t.Lugar.Y;
            m[i + 3] = t.Aberto ? 1 : 0;
            m[i + 4] = t.Offset.X;
            m[i + 5] = t.Offset.Y;
            byte pid = 255;
            try
            {
                if (t.Quem != null && t.Quem.Pc != null)
                    pid = t.Quem.Pc.PlayerId;
            }
            catch { }
            // 255 stands for nobody and is written as 0. PlayerId 3 is written as 4.
            m[i + 6] = (pid == 255) ? 0f : (float)(pid + 1);
            m[i + 7] = Presos.PresoNoDuto(t.Vent.Id);
            g++;
        }
        return g;
    }

    /// <summary>O teletransporte do duto só vale com a tampa aberta.
    /// Com os dutos físicos desligados, vale o jeito antigo.</summary>
    internal static bool AbertoDoDuto(int ventId)
    {
        // With physical vents off, every vent counts as open.
        if (!Ajustes.DutosFisicos.Value) return true;
        foreach (Tampa t in _tampas.Values)
            if (t.Vent != null && t.Vent.Id == ventId) return t.Aberto;
        // A vent id not in the catalogue counts as closed.
        return false;
    }
    internal static bool AbertoDoDuto(Vent v) => v != null && AbertoDoDuto(v.Id);

    /// <summary>Fecha todas as tampas e esquece o catálogo e as quedas.</summary>
    public static void Limpar()
    {
        // The default limpar=true destroys the copies and materials, so it must run before the
        // dictionary is cleared.
        foreach (Tampa t in _tampas.Values) Fechar(t, false);
        // Resets sinking for anyone caught mid-fall, so nobody stays drawn as half sunk.
        foreach (Queda q in _quedas) q.Quem.Afundar = 0f;
        _tampas.Clear();
        _quedas.Clear();
        _antes.Clear();
        // A zeroed ship pointer forces the vents to be listed again.
        _navio = IntPtr.Zero;
    }

    private static IntPtr _navio;
    private static float _proxLista;
    private static Sprite _spriteBuraco;
    private static Sprite _spriteBuracoBorda;

    // --------------- física por frame ---------------

    private static readonly Dictionary<nint, float> _acelerados = new();
    public static int EntradasSemAnimacao;
    private static float _proxRedeTampa;

    /// <summary>
    /// Acelera o animador de quem está tocando a animação de entrar no duto
    /// e devolve a velocidade anterior quando ela acaba.
    /// </summary>
    private static void SemAnimacaoDeEntrar()
    {
        try
        {
            var lista = PlayerControl.AllPlayerControls;
            for (var e = lista.GetEnumerator(); e.MoveNext();)
            {
                var player = e.Current;
                if (player == null || player.MyPhysics == null) continue;
                var anim = player.MyPhysics.Animations;
                if (anim == null || anim.Animator == null) continue;

                // The speed-up applies only while arms are active.
                bool entrando = Bracos.Ativos && anim.IsPlayingEnterVentAnimation();
                if (entrando)
                {
                    var chave = player.Pointer;
                    // The real speed is saved only on the first frame. Later frames would
                    // otherwise overwrite it with 60.
                    if (!_acelerados.ContainsKey(chave))
                    {
                        _acelerados[chave] = anim.Animator.Speed;
                        // This counts entries, not frames.
                        EntradasSemAnimacao++;
                        Ultimo = "entrou no duto sem animação: " + player.PlayerId;
                    }
                    anim.Animator.Speed = 60f;
                }
                else
                {
                    float antes;
                    if (_acelerados.TryGetValue(player.Pointer, out antes))
                    {
                        // A saved speed outside 0.01–50 is replaced by 1, so an earlier 60 or a
                        // paused animator is never restored.
                        anim.Animator.Speed = (antes > 0.01f && antes < 50f) ? antes : 1f;
                        _acelerados.Remove(player.Pointer);
                    }
                }
            }
        }
        catch (Exception e) { Ultimo = "sem animação: " + e.Message; }
    }

    /// <summary>Liga ou desliga o contorno de agarrável na tampa.</summary>
    internal static void ContornoAgarravel(Vent v, bool sim)
    {
        if (v == null) return;
        try
        {
            // For a vent not yet catalogued, only its renderer's own material is changed.
            if (!_tampas.TryGetValue(v.Pointer, out Tampa t))
            {
                // tampa ainda não catalogada: pelo menos o material original.
                var materialOriginal = v.myRend != null ? v.myRend.material : null;
                if (materialOriginal != null)
                {
                    materialOriginal.SetFloat("_Outline", sim ? 1f : 0f);
                    if (sim)
                    {
                        materialOriginal.SetColor("_OutlineColor", Contornos.Cor);
                        materialOriginal.SetColor("_AddColor", Color.clear);
                    }
                }
                return;
            }
            t.Agarravel = sim;
            // com a tampa aberta ou em movimento, o _Outline dela vale.
            if (t.Aberto || t.Offset.Len2 > 1e-6f) return;
            if (sim)
            {
                var m = t.Vent.myRend.material;
                m.SetFloat("_Outline", 1f);
                m.SetColor("_OutlineColor", Contornos.Cor);
                m.SetColor("_AddColor", Color.clear);
            }
            else
            {
                t.Vent.SetOutline(false, false);
            }
        }
        catch { }
    }

    /// <summary>Copia o contorno (_Outline, cor e cor somada) de um material pro outro.</summary>
    private static void CopiarContorno(Material de, Material para)
    {
        if (de == null || para == null) return;
        try
        {
            para.SetFloat("_Outline", de.GetFloat("_Outline"));
            para.SetColor("_OutlineColor", de.GetColor("_OutlineColor"));
            para.SetColor("_AddColor", de.GetColor("_AddColor"));
        }
        catch { }
    }

    /// <summary>Só quem está vivo e tem um papel que pode usar o duto.</summary>
    internal static bool PodeVentar(BracosDoJogador b)
    {
        try
        {
            NetworkedPlayerInfo info = b.Pc.Data;
            if (info == null || info.IsDead || info.Role == null) return false;
            return info.Role.CanVent;
        }
        catch { return false; }
    }

    /// <summary>O ponto do aperto acompanha a mão. A tampa gira em volta dele.</summary>
    public static void AplicarAncoras()
    {
        foreach (Tampa t in _tampas.Values)
        {
            if (t.Braco != null && t.Quem != null && t.Quem.Visivel)
                t.Braco.Ancora = t.Lugar + t.Offset + t.Pega;
        }
        foreach (Queda q in _quedas)
        {
            if (q.Fase != Fase.Pendurado) continue;
            // Enquanto agarra, as duas mãos se prendem na borda. Prender
            // uma mão só fazia o boneco inteiro virar em volta dela.
            if (q.Quem.E.PegadaFechada) q.Quem.E.Ancora = q.AncoraE;
            if (q.Quem.D.PegadaFechada) q.Quem.D.Ancora = q.AncoraD;
        }
    }

    private static bool MinigameAberto()
    {
        try { return Minigame.Instance != null; }
        catch { return false; }
    }

    /// <summary>Tampa mais próxima já no alcance, antes da mão estar em cima dela.</summary>
    internal static Vent TampaMaisPerto(V2 de, float raio, bool podeAbrir, out V2 pos, out int id)
    {
        pos = V2.Zero; id = -1;
        Vent melhor = null;
        // Only covers strictly closer than raio qualify.
        float melhorD = raio;
        foreach (Tampa t in _tampas.Values)
        {
            // Covers already held by a hand are never offered.
            if (t.Braco != null || t.Vent == null) continue;
            if (!podeAbrir && !t.Aberto) continue;
            V2 centro = t.Lugar + t.Offset;
            float d = V2.Dist(centro, de);
            if (d < melhorD) { melhorD = d; melhor = t.Vent; pos = centro;
                try { id = t.Vent.Id; } catch { id = -1; } }
        }
        return melhor;
    }

    internal static Vent TampaPerto(V2 mao, float folga, bool podeAbrir)
    {
        // This returns the first match in dictionary order, not the nearest one.
        foreach (Tampa t in _tampas.Values)
        {
            if (t.Braco != null || t.Vent == null) continue;
            if (!NaTampa(t, mao, folga)) continue;
            if (!podeAbrir && !t.Aberto) continue;
            return t.Vent;
        }
        return null;
    }

    internal static Vent VentPorId(int id, out V2 lugar)
    {
        lugar = V2.Zero;
        foreach (Tampa t in _tampas.Values)
            if (t.Vent != null && t.Vent.Id == id) { lugar = t.Lugar; return t.Vent; }
        return null;
    }

    /// <summary>Estado da tampa vindo da rede.</summary>
    internal static void AplicarRemoto(int id, bool aberto, V2 offset)
    {
        foreach (Tampa t in _tampas.Values)
        {
            if (t.Vent == null || t.Vent.Id != id) continue;
            // Se o boneco local segura essa mesma tampa, o dono é ele mesmo:
            // o eco que volta pela rede não manda nela.
            if (t.Quem != null && t.Quem.Local) return;
            // A remote close keeps the copy and hole objects for reuse.
            if (!aberto && t.Aberto) { Fechar(t, som: true, limpar: false); return; }
            if (aberto && !t.Aberto)
            {
                t.Aberto = true;
                Sons.Tocar(Som.Rangido, P(t.Lugar), 0.7f, 1f);
            }
            // The remote offset is clamped to 2.6 half-widths. For example, Meia.X 0.5 allows at
            // most 1.3.
            t.Offset = offset.Limita(t.Meia.X * 2.6f);
            return;
        }
    }
    private static void MandarTampa(Tampa t, bool garantido)
    {
        if (t.Vent == null) return;
        // The id travels as one byte, so only ids 0 to 255 round-trip.
        RedeBracos.Mandar(Nucleo.Rede.TipoMensagem.Duto, (byte)t.Vent.Id,
            (byte)(t.Aberto ? 1 : 0), t.Offset, 0, garantido);
    }

    /// <summary>Quem passa andando por cima de um buraco aberto entra no duto
    /// (ou fica preso nele, se não puder usar dutos).</summary>
    private static void Entrar()
    {
        // No modo só de braços o buraco não leva pra dentro do duto.
        if (Ajustes.SoBracos.Value) return;
        foreach (BracosDoJogador b in Bracos.Todos)
        {
            bool colocando = false;
            try { colocando = b.Pc.inVent || b.Pc.walkingToVent; } catch { }

            if (Presos.EstaPreso(b)) continue;
            // ArmadoDuto is re-armed only on a frame where the feet are outside every open hole.
            // Someone standing in a hole therefore triggers once, and has to step out and back in
            // to trigger again.
            if (b.Destruido || colocando || !b.Visivel) { b.ArmadoDuto = false; continue; }
            Tampa t = BuracoSob(b.Pes());
            if (t == null) { b.ArmadoDuto = true; continue; }
            if (b.Local && MinigameAberto()) { b.ArmadoDuto = false; continue; }
            if (!b.ArmadoDuto) continue;
            // Scale is floored at 0.05. At scale 1, feet must move at least 0.2 units per second,
            // so a player standing still on the hole does not drop in.
            float esc = Math.Max(0.05f, b.Escala);
            if (b.Vel.Len < 0.2f * esc) continue;
            bool vivo = false;
            try { vivo = b.Pc.Data != null && !b.Pc.Data.IsDead; } catch { }
            if (!vivo) continue;

            if (b.Local)
            {
                if (PodeVentar(b))
                {
                    b.ArmadoDuto = false;
                    // The flag is cleared in finally, so an exception inside cannot leave vent use
                    // unblocked.
                    Bloqueios.PermitirDuto = true;
                    try
                    {
                        // O engenheiro entra pela habilidade dele, respeitando a recarga;
                        // os demais usam o duto direto.
                        EngineerRole eng = null;
                        try { eng = b.Pc.Data.Role.TryCast<EngineerRole>(); } catch { }
                        if (eng != null)
                        {
                            if (eng.cooldownSecondsRemaining > 0f)
                            {
                                // ainda recarregando: tenta de novo no próximo quadro.
                                b.ArmadoDuto = true;
                                Ultimo = "engenheiro: duto em recarga "
                                    + eng.cooldownSecondsRemaining.ToString("0.0") + " s";
                            }
                            else
                            {
                                eng.currentTarget = t.Vent;
                                eng.UseAbility();
                                Presos.PrenderSoVisual(b, t.Vent, t.Lugar);
                                Ultimo = "engenheiro caiu no buraco e entrou no duto "
                                    + t.Vent.Id;
                            }
                        }
                        else
                        {
                            t.Vent.Use();
                            Presos.Prender(b, t.Vent, t.Lugar, true);
                            Ultimo = "impostor caiu no buraco do duto " + t.Vent.Id
                                + " (fingindo)";
                        }
                    }
                    catch (Exception e) { Ultimo = "entrar no duto: " + e.Message; }
                    finally { Bloqueios.PermitirDuto = false; }
                    Sons.Tocar(Som.Cano, P(t.Lugar));
                    continue;
                }
                // tripulante comum: cai no buraco e fica preso, nunca entra no duto.
                // Só vale no freeplay ou com os braços ligados na sala.
                if (!Ajustes.TripulanteCaiNoDuto.Value) continue;
                // Plain crewmates fall in only in freeplay or when arms are enabled for the room.
                if (!Autoridade.Freeplay && !SalaBelrerenBr.BracosLigadosNaSala) continue;
                b.ArmadoDuto = false;
                Bloqueios.PermitirDuto = true;
                try
                {
                    Presos.Prender(b, t.Vent, t.Lugar, impostor: false);
                    Ultimo = "tripulante caiu no buraco do duto " + t.Vent.Id
                        + ": preso (não entra no duto)";
                }
                catch (Exception e) { Ultimo = "tripulante no duto: " + e.Message; }
                finally { Bloqueios.PermitirDuto = false; }
                Sons.Tocar(Som.Cano, P(t.Lugar));
                continue;
            }

            // Boneco não local: só quem tem autoridade sobre ele o prende no buraco.
            if (!Ajustes.TripulanteCaiNoDuto.Value) continue;
            // A remote puppet is trapped only by the client with authority over it, so the trap is
            // not applied twice.
            if (!Autoridade.PodeMover(b)) continue;
            b.ArmadoDuto = false;
            try
            {
                Presos.Prender(b, t.Vent, t.Lugar, impostor: false);
                Ultimo = "boneco " + b.Pc.PlayerId + " caiu no buraco do duto "
                    + t.Vent.Id + ": preso";
            }
            catch (Exception e) { Ultimo = "boneco no duto: " + e.Message; }
            Sons.Tocar(Som.Cano, P(t.Lugar));
        }
    }

    private static Tampa BuracoSob(V2 pes)
    {
        foreach (Tampa t in _tampas.Values)
        {
            if (!t.Aberto) continue;
            V2 d = pes - t.Lugar;
            // The trigger ellipse is 75% of the half-extents. For example, Meia (0.5, 0.3) gives
            // radii 0.375 and 0.225, so feet 0.3 to the side give a = 0.8 and count as inside.
            float rx = t.Meia.X * 0.75f, ry = t.Meia.Y * 0.75f;
            float a = d.X / rx, b = d.Y / ry;
            if (a * a + b * b <= 1f) return t;
        }
        return null;
    }

    public static void SairTripulante() => Presos.SairDoFundoNoFreeplay();

    /// <summary>Acha os dutos do navio pelo renderer, sem depender da lista do jogo.</summary>
    private static void Listar(ShipStatus ss)
    {
        // Listing repeats at most every 3 seconds.
        _navio = ss.Pointer;
        _proxLista = Time.unscaledTime + 3f;
        try
        {
            foreach (Vent v in ss.AllVents)
            {
                // Covers already known by pointer are kept, so their open state survives a relist.
                if (v == null || _tampas.ContainsKey(v.Pointer)) continue;
                if (v.myRend == null) continue;
                Bounds b = v.myRend.bounds;
                _tampas[v.Pointer] = new Tampa
                {
                    Vent = v,
                    Lugar = new V2(b.center.x, b.center.y),
                    Meia = new V2(b.extents.x, b.extents.y),
                };
            }
        }
        catch { }
    }

    private static bool NaTampa(Tampa t, V2 p, float folga)
    {
        V2 c = t.Lugar + t.Offset;
        return Math.Abs(p.X - c.X) <= t.Meia.X + folga
            && Math.Abs(p.Y - c.Y) <= t.Meia.Y + folga;
    }

    private static void Mao(BracosDoJogador b, BracoFisica br)
    {
        // The grip state is recorded every frame, before any of the early returns below.
        _antes[br] = br.PegadaFechada;
        if (Faca.EhMaoDaFaca(b, br)) return;
        // Only a hand that has just closed and is not already anchored to something can start a
        // grab.
        if (!br.PegadaFechada || br.Ancora != null) return;
        // A hand already holding a cover never grabs a second one.
        foreach (Tampa t in _tampas.Values) if (t.Braco == br) return;

        float raio = Ajustes.Perfil.RaioPalma * b.Escala;
        bool pode = PodeVentar(b);
        foreach (Tampa t in _tampas.Values)
        {
            if (t.Braco != null || !NaTampa(t, br.Mao, raio)) continue;
            // Without venting rights, a closed cover can be grabbed only once something already
            // pulled it out by at least 20% of its half-width.
            if (!pode && !t.Aberto && t.Offset.Len < t.Meia.X * 0.2f) continue;
            // Pega is the hand's offset from the cover centre. Keeping it fixed means the cover
            // hangs from the exact spot the palm closed on.
            t.Quem = b; t.Braco = br; t.Pega = br.Mao - (t.Lugar + t.Offset);
            Ultimo = "agarrou a tampa do duto " + t.Vent.Id;
            Sons.Tocar(Som.Pop, P(br.Mao), 0.7f, 0.8f);
            return;
        }
    }

    private static void Segurar(Tampa t)
    {
        if (t.Braco == null) return;
        BracoFisica br = t.Braco;

        // Puxou demais: o alcance do braço estourou e ele solta sozinho.
        if (t.Quem != null && V2.Dist(t.Lugar + t.Offset + t.Pega, br.Ombro)
            > Ajustes.Modelo.AlcanceMax(Ajustes.Perfil, t.Quem.Escala, 1f) * 1.3f)
            br.PegadaFechada = false;

        if (!br.PegadaFechada || t.Quem == null || !t.Quem.Visivel || Faca.EhMaoDaFaca(t.Quem, br))
        {
            // e is the displacement as a fraction of the half-width. For example, with Meia.X 0.5
            // and an offset length of 0.4, e = 0.8, which is below 0.85, so letting go snaps the
            // cover shut.
            float e = t.Offset.Len / Math.Max(0.001f, t.Meia.X);
            bool local = t.Quem != null && t.Quem.Local;
            br.Ancora = null;
            t.Braco = null; t.Quem = null;
            // Only the local holder broadcasts the release. It is sent reliably so peers do not
            // miss the final state.
            if (local)
            {
                // quem soltava a tampa perto do encaixe fecha ela; senão fica onde largou.
                if (e < 0.85f) { t.Aberto = false; t.Offset = V2.Zero; }
                MandarTampa(t, garantido: true);
            }
            if (e < 0.85f) { Fechar(t, som: true, limpar: false); return; }
            Sons.Tocar(Som.Plop, P(t.Lugar + t.Offset), 0.6f, 0.7f);
            return;
        }

        // A mão segue o cursor na velocidade natural do braço. A tampa sai um
        // pouco da mão porque está presa pelo ponto da palma.
        V2 alvo = (br.Desejado - t.Pega - t.Lugar).Limita(t.Meia.X * 2.4f);
        if (!PodeVentar(t.Quem))
        {
            // sem poder usar o duto, a tampa não se afasta além de onde já está.
            float f = t.Offset.Len;
            // A player who cannot vent can only move the cover back toward its seat, never further
            // out than it already is.
            if (alvo.Len > f) alvo = alvo.Norm(V2.Zero) * f;
        }
        t.Offset = M.Aproxima(t.Offset, alvo, 9f, Time.deltaTime);

        // While held, an open cover shuts only once pushed back inside 0.45 of the half-width. It
        // opens only beyond 1.0, so the cover cannot flicker between states near one threshold.
        if (t.Aberto && t.Offset.Len < t.Meia.X * 0.45f)
        {
            bool local = t.Quem != null && t.Quem.Local;
            br.Ancora = null;
            Fechar(t, som: true, limpar: false);
            if (local) MandarTampa(t, garantido: true);
            return;
        }
        if (t.Quem != null && t.Quem.Local && Time.unscaledTime > _proxRedeTampa)
        {
            // One timer shared by all covers throttles the unreliable drag updates to about ten
            // per second.
            _proxRedeTampa = Time.unscaledTime + 0.1f;
            MandarTampa(t, garantido: false);
        }

        br.Ancora = t.Lugar + t.Offset + t.Pega;
        // Abertura usa a metade lateral real do duto.
        if (t.Offset.Len > t.Meia.X * 1.0f && !t.Aberto)
        {
            t.Aberto = true;
            if (t.Quem != null && t.Quem.Local) MandarTampa(t, garantido: true);
            Ultimo = "abriu o duto " + t.Vent.Id;
            Sons.Tocar(Som.Rangido, P(t.Lugar), 0.8f, 1f);
        }
    }

    private static void Fechar(Tampa t, bool som, bool limpar = true)
    {
        t.Offset = V2.Zero;
        t.Aberto = false;
        if (t.Braco != null) { t.Braco.Ancora = null; t.Braco = null; t.Quem = null; }
        if (som)
        {
            Sons.Tocar(Som.Clank, P(t.Lugar), 0.9f, 1f);
            Ultimo = "fechou o duto " + t.Vent.Id;
        }
        Desenhar(t);
        // limpar=false mantém a cópia e o buraco pra reaproveitar;
        // limpar=true destrói tudo.
        if (limpar)
        {
            try { if (t.Copia != null) UnityEngine.Object.Destroy(t.Copia); } catch { }
            try { if (t.Buraco != null) UnityEngine.Object.Destroy(t.Buraco); } catch { }
            try { if (t.MatCopia != null) UnityEngine.Object.Destroy(t.MatCopia); } catch { }
            try { if (t.MatBuraco != null) UnityEngine.Object.Destroy(t.MatBuraco); } catch { }
            t.Copia = t.Buraco = null;
            t.MatCopia = t.MatBuraco = null;
        }
    }

    /// <summary>
    /// Desenha a tampa na posição arrastada e mostra o buraco por baixo.
    /// O original fica escondido enquanto isso (uma tampa duplicada parece bug).
    /// </summary>
    private static void Desenhar(Tampa t)
    {
        // Any displacement above 0.001 in length counts as loose.
        bool solto = t.Aberto || t.Offset.Len2 > 1e-6f;
        var original = t.Vent != null ? t.Vent.myRend : null;
        if (original == null) return;

        if (!solto)
        {
            if (t.OriginalEscondido) { original.enabled = true; t.OriginalEscondido = false; }
            if (t.Copia != null) t.Copia.SetActive(false);
            if (t.Buraco != null) t.Buraco.SetActive(false);
            return;
        }

        if (t.Copia == null)
        {
            t.Copia = new GameObject("RaldeVel_tampa");
            t.Copia.hideFlags = HideFlags.HideAndDontSave;
            t.CopiaSr = t.Copia.AddComponent<SpriteRenderer>();

            t.Buraco = new GameObject("RaldeVel_buraco");
            t.Buraco.hideFlags = HideFlags.HideAndDontSave;
            t.BuracoSr = t.Buraco.AddComponent<SpriteRenderer>();
            t.BuracoSr.sprite = SpriteBuracoComBorda();
        }

        // The flag records that this code hid the original, so it is re-enabled only here.
        if (!t.OriginalEscondido) { original.enabled = false; t.OriginalEscondido = true; }
        t.Copia.SetActive(true);
        t.Buraco.SetActive(true);

        // material próprio por duto: o sharedMaterial é compartilhado entre os
        // dutos, então pintar o "_Outline" por duto pintaria todos junto.
        if (t.MatCopia == null)
        {
            t.MatCopia = new Material(t.Vent.myRend.sharedMaterial);
            t.MatCopia.hideFlags = HideFlags.HideAndDontSave;
        }
        if (t.MatBuraco == null)
        {
            t.MatBuraco = new Material(t.Vent.myRend.sharedMaterial);
            t.MatBuraco.hideFlags = HideFlags.HideAndDontSave;
        }

        t.CopiaSr.sprite = original.sprite;
        t.CopiaSr.sharedMaterial = t.MatCopia;
        // o contorno da cópia segue o estado de agarrável da tampa.
        try
        {
            t.MatCopia.SetFloat("_Outline", t.Agarravel ? 1f : 0f);
            t.MatCopia.SetColor("_OutlineColor", Contornos.Cor);
            t.MatCopia.SetColor("_AddColor", Color.clear);
        }
        catch { }
        // o buraco copia o contorno do material original.
        t.BuracoSr.sharedMaterial = t.MatBuraco;
        CopiarContorno(original.material, t.MatBuraco);
        t.CopiaSr.color = original.color;
        t.CopiaSr.flipX = original.flipX;
        t.CopiaSr.sortingLayerID = original.sortingLayerID;
        t.CopiaSr.sortingOrder = original.sortingOrder;
        float z = original.transform.position.z;
        // The copy sits 0.0006 below the original's z, and the hole 0.0003 above it.
        Vector3 p = new Vector3(t.Lugar.X + t.Offset.X, t.Lugar.Y + t.Offset.Y, z - 0.0006f);
        // o transform.position pode estar deslocado em relação ao
        // bounds.center. Soma o deslocamento pra cópia ficar no lugar certo.
        try
        {
            Vector3 orig = original.transform.position;
            Vector3 centro = original.bounds.center;
            // This adds the renderer's pivot-to-bounds-centre offset, because Lugar is the bounds
            // centre.
            p.x += orig.x - centro.x;
            p.y += orig.y - centro.y;
        }
        catch { }
        t.Copia.transform.position = p;
        t.Copia.transform.localScale = original.transform.lossyScale;
        // gira pra acompanhar a puxada, como a tampa balança solta
        t.Copia.transform.localEulerAngles = new Vector3(0, 0,
            -t.Offset.X / Math.Max(0.001f, t.Meia.X) * 8f);

        // O buraco fica logo atrás da tampa.
        t.BuracoSr.sortingLayerID = original.sortingLayerID;
        t.BuracoSr.sortingOrder = original.sortingOrder;
        t.Buraco.transform.position = new Vector3(t.Lugar.X, t.Lugar.Y, z + 0.0003f);
        // The sprite is 80 px at 64 px per unit, so it is 1.25 units wide, and its circle spans
        // the middle 64 px, which is 1 unit. Scaling by Meia*2*0.92 makes the circle 92% of the
        // cover's full width and height. For example, Meia (0.5, 0.3) gives a 0.92 x 0.552
        // ellipse.
        t.Buraco.transform.localScale = new Vector3(
            t.Meia.X * 2f * 0.92f, t.Meia.Y * 2f * 0.92f, 1f);
        // Aparece assim que começa a puxar.
        float intensidade = t.Aberto ? 1f : Mathf.Clamp01(t.Offset.Len / Math.Max(0.001f, t.Meia.X));
        t.BuracoSr.color = new Color(1f, 1f, 1f, intensidade);
    }

    // --------------- quedas ---------------

    private static void Quedas(float dt)
    {
        // 1) quem pisa na borda do buraco aberto
        foreach (BracosDoJogador b in Bracos.Todos)
        {
            if (!b.Visivel || b.Afundar > 0f || Caindo(b)) continue;
            if (!Autoridade.PodeMover(b)) continue;
            // Players with venting rights are handled by Entrar instead of falling.
            if (PodeVentar(b)) continue;
            V2 pes = Pes(b);
            foreach (Tampa t in _tampas.Values)
            {
                if (!t.Aberto) continue;
                V2 d = pes - t.Lugar;
                // This ellipse is 80% of the half-extents, slightly wider than the one used for
                // entering.
                float rx = t.Meia.X * 0.8f, ry = t.Meia.Y * 0.8f;
                float a = d.X / rx, c = d.Y / ry;
                if (a * a + c * c > 1f) continue;
                // If the feet are exactly on the centre, the fall direction defaults to straight
                // down.
                _quedas.Add(new Queda { Quem = b, Duto = t, Fase = Fase.Caindo, Dir = d.Norm(new V2(0, -1)) });
                Ultimo = "boneco " + b.Pc.PlayerId + " caiu no duto " + t.Vent.Id;
                Sons.Tocar(Som.Escapa, P(t.Lugar), 1f, 0.7f);
                // Only one fall starts per player per frame.
                break;
            }
        }

        // 2) conduz as quedas: cai, agarra na borda, sobe ou vai pro fundo
        for (int i = _quedas.Count - 1; i >= 0; i--)
        {
            Queda q = _quedas[i];
            BracosDoJogador b = q.Quem;
            if (b.Destruido || !b.Visivel) { b.Afundar = 0f; _quedas.RemoveAt(i); continue; }
            q.T += dt;
            V2 boca = q.Duto.Lugar + q.Dir * (q.Duto.Raio * 0.75f);
            bool agarrando = b.E.PegadaFechada || b.D.PegadaFechada;

            switch (q.Fase)
            {
                case Fase.Caindo:
                    Puxar(b, q.Duto.Lugar, 10f, dt);
                    // Sinking ramps from 0 to 0.9 over half a second. For example, at T = 0.25 it
                    // is 0.5.
                    b.Afundar = Math.Min(0.9f, q.T / 0.5f);
                    // enquanto o boneco não afundou, as mãos longas ainda estão
                    // cruzando a borda: agarrar lá pararia ele em cima da boca.
                    if (agarrando && b.Afundar > 0.15f && b.Forca.Valor > 0.05f)
                    {
                        q.Fase = Fase.Pendurado; q.T = 0f;
                        Ultimo = "boneco " + b.Pc.PlayerId + " se segurou na borda";
                        Sons.Tocar(Som.Pop, P(boca), 0.9f, 0.7f);
                    }
                    else if (q.T >= 0.5f) { q.Fase = Fase.Fundo; q.T = 0f; }
                    break;

                case Fase.Pendurado:
                    Puxar(b, boca - q.Dir * (0.12f * b.Escala), 12f, dt);
                    // The player bobs between 0.44 and 0.56 sunk while hanging.
                    b.Afundar = 0.5f + 0.06f * (float)Math.Sin(q.T * 6f);
                    V2 folga = q.Dir.Perp * (0.14f * b.Escala);
                    q.AncoraE = boca - folga;
                    q.AncoraD = boca + folga;
                    // Hanging drains strength at 0.16 per second.
                    b.Forca.Gastar(dt * 0.16f);
                    float puxado = Math.Max(V2.Dot(b.E.VelRelativa, q.Dir), V2.Dot(b.D.VelRelativa, q.Dir)) / b.Escala;
                    float afastado = Math.Max(V2.Dot(b.E.Desejado - boca, q.Dir), V2.Dot(b.D.Desejado - boca, q.Dir));
                    // Climbing out needs a pull of over 2.2 per unit of scale, or hands reaching
                    // 0.35*scale past the rim. It also needs strength above 0.12 and at least 0.4
                    // s of hanging.
                    if ((puxado > 2.2f || afastado > 0.35f * b.Escala) && b.Forca.Valor > 0.12f && q.T > 0.4f)
                    {
                        q.Fase = Fase.Saindo; q.T = 0f;
                        q.Dir = SaidaSegura(q.Duto, q.Dir, b);
                        Ultimo = "boneco " + b.Pc.PlayerId + " subiu de volta";
                    }
                    else if (!agarrando || b.Forca.Valor <= 0.01f)
                    {
                        q.Fase = Fase.Fundo; q.T = 0f;
                        b.E.Ancora = b.D.Ancora = null;
                    }
                    break;

                case Fase.Saindo:
                    // solta as mãos e empurra pra fora pela direção da saída
                    b.E.Ancora = b.D.Ancora = null;
                    Puxar(b, q.Duto.Lugar + q.Dir * (q.Duto.Raio + 0.45f * b.Escala), 9f, dt);
                    // Sinking goes from 0.5 back to 0 over 0.35 s.
                    b.Afundar = Math.Max(0f, 0.5f * (1f - q.T / 0.35f));
                    if (q.T >= 0.35f)
                    {
                        b.Afundar = 0f;
                        b.Reacao.Impulso(q.Dir * (1.2f * b.Escala), 120f, 0f, 1.2f, 6f * b.Escala);
                        Sons.Tocar(Som.Boing, P(b.Centro), 0.8f, 1f);
                        _quedas.RemoveAt(i);
                    }
                    break;

                case Fase.Fundo:
                    b.E.Ancora = b.D.Ancora = null;
                    // Sinking goes from 0.9 to 1 by T = 0.25, then holds until the fall ends at
                    // 0.4 s.
                    b.Afundar = Math.Min(1f, 0.9f + q.T * 0.4f);
                    if (q.T >= 0.4f)
                    {
                        b.Afundar = 0f;
                        // The fall is removed before exile or respawn, so a throw below cannot
                        // leave it looping.
                        _quedas.RemoveAt(i);
                        // no freeplay, com a eliminação por queda ligada, o fundo
                        // elimina; senão o duto cospe o boneco de volta.
                        if (Ajustes.EliminacaoPorQueda.Value && Autoridade.Freeplay)
                        {
                            Ultimo = "boneco " + b.Pc.PlayerId + " caiu no fundo do duto (eliminado)";
                            try { b.Pc.Exiled(); } catch { }
                        }
                        else
                        {
                            Ultimo = "boneco " + b.Pc.PlayerId + " foi cuspido pelo duto";
                            V2 dest = SaidaSegura(q.Duto, q.Dir, b);
                            // The player lands 0.5*scale beyond the vent radius in the chosen safe
                            // direction.
                            TeleportaPes(b, q.Duto.Lugar + dest * (q.Duto.Raio + 0.5f * b.Escala));
                            b.Reacao.Impulso(dest * (2.2f * b.Escala), 260f, 1f, 2.2f, 7f * b.Escala);
                            Sons.Tocar(Som.Boing, P(b.Centro));
                        }
                    }
                    break;
            }
        }
    }

    private static bool Caindo(BracosDoJogador b)
    {
        foreach (Queda q in _quedas) if (ReferenceEquals(q.Quem, b)) return true;
        return false;
    }

    private static V2 Pes(BracosDoJogador b)
    {
        try { Vector2 p = b.Pc.GetTruePosition(); return new V2(p.x, p.y); }
        catch { return b.Posicao; }
    }

    private static void Puxar(BracosDoJogador b, V2 alvo, float taxa, float dt)
    {
        V2 atual = Pes(b);
        V2 novo = M.Aproxima(atual, alvo, taxa, dt);
        V2 delta = novo - atual;
        Teleporta(b, b.Posicao + delta);
    }

    private static void Teleporta(BracosDoJogador b, V2 p)
    {
        try
        {
            Vector2 v = new Vector2(p.X, p.Y);
            Interacoes.PorNoLugar(b.Pc, v);
            b.Posicao = p;
        }
        catch { }
    }

    private static void TeleportaPes(BracosDoJogador b, V2 pes)
    {
        V2 delta = pes - Pes(b);
        Teleporta(b, b.Posicao + delta);
    }

    /// <summary>Direção de saída que o boneco conseguiria atravessar (sem
    /// parede do lado de fora), mantendo a pedida se nenhuma passar.</summary>
    private static V2 SaidaSegura(Tampa t, V2 pedida, BracosDoJogador b)
    {
        float cabe = b.RaioDosPes();
        float d = t.Raio + 0.5f * b.Escala;
        float angulo = pedida.Len2 > 1e-6f ? pedida.Angulo : -MathF.PI / 2f;
        for (int i = 0; i < 16; i++)
        {
            // Step sequence is 0, -1, +1, -2, +2 … -8, in 22.5° steps. It tries the requested
            // direction first, then alternates outward, and the last try (-8) is straight
            // opposite. All 16 compass directions get tested exactly once.
            int passo = (i + 1) / 2 * (i % 2 == 0 ? 1 : -1);
            V2 tenta = V2.Ang(angulo + passo * (MathF.PI / 8f));
            V2 dest = t.Lugar + tenta * d;
            if (Interacoes.Paredes.Sobrepoe(dest, cabe)) continue;
            // Livre below 1 means the straight line from the vent centre to just past the landing
            // spot hits a wall. This rejects exits that are free at the destination but need
            // passing through a wall.
            if (Interacoes.Paredes.Livre(t.Lugar, dest + tenta * cabe) < 1f) continue;
            return tenta;
        }
        // Nothing passed, so it keeps the requested direction as given, or points straight up when
        // there was none.
        return pedida.Len2 > 1e-6f ? pedida.Norm(new V2(0, 1)) : new V2(0, 1);
    }

    // --------------- visual ---------------

    /// <summary>Sprite do buraco: círculo preto com um anel escuro em volta.</summary>
    internal static Sprite SpriteBuracoComBorda()
    {
        if (_spriteBuracoBorda != null) return _spriteBuracoBorda;
        const int n = 80;
        var tex = new Texture2D(n, n, TextureFormat.RGBA32, false)
        {
            hideFlags = HideFlags.HideAndDontSave,
            wrapMode = TextureWrapMode.Clamp,
        };
        var px = new Il2CppStructArray<Color32>(n * n);
        for (int y = 0; y < n; y++)
        {
            for (int x = 0; x < n; x++)
            {
                // Leaves an 8 px transparent margin on each side. Pixels 8..71 map onto -1..1, so
                // the anti-aliased rim never touches the texture edge.
                float fx = (x - 8 + 0.5f) / 64f * 2f - 1f;
                float fy = (y - 8 + 0.5f) / 64f * 2f - 1f;
                float d = MathF.Sqrt(fx * fx + fy * fy);
                Color32 c = new Color32();
                if (d <= 1f)
                {
                    // Alpha ramps over the outermost 1/32 of the radius, about one pixel, to
                    // soften the circle's edge.
                    float alfa = Mathf.Clamp01((1f - d) * 64f * 0.5f);
                    if (d > 0.90f)
                    {
                        // borda preta externa
                        c.r = 0; c.g = 0; c.b = 0;
                    }
                    else if (d > 0.76f)
                    {
                        // anel cinza claro do rebordo
                        c.r = 92; c.g = 98; c.b = 110;
                    }
                    else
                    {
                        // interior escuro (o buraco em si)
                        float t = 1f - d / 0.76f;
                        // Interior brightness goes from 8 at the centre to 30 at d = 0.76, with
                        // blue 6 higher.
                        byte v = (byte)(8f + 22f * (1f - t));
                        c.r = v; c.g = v; c.b = (byte)(v + 6);
                    }
                    c.a = (byte)(255f * alfa);
                }
                px[y * n + x] = c;
            }
        }
        tex.SetPixels32(px);
        tex.Apply(false, true);
        _spriteBuracoBorda = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), pixelsPerUnit: 64f);
        _spriteBuracoBorda.hideFlags = HideFlags.HideAndDontSave;
        return _spriteBuracoBorda;
    }

    /// <summary>Sprite do buraco aberto no duto: um disco preto com borda escura.</summary>
    internal static Sprite SpriteBuraco()
    {
        if (_spriteBuraco != null) return _spriteBuraco;
        const int n = 64;
        var tex = new Texture2D(n, n, TextureFormat.RGBA32, false)
        {
            hideFlags = HideFlags.HideAndDontSave,
            wrapMode = TextureWrapMode.Clamp,
        };
        var px = new Il2CppStructArray<Color32>(n * n);
        for (int y = 0; y < n; y++)
        {
            for (int x = 0; x < n; x++)
            {
                float fx = (x + 0.5f) / n * 2f - 1f;
                float fy = (y + 0.5f) / n * 2f - 1f;
                float d = MathF.Sqrt(fx * fx + fy * fy);
                Color32 c = new Color32();
                if (d <= 1f)
                {
                    float a = Mathf.Clamp01((1f - d) * n * 0.5f);
                    if (d > 0.9f) { c.r = 0; c.g = 0; c.b = 0; }          // borda preta
                    else if (d > 0.76f) { c.r = 92; c.g = 98; c.b = 110; } // anel claro
                    else
                    {
                        // interior escuro, com leve degradê
                        float t = 1f - d / 0.76f;
                        byte v = (byte)(8f + 22f * (1f - t));
                        c.r = v; c.g = v; c.b = (byte)(v + 6);
                    }
                    c.a = (byte)(255 * a);
                }
                px[y * n + x] = c;
            }
        }
        tex.SetPixels32(px);
        tex.Apply(false, true);
        _spriteBuraco = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), pixelsPerUnit: n);
        _spriteBuraco.hideFlags = HideFlags.HideAndDontSave;
        return _spriteBuraco;
    }

    private static Vector2 P(V2 v) => new Vector2(v.X, v.Y);

    public static string Resumo()
    {
        int abertos = 0;
        foreach (Tampa t in _tampas.Values) if (t.Aberto) abertos++;
        return "dutos=" + _tampas.Count + " abertos=" + abertos + " quedas=" + _quedas.Count
             + " ultimo=[" + Ultimo + "]";
    }

    // ------------------ view 3D: estado dos dutos (só leitura) ------------------

    internal struct InfoDoDuto
    {
        public Vent Vent;
        public V2 Lugar;     // meio da tampa, em coordenadas do jogo
        public V2 Meia;      // meias dimensões (halfExtents) da tampa
        public float Z;      // posição z do renderer da tampa
        public int Camada;   // sortingLayerID
        public int Ordem;    // sortingOrder
        public bool Aberto;  // t.Aberto ou Offset.Len > 0.35 * Meia.X (aberto visualmente)
    }

    /// <summary>Acha o duto mais perto da posição passada, a menos de 1.2
    /// de distância. Retorna false se nada serve ou se o renderer da tampa
    /// já foi destruído.</summary>
    internal static bool DutoEmQueEsta(V2 pos, out InfoDoDuto info)
    {
        info = default;
        Tampa melhor = null;
        // Only vents within 1.2 of the position are considered.
        float melhorD = 1.2f;
        foreach (Tampa t in _tampas.Values)
        {
            float d = V2.Dist(pos, t.Lugar);
            if (d < melhorD)
            {
                melhorD = d;
                melhor = t;
            }
        }
        if (melhor == null || melhor.Vent == null || melhor.Vent.myRend == null) return false;
        var sr = melhor.Vent.myRend;
        info.Vent = melhor.Vent;
        info.Lugar = melhor.Lugar;
        info.Meia = melhor.Meia;
        info.Z = sr.transform.position.z;
        info.Camada = sr.sortingLayerID;
        info.Ordem = sr.sortingOrder;
        // A cover dragged past 35% of its half-width already counts as open for this view.
        info.Aberto = melhor.Aberto || melhor.Offset.Len > melhor.Meia.X * 0.35f;
        return true;
    }

    /// <summary>Verdadeiro se a posição passada está dentro da elipse em
    /// volta do buraco de um duto aberto.</summary>
    internal static bool BuracoAberto(V2 p, out V2 centro)
    {
        centro = V2.Zero;
        foreach (Tampa t in _tampas.Values)
        {
            if (!t.Aberto) continue;
            var d = p - t.Lugar;
            // This ellipse is much wider than the fall and entry ones: 1.6 and 1.8 times the
            // half-extents.
            float ax = d.X / (t.Meia.X * 1.6f), ay = d.Y / (t.Meia.Y * 1.8f);
            if (ax * ax + ay * ay > 1f) continue;
            centro = t.Lugar;
            return true;
        }
        return false;
    }

    // ------------------ plano 2D (MapaPlano): estado puro -------------------

    /// <summary>Duto mais perto da posição passada, sem limite de distância.</summary>
    internal static Vent MaisPerto(Vector2 de, out Vector2 centro, out Vector2 meia)
    {
        centro = default;
        meia = default;
        Vent escolhido = null;
        // With an empty catalogue, this returns null and both outputs stay default.
        float melhorD = float.MaxValue;
        foreach (Tampa t in _tampas.Values)
        {
            float d = Vector2.Distance(new Vector2(t.Lugar.X, t.Lugar.Y), de);
            if (d < melhorD)
            {
                melhorD = d;
                escolhido = t.Vent;
                centro = new Vector2(t.Lugar.X, t.Lugar.Y);
                meia = new Vector2(t.Meia.X, t.Meia.Y);
            }
        }
        return escolhido;
    }
}
