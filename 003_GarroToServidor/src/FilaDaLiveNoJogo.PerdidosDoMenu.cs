/*
 * Animates the arrival capsules that drop players into the lobby, decorates the lobby for each
 * map, and draws the shared list of lost players inside the main menu. Capsules are stepped each
 * frame by MoverCapsulas and removed when finished. The list of lost players comes from a cached
 * file or from FilaApi. PerdidosDoMenu draws those players in the menu window, and it calls
 * MenosBonecos to hide some of the menu's own player particles. Smaller helpers pick the ship's
 * list, send the ship down, and tear down all built objects through Desmontar.
 */
using System.IO;
using TMPro;
using UnityEngine;

namespace GarroTo.Servidor;

internal sealed partial class FilaDaLiveNoJogo : MonoBehaviour
{
    /// <summary>
    /// Each capsule follows a timeline in capsula.T seconds. It flies in until 1.15, squashes from
    /// 1.15 to 1.4, and lands at 1.4. After landing, a ring expands until 2.2 and the name shows
    /// from 2.2 to 4.7. The capsule is removed after 4.8.
    /// </summary>
    private void MoverCapsulas()
    {
        // The loop runs backwards so that RemoveAt on the current index does not shift entries
        // that have not been visited yet.
        for (int indice = _capsulas.Count - 1; indice >= 0; indice--)
        {
            Capsula capsula = _capsulas[indice];
            // The player stays hidden on every frame until landing, so nothing else can show the
            // body under the capsule.
            if (!capsula.Pousou && capsula.Quem != null)
            {
                capsula.Quem.Visible = false;
            }

            bool nascendo = false;
            // An exception from the animation query is swallowed, and the capsule is then treated
            // as not spawning.
            try
            {
                nascendo = capsula.Quem != null && capsula.Quem.MyPhysics != null && capsula.Quem.MyPhysics.Animations.IsPlayingSpawnAnimation();
            }
            catch
            {
            }

            // The capsule waits while the game's spawn animation plays or Espera is below 1.1,
            // but never more than 6 s. The body stays hidden meanwhile and T stays at zero.
            if (capsula.T <= 0f && capsula.Espera < 6f && (nascendo || capsula.Espera < 1.1f))
            {
                capsula.Espera += Time.unscaledDeltaTime;
                capsula.Corpo.gameObject.SetActive(false);
                _ovniSacode = 1f;
                continue;
            }

            if (!capsula.Pousou && !capsula.Corpo.gameObject.activeSelf)
            {
                capsula.Corpo.gameObject.SetActive(true);
            }

            // The step is capped at 0.05 so a frame hitch does not skip the flight. For example, a
            // 0.5 s frame advances T by only 0.05.
            capsula.T += Mathf.Min(0.05f, Time.unscaledDeltaTime);
            // This ends the capsule if its root is gone, its time is over, the player is gone, or
            // the lobby was left. An unlanded player is made visible again so the player is not
            // left hidden.
            if (capsula.Raiz == null || capsula.T > 4.8f || capsula.Quem == null || !NoLobby())
            {
                if (capsula.Raiz != null)
                {
                    Destroy(capsula.Raiz.gameObject);
                }
                if (capsula.Quem != null && !capsula.Pousou)
                {
                    capsula.Quem.Visible = true;
                }
                _capsulas.RemoveAt(indice);
                continue;
            }

            Vector3 posicao = capsula.Quem.transform.position;
            // The root follows the player every frame, offset 0.5 on z, so the flight ends on the
            // player's current spot.
            capsula.Raiz.position = new Vector3(posicao.x, posicao.y, posicao.z - 0.5f);
            // voo goes from 0 to 1 over the first 1.15 s. batida goes from 0 to 1 between 1.15 and
            // 1.4. At T=1.275, batida is 0.5, achata is 1, and the scale is (1.28, 0.74).
            float voo = Mathf.Clamp01(capsula.T / 1.15f);
            float batida = Mathf.Clamp01((capsula.T - 1.15f) / 0.25f);
            // The start point keeps following BocaAgora during the first 0.06 s, then stays fixed
            // for the rest of the flight.
            if (capsula.T < 0.06f)
            {
                capsula.DeOnde = BocaAgora;
            }

            Vector3 deOnde = capsula.DeOnde - posicao;
            Vector3 antes = capsula.Corpo.localPosition;
            // Squaring voo makes the capsule start slowly and speed up. At T=0.575, voo is 0.5 and
            // the lerp factor is 0.25, so a quarter of the path is covered. The spin totals 900
            // degrees and stops at landing.
            capsula.Corpo.localPosition = Vector3.Lerp(new Vector3(deOnde.x, deOnde.y, 0f), Vector3.zero, voo * voo);
            capsula.Corpo.localRotation = Quaternion.Euler(0f, 0f, (1f - voo) * 900f);
            float achata = Mathf.Sin(batida * Mathf.PI);
            capsula.Corpo.localScale = new Vector3(1f + 0.28f * achata, 1f - 0.26f * achata, 1f);

            // A trail sprite is added only while flying, and only when the body moved more than
            // 0.01 units this frame.
            if (voo < 1f && (capsula.Corpo.localPosition - antes).sqrMagnitude > 0.0001f)
            {
                SpriteRenderer brilho = Peca(capsula.Raiz, ArteDaNave.Brilho(), capsula.Corpo.localPosition + new Vector3(0f, 0f, 0.2f), Vector3.one * 0.9f, new Color(0.5f, 1f, 0.65f, 0.5f));
                capsula.Rastro.Add((brilho, 0.5f));
            }

            // Each trail entry lives 0.5 s. Its alpha equals its remaining life, and its scale
            // shrinks from 0.9 (0.3 + 0.5 × 1.2) down to 0.3.
            for (int r = capsula.Rastro.Count - 1; r >= 0; r--)
            {
                (SpriteRenderer rastro, float vida) = capsula.Rastro[r];
                vida -= Time.unscaledDeltaTime;
                if (rastro == null || vida <= 0f)
                {
                    if (rastro != null)
                    {
                        Destroy(rastro.gameObject);
                    }
                    capsula.Rastro.RemoveAt(r);
                }
                else
                {
                    rastro.color = new Color(0.5f, 1f, 0.65f, vida);
                    rastro.transform.localScale = Vector3.one * (0.3f + vida * 1.2f);
                    // The tuple is a value, so the reduced life has to be written back into the
                    // list.
                    capsula.Rastro[r] = (rastro, vida);
                }
            }

            // The Pousou flag makes the landing, the reveal and the sound happen once.
            if (capsula.T >= 1.4f && !capsula.Pousou)
            {
                capsula.Pousou = true;
                capsula.Corpo.gameObject.SetActive(false);
                capsula.Quem.Visible = true;
                SomDaNave.Tocar("pouso", 0.8f);
            }

            // onda runs from 1.4 to 2.2 s and drives the ring. apaga runs from 1.3 to 1.9 s and
            // fades out the beam, whose alpha fades in over the first third of a second and never
            // exceeds 0.5.
            float onda = Mathf.Clamp01((capsula.T - 1.4f) / 0.8f);
            float apaga = Mathf.Clamp01((capsula.T - 1.3f) / 0.6f);
            capsula.Feixe.color = new Color(0.5f, 1f, 0.6f, Mathf.Clamp01(capsula.T * 3f) * (1f - apaga) * 0.5f);
            // The ring stays at zero scale until landing.
            capsula.Anel.transform.localScale = capsula.Pousou ? new Vector3(0.5f + onda * 3.4f, 0.2f + onda * 1.3f, 1f) : Vector3.zero;
            capsula.Anel.color = new Color(0.6f, 0.95f, 1f, 0.8f * (1f - onda));
            if (capsula.Nome != null)
            {
                // The name fades in from 2.2 to 2.45 s and fades out from 4.2 to 4.7 s. At T=4.45
                // the alpha is 0.5.
                capsula.Nome.alpha = Mathf.Clamp01((capsula.T - 2.2f) * 4f) * (1f - Mathf.Clamp01((capsula.T - 4.2f) / 0.5f));
                capsula.Nome.transform.localPosition = new Vector3(0f, 1f + onda * 0.3f, -0.1f);
            }
        }
    }

    /// <summary>
    /// Maps 1, 2, 4 and 5 get a tint. Every other value returns white.
    /// </summary>
    private static Color CorDaNave(int mapa)
    {
        switch (mapa)
        {
            case 1:
                return new Color(0.8f, 0.95f, 1f);
            case 2:
                return new Color(0.84f, 0.76f, 1f);
            case 4:
                return new Color(1f, 0.8f, 0.7f);
            case 5:
                return new Color(0.82f, 1f, 0.78f);
            default:
                return Color.white;
        }
    }

    /// <summary>
    /// Earlier decorations tracked in _fogos are destroyed first, so repeated calls replace them
    /// instead of stacking.
    /// </summary>
    private void EnfeitarLobby(int mapa)
    {
        foreach (Transform fogo in _fogos)
        {
            if (fogo != null)
            {
                Destroy(fogo.gameObject);
            }
        }
        _fogos.Clear();

        // Fires appear only on maps 0, 1 and 4, one on each side at x=±4.8. On map 4 the flame
        // gets an orange tint.
        if (mapa is 0 or 1 or 4)
        {
            foreach (float x in new[] { -4.8f, 4.8f })
            {
                // The support has no sprite and only holds the flame. It is the holder stored in
                // _fogos, so destroying it also removes the flame.
                Transform suporte = Peca(_fora.transform, null, new Vector3(x, -3.45f, 0.7f), Vector3.one, Color.white).transform;
                SpriteRenderer chama = Peca(suporte, ArteDaNave.De("fogo"), new Vector3(0f, -1.35f, 0f), new Vector3(0.9f, 0.95f, 1f), mapa == 4 ? new Color(1f, 0.75f, 0.45f) : Color.white);
                chama.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
                chama.sortingOrder = -10;
                _fogos.Add(suporte);
            }
        }

        // Ornaments use the sprite "enfeite" plus the map number, at four spots. flipX makes them
        // mirror each other. Map 3 gets neither fires nor ornaments.
        if (mapa is 0 or 1 or 2 or 4 or 5)
        {
            var enfeites = new (float X, float Y, bool Virado)[]
            {
                (-2.5f, 0.1f, false),
                (2.5f, 0.1f, true),
                (-2.5f, -1.75f, true),
                (2.5f, -1.75f, false),
            };
            foreach ((float x, float y, bool virado) in enfeites)
            {
                SpriteRenderer enfeite = Peca(_fora.transform, ArteDaNave.De("enfeite" + mapa.ToString()), new Vector3(x, y, 0.2f), new Vector3(0.5f, 0.5f, 1f), Color.white);
                enfeite.flipX = virado;
                enfeite.sortingOrder = 0;
                // Ornaments are tracked in the same list as the fires, so one cleanup removes
                // both.
                _fogos.Add(enfeite.transform);
            }
        }
    }

    /// <summary>
    /// Spawns 46 background particles at z 7.8, spread over x from -12 to 12 and y from -6.5 to 7.
    /// Each is stored with its velocity and a random phase from 0 to 6.
    /// </summary>
    private void Flocos(int mapa)
    {
        for (int n = 0; n < 46; n++)
        {
            Vector3 lugar = new Vector3(UnityEngine.Random.Range(-12f, 12f), UnityEngine.Random.Range(-6.5f, 7f), 7.8f);
            float tamanho;
            Vector3 velocidade;
            Color cor;
            switch (mapa)
            {
                // On map 2 the particles fall down and to the left. On map 5 they rise slowly. On
                // maps 1 and 4 they are large, faint and drift left, faster on map 4.
                case 2:
                    tamanho = UnityEngine.Random.Range(0.08f, 0.2f);
                    velocidade = new Vector3(-0.5f, -UnityEngine.Random.Range(0.6f, 1.4f), 0f);
                    cor = new Color(1f, 1f, 1f, 0.9f);
                    break;
                case 5:
                    tamanho = UnityEngine.Random.Range(0.1f, 0.22f);
                    velocidade = new Vector3(0.1f, UnityEngine.Random.Range(0.15f, 0.5f), 0f);
                    cor = new Color(1f, 0.75f, 0.95f, 0.75f);
                    break;
                case 1:
                    tamanho = UnityEngine.Random.Range(0.6f, 1.6f);
                    velocidade = new Vector3(-UnityEngine.Random.Range(0.3f, 0.8f), 0f, 0f);
                    cor = new Color(1f, 1f, 1f, 0.22f);
                    break;
                case 4:
                    tamanho = UnityEngine.Random.Range(0.6f, 1.8f);
                    velocidade = new Vector3(-UnityEngine.Random.Range(1.6f, 3.4f), 0f, 0f);
                    cor = new Color(1f, 0.95f, 0.85f, 0.25f);
                    break;
                default:
                    tamanho = UnityEngine.Random.Range(0.05f, 0.12f);
                    velocidade = new Vector3(-UnityEngine.Random.Range(0.4f, 1.6f), 0f, 0f);
                    cor = new Color(1f, 1f, 1f, 0.9f);
                    break;
            }

            // On maps 1 and 4 the sprite is made 2.4 times wider than tall.
            bool esticado = mapa == 1 || mapa == 4;
            SpriteRenderer floco = Peca(_fora.transform, ArteDaNave.Brilho(), lugar, new Vector3(esticado ? tamanho * 2.4f : tamanho, tamanho, 1f), cor);
            floco.sortingOrder = -19;
            _flocos.Add((floco, velocidade, UnityEngine.Random.value * 6f));
        }
    }

    /// <summary>
    /// The last good server response is cached here under the app's persistent data folder.
    /// </summary>
    private static string ArquivoDoUniverso => Path.Combine(Application.persistentDataPath, "GarroTo", "universo-dos-perdidos.json");

    private void PedirUniverso()
    {
        // The disk cache is read at most once, so the menu can show players before the network
        // answers. A read or parse error leaves _universo as it was.
        if (_universo == null && !_leuUniverso)
        {
            _leuUniverso = true;
            try
            {
                if (File.Exists(ArquivoDoUniverso))
                {
                    _universo = FilaApi.LerLista(File.ReadAllText(ArquivoDoUniverso));
                }
            }
            catch
            {
            }
        }

        // Only one request is in flight at a time, and the next one waits for _proxUniverso.
        if (_pedUniverso || Time.unscaledTime < _proxUniverso)
        {
            return;
        }

        _pedUniverso = true;
        FilaApi.Universo(resposta =>
        {
            _pedUniverso = false;
            // The next allowed time is set before the status check. A success waits 60 s, and any
            // other code waits whatever Espera returns for that response.
            _proxUniverso = Time.unscaledTime + (resposta.Codigo == 200 ? 60f : Espera(resposta, 60));
            if (resposta.Codigo != 200)
            {
                return;
            }

            _universo = FilaApi.LerLista(resposta.Corpo);
            try
            {
                // The raw body is written back as the cache. Write errors are ignored, and the
                // parsed list stays in memory.
                Directory.CreateDirectory(Path.GetDirectoryName(ArquivoDoUniverso));
                File.WriteAllText(ArquivoDoUniverso, resposta.Corpo);
            }
            catch
            {
            }
        });
    }

    /// <summary>
    /// Clearing _noMenu makes the next menu visit rebuild every figure under a new root.
    /// </summary>
    private void FecharPerdidosDoMenu()
    {
        if (_raizDoMenu != null)
        {
            Destroy(_raizDoMenu.gameObject);
        }
        _raizDoMenu = null;
        _noMenu.Clear();
    }

    private void PerdidosDoMenu()
    {
        // Outside the menu, or while the ship is in menu mode, the figures are removed and the
        // particle lookup is dropped, so it is searched for again later.
        if (!NoMenu() || _menu == null || _modoMenu)
        {
            FecharPerdidosDoMenu();
            _particulas = null;
            return;
        }

        PedirUniverso();
        VestirEjetados();
        if (_universo == null || _universo.Perdidos.Count == 0 || !ModeloEjetado())
        {
            return;
        }

        // The scene-wide search runs at most once per second while no PlayerParticles object is
        // found.
        if (_particulas == null && Time.unscaledTime >= _proxParticulas)
        {
            _proxParticulas = Time.unscaledTime + 1f;
            _particulas = FindObjectOfType<PlayerParticles>();
        }

        SpriteMask mascara = _menu.screenMask;
        if (_particulas == null || mascara == null)
        {
            return;
        }

        Bounds area = mascara.bounds;
        // escala converts space units into world units. A mask 8 wide with TamanhoDoMenu.x of 16
        // gives 0.5.
        float escala = area.size.x / TamanhoDoMenu.x;
        Vector3 centro = area.center;
        float fundo = _particulas.transform.position.z;
        // Depth comes from the first particle child when there is one, otherwise from the
        // container. Figures are placed 0.5 below that z.
        Transform primeira = _particulas.transform.childCount > 0 ? _particulas.transform.GetChild(0) : null;
        if (primeira != null)
        {
            fundo = primeira.position.z;
        }

        if (_raizDoMenu == null)
        {
            // The root takes the particles' layer so that the same camera renders the figures.
            _raizDoMenu = new GameObject("BelreRenFila_PerdidosDoMenu") { layer = _particulas.gameObject.layer }.transform;
            _noMenu.Clear();
            _menuDesde = Time.unscaledTime;
        }

        foreach (FilaApi.Perdido perdido in _universo.Perdidos)
        {
            // _rotas is refreshed with every entry each frame, keyed by Id, so later entries
            // replace earlier ones.
            _rotas[perdido.Id] = perdido;
        }

        double hora = HoraDoEspaco();
        // At most one new figure is built per 0.1 s tick, because of the break. Spawning uses a
        // 3-unit margin, wider than the 2.5 layout and 2.4 visibility margins, so figures exist
        // before they come into view.
        if (Time.unscaledTime >= _proxNoMenu)
        {
            _proxNoMenu = Time.unscaledTime + 0.1f;
            foreach (FilaApi.Perdido perdido in _universo.Perdidos)
            {
                if (_noMenu.ContainsKey(perdido.Id) || !NaJanela(LugarDoPerdido(perdido.Id, hora), 3f))
                {
                    continue;
                }

                PerdidoNaTela novo = NovoPerdido(_raizDoMenu, perdido, 0.5f);
                if (novo.Nome != null && !perdido.Eu)
                {
                    // Other players' names are replaced by TextoPuro.De, limited to 20.
                    novo.Nome.text = TextoPuro.De(perdido.Nome, 20);
                }
                // The search includes inactive children so that every piece of the new figure gets
                // the particles' layer.
                foreach (Transform parte in novo.Raiz.GetComponentsInChildren<Transform>(true))
                {
                    parte.gameObject.layer = _particulas.gameObject.layer;
                }
                _noMenu[perdido.Id] = novo;
                break;
            }
        }

        _lugaresNoMenu.Clear();
        foreach (FilaApi.Perdido perdido in _universo.Perdidos)
        {
            Vector2 lugar = LugarDoPerdido(perdido.Id, hora);
            if (NaJanela(lugar, 2.5f))
            {
                _lugaresNoMenu.Add((perdido.Id, lugar));
            }
        }
        // Sorting by id keeps the pair order the same from frame to frame, so the relaxed
        // positions do not jitter.
        _lugaresNoMenu.Sort((a, b) => string.CompareOrdinal(a.nome, b.nome));

        // Four passes push overlapping pairs apart by half the deficit each. With two sizes of 1,
        // the minimum is 2.3, so a distance of 1.5 moves each figure by 0.4.
        for (int passada = 0; passada < 4; passada++)
        {
            for (int a = 0; a < _lugaresNoMenu.Count; a++)
            {
                for (int b = a + 1; b < _lugaresNoMenu.Count; b++)
                {
                    (string idA, Vector2 lugarA) = _lugaresNoMenu[a];
                    (string idB, Vector2 lugarB) = _lugaresNoMenu[b];
                    float minimo = 1.15f * (TamanhoDoPerdido(idA) + TamanhoDoPerdido(idB));
                    Vector2 entre = lugarB - lugarA;
                    float distancia = entre.magnitude;
                    if (distancia >= minimo)
                    {
                        continue;
                    }

                    float angulo = Sorte01(idA, 61) * 6.2832f;
                    // Near-coincident pairs have no usable direction, so an angle from
                    // Sorte01(idA, 61) is used instead.
                    Vector2 direcao = distancia > 0.05f ? entre / distancia : new Vector2(Mathf.Cos(angulo), Mathf.Sin(angulo));
                    float empurrao = (minimo - distancia) * 0.5f;
                    _lugaresNoMenu[a] = (idA, lugarA - direcao * empurrao);
                    _lugaresNoMenu[b] = (idB, lugarB + direcao * empurrao);
                }
            }
        }

        // This runs after layout, because MenosBonecos counts the relaxed positions.
        MenosBonecos(area);

        foreach (PerdidoNaTela naTela in _noMenu.Values)
        {
            if (naTela.Raiz == null)
            {
                continue;
            }

            // Figures outside the 2.5 layout margin keep their raw position.
            Vector2 lugar = LugarDoPerdido(naTela.P.Id, hora);
            foreach ((string id, Vector2 arrumado) in _lugaresNoMenu)
            {
                if (id == naTela.P.Id)
                {
                    lugar = arrumado;
                    break;
                }
            }

            bool visivel = NaJanela(lugar, 2.4f);
            if (naTela.Raiz.gameObject.activeSelf != visivel)
            {
                naTela.Raiz.gameObject.SetActive(visivel);
            }
            if (!visivel)
            {
                continue;
            }

            Vector2 desvio = (lugar - LugarDoMenu) * escala;
            naTela.Raiz.position = new Vector3(centro.x + desvio.x, centro.y + desvio.y, fundo - 0.5f);
            // This overrides the scale set in NovoPerdido with the menu scale times 1.75 times the
            // figure's size.
            naTela.Raiz.localScale = Vector3.one * escala * 1.75f * TamanhoDoPerdido(naTela.P.Id);
            naTela.Boneco.localRotation = Quaternion.Euler(0f, 0f, GiroDoPerdido(naTela.P.Id, hora));
            Destacar(naTela, hora);
            // Once per second, the layer and the name's sorting order are applied again to every
            // renderer, including ones added after the figure was built.
            if (naTela.ProxOrdem > Time.unscaledTime)
            {
                continue;
            }

            naTela.ProxOrdem = Time.unscaledTime + 1f;
            foreach (Renderer pintura in naTela.Raiz.GetComponentsInChildren<Renderer>(true))
            {
                pintura.gameObject.layer = _particulas.gameObject.layer;
            }
            if (naTela.Nome != null)
            {
                naTela.Nome.GetComponent<MeshRenderer>().sortingOrder = -3;
            }
        }
    }

    /// <summary>
    /// Runs at most every 0.25 s. It counts laid-out figures within a 0.6 margin of the window.
    /// </summary>
    private void MenosBonecos(Bounds area)
    {
        if (Time.unscaledTime < _proxMenos)
        {
            return;
        }
        _proxMenos = Time.unscaledTime + 0.25f;

        int perto = 0;
        foreach ((string _, Vector2 lugar) in _lugaresNoMenu)
        {
            if (NaJanela(lugar, 0.6f))
            {
                perto++;
            }
        }

        var particulas = _particulas.GetComponentsInChildren<PlayerParticle>(false);
        // Each nearby figure hides two particles, but at least 3 stay enabled. With 20 particles
        // and 4 figures, 12 are shown. With 10 figures, 3 are shown.
        int mostrar = perto == 0 ? particulas.Length : Mathf.Max(3, particulas.Length - perto * 2);
        for (int n = 0; n < particulas.Length; n++)
        {
            SpriteRenderer pintura = particulas[n] != null ? particulas[n].myRend : null;
            if (pintura == null)
            {
                continue;
            }

            bool ligado = n < mostrar;
            if (pintura.enabled == ligado)
            {
                continue;
            }

            Vector3 posicao = pintura.transform.position;
            float raio = Mathf.Max(pintura.bounds.extents.x, pintura.bounds.extents.y);
            // A particle is toggled only while its bounds are fully outside the mask, so it does
            // not pop in view. The exception is the first 1.5 s after the root was created, when
            // any particle can be toggled.
            if (posicao.x + raio < area.min.x || posicao.x - raio > area.max.x || posicao.y + raio < area.min.y || posicao.y - raio > area.max.y || Time.unscaledTime - _menuDesde < 1.5f)
            {
                pintura.enabled = ligado;
            }
        }
    }

    private static float TamanhoDoPerdido(string id)
    {
        // Maps Sorte01(id, 71) into the range 0.75 to 1.35. A value of 0.5 gives 1.05.
        return Mathf.Lerp(0.75f, 1.35f, Sorte01(id, 71));
    }

    private static bool NaJanela(Vector2 p, float folga)
    {
        // Tests against the menu rectangle centred on LugarDoMenu, widened by folga on every side.
        // Points exactly on the edge are outside.
        return Mathf.Abs(p.x - LugarDoMenu.x) < TamanhoDoMenu.x / 2f + folga && Mathf.Abs(p.y - LugarDoMenu.y) < TamanhoDoMenu.y / 2f + folga;
    }

    private PerdidoNaTela NovoPerdido(Transform pai, FilaApi.Perdido p, float escala)
    {
        PerdidoNaTela novo = new PerdidoNaTela { P = p, Raiz = Filho(pai, "Perdido", Vector3.zero) };
        novo.Raiz.localScale = Vector3.one * TamanhoDoPerdido(p.Id);
        // The halo is gold for the local player, red for impostors and blue for everyone else.
        // Only the local player's halo and ring are kept for Destacar.
        SpriteRenderer halo = Peca(novo.Raiz, ArteDaNave.Brilho(), new Vector3(0f, 0f, 0.5f), Vector3.one * 2.6f, p.Eu ? C(1f, 0.82f, 0.25f, 0.5f) : p.Impostor ? C(1f, 0.2f, 0.2f, 0.22f) : C(0.5f, 0.8f, 1f, 0.22f));
        halo.sortingOrder = -2;
        if (p.Eu)
        {
            novo.Halo = halo;
            novo.Anel = Peca(novo.Raiz, ArteDoCeu.Aro(), new Vector3(0f, 0f, 0.45f), Vector3.one * 2.2f, C(1f, 0.85f, 0.3f, 0.9f));
            novo.Anel.sortingOrder = -1;
        }

        novo.Boneco = Filho(novo.Raiz, "Corpo", Vector3.zero);
        BonecoEjetado(novo.Boneco, p, escala);
        // The name shows "VOCÊ" for the local player, in a bigger and lower text than for others,
        // followed by the age from HaQuanto.
        NaOrdem(0, () =>
        {
            novo.Nome = Texto(novo.Raiz, new Vector3(0f, p.Eu ? -1.25f : -0.95f, -0.2f), (p.Eu ? "VOCÊ" : p.Nome) + "\nperdido há " + HaQuanto(p.QuandoMs), p.Eu ? 1.9f : 1.5f, p.Eu ? Ouro : Ciano, TextAlignmentOptions.Center, new Vector2(3f, 0.6f), true, false);
        });
        novo.Nome.enableWordWrapping = true;
        return novo;
    }

    /// <summary>
    /// Only the local player's figure has Anel, so every other figure returns at once.
    /// </summary>
    private static void Destacar(PerdidoNaTela t, double hora)
    {
        if (t.Anel == null)
        {
            return;
        }

        // Taking the modulo in double keeps the float argument small when hora is large. The pulse
        // runs from 0 to 1, so the ring scale goes from 2.1 to 2.32 and its alpha from 0.6 to 1.0.
        float pulso = 0.5f + 0.5f * Mathf.Sin((float)(hora * 3.2 % 6.2832));
        t.Anel.transform.localScale = Vector3.one * (2.1f + 0.22f * pulso);
        // The ring turns 24 degrees per unit of hora.
        t.Anel.transform.localRotation = Quaternion.Euler(0f, 0f, (float)(hora * 24d % 360d));
        t.Anel.color = C(1f, 0.85f, 0.3f, 0.6f + 0.4f * pulso);
        if (t.Halo != null)
        {
            t.Halo.color = C(1f, 0.82f, 0.25f, 0.35f + 0.25f * pulso);
        }
    }

    private static float EscalaDoMapa(int i)
    {
        // Ratio of LarguraDoMapa to the width of map i's area.
        return LarguraDoMapa / MapasDaFila[i].lugar.width;
    }

    private bool NaveAberta => _lugar != Lugar.Fechada;

    /// <summary>
    /// The queue counts as being viewed while its window is open or the ship is anywhere other than
    /// Fechada.
    /// </summary>
    private bool VendoAFila => _janelaAberta || NaveAberta;

    private FilaApi.Lista ListaDaNave()
    {
        // The owner's list wins only when _souDono is exactly true and the list exists. Otherwise
        // _lista is used, falling back to _dono.
        if (_souDono == true && _dono != null)
        {
            return _dono;
        }
        return _lista ?? _dono;
    }

    private static Vector3 NaveDaFilaNoMundo()
    {
        return BocaDoOvni;
    }

    private static System.IntPtr ChaveDoLobby()
    {
        // Returns IntPtr.Zero when there is no lobby instance.
        if (LobbyBehaviour.Instance == null)
        {
            return System.IntPtr.Zero;
        }
        return LobbyBehaviour.Instance.Pointer;
    }

    private void NaveDescer()
    {
        // Does nothing when the ship is closed or already at Nossa.
        if (!NaveAberta || _lugar == Lugar.Nossa)
        {
            return;
        }

        // While inside and not counting, the ship is left first, and this call stops there.
        if (_dentro >= 0 && !Contando())
        {
            SairDaNave(9f, 0.9f);
            return;
        }

        _dentro = -1;
        _lugar = Lugar.Nossa;
        FecharCartaoDaNave();
        _rotaDe = null;
        SomDaNave.Tocar("descer", 0.8f);
        if (_modoMenu)
        {
            // In menu mode the ship travels to the menu spot. Otherwise it goes to the local
            // player, or to the origin when there is none, at _alturaAntes. In both cases
            // NaveFechar runs when the trip ends.
            Viajar(LugarDoMenu, 2.4f, 1.2f, NaveFechar, 0);
            return;
        }

        Vector3 destino = PlayerControl.LocalPlayer != null ? PlayerControl.LocalPlayer.transform.position : Vector3.zero;
        Viajar(destino, _alturaAntes, 1.7f, NaveFechar, 0);
    }

    /// <summary>
    /// The root is destroyed before its references are cleared. The -99 and -1 values force the
    /// next update to rebuild the ship, sky and map state from scratch.
    /// </summary>
    private void Desmontar()
    {
        System.Array.Clear(_mapas, 0, _mapas.Length);
        if (_nave != null)
        {
            Destroy(_nave);
        }
        _nave = null;
        _ceuRaiz = null;
        _filaRaiz = null;
        _tripulantes.Clear();
        _alvos.Clear();
        _ceuDoLobby = null;
        _ceus.Clear();
        _motores.Clear();
        _riscosDaDobra.Clear();
        LimparCeu();
        SoltarCalor();
        _estacao = null;
        _mapaPerto = -99;
        _ceuDe = -99;
        _todosChegaram = false;
        _navesFeitas = -1;
        _salaFila = null;
        _foraOvni = _foraFila = _salaOvni = null;
        System.Array.Clear(_raizDoMapa, 0, _raizDoMapa.Length);
        _faiscas.Clear();
        _ultimaLista = null;
        _ovni = null;
        _raioDoOvni = null;
        _luzesDoOvni.Clear();
        _faseDoOvni = FaseDoOvni.EmCasa;
        _ovniOnde = CasaDoOvni;
        _titulos.Clear();
        _listaArrumada = null;
    }
}
