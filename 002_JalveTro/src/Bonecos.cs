using AmongUs.GameOptions;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace JalveTro;

// Os bonecos dos outros no espaço 3D: um modelo por jogador, por pet e por corpo, mais os
// bonecos da roleta. Só aparece o que está dentro da luz (ou tudo, pro fantasma).
//
// Não desenha o próprio jogador do computador (ele já se vê na tela real), só o pet dele.
internal static class Bonecos {

    // Quanto o pé fica abaixo da posição do jogador quando não dá pra medir pelo sprite do corpo.
    public const float PeAbaixo = 0.36f;

    // Chave no AppDomain com a lista de bonecos da roleta.
    public const string ChaveBonecos3D = "belreren.bonecos3d";

    private static readonly Dictionary<nint, Espelho> _jogadores = new();
    private static readonly Dictionary<nint, Espelho> _pets = new();
    private static readonly Dictionary<nint, Pet3D> _pets3D = new();
    // Jogadores SEM corpo visível (teste).
    public static readonly System.Collections.Generic.HashSet<byte> TesteSemCorpo = new();
    private static readonly Dictionary<nint, Espelho> _corpos = new();
    private static readonly List<Espelho> _visiveis = new();
    private static readonly HashSet<nint> _vivos = new();
    private static readonly Dictionary<nint, Tripulante3D> _trip = new();        // tripulantes 3D
    private static readonly Dictionary<nint, Tripulante3D> _mortos3D = new();    // corpo 3D DELES (morto)
    private static readonly Dictionary<string, Tripulante3D> _daRoleta = new();
    private static readonly HashSet<string> _vistosDaRoleta = new();
    private static float _ligou = -1f;
    private static readonly HashSet<byte> _jaMortos = new();   // deles (IDs) que JÁ vimos mortos (pra pegar o MOMENTO da morte)
    private static readonly HashSet<nint> _corposNovos = new(); // corpos que apareceram depois do começo (esses fazem a cena de morte)
    private static float _proxCorpos;
    public static int Mostrados;
    private static int _novosNoQuadro;  // até 2 modelos 3D NOVOS por quadro, o resto fica pro próximo
    private static float _rapidoAte;    // até quando procurar corpos a cada quadro (alguém acabou de morrer)

    // Vira os cartões 2D pro olho.
    public static void VirarCartoes(UnityEngine.Vector3 olho) {
        // Each call has its own try, so one broken mirror doesn't stop the others from turning.
        foreach (var p in _jogadores.Values) { try { p.VirarPara(olho); } catch { } }
        foreach (var p in _pets.Values) { try { p.VirarPara(olho); } catch { } }
        foreach (var p in _corpos.Values) { try { p.VirarPara(olho); } catch { } }
    }

    // O seu pet em 3D: some quando chega perto demais do olho.
    private static void MeuPet(PlayerControl pc, Transform pai, Vector3 olho, int mascara, float dt) {
        try {
            var pet = pc.cosmetics.CurrentPet;
            if (pet == null) return;
            _vivos.Add(pet.Pointer);
            if (!_pets3D.TryGetValue(pet.Pointer, out var p)) {
                p = new Pet3D(pet.transform, pai, "JalveTro_MeuPet3D");
                _pets3D[pet.Pointer] = p;
            }
            // The pet stays shown only while the point Espaco.P gives for it (0.2 up) is more than
            // 0.45 from the eye. Any closer, or with Pet3D switched off, it is hidden.
            bool longe = (Espaco.P(pet.transform.position, 0.2f) - olho).magnitude > 0.45f;
            if (!p.Atualizar(longe && Pet3D.Ligado, mascara, dt)) p.Esconder();
        } catch (System.Exception e) {
            // Only the first three errors are logged. The counter is shared with the other-player
            // pet log.
            if (_errosPet3D++ < 3) Plugin.Registro.LogWarning("[fp] meu pet 3D: " + e.Message);
        }
    }

    public static string DiagPets3D() {
        var sb = new System.Text.StringBuilder();
        sb.Append($"{_pets3D.Count} pets 3D, {Pet3D.Formas} formas ({Pet3D.Feitas} feitas, {Pet3D.Falhas} falhas{(Pet3D.UltimoErro.Length > 0 ? ": " + Pet3D.UltimoErro : "")})");
        foreach (var p in _pets3D.Values) sb.Append(" | " + (p.Visivel ? "visível " : "escondido ") + p.Diag);
        return sb.ToString();
    }

    private static Transform Raiz() {
        // The root is created again if Unity destroyed it. DontDestroyOnLoad keeps the models
        // across scene loads.
        if (_raiz == null) {
            _raiz = Espaco.Objeto("JalveTro_Bonecos");
            Object.DontDestroyOnLoad(_raiz);
        }
        return _raiz.transform;
    }
    private static GameObject _raiz;
    private static int _errosPet3D;

    // Pra onde o corpo cai: pra longe do vivo mais perto (até 2,5), ou, se ele estiver em cima,
    // pro lado que ele olha.
    private static Vector2 Fuga(Transform corpo) {
        try {
            Vector2 eu = corpo.position;
            // 255 means no owner. Skipping the owner keeps the body from fleeing its own player,
            // and dead players are skipped too.
            byte dono = 255;
            try {
                var db = corpo.GetComponent<DeadBody>();
                if (db != null) dono = db.ParentId;
            } catch { }
            PlayerControl perto = null;
            float dist = 2.5f;
            foreach (var q in PlayerControl.AllPlayerControls) {
                if (q == null || q.PlayerId == dono) continue;
                try { if (q.Data != null && q.Data.IsDead) continue; } catch { }
                var vq = (Vector2)q.transform.position - eu;
                float dq = vq.magnitude;
                if (dq < dist) { dist = dq; perto = q; }
            }
            // No live player within 2.5 gives zero.
            if (perto == null) return Vector2.zero;
            // If the nearest live player is farther than 0.6, the result is the raw, unnormalised
            // vector away from them. Example: body at (0,0), player at (1,0) gives (-1,0).
            if (dist > 0.6f) return eu - (Vector2)perto.transform.position;
            bool flip = false;
            try { flip = perto.cosmetics.currentBodySprite.BodySprite.flipX; } catch { }
            // Within 0.6 the player is on top of the body, so the direction comes from their
            // sprite's flipX instead.
            return flip ? Vector2.left : Vector2.right; // em cima dele: pro lado que ele olha
        } catch { return Vector2.zero; }
    }

    // O SpriteRenderer do corpo DO JOGO: com ele a borda segue o modelo DE VERDADE.
    private static SpriteRenderer CorpoDoJogo(PlayerControl pc) {
        try { return pc.cosmetics.currentBodySprite.BodySprite; } catch { return null; }
    }

    // Parte do pet dentro do jogador.
    private static bool EhDoPet(Transform t, CosmeticsLayer cos) {
        try {
            var p = cos.CurrentPet;
            return p != null && t.IsChildOf(p.transform);
        } catch { return false; }
    }

    public static void Quadro(Vector3 olho, Vector2 luz, float raioLuz, int mascara, bool fantasmaVeTudo) {
        PlayerControl eu = PlayerControl.LocalPlayer;
        Transform pai = Raiz();
        // Caps new 3D crew models at two per frame.
        _novosNoQuadro = 0;
        _visiveis.Clear();
        _vivos.Clear();
        bool trip3d = Ajustes.TripulantesModelados.Value && Tripulante3D.Pronto;
        float dt = Time.unscaledDeltaTime;
        // -1 marks a new match; DestruirTudo resets it, and the first frame after that sets the
        // start time.
        if (_ligou < 0f) _ligou = Time.unscaledTime;   // começo de OUTRA partida

        byte oculto = ReplayFP.Escondido;   // a COBAIA da repetição não aparece
        foreach (var pc in PlayerControl.AllPlayerControls) {
            if (pc == null || pc.cosmetics == null) continue;

            // O seu: só o pet.
            if (eu != null && pc.Pointer == eu.Pointer) {
                if (trip3d) MeuPet(pc, pai, olho, mascara, dt);
                continue;
            }
            // A hidden player is skipped before its pointer goes into _vivos, so its models are
            // destroyed by the cleanup at the end of this same frame.
            if (oculto != 255 && pc.PlayerId == oculto) continue;
            _vivos.Add(pc.Pointer);
            // Guarda quem morreu, pra pegar o momento da morte.
            try {
                // HashSet.Add is true only the first time this ID is seen dead. Removing it when
                // alive lets a replayed death trigger again.
                if (pc.Data != null && pc.Data.IsDead) { if (_jaMortos.Add(pc.PlayerId)) _rapidoAte = Time.unscaledTime + 1.2f; }
                else _jaMortos.Remove(pc.PlayerId);   // se voltou (repetição), tem que poder morrer DE NOVO no modelo 3D
            } catch { }
            // Sprite do corpo do JOGO: com ele a borda segue os PÉS de verdade.
            var corpoJ = trip3d ? CorpoDoJogo(pc) : null;
            float pe = float.NaN;

            // Tripulante 3D: até 2 novos por quadro.
            if (trip3d) {
                if (!_trip.TryGetValue(pc.Pointer, out var t)) {
                    // This continue skips the rest of this player for the frame, including the 2D
                    // mirror and the pet. The pet pointer then never reaches _vivos, so any pet
                    // models for it are cleaned up at the end of the frame.
                    if (_novosNoQuadro >= 2) continue;
                    _novosNoQuadro++; t = new Tripulante3D(pai, "JalveTro_Trip" + pc.PlayerId);
                    _trip[pc.Pointer] = t;
                }
                Vector2 p = pc.transform.position;
                try { if (corpoJ != null) pe = corpoJ.bounds.min.y; } catch { }
                // Falls back to a fixed offset when the game body sprite has no usable bounds.
                if (float.IsNaN(pe)) pe = p.y - PeAbaixo;
                // 0.15 of margin past the light radius, or visible through the camera screen.
                bool visTrip = fantasmaVeTudo || (p - luz).magnitude <= raioLuz + 0.15f
                    || (TelaCameras3D.Aberta && TelaCameras3D.Ve(p));
                if (TesteSemCorpo.Contains(pc.PlayerId)) visTrip = false;
                bool mortoAgora = false;
                try { mortoAgora = pc.Data != null && pc.Data.IsDead; } catch { }
                // Virado pra esquerda = o flipX do sprite do jogo
                bool esd = false;
                try { esd = corpoJ != null && corpoJ.flipX; } catch { }
                t.Atualizar(new Vector2(p.x, pe), corpoJ, visTrip, mortoAgora, esd, dt, pc.cosmetics, pc);
            }

            // Espelho 2D do jogador.
            if (!_jogadores.TryGetValue(pc.Pointer, out var e)) {
                try { if (pc.cosmetics.CurrentPet != null) _ = pc.cosmetics.CurrentPet.transform; } catch { }
                var cos = pc.cosmetics;
                TMPro.TextMeshPro nomeTmp = null;
                try { nomeTmp = cos.nameText; } catch { }
                var raiz = pc.transform;
                Transform luzT = null;
                try { if (pc.lightSource != null) luzT = pc.lightSource.transform; } catch { }
                // The mirror is built once, in whichever mode trip3d has on this frame. Toggling
                // the setting later doesn't rebuild it. In 3D the filter passes every transform;
                // in 2D it matches parts of the pet or of the light source.
                _jogadores[pc.Pointer] = e = trip3d
                    ? new Espelho(raiz, pai, "JalveTro_Jogador" + pc.PlayerId, _ => true, nomeTmp) { NomeSemPeca = true }
                    : new Espelho(raiz, pai, "JalveTro_Jogador" + pc.PlayerId,
                        t => EhDoPet(t, cos) || (luzT != null && t.IsChildOf(luzT)), nomeTmp);
            }
            Vector2 pos = pc.transform.position;
            bool visNaLuz;
            if (!fantasmaVeTudo) { var vd = pos - luz; visNaLuz = vd.magnitude <= raioLuz + 0.15f; }
            else visNaLuz = true;
            if (TesteSemCorpo.Contains(pc.PlayerId)) visNaLuz = false;
            bool visAqui = true;
            try { if (trip3d && corpoJ != null) visAqui = corpoJ.enabled && corpoJ.gameObject.activeInHierarchy; } catch { }
            // A non-empty Duto means the player is in a vent, so the mirror is hidden.
            if (trip3d && _trip.TryGetValue(pc.Pointer, out var td) && td.Duto.Length > 0) visAqui = false; // no duto: não aparece
            // In 3D the foot comes from the game sprite; in 2D it is a fixed 0.36 below the
            // position.
            e.Atualizar(new Vector2(pos.x, trip3d ? pe : pos.y - PeAbaixo), trip3d ? pe : float.NaN, olho, 0, mascara, visNaLuz & visAqui);
            // ícone de voz, desligado na reunião
            bool reuniao = false;
            try { reuniao = MeetingHud.Instance != null; } catch { }
            // 0 turns the voice icon off while a meeting is open.
            e.Voz(reuniao ? 0 : IconesVoz.Estado(pc.PlayerId));
            if (e.Visivel) _visiveis.Add(e);

            try {
                var pet = pc.cosmetics.CurrentPet;
                if (pet != null) {
                    _vivos.Add(pet.Pointer);
                    if (!_pets.TryGetValue(pet.Pointer, out var ep))
                        _pets[pet.Pointer] = ep = new Espelho(pet.transform, pai, "JalveTro_Pet");
                    Vector2 pp = pet.transform.position;
                    bool visPetNaLuz;
                    if (!fantasmaVeTudo) { var vd = pp - luz; visPetNaLuz = vd.magnitude <= raioLuz + 0.15f; }
                    else visPetNaLuz = true;
                    bool petNoMapa = false;
                    if (trip3d && Pet3D.Ligado) {
                        if (!_pets3D.TryGetValue(pet.Pointer, out var p3))
                            _pets3D[pet.Pointer] = p3 = new Pet3D(pet.transform, pai, "JalveTro_Pet3D");
                        bool vis = visPetNaLuz || (TelaCameras3D.Aberta && TelaCameras3D.Ve(pp));
                        try { petNoMapa = p3.Atualizar(vis, mascara, dt); }
                        catch (System.Exception erro) { petNoMapa = false; p3.Esconder();
                            if (_errosPet3D++ < 3) Plugin.Registro.LogWarning("[fp] pet 3D: " + erro.Message); }
                    }
                    // When the 3D pet is on the map, the 2D one is hidden in its place.
                    if (petNoMapa) { ep.Esconder(); }   // o pet 3D toma o lugar do 2D
                    else {
                        ep.Atualizar(new Vector2(pp.x, pp.y - 0.12f), float.NaN, olho, 0, mascara, visPetNaLuz);
                        if (ep.Visivel) _visiveis.Add(ep);
                    }
                }
            } catch { }
        }

        // Scans every 0.4 s normally, but every frame while _rapidoAte is ahead, i.e. for 1.2 s
        // after someone is first seen dead.
        if (Time.unscaledTime >= _proxCorpos || Time.unscaledTime < _rapidoAte) {
            _proxCorpos = Time.unscaledTime + 0.4f;   // procura corpos novos a cada 0,4s
            try {
                // Bodies found within 1.5 s of _ligou were already on the map when the match
                // started, so they get no death scene.
                bool fazerCena = Time.unscaledTime - _ligou > 1.5f;   // logo no começo os corpos já estavam lá: sem cena
                foreach (var corpo in Object.FindObjectsOfType<DeadBody>()) {
                    if (corpo == null || _corpos.ContainsKey(corpo.Pointer)) continue;
                    _corpos[corpo.Pointer] = new Espelho(corpo.transform, pai, "JalveTro_Corpo") { Inclina = 0f };
                    if (fazerCena) _corposNovos.Add(corpo.Pointer);
                }
            } catch { }
        }
        var mortos = new List<nint>();
        foreach (var kv in _corpos) {
            var esp = kv.Value;
            // A destroyed body compares equal to null in Unity. Its key is collected and removed
            // after the loop, because the dictionary can't change while it is being enumerated.
            if (esp.Origem == null) { mortos.Add(kv.Key); continue; }
            _vivos.Add(kv.Key);
            Vector2 pos = esp.Origem.position;
            bool vis;
            if (!fantasmaVeTudo) { var vd = pos - luz; vis = vd.magnitude <= raioLuz + 0.15f; }
            else vis = true;
            // Tela de câmeras: o CORPO 3D também aparece no monitor.
            bool camCorpo = trip3d && TelaCameras3D.Aberta && TelaCameras3D.Ve(pos);
            if (trip3d) vis |= camCorpo;
            // 3D: corpo do morto, com a cena de morte se ele acabou de aparecer.
            if (trip3d) {
                if (!_mortos3D.TryGetValue(kv.Key, out var t)) {
                    t = new Tripulante3D(pai, "JalveTro_Morto", true);
                    _mortos3D[kv.Key] = t;
                }
                SpriteRenderer corpoJ = null;
                try {
                    var db = esp.Origem.GetComponent<DeadBody>();
                    if (db != null && db.bodyRenderers != null && db.bodyRenderers.Length > 0) corpoJ = db.bodyRenderers[0];
                } catch { }
                // Default foot 0.2 below, moved to the sprite bottom plus 0.08 when the renderer
                // is there.
                float pe = pos.y - 0.2f;   // onde ficam os pés do corpo
                try { if (corpoJ != null) pe = corpoJ.bounds.min.y + 0.08f; } catch { }
                bool virado = false;
                try { virado = corpoJ != null && corpoJ.flipX; } catch { }
                // Remove returns true only once, so the death scene gets a single chance on the
                // first pass after the body is registered. If the body isn't visible then, it
                // never plays.
                if (_corposNovos.Remove(kv.Key) && vis) t.ComecarMorte(Fuga(esp.Origem));
                t.Atualizar(new Vector2(pos.x, pe), corpoJ, vis, false, virado, dt);
                // In 3D the body is drawn only by the model, so its 2D mirror stays hidden.
                esp.Esconder();
            } else {
                esp.Atualizar(new Vector2(pos.x, pos.y - 0.2f), float.NaN, olho, 0, mascara, vis);
                if (esp.Visivel) _visiveis.Add(esp);
            }
        }

        // Corpos que sumiram: some o espelho e o modelo 3D.
        foreach (var k in mortos) {
            _corpos[k].Destruir();
            _corpos.Remove(k);
            if (_mortos3D.TryGetValue(k, out var tm)) { tm.Destruir(); _mortos3D.Remove(k); }
        }

        try { BonecosDaRoleta(pai, luz, raioLuz, fantasmaVeTudo, trip3d, dt); } catch (System.Exception e) {
            if (_errosRoleta++ < 3) Plugin.Registro.LogWarning("[fp] bonecos da roleta: " + e.Message);
        }

        List<nint> velhos = null;
        // Keys are collected first and destroyed after, so the dictionary isn't changed while it
        // is being enumerated.
        foreach (var kv in _trip) if (!_vivos.Contains(kv.Key)) (velhos ??= new()).Add(kv.Key);
        if (velhos != null) foreach (var k in velhos) { _trip[k].Destruir(); _trip.Remove(k); }
        // Limpar also drops mirrors whose source object was destroyed, even if the pointer is
        // still in _vivos.
        Limpar(_jogadores); Limpar(_pets);
        List<nint> velhos3d = null;
        foreach (var kv in _pets3D) if (!_vivos.Contains(kv.Key)) (velhos3d ??= new()).Add(kv.Key);
        if (velhos3d != null) foreach (var k in velhos3d) { _pets3D[k].Destruir(); _pets3D.Remove(k); }

        // Do mais longe pro mais perto na ordem de desenho.
        _visiveis.Sort((a, b) => b.Distancia.CompareTo(a.Distancia));
        for (int i = 0; i < _visiveis.Count; i++) _visiveis[i].SomarOrdem(i * 50);
        Mostrados = _visiveis.Count;
    }

    private static int _errosRoleta;
    public static int BonecosDaRoletaDesenhados;

    // Bonecos da roleta: a lista vem pelo AppDomain, cada item { id, sprite, pose?, tempo? }.
    private static void BonecosDaRoleta(Transform pai, Vector2 luz, float raioLuz, bool fantasmaVeTudo, bool em3D, float dt) {
        object[] lista = null;
        try { lista = System.AppDomain.CurrentDomain.GetData(ChaveBonecos3D) as object[]; } catch { }
        _vistosDaRoleta.Clear();
        BonecosDaRoletaDesenhados = 0;
        // With no list, or outside 3D, nothing is marked seen, so every existing figure is
        // destroyed below.
        if (lista != null && em3D) {
            foreach (var item in lista) {
                // Each item must be an object[] with at least an id string and a SpriteRenderer;
                // anything else is skipped.
                if (item is not object[] dados || dados.Length < 2) continue;
                if (dados[0] is not string id) continue;
                var sr = dados[1] as SpriteRenderer;
                if (sr == null) continue;
                string pose = dados.Length > 2 ? dados[2] as string : null;
                // Only a boxed float counts as the time; any other type, or a missing entry, gives
                // 0.
                float tempo = dados.Length > 3 && dados[3] is float f ? f : 0f;
                // The id is marked seen before the active check, so an inactive figure is only
                // hidden, not destroyed.
                _vistosDaRoleta.Add(id);
                if (!_daRoleta.TryGetValue(id, out var t)) {
                    t = new Tripulante3D(pai, "JalveTro_Roleta_" + id);
                    _daRoleta[id] = t;
                }
                bool ativo = false;
                try { ativo = sr.gameObject.activeInHierarchy && sr.enabled; } catch { }
                if (!ativo) { t.Esconder(); continue; }
                var caixa = sr.bounds;
                Vector2 centro = caixa.center;
                bool vis = fantasmaVeTudo || (centro - luz).magnitude <= raioLuz + 0.15f;
                bool virado = false;
                try { virado = sr.flipX; } catch { }
                t.DefinirPose(pose, tempo);
                t.Atualizar(new Vector2(centro.x, caixa.min.y + 0.08f), sr, vis, false, virado, dt);
                if (t.Visivel) BonecosDaRoletaDesenhados++;
            }
        }
        if (_daRoleta.Count == 0) return;
        List<string> velhos = null;
        foreach (var kv in _daRoleta) if (!_vistosDaRoleta.Contains(kv.Key)) (velhos ??= new()).Add(kv.Key);
        if (velhos != null) foreach (var k in velhos) { _daRoleta[k].Destruir(); _daRoleta.Remove(k); }
    }

    private static void Limpar(Dictionary<nint, Espelho> d) {
        List<nint> velhos = null;
        foreach (var kv in d) if (!_vivos.Contains(kv.Key) || kv.Value.Origem == null) (velhos ??= new()).Add(kv.Key);
        if (velhos == null) return;
        foreach (var k in velhos) { d[k].Destruir(); d.Remove(k); }
    }

    public static System.Collections.Generic.IEnumerable<string> Diag(int mascara) {
        foreach (var kv in _jogadores) yield return "jogador " + (kv.Value.Origem != null ? kv.Value.Origem.parent?.name + " em " + ((Vector2)kv.Value.Origem.position).ToString("0.00") : "?") + ": " + kv.Value.Diag(mascara);
        foreach (var kv in _corpos) yield return "corpo: " + kv.Value.Diag(mascara);
        foreach (var pc in PlayerControl.AllPlayerControls) if (pc != null && _trip.TryGetValue(pc.Pointer, out var t)) yield return "trip3d " + pc.PlayerId + ": " + t.Diag(pc.cosmetics);
    }

    // Cria os tripulantes 3D antes da hora, escondidos, 2 por chamada; true quando não falta nenhum.
    public static bool Aquecer() {
        try {
            if (!Ajustes.TripulantesModelados.Value || !Tripulante3D.Pronto) return true;
            PlayerControl eu = PlayerControl.LocalPlayer;
            Transform pai = Raiz();
            int novos = 0;
            foreach (var pc in PlayerControl.AllPlayerControls) {
                if (pc == null || pc.cosmetics == null) continue;
                if (eu != null && pc.Pointer == eu.Pointer) continue;
                if (_trip.ContainsKey(pc.Pointer)) continue;
                // Two were made in this call and another is still missing.
                if (novos >= 2) return false;
                var t = new Tripulante3D(pai, "JalveTro_Trip" + pc.PlayerId);
                t.Esconder();
                _trip[pc.Pointer] = t;
                novos++;
            }
        } catch (System.Exception e) {
            Plugin.Registro.LogWarning("[fp] aquecer bonecos: " + e.Message);
        }
        return true;
    }

    /// <summary>
    /// Only hides; the objects and dictionaries stay for reuse.
    /// </summary>
    public static void Esconder() {
        foreach (var t in _trip.Values) t.Esconder();
        foreach (var t in _mortos3D.Values) t.Esconder();
        foreach (var t in _daRoleta.Values) t.Esconder();
        foreach (var e in _jogadores.Values) e.Esconder();
        foreach (var e in _pets.Values) e.Esconder();
        foreach (var p in _pets3D.Values) p.Esconder();
        foreach (var e in _corpos.Values) e.Esconder();
    }

    public static void DestruirTudo() {
        foreach (var e in _jogadores.Values) e.Destruir();
        foreach (var e in _pets.Values) e.Destruir();
        foreach (var e in _corpos.Values) e.Destruir();
        foreach (var t in _trip.Values) t.Destruir();
        foreach (var t in _mortos3D.Values) t.Destruir();
        foreach (var t in _daRoleta.Values) t.Destruir();
        foreach (var p in _pets3D.Values) p.Destruir();
        _pets3D.Clear(); _jogadores.Clear(); _pets.Clear(); _corpos.Clear(); _trip.Clear(); _mortos3D.Clear(); _daRoleta.Clear();
        // Resetting _ligou makes bodies already present on the next frame appear without a death
        // scene.
        _ligou = -1f;   // começo de OUTRA partida
        _corposNovos.Clear(); _jaMortos.Clear();
    }
}
