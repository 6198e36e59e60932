using System;
using System.Globalization;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using InnerNet;
using TMPro;
using UnityEngine;

namespace GarroTo.Servidor;

/// <summary>Os perdidos no céu: na nave, no menu e na partida.</summary>
internal sealed partial class FilaDaLiveNoJogo : MonoBehaviour
{
    private void MoverCeu(float dt)
    {
        if (_cam == null) return;
        // The colour fade completes over 1.2 s.
        _ceuT = Mathf.Min(1f, _ceuT + dt / 1.2f);
        // Mais perto da NAVE o céu acende: últimas estrelas e misturado
        // com o mapa.
        float perto = Mathf.Max(
            Mathf.InverseLerp(4f, 9f, _cam.orthographicSize),
            Mathf.InverseLerp(9f, LarguraDoMapa, ((Vector2)_cam.transform.position).magnitude));
        _cam.backgroundColor = Color.Lerp(_fundoAntes,
            Color.Lerp(_fundoDe, _fundoPara, _ceuT), perto);
        Vector2 eu = _cam.transform.position;
        // Estrela anda pelo céu em paralaxe; a que gira dá a volta quando
        // sai do horizonte. A que está saindo some devagar e vai embora.
        for (int i = _astros.Count - 1; i >= 0; i--)
        {
            Astro t = _astros[i];
            if (t.Sr == null) { _astros.RemoveAt(i); continue; }
            Vector3 pos = t.Base + new Vector3(eu.x, eu.y, 0) * t.Paralaxe;
            // This wraps the position into a VoltaDoCeu-sized box centred on the camera, so it
            // never leaves the view for good.
            if (t.Giro != 0) // asteroide solto voltando pra cá
                pos = new Vector3(
                    eu.x + Mathf.Repeat(pos.x - eu.x + VoltaDoCeu.x / 2f, VoltaDoCeu.x) - VoltaDoCeu.x / 2f,
                    eu.y + Mathf.Repeat(pos.y - eu.y + VoltaDoCeu.y / 2f, VoltaDoCeu.y) - VoltaDoCeu.y / 2f,
                    pos.z);
            t.Sr.transform.localPosition = pos;
            if (t.Giro != 0) t.Sr.transform.Rotate(0, 0, t.Giro * dt);
            Color c = t.Sr.color;
            // Alpha moves 0.8 per second, so 0.8 alpha takes one second to reach or leave.
            c.a = Mathf.MoveTowards(c.a, t.Saindo ? 0f : t.Alfa, dt * 0.8f);
            t.Sr.color = c;
            // When perto is at or below 0.02 the sky is fully map, so the stars are only hidden,
            // not destroyed.
            t.Sr.enabled = perto > 0.02f;
            if (t.Saindo && c.a <= 0.001f)
            {
                UnityEngine.Object.Destroy(t.Sr.gameObject);
                _astros.RemoveAt(i);
            }
        }
        // Uma estrela cadente passa de vez em quando, no céu.
        if (_voo >= 1f && Time.unscaledTime > _proxRisco)
        {
            _proxRisco = Time.unscaledTime + UnityEngine.Random.Range(2.5f, 7f);
            float m = _cam.orthographicSize;
            // They spawn in the upper part of the view. Their size and speed scale with zoom so
            // they look the same at any zoom.
            var nasce = new Vector3(eu.x + UnityEngine.Random.Range(-1f, 1f) * m * _cam.aspect,
                eu.y + UnityEngine.Random.Range(0.1f, 1f) * m, 43f);
            Vector3 ida = new Vector3(UnityEngine.Random.value > 0.5f ? 1.4f : -1.4f, -0.7f, 0) * m;
            var r = Peca(_ceuRaiz, ArteDaNave.Brilho(), nasce, new Vector3(m * 0.22f, m * 0.012f, 1),
                C(0.9f, 0.97f, 1f, 0.9f));
            r.transform.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(ida.y, ida.x) * Mathf.Rad2Deg);
            r.sortingOrder = -26;
            // Each lives 0.9 s, and its alpha equals its remaining life, so it fades as it goes.
            _riscos.Add((r, ida, 0.9f));
        }
        for (int i = _riscos.Count - 1; i >= 0; i--)
        {
            var (r, ida, vida) = _riscos[i];
            vida -= dt;
            if (r == null || vida <= 0)
            {
                if (r != null) UnityEngine.Object.Destroy(r.gameObject);
                _riscos.RemoveAt(i); continue;
            }
            r.transform.localPosition += ida * dt;
            r.color = C(0.9f, 0.97f, 1f, vida);
            _riscos[i] = (r, ida, vida);
        }
    }

    /// <summary>Um número de 0 a 1, sempre o mesmo para o mesmo id e
    /// o mesmo passo.</summary>
    private static float Sorte01(string id, int k)
    {
        // These are FNV-1a constants, seeded by k. The int multiply k * 7919 wraps silently in the
        // default unchecked context.
        uint h = 2166136261u + (uint)(k * 7919);
        foreach (char c in id) h = (h ^ c) * 16777619u;
        h ^= h >> 15;
        // The shift leaves 24 bits, at most 16777215, so the result lies in [0, 1] inclusive.
        return (h * 2246822519u >> 8) / 16777215f;
    }

    /// <summary>Onde o perdido está AGORA: a rota que o servidor entregou
    /// e o relógio de hoje. Sem rota (servidor velho), os jeitos de sempre.</summary>
    private static Vector2 LugarDoPerdido(string id, double segundos)
    {
        if (_rotas.TryGetValue(id, out var p) && p.Destinos != null)
        {
            // Destinos holds flat x,y pairs, so Length / 2 is the point count. Catmull-Rom reads
            // points i to i + 3, so the last segment starts at count − 4. For example, 10 points
            // give maior = 6 and valid quando from 0 up to just under 7.
            double quando = (segundos * 1000 - p.RotaMs) / p.TrechoMs;
            int maior = p.Destinos.Length / 2 - 4;
            int i = Math.Max(0, Math.Min(maior, (int)Math.Floor(quando)));
            // Outside the route's time span this falls back to the route computed from the id.
            // With fewer than 4 points, maior is −1 or less, so every quando falls back.
            if (quando < 0 || quando >= maior + 1) return RotaDoPerdido.Lugar(id, segundos);
            float t = Mathf.Clamp01((float)(quando - i));
            Vector2 A(int k) => new Vector2(p.Destinos[k * 2], p.Destinos[k * 2 + 1]);
            // Catmull-Rom: passa por todos os pontos sem parar em nenhum.
            Vector2 p0 = A(i), p1 = A(i + 1), p2 = A(i + 2), p3 = A(i + 3);
            // At t = 0 this gives p1 and at t = 1 it gives p2, so neighbouring segments join
            // without a jump.
            return 0.5f * (2 * p1 + (p2 - p0) * t + (2 * p0 - 5 * p1 + 4 * p2 - p3) * (t * t)
                + (3 * p1 - p0 - 3 * p2 + p3) * (t * t * t));
        }
        return RotaDoPerdido.Lugar(id, segundos);
    }

    /// <summary>A giradinha: a velocidade de hoje mais o começo do giro,
    /// tudo da pessoa e da hora, sem bagunçar a rota no meio do caminho.</summary>
    private static float GiroDoPerdido(string id, double segundos)
    {
        // The angular speed is 12 to 46 degrees per second. The spin is derived from absolute
        // time, not accumulated per frame, so every client shows the same angle for the same id.
        double w = 12.0 + 34.0 * Sorte01(id, 5);
        double volta = segundos * w + Sorte01(id, 6) * 360.0;
        // C# % keeps the sign, so the result lies in (−360, 360).
        return (float)((Sorte01(id, 7) < 0.5f ? -volta : volta) % 360.0);
    }

    /// <summary>A hora do ESPAÇO: a do relógio mais a diferença para a
    /// hora do servidor.</summary>
    private static double HoraDoEspaco()
        => (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + FilaApi.DiferencaDoServidorMs) / 1000.0;

    /// <summary>Tem partida em andamento: o céu tem quem já foi jogador
    /// desse jogo, no mapa da partida. Antes de começar, em julgamento e
    /// na ejeção fica o céu comum.</summary>
    private bool CeuDaPartida(out int mapa)
    {
        mapa = -1;
        var cliente = AmongUsClient.Instance;
        if (cliente == null || cliente.GameState != InnerNetClient.GameStates.Started || ShipStatus.Instance == null
            || MeetingHud.Instance != null || ExileController.Instance != null) return false;
        // Era de jogo que nunca passa pela fila (uma conexão quieta
        // direta): nada de partida para esse lado.
        if (!_eraSalaDaFila) return false;
        int m = MapaDaSala();
        if (m == 3) m = 0; // o mapa 3 usa o céu do mapa 0
        mapa = Array.FindIndex(MapasDaFila, x => x.m == m);
        // Only maps 0, 1 and 4 have a match sky, including map 3 mapped to 0.
        return mapa >= 0 && MapasDaFila[mapa].m is 0 or 1 or 4;
    }

    /// <summary>O fundo dos perdidos na câmara da partida: entre o mapa
    /// (atrás do texto da tela) e o rodapé (na frente de tudo).</summary>
    private static float FundoDoCeu(int id) => 40f;

    /// <summary>Os perdidos no CÉU do mapa da partida: quem está na
    /// coordenada de hoje e dentro da tela aparece, sem nome.</summary>
    private void NoCeuDaPartida(PerdidoNaTela t, Vector2 onde, int mapa, Vector2 c, float larg, float alt, double hora)
    {
        var (id, _, limites, _, _) = MapasDaFila[mapa];
        float escala = EscalaDoMapa(mapa);
        // This converts a space coordinate into the map drawing: the offset from Vagas[0] is
        // scaled down by the map scale and placed around the bounds' centre.
        Vector2 desenho = limites.center + (onde - (Vector2)Vagas[0]) / escala;
        bool perto = Math.Abs(desenho.x - c.x) < larg && Math.Abs(desenho.y - c.y) < alt;
        if (t.Raiz.gameObject.activeSelf != perto) t.Raiz.gameObject.SetActive(perto);
        if (!perto) return;
        t.Raiz.localPosition = new Vector3(desenho.x, desenho.y, FundoDoCeu(id));
        t.Boneco.localRotation = Quaternion.Euler(0, 0, GiroDoPerdido(t.P.Id, hora));
        if (t.Nome != null) t.Nome.enabled = false; // o da câmara pinta
        if (t.ProxOrdem > Time.unscaledTime) return;
        t.ProxOrdem = Time.unscaledTime + 1f;
        // Uma vez por segundo, troca a ordem de desenho pela profundidade.
        foreach (var r in t.Raiz.GetComponentsInChildren<UnityEngine.Renderer>(true))
            if (r.sortingOrder != 0)
            {
                // The sorting order is folded into z before being zeroed, 0.01 per step, so order
                // 5 moves z back by 0.05. Renderers already at 0 are skipped, so repeating this is
                // harmless.
                r.transform.localPosition = new Vector3(r.transform.localPosition.x, r.transform.localPosition.y,
                    r.transform.localPosition.z - r.sortingOrder * 0.01f);
                r.sortingOrder = 0;
            }
    }

    private void Perdidos()
    {
        VestirEjetados();
        // Observador (pediu ver) dentro de partida: o céu do mapa.
        bool ceuDoJogo = CeuDaPartida(out int mapa);
        // Match-sky positions are in map-drawing space, while the others are in world space, so
        // switching sky throws away every figure and encounter.
        if (ceuDoJogo != _ceuEraPartida)
        {
            _ceuEraPartida = ceuDoJogo;
            if (_raizDosPerdidos != null) UnityEngine.Object.Destroy(_raizDosPerdidos.gameObject);
            _raizDosPerdidos = null;
            _perdidos.Clear();
            _encontros.Clear();
        }
        bool noMenu = _modoMenu && NaveAberta;
        bool aNave = NoLobby() && LobbyBehaviour.Instance != null;
        // && binds tighter than ||, so this reads as: no sky applies, or, outside the menu, there
        // is no main camera.
        if (!ceuDoJogo && !noMenu && !aNave || (!_modoMenu && Camera.main == null))
        {
            if (_raizDosPerdidos != null) UnityEngine.Object.Destroy(_raizDosPerdidos.gameObject);
            _raizDosPerdidos = null;
            _perdidos.Clear();
            _encontros.Clear();
            return;
        }
        // No menu vale o universo; no jogo, a lista da nave.
        FilaApi.Lista? lista = _modoMenu
            ? (_universo ?? ListaDaNave())
            : (ListaDaNave() ?? _universo);
        // This returns without tearing down: while ModeloEjetado is still loading (false for up to
        // 20 s) the existing figures stay.
        if (lista == null || lista.Perdidos.Count == 0 || !ModeloEjetado()) return;
        if (_raizDosPerdidos == null)
        {
            _raizDosPerdidos = new GameObject("BelreRenFila_Perdidos") { layer = 0 }.transform;
            _perdidos.Clear();
        }
        // Routes are refreshed from the current list every call, and entries are never removed
        // here.
        foreach (var p in lista.Perdidos) _rotas[p.Id] = p;
        // Um perdido novo por vez, dos mais recentes da lista.
        if (Time.unscaledTime >= _proxPerdido)
        {
            _proxPerdido = Time.unscaledTime + 0.08f;
            // Only the last MaxPerdidosNaTela entries are considered, and at most one is created
            // every 0.08 s because of the break. That spreads the instantiation cost over frames.
            for (int i = Math.Max(0, lista.Perdidos.Count - MaxPerdidosNaTela);
                 i < lista.Perdidos.Count; i++)
            {
                FilaApi.Perdido p = lista.Perdidos[i];
                if (_perdidos.ContainsKey(p.Id)) continue;
                var novo = NovoPerdido(_raizDosPerdidos!, p, 0.55f);
                _perdidos[p.Id] = novo;
                break;
            }
        }
        double dia = HoraDoEspaco();
        Camera? cam = _modoMenu ? _cam : Camera.main;
        if (cam == null) return;
        Vector2 c = cam.transform.position;
        // The 2.5-unit margin activates figures just before they reach the screen edge.
        float alt = cam.orthographicSize + 2.5f, larg = cam.orthographicSize * cam.aspect + 2.5f;
        foreach (var t in _perdidos.Values)
        {
            if (t.Raiz == null) continue;
            // Sumido fica parado e só é conferido de novo a cada 0,2s,
            // menos o perdido que está sendo visto.
            if (!t.Raiz!.gameObject.activeSelf && Time.unscaledTime < t.ProxVer
                && _perdidoVisto != t.P.Id) continue;
            t.ProxVer = Time.unscaledTime + 0.2f;
            Vector2 v = LugarDoPerdido(t.P.Id, dia);
            Destacar(t, dia);
            if (ceuDoJogo)
            {
                NoCeuDaPartida(t, v, mapa, c, larg, alt, dia);
                continue;
            }
            float atrai = 0;
            // Perto do lobby: procura a mesma pessoa entre os jogadores.
            PlayerControl? par = Math.Abs(v.x) < 16f && Math.Abs(v.y - 1.5f) < 16f
                ? MesmaPessoaNoLobby(t.P) : null;
            // Quem está no lobby atrai o próprio perdido.
            if (par != null) v = Atraido(v, par, dia, out atrai);
            // A figure that is being viewed or mostly attracted (atrai > 0.5) is drawn in front at
            // z −6; the others go behind at z 18.
            t.Raiz!.localPosition = new Vector3(v.x, v.y, _perdidoVisto == t.P.Id || atrai > 0.5f ? -6f : 18f);
            // Atraído, ele para de girar e só balança de leve.
            t.Boneco!.localRotation = Quaternion.Euler(0, 0, Mathf.LerpAngle(GiroDoPerdido(t.P.Id, dia),
                Mathf.Sin((float)(dia * 0.9 % 6.2832)) * 8f, atrai));
            PassoDoEncontro(t, par, atrai, dia);
            // Só aparece fora das salas e dentro da tela.
            bool na = _dentro < 0 && Math.Abs(v.x - c.x) < larg && Math.Abs(v.y - c.y) < alt;
            if (t.Raiz.gameObject.activeSelf != na) t.Raiz.gameObject.SetActive(na);
            if (t.Nome != null) t.Nome.enabled = atrai < 0.5f && cam.orthographicSize < 9f
                && _perdidoVisto != t.P.Id && _cena == Cena.Nada;
            // NA nave o perdido é um alvo de toque: 1 vez por perdido,
            // não por frame.
            if (NaveAberta && t.Alvo == null)
            {
                // The tap target is created once per figure while the ship is open and dropped
                // when it closes.
                string id = t.P.Id;
                t.Alvo = AoClicar(t.Raiz!, new Vector2(1.7f, 1.8f),
                    () => VerPerdido(id), 4, false, false);
            }
            else if (!NaveAberta) t.Alvo = null;
        }
        if (ceuDoJogo) return;
        // Na nave: a câmera segue o perdido que está sendo visto.
        if (NaveAberta)
        {
            if (_perdidoVisto != null && _viagem >= 1f && _perdidos.TryGetValue(_perdidoVisto, out var visto)
                && visto.Raiz != null)
            {
                Vector3 pos = visto.Raiz!.position;
                _cam!.transform.position = new Vector3(
                    Mathf.Lerp(c.x, pos.x, Time.unscaledDeltaTime * 6f),
                    Mathf.Lerp(c.y, pos.y - _cam!.orthographicSize * 0.14f, Time.unscaledDeltaTime * 6f),
                    _cam!.transform.position.z);
            }
            return;
        }
        // Toque num perdido de FORA da nave: abre e já mostra quem é.
        if (!(Input.touchCount > 0
                ? Input.GetTouch(0).phase == TouchPhase.Began
                : Input.GetMouseButtonDown(0)) || Contando()) return;
        Vector2 dedo = Input.touchCount > 0 ? Input.GetTouch(0).position : (Vector2)Input.mousePosition;
        if (BotaoDoJogoEm(dedo)) return; // botão do jogo em cima do perdido: é do jogo
        Vector2 mundo = cam.ScreenToWorldPoint(new Vector3(dedo.x, dedo.y, LobbyZ));
        if (Math.Abs(mundo.x) < 3.7f && mundo.y < 6f) return; // tubo do seletor
        foreach (var t in _perdidos.Values)
            if (t.Raiz != null && t.Raiz.gameObject.activeSelf && ((Vector2)t.Raiz.position - mundo).magnitude <= 0.9f)
            {
                string quem = t.P.Id;
                NaveAbrir();
                // NaveAbrir may leave the ship closed. In that case no figure is viewed.
                if (NaveAberta) VerPerdido(quem);
                break;
            }
    }

    /// <summary>Encostou num perdido na nave: a tela fecha e a câmera
    /// viaja até o ponto dele.</summary>
    private void VerPerdido(string id)
    {
        // Sumiu o perdido ou a câmera ainda está no voo de abertura:
        // não faz nada.
        if (!_perdidos.TryGetValue(id, out var t) || t.Raiz == null || (_voo < 1f && !_modoMenu)) return;
        bool igual = _perdidoVisto == id;
        FecharCartaoDaNave();
        // Tapping the figure already being viewed only closes its card.
        if (igual) return; // de novo no mesmo perdido: fecha
        // Escolheu ver um perdido: nenhum mapa fica em destaque.
        _mapaVisto = -1;
        _perdidoVisto = id;
        SomDaNave.Tocar("viagem", 0.6f);
        // This aims at the position 1.1 s ahead, since the figure keeps moving while the camera
        // flies.
        Vector2 onde = LugarDoPerdido(id, HoraDoEspaco() + 1.1);
        Viajar(new Vector3(onde.x, onde.y, 0), 3.4f, 1.1f, null);
    }

    /// <summary>Carrega uma vez a pose da ejeção do jogo, do primeiro
    /// prefab de mapa nos Addressables. Sem ela, segue sem a pose.</summary>
    private static bool ModeloEjetado()
    {
        // Once resolved either way, this always returns true. Only a pending load under 20 s
        // returns false.
        if (_cenaDaEjecao != null || _semEjecao) return true;
        try
        {
            if (!_pediuEjecao)
            {
                var prefabs = AmongUsClient.Instance != null ? AmongUsClient.Instance.ShipPrefabs : null;
                // With no ship prefab there is nothing to load, so the pose is given up for the
                // whole session.
                if (prefabs == null || prefabs.Count == 0 || prefabs[0] == null) { _semEjecao = true; return true; }
                _pediuEjecao = true;
                _pediuEjecaoEm = Time.unscaledTime;
                _naveDaEjecao = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>(prefabs[0].RuntimeKey);
            }
            if (!_naveDaEjecao.IsDone)
            {
                // Um aparelho que nunca baixa isto: depois de um tempo,
                // segue SEM a pose da ejeção em vez de esperar para sempre.
                if (Time.unscaledTime - _pediuEjecaoEm < 20f) return false;
                _semEjecao = true;
                return true;
            }
            var nave = _naveDaEjecao.Result != null ? _naveDaEjecao.Result.GetComponent<ShipStatus>() : null;
            _cenaDaEjecao = nave != null ? nave.ExileCutscenePrefab : null;
            // A prefab without a cutscene or without its Player also counts as having no pose.
            _semEjecao = _cenaDaEjecao == null || _cenaDaEjecao.Player == null;
            Log.LogInfo("[fila] pose da ejeção: " + (_semEjecao ? "não achei" : "do jogo, idle=" + _cenaDaEjecao.useIdleAnim));
        }
        catch (Exception e) { _semEjecao = true; Log.LogWarning("[fila] pose da ejeção: " + e.GetType().Name + ": " + e.Message); }
        return true;
    }

    private void BonecoEjetado(Transform pai, FilaApi.Perdido p, float escala)
    {
        var linha = new FilaApi.Linha { Nome = p.Nome, Cor = p.Cor, Chapeu = p.Chapeu, Roupa = p.Roupa, Visor = p.Visor };
        if (_cenaDaEjecao == null || _cenaDaEjecao.Player == null)
        {
            // Sem a pose da ejeção: o boneco comum no lugar.
            NaOrdem(0, () => Boneco(pai, new Vector3(0, -0.1f, 0), linha, escala));
            return;
        }
        try
        {
            PoolablePlayer playerCopy = UnityEngine.Object.Instantiate(_cenaDaEjecao.Player, pai);
            playerCopy.name = "BelreRenFila_Ejetado";
            playerCopy.gameObject.SetActive(true);
            playerCopy.transform.localPosition = Vector3.zero;
            playerCopy.transform.localRotation = Quaternion.identity;
            playerCopy.transform.localScale = Vector3.one * escala;
            playerCopy.UpdateFromPlayerOutfit(new NetworkedPlayerInfo.PlayerOutfit
            {
                ColorId = Mathf.Clamp(p.Cor, 0, Palette.PlayerColors.Length - 1),
                HatId = string.IsNullOrEmpty(p.Chapeu) ? "hat_NoHat" : p.Chapeu,
                SkinId = string.IsNullOrEmpty(p.Roupa) ? "skin_None" : p.Roupa,
                VisorId = string.IsNullOrEmpty(p.Visor) ? "visor_EmptyVisor" : p.Visor,
                PetId = "pet_EmptyPet",
                NamePlateId = "nameplate_NoPlate",
            }, PlayerMaterial.MaskType.None, false, false, null, false);
            playerCopy.ToggleName(false);
            // Every TextMeshPro under the copy is hidden, not only the name, so no game text
            // floats with the figure.
            foreach (var tmp in playerCopy.GetComponentsInChildren<TextMeshPro>(true))
                if (tmp != null) tmp.gameObject.SetActive(false);

            if (!_cenaDaEjecao.useIdleAnim)
            {
                playerCopy.SetCustomHatPosition(_cenaDaEjecao.exileHatPosition);
                playerCopy.SetCustomVisorPosition(_cenaDaEjecao.exileVisorPosition);
            }
            if (playerCopy.cosmetics != null)
            {
                playerCopy.cosmetics.SetPetVisible(false);
                playerCopy.cosmetics.SetMaskType(PlayerMaterial.MaskType.None);
            }
            foreach (UnityEngine.Renderer r in playerCopy.GetComponentsInChildren<UnityEngine.Renderer>(true))
            {
                // The copy takes the parent's layer so the same camera culling applies.
                r.gameObject.layer = pai.gameObject.layer;
                var sr = r.TryCast<SpriteRenderer>();
                if (sr != null) sr.maskInteraction = SpriteMaskInteraction.None;
            }
            // O EjectFrame do skin chega depois do Player: VestirEjetados
            // aplica quando ele chegar.
            _vestindo.Add((playerCopy, Time.unscaledTime + 20f));
        }
        catch (Exception e)
        {
            // The warning is logged only once; later failures silently use the plain figure.
            if (!_avisouBoneco) { _avisouBoneco = true; Log.LogWarning("[fila] ejetado: " + e.GetType().Name + ": " + e.Message); }
            NaOrdem(0, () => Boneco(pai, new Vector3(0, -0.1f, 0), linha, escala));
        }
    }

    /// <summary>Quando o EjectFrame do skin chega, aplica no ejetado (só
    /// na pose sem idle). Uma vez por boneco.</summary>
    private void VestirEjetados()
    {
        for (int i = _vestindo.Count - 1; i >= 0; i--)
        {
            var (b, ate) = _vestindo[i];
            if (b == null || Time.unscaledTime > ate) { _vestindo.RemoveAt(i); continue; }
            try
            {
                var data = b.cosmetics != null && b.cosmetics.skin != null ? b.cosmetics.skin.skin : null;
                if (data == null || data.EjectFrame == null)
                {
                    // Ainda baixando (o sprite do skin demora um pouco):
                    // espera.
                    continue;
                }
                // Com idle, o skin fica como está; só sai da lista.
                if (_cenaDaEjecao != null && !_cenaDaEjecao.useIdleAnim) b.FixSkinSprite(data.EjectFrame);
                _vestindo.RemoveAt(i);
            }
            catch { _vestindo.RemoveAt(i); }
        }
    }

    private static string HaQuanto(long ms)
    {
        TimeSpan real = DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeMilliseconds(ms);
        // Anything under a minute, including a timestamp in the future, shows as "1 minuto".
        if (real.TotalMinutes < 1) return "1 minuto";
        if (real.TotalHours < 1) return ((int)real.TotalMinutes) + " min";
        // For example, 90 minutes gives "1 h 30 min", and 26 hours gives "1 dia e 2 h".
        if (real.TotalDays < 1) return ((int)real.TotalHours) + " h " + real.Minutes + " min";
        if (real.TotalDays < 60) return ((int)real.TotalDays) + ((int)real.TotalDays == 1 ? " dia e " : " dias e ") + real.Hours + " h";
        // Months count 30 days below 730 days, so 400 days gives "13 meses" and 800 days gives "2
        // anos".
        return real.TotalDays < 730 ? ((int)(real.TotalDays / 30)) + " meses" : ((int)(real.TotalDays / 365)) + " anos";
    }

    /// <summary>O cartão do perdido que está sendo visto: só aparece
    /// quando a viagem termina, com os botões de rota e lembranças.</summary>
    private void CartaoDoPerdido(float meia)
    {
        if (!_perdidos.TryGetValue(_perdidoVisto!, out var t)) { FecharCartaoDaNave(); return; }
        var p = t.P;
        string quanto = HaQuanto(p.QuandoMs);
        // The card is rebuilt only when the elapsed-time text, the half-size or the
        // travel-finished flag changes. Invariant formatting keeps the key stable across locales.
        string cartaoChave = "p" + p.Id + quanto + meia.ToString("F2", CultureInfo.InvariantCulture) + (_viagem >= 1f);
        if (cartaoChave == _cartaoFeito && _cartaoNave != null) return;
        _cartaoFeito = cartaoChave;
        Apagar(ref _cartaoNave);
        if (_viagem < 1f) return; // ainda no vácuo: sem texto, sem botão
        string mapa = "espaço";
        foreach (var m in MapasDaFila)
            if (m.m == p.Mapa || m.m == 0 && p.Mapa == 3) mapa = m.nome;
        NaOrdem(640, () =>
        {
            _cartaoNave = Filho(_ui, "Cartao", new Vector3(0, -1.65f, -0.1f));
            Moldura(_cartaoNave, new Vector3(0, 0, 0.02f), new Vector2(4.6f, 2.35f));
            _ordem = 700;
            var ti = Texto(_cartaoNave, new Vector3(0, 0.835f, 0), p.Nome, 3f, Branco, TextAlignmentOptions.Center, new Vector2(4.1f, 0.42f), wrap: true, negrito: true); ti.enableWordWrapping = false;
            var tq = Texto(_cartaoNave, new Vector3(0, 0.455f, 0), "PERDIDO NO ESPAÇO HÁ " + quanto.ToUpperInvariant(), 2f, Ciano, TextAlignmentOptions.Center, new Vector2(4.2f, 0.3f), true, false); tq.enableWordWrapping = false;
            var tp = Texto(_cartaoNave, new Vector3(0, 0.105f, 0), p.Impostor ? "Era IMPOSTOR" : "Era INOCENTE", 2f, p.Impostor ? Vermelho : Verde, TextAlignmentOptions.Center, new Vector2(4.2f, 0.3f), true, false); tp.enableWordWrapping = false;
            var tt = Texto(_cartaoNave, new Vector3(0, -0.205f, 0), "Ejetado em " + mapa + " · "
                + DateTimeOffset.FromUnixTimeMilliseconds(p.QuandoMs).ToLocalTime().ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture),
                1.5f, Cinza, TextAlignmentOptions.Center, new Vector2(4.2f, 0.26f), false, false); tt.enableWordWrapping = false;
            string quem = p.Id;
            // VER ROTA (o mapinha de longe) e VER LEMBRANÇAS (as
            // câmeras/gravações dela).
            BotaoDaNave(_cartaoNave, "VER ROTA", new Vector3(-1.35f, -0.775f, 0),
                new Vector2(1.5f, 0.46f), new Color(0.7f, 0.28f, 0.1f),
                () => VerRota(quem), 2f);
            // Lembranças só fora do menu.
            if (!_modoMenu)
                BotaoDaNave(_cartaoNave, "VER LEMBRANÇAS", new Vector3(0.85f, -0.775f, 0),
                    new Vector2(2.6f, 0.46f), new Color(0.35f, 0.22f, 0.62f),
                    () => VerLembranca(quem), 2f);
        });
    }
}
