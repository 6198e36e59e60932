/*
 * Turns small decorative sprites of the ship into props that the player's arms can grab, carry and
 * throw, and keeps them in step with other players over the network. ListarJa scans the ship's
 * sprite renderers and picks the decorations (Enfeite). Grabbing one hides the original and spawns
 * a copy (Solta) that Quadro moves every frame: it follows a hand, bounces off walls, hits players
 * and knocks other decorations like bowling pins. Each local action is sent as a Decoracao
 * message, and Remoto replays received ones by matching positions against the local lists. Voltar
 * and Limpar put everything back by restoring the original renderer and colliders.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RaldeVel.Nucleo;
using RaldeVel.Nucleo.Rede;
using UnityEngine;

namespace RaldeVel.Jogo;

// Os enfeites que o mapa desenhou de cenário (cadeira, caixa, caneca, planta, garrafa)
// e que estavam lá SEM ninguém poder tocar.
//
// "Os braços devem poder pegar as decorações e jogar elas nos outros."
//
// Uma decoração é um SpriteRenderer do navio sem EdgeCollider2D e sem PlainShipRoom, com um tamanho de
// enfeite, que não é parede nem chão e não está em cima de um console.
//
// A gente some com cada enfeite do lugar (desliga o renderer) e nasce um SpriteRenderer em cima,
// já com o SPRITE DELE.
//
// O boliche: solta, a decoração bate em quem passar na frente, em outra decoração (que sai voando
// também), e quica nas paredes de colisão do navio.
// Massa é pelo tamanho: renderer pequeno pesa pouco; renderer grande pesa muito.
internal static partial class Decoracoes
{
    /// <summary>
    /// Size limits used only at the Decoracoes list level; the wider levels in ListarJa use fixed,
    /// larger figures instead.
    /// </summary>
    public static float MaiorLado = 1.2f;
    public static float MaiorMovel = 3f;

    public const float VoltaEm = 8f;
    public const float VoltaSegurandoEm = 40f;

    /// <summary>
    /// Running counters that are only read by Resumo for its diagnostic line.
    /// </summary>
    public static int Arrancadas, Jogadas, Acertos, Voltaram, Listadas, Derrubadas;

    // Quiques nas paredes.
    public static int Quiques;

    /// <summary>
    /// Codes carried in the message detail byte; Remoto switches on the same values, so both sides
    /// must agree on them.
    /// </summary>
    private const byte Arrancou = 1, Jogou = 2, Voltou = 3, PegouSolta = 4, Derrubou = 5, Empurrou = 6;

    /// <summary>
    /// Minimum speed at which a flying decoration knocks the ones in its path; it is lower than the
    /// 1.6 needed to hit a player.
    /// </summary>
    private const float VelDoBoliche = 1.2f;

    // Depois de voltar o enfeite fica quieto esse tanto. Sem isso a cadeira acertava a mão de novo,
    // o caminho de volta ficava na mão, e nunca mais saía.
    private const float DescansoAoVoltar = 2.5f;

    private static nint _navio;
    /// <summary>
    /// Whether a meeting was open on the previous frame, so Quadro reacts only on the frame a
    /// meeting starts.
    /// </summary>
    private static bool _reuniaoAntes;
    public static int VoltaramNaReuniao, ListasRefeitas;

    /// <summary>
    /// A standing decoration can be grabbed only if it is not already out, is not waiting for the
    /// hands to leave, still has a renderer, and returned at least DescansoAoVoltar seconds ago.
    /// VoltouEm starts at -99, so a new one passes the time test at once.
    /// </summary>
    private static bool Livre(Enfeite e) =>
        e != null && !e.Tirado
        && !e.EsperaSair                     // esperando SAIR dos braços — evita o ping-pong de volta/repega
        && e.Sr != null
        && Time.unscaledTime - e.VoltouEm >= DescansoAoVoltar;

    // Nomes que com certeza são enfeite.
    private static bool EnfeiteClaro(string n) =>
        n.Contains("chair") || n.Contains("tape") || n.Contains("box") || n.Contains("cup")
        || n.Contains("mug") || n.Contains("plant") || n.Contains("bottle") || n.Contains("crate")
        || n.Contains("barrel") || n.Contains("book") || n.Contains("paper") || n.Contains("stool")
        || n.Contains("bench") || n.Contains("pillow") || n.Contains("toy");

    /// <summary>
    /// Reads "-1" until a list has been built, because the initial value is an undefined enum
    /// member.
    /// </summary>
    public static string NivelDaLista => _nivelDaLista.ToString();

    /// <summary>
    /// Any exception while reading these flags counts as off, so callers never see the check throw.
    /// </summary>
    public static bool Ligado
    {
        get
        {
            try { return Bracos.Ativos && !Gigante.Ativo && ShipStatus.Instance != null && SalaBelrerenBr.CenarioLigado; }
            catch { return false; }
        }
    }

    /// <summary>
    /// Converts the mod's V2 to a Unity Vector2 for the sound and effect calls.
    /// </summary>
    private static UnityEngine.Vector2 P(V2 v) => new(v.X, v.Y);

    // Os pontos onde existe alguma coisa pra USAR — consoles, terminais, vent, porta, escada,
    // plataforma, tirolesa.
    private static System.Collections.Generic.List<UnityEngine.Vector2> PontosDoJogo()
    {
        // Each component type is searched inside its own try, so a failure for one type still
        // keeps the points found for the others.
        var r = new System.Collections.Generic.List<UnityEngine.Vector2>();
        void Por(Transform t) { try { if (t != null) r.Add(t.position); } catch { } }
        try { foreach (var c in UnityEngine.Object.FindObjectsOfType<Console>()) Por(c != null ? c.transform : null); } catch { }
        try { foreach (var k in UnityEngine.Object.FindObjectsOfType<SystemConsole>()) Por(k != null ? k.transform : null); } catch { }
        try { foreach (var m in UnityEngine.Object.FindObjectsOfType<MapConsole>()) Por(m != null ? m.transform : null); } catch { }
        try { foreach (var v in UnityEngine.Object.FindObjectsOfType<Vent>()) Por(v != null ? v.transform : null); } catch { }
        try { foreach (var d in UnityEngine.Object.FindObjectsOfType<OpenableDoor>()) Por(d != null ? d.transform : null); } catch { }
        try { foreach (var l in UnityEngine.Object.FindObjectsOfType<Ladder>()) Por(l != null ? l.transform : null); } catch { }
        try { foreach (var p in UnityEngine.Object.FindObjectsOfType<PlatformConsole>()) Por(p != null ? p.transform : null); } catch { }
        try { foreach (var z in UnityEngine.Object.FindObjectsOfType<ZiplineConsole>()) Por(z != null ? z.transform : null); } catch { }
        try { foreach (var d in UnityEngine.Object.FindObjectsOfType<DeconControl>()) Por(d != null ? d.transform : null); } catch { }
        try { foreach (var o in UnityEngine.Object.FindObjectsOfType<OptionsConsole>()) Por(o != null ? o.transform : null); } catch { }
        return r;
    }

    // Percorre os PARENTES até o navio, pra achar o que é sistema por fora (nome do
    // GameObject do pai contém "gun / weapon / bullet / shield / reactor / console / task / vent / door / cam").
    private static bool ParenteDeSistema(Transform t)
    {
        try
        {
            // Starts at the parent, so the sprite's own name is never tested here. Every ancestor
            // up to and including the ship object is tested.
            for (var p = t != null ? t.parent : null; p != null; p = p.parent)
            {
                var pn = (p.gameObject.name ?? "").ToLowerInvariant();
                if (pn.Contains("gun") || pn.Contains("weapon") || pn.Contains("bullet") || pn.Contains("shield")
                    || pn.Contains("reactor") || pn.Contains("console") || pn.Contains("task")
                    || pn.Contains("vent") || pn.Contains("door") || pn.Contains("cam"))
                    return true;
                // The ship object's own name is checked before this stop, so a ship name
                // containing one of the words would also reject the sprite.
                if (p.GetComponent<ShipStatus>() != null) break; // subiu até o navio, para
            }
        }
        catch { }
        return false;
    }

    // Só os pontos por onde se anda: vent, porta, escada, plataforma, tirolesa.
    private static System.Collections.Generic.List<UnityEngine.Vector2> PontosDeAndar()
    {
        var r = new System.Collections.Generic.List<UnityEngine.Vector2>();
        void Por(Transform t) { try { if (t != null) r.Add(t.position); } catch { } }
        try { foreach (var v in UnityEngine.Object.FindObjectsOfType<Vent>()) Por(v != null ? v.transform : null); } catch { }
        try { foreach (var d in UnityEngine.Object.FindObjectsOfType<OpenableDoor>()) Por(d != null ? d.transform : null); } catch { }
        try { foreach (var l in UnityEngine.Object.FindObjectsOfType<Ladder>()) Por(l != null ? l.transform : null); } catch { }
        try { foreach (var p in UnityEngine.Object.FindObjectsOfType<PlatformConsole>()) Por(p != null ? p.transform : null); } catch { }
        try { foreach (var z in UnityEngine.Object.FindObjectsOfType<ZiplineConsole>()) Por(z != null ? z.transform : null); } catch { }
        return r;
    }

    // Como o ParenteDeSistema, mas só vent, porta, câmera, escada e tirolesa.
    private static bool ParenteDeAndar(Transform t)
    {
        try
        {
            for (var p = t != null ? t.parent : null; p != null; p = p.parent)
            {
                var pn = (p.gameObject.name ?? "").ToLowerInvariant();
                if (pn.Contains("vent") || pn.Contains("door") || pn.Contains("cam") || pn.Contains("ladder") || pn.Contains("zipline"))
                    return true;
                if (p.GetComponent<ShipStatus>() != null) break;
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// The initial value matches no real level, so the first list request always differs from the
    /// stored level.
    /// </summary>
    private static OpcoesDoAnfitriao.Pegar _nivelDaLista = (OpcoesDoAnfitriao.Pegar)(-1);

    // Uma linha por decoração: nome, peso e posição, e no fim a lista do que ficou de fora e por quê.
    internal static string Nomes()
    {
        // Produces a debug line such as "12: chair (1.0 em 3.10,-2.40); ... || FORA (5): box:task;
        // ...". Count, weights and positions come from the current _enfeites.
        Listar();
        var b = new System.Text.StringBuilder();
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        foreach (var e in _enfeites)
            b.Append(Nome(e)).Append(" (").Append(Peso(e).ToString("0.0", ci)).Append(" em ")
                .Append(e.Centro.X.ToString("0.00", ci)).Append(",").Append(e.Centro.Y.ToString("0.00", ci)).Append("); ");
        b.Append(" || FORA (").Append(_fora.Count).Append("): ").Append(string.Join("; ", _fora));
        return _enfeites.Count + ": " + b;
    }

    /// <summary>
    /// Rebuilds the decoration list for one ship at the given level. Limpar runs first, so any
    /// loose copies are destroyed and their originals restored before the list is refilled. A
    /// renderer becomes a decoration only after passing every filter below in order, which are
    /// size, alpha, name, parent names, components, a collider check for oversize sprites and
    /// distance to use points.
    /// </summary>
    private static void ListarJa(ShipStatus ss, OpcoesDoAnfitriao.Pegar nivel)
    {
        Limpar();
        _navio = ss.Pointer;
        _nivelDaLista = nivel;
        // nosDois is every level except Decoracoes, so Tudo also gets the middle limits where
        // those are not overridden by tudo.
        var nosDois = nivel != OpcoesDoAnfitriao.Pegar.Decoracoes;
        var tudo = nivel == OpcoesDoAnfitriao.Pegar.Tudo;

        // Três níveis: quanto mais aberto, maiores as decorações aceitas.
        var maiorMovel = tudo ? 7f : (nosDois ? 4.5f : MaiorMovel);
        var maiorLado = tudo ? 7f : (nosDois ? 2.6f : MaiorLado);
        var maiorArea = tudo ? 30f : (nosDois ? 12f : 6f);
        // No Tudo só os pontos de andar barram uma decoração.
        var pontosDoJogo = tudo ? PontosDeAndar() : PontosDoJogo();
        try
        {
            foreach (var sr in ss.GetComponentsInChildren<SpriteRenderer>(false))
            {
                if (sr == null || !sr.enabled || sr.sprite == null) continue;
                var b = sr.bounds;
                // Sprites under 0.2 on either side are dropped as too small to grab.
                if (b.size.x < 0.2f || b.size.y < 0.2f) continue;
                if (b.size.x > maiorMovel || b.size.y > maiorMovel) continue;
                if (b.size.x * b.size.y > maiorArea) continue;
                if (sr.color.a < 0.3f) continue;                              // sombra, escurecido, só cor
                var n = (sr.gameObject.name ?? "").ToLowerInvariant();
                if (n.Contains("shadow")) continue;
                if (n.Contains("wall") || n.Contains("floor") || n.Contains("light")) continue;
                if (n.Contains("vent")) continue;
                if (n.Contains("raldevel") || n.Contains("room") || n.Contains("door") || n.Contains("window") || n.Contains("hull")
                    || n.Contains("background") || n == "bg" || n.Contains("border") || n.Contains("mask") || n.Contains("cam")) continue;
                if (!tudo && (n.Contains("panel") || n.Contains("console") || n.Contains("button"))) continue;
                // Rejection reasons are logged in _fora, capped at 60 entries so the debug text
                // stays bounded. Only some of the rejection branches log.
                if (!tudo && n.Contains("task")) { if (_fora.Count < 60) _fora.Add(sr.gameObject.name + ":task"); continue; }
                // A name that clearly reads as a prop (EnfeiteClaro) is kept even when it also
                // contains one of the system words. For example, "toolbox_panelside" would still
                // be rejected earlier by "panel", but "gunbox" passes here because of "box".
                if (!tudo && !EnfeiteClaro(n)
                    && (n.Contains("bullet") || n.Contains("capglo") || n.Contains("gun") || n.Contains("weapon") || n.Contains("asteroid") || n.Contains("shield")
                    || n.Contains("reactor") || n.Contains("engine") || n.Contains("o2") || n.Contains("admin") || n.Contains("nav") || n.Contains("comms") || n.Contains("task")
                    || n.Contains("sabot") || n.Contains("anim") || n.Contains("screen") || n.Contains("steam") || n.Contains("smoke") || n.Contains("glow") || n.Contains("spark")
                    || n.Contains("particle") || n.Contains("tank") || n.Contains("pipe") || n.Contains("fx")
                    || n.Contains("vert") || n.Contains("hort") || n.Contains("rail") || n.Contains("gameobject") || n.Contains("elect") || n.Contains("zipline") || n.Contains("antenna")
                    || n.Contains("logger") || n.Contains("suppressor") || n.Contains("weather") || n.Contains("sample") || n.Contains("barrier"))) { if (_fora.Count < 60) _fora.Add(sr.gameObject.name + ":nome"); continue; }
                // The level decides which parent walk applies: Tudo only rejects walkable systems,
                // and the other levels reject any system-like parent.
                if (tudo ? ParenteDeAndar(sr.transform) : ParenteDeSistema(sr.transform))
                { if (_fora.Count < 60) _fora.Add(sr.gameObject.name + ":pai " + (sr.transform.parent != null ? sr.transform.parent.name : "")); continue; }
                // Renderers that carry an edge collider or a room component are wall and room
                // geometry, not props.
                if (sr.GetComponent<EdgeCollider2D>() != null) continue;
                if (sr.GetComponent<PlainShipRoom>() != null) continue;
                if (sr.transform.parent == null) continue;
                // Maior que um enfeite só entra se tiver um collider sólido de tamanho de objeto.
                bool temCollider = false;
                // A sprite bigger than maiorLado survives only if it, or a child, has an enabled
                // solid non-edge collider smaller than maiorMovel on both axes. For example, at
                // the Decoracoes level a 2.0×1.0 crate needs such a collider, while a 1.0×1.0 one
                // does not.
                foreach (var c in sr.GetComponentsInChildren<Collider2D>(false))
                    if (c != null && !c.isTrigger && c.TryCast<EdgeCollider2D>() == null
                        && c.bounds.size.x < maiorMovel && c.bounds.size.y < maiorMovel) { temCollider = true; break; }
                if (!temCollider && (b.size.x > maiorLado || b.size.y > maiorLado)) continue;
                if (sr.GetComponentInParent<Vent>() != null || sr.GetComponentInParent<OpenableDoor>() != null) continue;
                if (!tudo && sr.GetComponentInParent<Console>() != null) continue;
                if (!tudo && (sr.GetComponentInParent<SystemConsole>() != null || sr.GetComponentInParent<MapConsole>() != null)) continue;
                // The sprite's box is widened by 0.1 on each side before testing whether any use
                // point lies inside it.
                var rx = b.min.x - 0.1f; var rX = b.max.x + 0.1f; var ry = b.min.y - 0.1f; var rY = b.max.y + 0.1f;
                // Em cima de um ponto de uso não vira decoração.
                bool noConsole = false;
                foreach (var p in pontosDoJogo)
                    if (p.x >= rx && p.x <= rX && p.y >= ry && p.y <= rY) { noConsole = true; break; }
                if (noConsole) { if (_fora.Count < 60) _fora.Add(sr.gameObject.name + ":console"); continue; }
                // Bounds and centre are captured once here. Later distance checks, grabbing and
                // network matching all use this snapshot, not the live renderer.
                _enfeites.Add(new Enfeite { Sr = sr, B = b, Centro = new V2(b.center.x, b.center.y) });
            }
        }
        catch (Exception ex) { Ultimo = "lista: " + ex.Message; }
        // If an exception cut the scan short, the decorations found before it stay listed and the
        // count reflects that partial list.
        Listadas = _enfeites.Count;
    }

    // Desfaz o que este processo mexeu na cena: apaga as soltas e religa os enfeites.
    public static void Limpar()
    {
        // Destroys every loose copy and re-enables its original. It also clears the lists and grip
        // history, so the next frame treats every hand as previously open.
        foreach (var s in _soltas)
        {
            try { if (s.Go != null) UnityEngine.Object.Destroy(s.Go); } catch { }
            Repor(s.E);
        }
        _soltas.Clear();
        _enfeites.Clear();
        _fora.Clear();
        _antes.Clear();
        _navio = IntPtr.Zero;
    }

    /// <summary>
    /// Makes the original visible and re-enables the colliders that Arrancar switched off, then
    /// forgets them, so calling it twice does no harm.
    /// </summary>
    private static void Repor(Enfeite e)
    {
        if (e == null) return;
        e.Tirado = false;
        try
        {
            if (e.Sr != null) e.Sr.enabled = true;
            foreach (var c in e.Desligados) if (c != null) c.enabled = true;
        }
        catch { }
        e.Desligados.Clear();
    }

    /// <summary>
    /// Distance from a point to an axis-aligned box, zero when the point is inside. For example,
    /// box x 1..2, y 0..1 and point (3,2) give dx=1, dy=1 and a result of about 1.414.
    /// </summary>
    private static float DistAte(Bounds b, V2 p)
    {
        float dx = Math.Max(0f, Math.Max(b.min.x - p.X, p.X - b.max.x));
        float dy = Math.Max(0f, Math.Max(b.min.y - p.Y, p.Y - b.max.y));
        return (float)Math.Sqrt(dx * dx + dy * dy);
    }

    // Alguma decoração (de pé ou solta) está ao alcance daquele ponto?
    public static bool Perto(V2 m, float raio)
    {
        // Loose free pieces are measured centre to point with 0.18 of slack, and standing
        // decorations are measured to the nearest edge of their box. Pieces held by any hand are
        // ignored.
        if (!Ligado) return false;
        Listar();
        foreach (var s in _soltas)
            if (s.Mao == null && s.Dono == 255 && V2.Dist(s.Pos, m) < raio + 0.18f) return true;
        foreach (var e in _enfeites)
            if (Livre(e) && DistAte(e.B, m) <= raio) return true;
        return false;
    }

    /// <summary>
    /// Returns the closest grabbable renderer within alcance, together with the point to aim for,
    /// which is the centre of a loose piece or the closest spot on a standing box. When nothing is
    /// in range it returns null and ponto stays at de.
    /// </summary>
    public static SpriteRenderer MaisPerto(V2 de, float alcance, out V2 ponto)
    {
        ponto = de;
        if (!Ligado) return null;
        Listar();
        SpriteRenderer melhor = null;
        // Starting at alcance with a strict less-than means nothing at or beyond the range is
        // chosen, and on ties the earlier candidate, loose pieces first, wins.
        var dist = alcance;
        foreach (var s in _soltas)
            if (s.Mao == null && s.Dono == 255)
            {
                var p = V2.Dist(s.Pos, de);
                if (p < dist) { dist = p; melhor = s.Sr; ponto = s.Pos; }
            }
        foreach (var e in _enfeites)
            if (Livre(e))
            {
                var p = DistAte(e.B, de);
                if (p < dist)
                {
                    dist = p; melhor = e.Sr;
                    // O mais perto de onde está, dentro da caixa da decoração até onde o braço alcança.
                    ponto = new V2(Mathf.Clamp(de.X, e.B.min.x, e.B.max.x), Mathf.Clamp(de.Y, e.B.min.y, e.B.max.y));
                }
            }
        return melhor;
    }

    /// <summary>
    /// Per-frame update. It does nothing but clear up while disabled; otherwise it refreshes the
    /// list, releases EsperaSair, handles a meeting start, reads the local grips, and then moves
    /// every loose piece.
    /// </summary>
    public static void Quadro(float dt)
    {
        if (!Ligado)
        {
            if (_soltas.Count > 0) Limpar();
            return;
        }
        Listar();

        try
        {
            // A returned decoration stays ungrabbable until both local hands are more than 0.4
            // from its box, or the local arms are gone. Otherwise a hand still resting on it would
            // grab it again at once.
            var l = Bracos.Local;
            foreach (var e in _enfeites)
                if (e.EsperaSair && (l == null || l.Destruido || (DistAte(e.B, l.E.Mao) > 0.4f && DistAte(e.B, l.D.Mao) > 0.4f)))
                    e.EsperaSair = false;
        }
        catch { }

        // Returns everything only on the frame the meeting appears, and only when the host chose
        // repair at meetings. No message is sent, since each player applies the same rule.
        bool reuniao = false;
        try { reuniao = MeetingHud.Instance != null; } catch { }
        // Ao entrar na reunião, se o anfitrião quer, tudo volta pro lugar.
        if (reuniao && !_reuniaoAntes && _soltas.Count > 0
            && OpcoesDoAnfitriao.ConsertoAgora == OpcoesDoAnfitriao.Conserto.Reuniao)
        {
            foreach (var s in _soltas) Voltar(s, false);
            _soltas.Clear();
            VoltaramNaReuniao++;
            Ultimo = "reunião: os objetos voltaram pro lugar";
        }
        _reuniaoAntes = reuniao;
        var l2 = Bracos.Local;
        if (l2 != null && l2.Visivel && !l2.Destruido) Maos(l2);

        // Runs backwards so RemoveAt does not skip entries. Pieces that Boliche appends during
        // this loop sit above the index and wait until the next frame.
        for (int i = _soltas.Count - 1; i >= 0; i--)
        {
            var s = _soltas[i];
            try { if (!Andar(s, l2, dt)) _soltas.RemoveAt(i); }
            catch (Exception e) { Ultimo = "solta: " + e.Message; Voltar(s, false); _soltas.RemoveAt(i); }
        }
    }

    /// <summary>
    /// Grip state of each arm on the previous frame, so Maos can tell a fresh close from a held
    /// one.
    /// </summary>
    private static readonly Dictionary<BracoFisica, bool> _antes = new();
    private static void Maos(BracosDoJogador l)
    {
        foreach (var br in new[] { l.E, l.D })
        {
            // An arm not yet in the dictionary counts as previously open.
            bool fechada = _antes.TryGetValue(br, out var prev) && prev;
            bool agora = br.PegadaFechada;
            _antes[br] = agora;
            // The grip history is updated before the knife check, so it stays correct even for the
            // hand holding the knife.
            if (Faca.EhMaoDaFaca(l, br)) continue;

            Solta segurada = null;
            foreach (var s in _soltas) if (ReferenceEquals(s.Mao, br)) segurada = s;

            // A hand already holding a piece never grabs another one. Opening the grip throws the
            // held piece.
            if (segurada != null)
            {
                if (!agora) Jogar(segurada, br, l);
                continue;
            }

            // Only a closed grip that is not anchored and not holding a security camera tries to
            // grab, and it keeps trying on every frame the grip stays closed.
            if (agora && br.Ancora == null && !CamerasDeSeguranca.Segurando(br))
            {
                // A fresh close reaches further than a held one. At scale 1 that is 0.36 against
                // 0.24, so sweeping a closed hand needs nearly direct contact.
                var alcanceSolta = (fechada ? 0.18f : 0.3f) * l.Escala + 0.06f;
                Solta solta = null;
                // Só UMA por vez: a mais perto.
                var melhor = alcanceSolta + 0.12f;
                foreach (var s in _soltas)
                    if (s.Mao == null && s.Dono == 255)
                    {
                        var d = V2.Dist(s.Pos, br.Mao);
                        if (d < melhor) { melhor = d; solta = s; }
                    }
                if (solta != null)
                {
                    solta.Mao = br; solta.Vel = V2.Zero; solta.Parada = 0f; solta.ParouEm = -1; solta.Segurada = 0f; solta.Minha = true;
                    if (RedeBracos.Online)
                        RedeBracos.Mandar(TipoMensagem.Decoracao, (byte)(ReferenceEquals(br, l.D) ? 1 : 0), PegouSolta, solta.Pos, 0, true);
                    Sons.Tocar(Som.Pop, P(br.Mao), 0.6f, 0.9f);
                    Ultimo = "pegou de novo a " + Nome(solta.E);
                    continue;
                }

                // Standing decorations use the distance to their box with a less-or-equal test, so
                // a hand inside a box (distance 0) always qualifies.
                Enfeite melhorE = null;
                float melhorD = alcanceSolta;
                foreach (var e in _enfeites)
                    if (Livre(e))
                    {
                        var d = DistAte(e.B, br.Mao);
                        if (d <= melhorD) { melhorD = d; melhorE = e; }
                    }
                if (melhorE != null) Arrancar(melhorE, br, l, true);
            }
        }
    }

    // Peso pelo tamanho: a decoração pequena pesa pouco, a grande pesa até 9.
    private static float Peso(Enfeite e) => Mathf.Clamp(0.6f + e.B.size.x * e.B.size.y * 1.4f, 0.6f, 9f);

    /// <summary>
    /// True only when a local hand holds a piece; pieces carried by remote players are not counted.
    /// </summary>
    public static bool Segurando(BracoFisica br)
    {
        foreach (var s in _soltas)
            if (ReferenceEquals(s.Mao, br)) return true;
        return false;
    }

    /// <summary>
    /// Used for log text only, falling back to "?" when the renderer is gone.
    /// </summary>
    private static string Nome(Enfeite e)
    { try { return e != null && e.Sr != null ? e.Sr.gameObject.name : "?"; } catch { return "?"; } }

    /// <summary>
    /// Hides a standing decoration and creates its flying copy. It is called with a hand for a
    /// local grab, with dono and maoD for a remote grab, and with no hand for a piece knocked over
    /// by bowling. The copy is appended to _soltas, so callers must not be enumerating that list.
    /// </summary>
    private static Solta Arrancar(Enfeite e, BracoFisica br, BracosDoJogador l, bool avisar,
        byte dono = 255, bool maoD = false)
    {
        // Tirado is set before anything else, so even if copying the sprite throws, the decoration
        // is treated as taken and the copy is still tracked.
        e.Tirado = true;
        var go = new GameObject("RaldeVel_decoracao");
        // The copy is not parented to the ship, and DontDestroyOnLoad keeps it alive across scene
        // loads; Voltar and Limpar are what destroy it.
        UnityEngine.Object.DontDestroyOnLoad(go);
        var sr = go.AddComponent<SpriteRenderer>();
        // Mass follows box area as 0.6 + area × 1.4, clamped to 0.6..9. A 0.5×0.6 mug weighs about
        // 1.02, and a 2×2.5 crate weighs 7.6. Minha is true only for a local grab.
        var s = new Solta { E = e, Go = go, Sr = sr, Pos = e.Centro, Massa = Peso(e), Mao = br, Dono = dono, MaoD = maoD, Minha = br != null };
        try
        {
            // O sprite ORIGINAL da decoração, com a cor e o flip dela.
            s.Sr.sprite = e.Sr.sprite;
            s.Sr.color = e.Sr.color;
            s.Sr.flipX = e.Sr.flipX;
            s.Sr.sortingLayerID = e.Sr.sortingLayerID;
            // One sorting step above and slightly nearer the camera on z, so the copy draws over
            // the spot where the original was.
            s.Sr.sortingOrder = e.Sr.sortingOrder + 1;
            go.transform.localScale = e.Sr.transform.lossyScale;
            s.Giro = e.Sr.transform.eulerAngles.z;
            go.transform.position = new Vector3(e.Centro.X, e.Centro.Y,
                                                e.Sr.transform.position.z - 0.01f);
            // Only non-edge colliders that were enabled are turned off and remembered, so Repor
            // re-enables exactly those and never touches wall edges.
            e.Sr.enabled = false;

            foreach (var c in e.Sr.GetComponentsInChildren<Collider2D>(false))
            {
                if (c == null || !c.enabled) continue;
                if (c.TryCast<EdgeCollider2D>() != null) continue;
                c.enabled = false;
                e.Desligados.Add(c);
            }
        }
        catch (Exception ex) { Ultimo = "arrancar: " + ex.Message; }

        _soltas.Add(s);
        Arrancadas++;
        Ultimo = "arrancou " + Nome(e) + " (peso " + s.Massa.ToString("0.0") + ")";
        // Heavier pieces creak louder and lower. For example, mass 1 gives volume 0.55 and pitch
        // 1.24, and mass 9 gives 0.95 and 0.76.
        Sons.Tocar(Som.Rangido, P(e.Centro), 0.5f + 0.05f * s.Massa, 1.3f - 0.06f * s.Massa);
        // The message carries the original centre, which receivers use to find the same decoration
        // in their own lists.
        if (avisar && RedeBracos.Online && l != null)
            RedeBracos.Mandar(TipoMensagem.Decoracao, (byte)(ReferenceEquals(br, l.D) ? 1 : 0), Arrancou, e.Centro, 0, true);
        return s;
    }

    // ----------------------------------------------------------------- jogar: o arremesso é a velocidade do braço

    private static void Jogar(Solta s, BracoFisica br, BracosDoJogador l)
    {
        // Releases the piece and turns the arm's swing into its velocity, with light pieces flying
        // faster. A throw faster than 1.5 is bent toward a nearby player inside a narrow cone.
        s.Mao = null;
        // The swing is scaled by 4.5/√mass. Mass 1 gives 4.5×, mass 9 gives 1.5×, and the 0.6
        // minimum gives about 5.8×.
        var vel = Arremesso.Embalo(br, br.Vel) * (4.5f / Mathf.Sqrt(s.Massa));   // peso: pequeno dá MAIS
        // The speed cap grows with arm scale but never drops below the cap for scale 0.6, which is
        // 7.2.
        vel = vel.Limita(12f * Mathf.Max(0.6f, l.Escala));
        if (vel.Len > 1.5f)
        {
            BracosDoJogador alvo = null;
            // 0.906 is about cos 25°, so only players within roughly 25° of the throw direction,
            // between 0.2 and 5 away, are candidates. The best-aligned one wins.
            float melhor = 0.906f;   // cone de uns 25°
            foreach (var a in Bracos.Todos)
            {
                if (a == null || ReferenceEquals(a, l) || !a.Visivel) continue;
                var d = a.Centro - s.Pos;
                if (d.Len > 5f || d.Len < 0.2f) continue;
                var cond = V2.Dot(d.Norm(V2.Zero), vel.Norm(V2.Zero));
                if (cond > melhor) { melhor = cond; alvo = a; }
            }
            // Only the direction changes; the speed stays the same.
            if (alvo != null) vel = (alvo.Centro - s.Pos).Norm(vel.Norm(V2.Zero)) * vel.Len;
        }
        s.Vel = vel;
        // Pieces thrown to the right spin clockwise (negative degrees), and faster throws spin
        // faster, for example 500°/s at speed 6.
        s.VelGiro = (vel.X >= 0 ? -1f : 1f) * (200f + 50f * vel.Len);
        s.Parada = 0f; s.ParouEm = -1; s.Minha = true;
        // Clearing the hit set lets each throw hit every player once.
        s.Acertados.Clear();
        Jogadas++;
        Ultimo = "jogou " + Nome(s.E) + " (vel " + vel.Len.ToString("0.0") + ")";
        Sons.Tocar(Som.Whoosh, P(br.Mao), 0.5f + 0.05f * vel.Len, 1f);
        if (RedeBracos.Online)
            RedeBracos.Mandar(TipoMensagem.Decoracao, (byte)(ReferenceEquals(br, l.D) ? 1 : 0), Jogou, vel, 0, true);
    }

    // ----------------------------------------------------------------- andar e o boliche

    private static bool Andar(Solta s, BracosDoJogador l, float dt)
    {
        // Advances one loose piece by dt and returns false when it should leave _soltas; the
        // caller does the removal. If its object was destroyed elsewhere, the original is restored
        // first.
        if (s.Go == null) { Repor(s.E); return false; }

        // Held by a local hand, it sticks to the hand and returns home after the host's holding
        // time. That return is announced because it is a local decision.
        if (s.Mao != null)
        {
            s.Pos = s.Mao.Mao;
            s.Vel = V2.Zero;
            // Segurada tempo demais: volta pro lugar.
            if ((s.Segurada += dt) > OpcoesDoAnfitriao.VoltaSegurando) { s.Mao = null; Voltar(s, true); return false; }
        }
        else if (s.Dono != 255)
        {
            // A decoração do outro jogador anda com a mão que ele segura. Se o dono some, ela fica solta.
            var dono = Bracos.DoJogador(s.Dono);
            // Remote-held pieces follow the sender's chosen hand. If that player is gone, the
            // piece becomes free where it is.
            if (dono == null || dono.Destruido) s.Dono = 255;
            else s.Pos = (s.MaoD ? dono.D : dono.E).Mao;
            // Remote holding gets 5 extra seconds before a silent return, so normally the owner's
            // own return message arrives first.
            if ((s.Segurada += dt) > OpcoesDoAnfitriao.VoltaSegurando + 5f) { Voltar(s, false); return false; }
        }
        else
        {
            // Free flight moves along velocity×dt, unless the wall check reports the step as
            // blocked.
            var antes = s.Pos;
            var vel = s.Vel;
            var desejo = antes + vel * dt;
            bool quica = OpcoesDoAnfitriao.Quicam;
            // Parede do navio: ela não entra.
            if (s.Vel.Len2 > 0.0001f && Interacoes.Paredes.Livre(s.Pos, desejo) < 1f)
            {
                if (quica)
                {
                    // Determina de qual lado veio o quique pra cadeira não grudar paralela na parede.
                    bool X = Interacoes.Paredes.Livre(s.Pos, new V2(desejo.X, s.Pos.Y)) < 1f;
                    // Each axis is tested alone, so only the blocked component is reversed and a
                    // piece sliding along a wall keeps its parallel motion.
                    bool Y = Interacoes.Paredes.Livre(s.Pos, new V2(s.Pos.X, desejo.Y)) < 1f;
                    // When neither axis alone is blocked but the diagonal is, as at a corner, both
                    // components flip.
                    if (!X && !Y) { X = Y = true; }
                    s.Vel = new V2(X ? -s.Vel.X : s.Vel.X, Y ? -s.Vel.Y : s.Vel.Y) * 0.92f;
                    Quiques++;
                }
                else { s.Vel = s.Vel * -0.3f; }
                // On a blocked step the piece stays where it was this frame; with bouncing off, it
                // moves back at 30% speed.
                desejo = s.Pos;
                Sons.Tocar(Som.Bonk, P(s.Pos), 0.35f, 1.2f);
            }
            s.Pos = desejo;
            // Bouncy mode barely slows: after 1 s, speed is multiplied by about 0.89 against about
            // 0.11 otherwise. So a 6 u/s throw is still above 5 u/s after a second with bouncing
            // on.
            s.Vel = s.Vel * (float)Math.Exp((quica ? -0.12f : -2.2f) * dt);
            s.Giro += s.VelGiro * dt;
            s.VelGiro *= (float)Math.Exp(-2.5f * dt);

            // A decoração que foi jogada acerta em QUEM PASSA NO CAMINHO.
            if (s.Minha && s.Vel.Len > 1.6f)
            {
                // Only pieces set moving on this device and faster than 1.6 hit players. The test
                // covers the whole segment travelled this frame, so fast pieces cannot skip past a
                // player.
                foreach (var b in Bracos.Todos)
                {
                    if (b == null || ReferenceEquals(b, l) || !b.Visivel || b.Destruido) continue;
                    if (s.Acertados.Contains(b.Ponteiro)) continue;
                    // The reach is the player's RaioX plus 0.15, and the local player is skipped
                    // so a throw never hits its thrower.
                    if (Interacoes.DistAoSegmento(b.Centro, antes, s.Pos) > b.RaioX + 0.15f) continue;
                    Acertar(s, b);
                }
            }

            // O boliche: correndo, ela derruba as decorações que ficaram no caminho.
            if (s.Minha && s.Vel.Len > VelDoBoliche) Boliche(s, antes);

            // Unscaled time is used so pauses or time scaling do not change how long a piece
            // waits.
            var agora = Time.unscaledTime;
            // ParouEm records when speed first fell below 0.3 and resets to -1 whenever the piece
            // speeds up again.
            if (s.Vel.Len < 0.3f) { if (s.ParouEm < 0) s.ParouEm = agora; }
            else s.ParouEm = -1;
            // After resting longer than the host setting, it goes home. Only the device that moved
            // it announces the return.
            if (s.ParouEm >= 0 && agora - s.ParouEm > OpcoesDoAnfitriao.VoltaParado) { Voltar(s, s.Minha); return false; }
        }

        // The transform keeps its z, so the draw order set in Arrancar stays in place.
        try
        {
            var pz = s.Go.transform.position;
            s.Go.transform.position = new Vector3(s.Pos.X, s.Pos.Y, pz.z);
            s.Go.transform.rotation = Quaternion.Euler(0, 0, s.Giro);
        }
        catch { }
        return true;
    }

    /// <summary>
    /// Pushes a hit player and slows the piece to 35%. Force is (0.5 + 0.22·speed)·√mass, clamped
    /// to 0.6..6 and scaled by the target. For example, speed 6 and mass 1 give 1.82, with pressure
    /// (6 − 1.6)/8 = 0.55.
    /// </summary>
    private static void Acertar(Solta s, BracosDoJogador t)
    {
        s.Acertados.Add(t.Ponteiro);
        float vel = s.Vel.Len;
        var forca = Mathf.Clamp((0.5f + 0.22f * vel) * Mathf.Sqrt(s.Massa), 0.6f, 6f) * t.Escala;
        float pressao = Mathf.Clamp01((vel - 1.6f) / 8f);
        Interacoes.Empurrar(t, s.Vel.Norm(new V2(1, 0)), forca, pressao);
        // Slowing by 65% means a piece seldom has enough speed left to hit a second player on its
        // path.
        s.Vel = s.Vel * 0.35f;
        Acertos++;
        Ultimo = "a " + Nome(s.E) + " acertou o " + t.Pc.PlayerId + " (vel " + vel.ToString("0.0") + ")";
        Sons.Tocar(Som.Bonk, P(s.Pos), 0.6f + 0.05f * vel, 1f);
        try { Efeitos.Impacto(P(s.Pos), 0f, pressao, 0, 0, false); } catch { }
    }

    /// <summary>
    /// Collision radius is 85% of the average half-size, clamped to 0.1..0.6. A 0.6×0.4 box gives
    /// 0.2125.
    /// </summary>
    private static float Raio(Enfeite e)
    {
        if (e == null) return 0.2f;
        return Mathf.Clamp((e.B.extents.x + e.B.extents.y) * 0.5f * 0.85f, 0.1f, 0.6f);
    }

    /// <summary>
    /// Knocks standing decorations and resting loose pieces that lie ahead of the piece and near
    /// the segment it travelled this frame. Hit distance is the sum of both radii.
    /// </summary>
    private static void Boliche(Solta s, V2 antes)
    {
        // Só o que está no caminho do avanço (ângulo), dentro da cápsula do trajeto.
        bool NaFrente(V2 o) => V2.Dot(o - antes, s.Vel) > 0f;

        // Targets are gathered first and acted on afterwards, because Arrancar adds to _soltas and
        // that list is being enumerated here. The two lists are reused on each call.
        _pinos.Clear();
        _pinosSoltos.Clear();
        float raio = Raio(s.E);
        var agora = Time.unscaledTime;

        foreach (var e in _enfeites)
        {
            if (ReferenceEquals(e, s.E) || !Livre(e)) continue;
            if (!NaFrente(e.Centro)) continue;
            // Standing targets are measured from their recorded centre.
            if (Interacoes.DistAoSegmento(e.Centro, antes, s.Pos) > raio + Raio(e)) continue;
            _pinos.Add(e);
        }
        foreach (var o in _soltas)
        {
            if (ReferenceEquals(o, s) || o.Go == null || o.Mao != null || o.Dono != 255) continue;
            // A piece already moving faster than 0.6 is not treated as a pin, which keeps two
            // flying pieces from trading velocity on every frame.
            if (o.Vel.Len > 0.6f) continue;       // uma que já está andando não é pino
            if (!NaFrente(o.Pos)) continue;
            // Não bate de volta: as duas ficariam indo e voltando.
            if (ReferenceEquals(s.BateuCom, o) || ReferenceEquals(o.BateuCom, s))
                if (agora - Mathf.Max(s.BateuEm, o.BateuEm) < 0.4f) continue;
            if (Interacoes.DistAoSegmento(o.Pos, antes, s.Pos) > raio + Raio(o.E)) continue;
            _pinosSoltos.Add(o);
        }

        // A knocked decoration is sent with its original centre and its new velocity packed into
        // 16 bits.
        foreach (var e in _pinos)
        {
            // It is created without an owner or hand, so Arrancar marks it as not ours; Bater then
            // sets Minha so it can hit and knock in turn on this device.
            var o = Arrancar(e, null, null, false);
            Bater(s, o, e.Centro);
            if (RedeBracos.Online)
                RedeBracos.Mandar(TipoMensagem.Decoracao, 0, Derrubou, e.Centro, Empacota(o.Vel), true);
        }
        foreach (var o in _pinosSoltos)
        {
            var a = o.Pos;
            Bater(s, o, a);
            if (RedeBracos.Online)
                RedeBracos.Mandar(TipoMensagem.Decoracao, 0, Empurrou, a, Empacota(o.Vel), true);
        }
    }

    /// <summary>
    /// A loose version of a one-dimensional elastic collision. The target gets 0.85 of the ideal
    /// transfer along a direction mixing 65% of the striker's motion with 35% of the line toward
    /// the target.
    /// </summary>
    private static void Bater(Solta s, Solta o, V2 centro)
    {
        float massaS = Math.Max(0.3f, s.Massa);
        float massaO = Math.Max(0.3f, o.Massa);
        // Mistura a direção do embalo com a do encontro.
        var daS = s.Vel.Norm(new V2(1f, 0f));
        var daOposto = (centro - s.Pos).Norm(daS);
        var dir = (daS * 0.65f + daOposto * 0.35f).Norm(daS);
        // Equal masses of 1 hand on 0.85× the striker's speed. A 1-mass piece hitting a 7.6 crate
        // hands on only about 0.2×.
        var forca = s.Vel.Len * (2f * massaS / (massaS + massaO)) * 0.85f;
        o.Vel = (dir * forca).Limita(12f);
        o.VelGiro = (o.Vel.X >= 0 ? -1f : 1f) * (180f + 45f * o.Vel.Len);
        o.Parada = 0f; o.ParouEm = -1; o.Minha = true;
        o.Acertados.Clear();
        // The striker keeps (mS − mO)/(mS + mO) + 0.15 of its velocity, clamped to −0.3..0.85.
        // Equal masses leave it 0.15, and a light piece hitting the 7.6 crate would get −0.62,
        // clamped to −0.3, so it rebounds.
        s.Vel = s.Vel * Mathf.Clamp((massaS - massaO) / (massaS + massaO) + 0.15f, -0.3f, 0.85f);

        var agora = Time.unscaledTime;
        // Pairing and timing feed the 0.4 s check in Boliche that stops the same two pieces from
        // knocking each other straight back.
        s.BateuCom = o; o.BateuCom = s;
        s.BateuEm = o.BateuEm = agora;
        Derrubadas++;
        Ultimo = "boliche: a " + Nome(s.E) + " derrubou a " + Nome(o.E) + " (vel " + o.Vel.Len.ToString("0.0") + ")";
        Sons.Tocar(Som.Bonk, P(centro), Mathf.Clamp(0.55f + 0.04f * forca, 0.3f, 1f), 0.9f);
        try { Efeitos.Impacto(P(centro), 0f, Mathf.Clamp01(forca / 8f), 0, 0, false); } catch { }
    }

    /// <summary>
    /// Packs velocity into one short, 8 signed bits per axis in tenths, so each axis is limited to
    /// ±12.7. For example, (3.46, −1.23) becomes 35 and −12, which is 0x23F4, and unpacks to (3.5,
    /// −1.2).
    /// </summary>
    private static short Empacota(V2 v)
    {
        int x = Mathf.Clamp(Mathf.RoundToInt(v.X * 10f), -127, 127);
        int y = Mathf.Clamp(Mathf.RoundToInt(v.Y * 10f), -127, 127);
        return (short)(((x & 0xFF) << 8) | (y & 0xFF));
    }

    /// <summary>
    /// Casting each byte to sbyte restores the sign, so 0xF4 reads back as −12.
    /// </summary>
    private static V2 Desempacota(short c) => new V2((sbyte)((c >> 8) & 0xFF) / 10f, (sbyte)(c & 0xFF) / 10f);

    /// <summary>
    /// Destroys the copy and shows the original again. It does not remove the piece from _soltas,
    /// so every caller must do that itself.
    /// </summary>
    private static void Voltar(Solta s, bool avisar)
    {
        try { if (s.Go != null) UnityEngine.Object.Destroy(s.Go); } catch { }
        s.Go = null;
        Repor(s.E);
        // Starts the rest period and the wait for the hands to leave, so the returned decoration
        // is not grabbed again straight away.
        if (s.E != null) { s.E.VoltouEm = Time.unscaledTime; s.E.EsperaSair = true; }
        Voltaram++;
        Ultimo = "voltou pro lugar: " + Nome(s.E);
        if (s.E != null) Sons.Tocar(Som.Clank, P(s.E.Centro), 0.35f, 1.4f);
        if (avisar && RedeBracos.Online && s.E != null)
            RedeBracos.Mandar(TipoMensagem.Decoracao, 0, Voltou, s.E.Centro, 0, true);
    }

    // Veio de outro jogador: aplica em cima da nossa lista local.
    internal static void Remoto(in Evento ev)
    {
        // Applies another player's event to the local lists. Decorations are matched by nearest
        // position within a tolerance, so a miss simply does nothing.
        if (!Ligado) return;
        Listar();
        // A and B are the dequantised position, or, for a throw, the velocity.
        var centro = new V2(Evento.DQ(ev.A), Evento.DQ(ev.B));
        bool maoD = ev.Alvo == 1;

        switch (ev.Detalhe)
        {
            // The remote-grab match uses the original centre within 0.25, and the new copy is
            // tagged with the sender and hand so Andar makes it follow them.
            case Arrancou:
            {
                Enfeite melhor = null;
                float d = 0.25f;
                foreach (var e in _enfeites)
                {
                    if (e.Tirado || e.Sr == null) continue;
                    var dist = V2.Dist(e.Centro, centro);
                    if (dist < d) { d = dist; melhor = e; }
                }
                if (melhor != null) Arrancar(melhor, null, null, false, ev.Quem, maoD);
                break;
            }
            // Here centro holds the thrower's velocity. Only the first piece held by that player's
            // matching hand is released, and it is not ours, so it will not hit or knock anything
            // on this device.
            case Jogou:
                foreach (var s in _soltas)
                {
                    if (s.Dono != ev.Quem || s.MaoD != maoD) continue;
                    s.Dono = 255; s.Vel = centro; s.Minha = false; s.Parada = 0f;
                    s.VelGiro = (centro.X >= 0 ? -1f : 1f) * (200f + 50f * centro.Len);
                    break;
                }
                break;
            // The loose piece nearest the sent position within 0.6 is handed to the remote player,
            // and its holding timer restarts.
            case PegouSolta:
            {
                Solta melhor = null;
                float d = 0.6f;
                foreach (var s in _soltas)
                {
                    if (s.Mao != null || s.Dono != 255) continue;
                    var dist = V2.Dist(s.Pos, centro);
                    if (dist < d) { d = dist; melhor = s; }
                }
                if (melhor != null)
                {
                    melhor.Dono = ev.Quem; melhor.MaoD = maoD;
                    melhor.Minha = false; melhor.Segurada = 0f;
                }
                break;
            }
            // Same 0.25 centre match as a grab, but the copy starts flying at once with the
            // unpacked velocity.
            case Derrubou:
            {
                Enfeite melhor = null;
                float d = 0.25f;
                foreach (var e in _enfeites)
                {
                    if (e.Tirado || e.Sr == null) continue;
                    var dist = V2.Dist(e.Centro, centro);
                    if (dist < d) { d = dist; melhor = e; }
                }
                if (melhor != null)
                {
                    var o = Arrancar(melhor, null, null, false);
                    o.Vel = Desempacota(ev.C);
                    o.Minha = false;
                    o.VelGiro = (o.Vel.X >= 0 ? -1f : 1f) * (180f + 45f * o.Vel.Len);
                    Derrubadas++;
                }
                break;
            }
            // Loose pieces drift between devices, so the match radius here is wider, at 0.8.
            case Empurrou:
            {
                Solta melhor = null;
                float d = 0.8f;
                foreach (var s in _soltas)
                {
                    if (s.Mao != null || s.Dono != 255) continue;
                    var dist = V2.Dist(s.Pos, centro);
                    if (dist < d) { d = dist; melhor = s; }
                }
                if (melhor != null)
                {
                    melhor.Vel = Desempacota(ev.C);
                    melhor.Minha = false; melhor.Parada = 0f; melhor.ParouEm = -1;
                    melhor.VelGiro = (melhor.Vel.X >= 0 ? -1f : 1f) * (180f + 45f * melhor.Vel.Len);
                    Derrubadas++;
                }
                break;
            }
            // Every piece whose original centre lies within 0.25 of the sent centre is returned,
            // going backwards so removal is safe.
            case Voltou:
                for (int i = _soltas.Count - 1; i >= 0; i--)
                {
                    var s = _soltas[i];
                    if (s.E == null || V2.Dist(s.E.Centro, centro) > 0.25f) continue;
                    Voltar(s, false);
                    _soltas.RemoveAt(i);
                }
                break;
        }
    }

    /// <summary>
    /// One-line diagnostic with counters, the level, the current swing of the right arm and the
    /// state of each loose piece.
    /// </summary>
    public static string Resumo()
    {
        int segurando = 0, voando = 0, paradas = 0;
        foreach (var s in _soltas)
        {
            // Pieces held locally and pieces held remotely are both counted as held; free ones
            // count as flying above speed 0.3.
            if (s.Mao != null || s.Dono != 255) segurando++;
            else if (s.Vel.Len > 0.3f) voando++;
            else paradas++;
        }
        return "decoracoes: ligado=" + Ligado + " nivel=" + _nivelDaLista + " refeitas=" + ListasRefeitas + " quiques=" + Quiques + " voltaramNaReuniao=" + VoltaramNaReuniao + " voltaEm=" + OpcoesDoAnfitriao.VoltaParado.ToString(System.Globalization.CultureInfo.InvariantCulture) + " listadas=" + Listadas + " arrancadas=" + Arrancadas +
               " jogadas=" + Jogadas + " acertos=" + Acertos + " voltaram=" + Voltaram + " derrubadas=" + Derrubadas +
               " largadas=" + Arremesso.Largadas + EmbaloAgora() +
               " soltas[seg=" + segurando + " voando=" + voando + " paradas=" + paradas + "] ultimo=[" + Ultimo + "]" + Soltas();
    }

    /// <summary>
    /// Reports the right arm's current swing next to 1.1 × scale, where scale is at least 0.6,
    /// together with hand position, target and grip. It returns an empty string when there are no
    /// local arms or anything fails.
    /// </summary>
    private static string EmbaloAgora()
    {
        try
        {
            var l = Bracos.Local;
            if (l == null) return "";
            var esc = Mathf.Max(0.6f, l.Escala);
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            return " embaloD=" + Arremesso.Embalo(l.D, l.D.Vel).Len.ToString("0.00", ci)
                 + "(limiar " + (1.1f * esc).ToString("0.00", ci) + ")"
                 + " maoD=" + l.D.Mao.X.ToString("0.00", ci) + "," + l.D.Mao.Y.ToString("0.00", ci)
                 + " quer=" + l.D.Desejado.X.ToString("0.00", ci) + "," + l.D.Desejado.Y.ToString("0.00", ci)
                 + " ctrl=" + l.D.Controlado + " fechada=" + l.D.PegadaFechada;
        }
        catch { return ""; }
    }

    // Onde cada uma está, há quanto tempo parou e se está se movendo.
    private static string Soltas()
    {
        // Lists position, speed, seconds at rest (or "-") and who holds each loose piece.
        var ci = System.Globalization.CultureInfo.InvariantCulture; var t = Time.unscaledTime; var r = "";
        foreach (var s in _soltas)
            r += " | pos=" + s.Pos.X.ToString("0.00", ci) + "," + s.Pos.Y.ToString("0.00", ci)
               + " vel=" + s.Vel.Len.ToString("0.00", ci)
               + " parouHa=" + (s.ParouEm < 0 ? "-" : (t - s.ParouEm).ToString("0.0", ci))
               + " mao=" + (s.Mao != null) + " dono=" + s.Dono + " minha=" + s.Minha;
        return r;
    }

    /// <summary>
    /// Text of the last notable event or error, read by Resumo.
    /// </summary>
    public static string Ultimo = "";
    /// <summary>
    /// Rejected names with their reasons, filled only by ListarJa and shown by Nomes.
    /// </summary>
    private static readonly List<string> _fora = new();          // quem ficou de fora e por quê, pra ajustar os critérios
    /// <summary>
    /// Decorations found by the last scan, including ones currently taken out.
    /// </summary>
    private static readonly List<Enfeite> _enfeites = new();
    /// <summary>
    /// Live flying or held copies; each refers back to its Enfeite.
    /// </summary>
    private static readonly List<Solta> _soltas = new();
    /// <summary>
    /// Scratch lists reused by each Boliche call.
    /// </summary>
    private static readonly List<Enfeite> _pinos = new();
    private static readonly List<Solta> _pinosSoltos = new();

    /// <summary>
    /// A decoration as it was found: its renderer, the bounds and centre captured when listed, and
    /// the colliders switched off while its copy is out.
    /// </summary>
    private sealed class Enfeite
    {
        public SpriteRenderer Sr;
        public V2 Centro;
        public Bounds B;
        public bool Tirado;
        public bool EsperaSair;           // voltou e espera as mãos saírem de cima
        public float VoltouEm = -99f;
        /// <summary>
        /// Filled by Arrancar and emptied by Repor.
        /// </summary>
        public readonly List<Collider2D> Desligados = new();
    }

    /// <summary>
    /// The moving copy of a decoration. Dono 255 means no remote owner; Mao is set while a local
    /// hand holds it; Minha marks whether this device runs its hits and bowling.
    /// </summary>
    private sealed class Solta
    {
        public Enfeite E;
        public GameObject Go;
        public SpriteRenderer Sr;
        public V2 Pos;
        public V2 Vel;          // unidades/segundo
        public float Giro;      // graus (só visual)
        public float VelGiro;
        public float Massa;
        public float Parada;
        public float Segurada;
        public BracoFisica Mao;             // quando está presa numa mão minha
        public bool MaoD;
        public bool Minha;                   // num aparelho remoto o movimento dela vem da rede
        public Solta BateuCom;
        /// <summary>
        /// A negative value means it has not come to rest.
        /// </summary>
        public float ParouEm = -1f;
        public byte Dono = 255;
        /// <summary>
        /// Pointers of players already hit during the current throw or knock, so each is hit at
        /// most once.
        /// </summary>
        public readonly HashSet<nint> Acertados = new();
        /// <summary>
        /// Starts far in the past so the first rebound check never blocks.
        /// </summary>
        public float BateuEm = -9f;
    }
}
