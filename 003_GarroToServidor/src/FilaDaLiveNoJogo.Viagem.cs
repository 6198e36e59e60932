/*
 * Builds and animates a full-screen trip cutscene in which a ship flies toward a map, and holds
 * the partial class's shared constants and small data holders. AbrirViagem builds a root far from
 * the real map with its own camera, layered sky pieces, the destination map's photo and the ship
 * template with two engines. PassoDaViagem is then called every frame with a readiness flag and
 * drives everything from the elapsed time. When the closing ramp completes it calls FecharViagem,
 * which destroys the root and empties the lists. All three share the _viagem* fields, so
 * AbrirViagem must run before the first PassoDaViagem.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarroTo.Servidor;

internal sealed partial class FilaDaLiveNoJogo : MonoBehaviour
{
    internal static readonly Vector2 LugarDoMenu = new(10f, -21f);
    internal static readonly Vector2 TamanhoDoMenu = new(12f, 7f);

    static readonly Color CorDono = new(0.98f, 0.78f, 0.15f, 1f);
    static readonly Color CorFila = new(0.2f, 0.55f, 0.75f, 1f);   //azul, p. público
    static readonly Color CorSorteada = new(0.55f, 0.33f, 0.9f, 1f);
    static readonly Color CorFixa = new(0.2f, 0.62f, 0.35f, 1f);
    static readonly Vector2 VoltaDoCeu = new(270f, 190f);

    /// <summary>
    /// Static, so the entries are shared by every instance of the class.
    /// </summary>
    static readonly Dictionary<string, FilaApi.Perdido> _rotas = new();
    static readonly Color Fundo = new(0.08f, 0.09f, 0.12f, 0.95f);            //corpo dos bastidores
    static readonly Color FundoClaro = new(0.15f, 0.16f, 0.21f, 1f);          //título/rodapé
    static readonly Color FundoOpaco = new(0.08f, 0.09f, 0.12f, 1f);          //as caixas das falas
    static readonly Color Branco = new(0.96f, 0.97f, 1f, 1f);
    static readonly Color Cinza = new(0.66f, 0.69f, 0.75f, 1f);
    static readonly Color Vermelho = new(0.9f, 0.16f, 0.2f, 1f);
    static readonly Color Ouro = new(0.98f, 0.78f, 0.15f, 1f);
    static readonly Color Verde = new(0.3f, 0.84f, 0.46f, 1f);
    static readonly Color Ciano = new(0.36f, 0.86f, 0.94f, 1f);
    static readonly Color BotaoForte = new(0.86f, 0.15f, 0.19f, 1f);
    static readonly Color BotaoNeutro = new(0.24f, 0.26f, 0.33f, 1f);

    static List<FilaApi.Live> _lives = new();
    static int _ordem = 200;

    static readonly string[] JanelasDoMenu =
    { "StatsPopup", "BelreRenBr_JanelaDaConta", "BelreRenBrContaPopup", "BelreRenChatImpJanela" };

    static readonly string[] FalasDoPerdido =
    { "Ei... esse sou EU!", "Eu ainda estou aqui fora...", "Me deixa entrar!", "Você ficou com a minha vida...", "Lembra de mim?", "Está tão frio aqui..." };
    static readonly string[] FalasDaPessoa =
    { "Sou... eu?!", "Como assim?!", "Eu me lembro disso...", "Isso não pode ser real.", "Fui eu que fiquei lá fora?", "Aguenta firme!" };

    static readonly Vector3 Teatro = new(0, 900, 0);

    /// <summary>
    /// One spot per map; MapasDaFila reads these by index, so the two arrays must keep the same
    /// order.
    /// </summary>
    static readonly Vector3[] Vagas =
    {
        new(1f, 34f, 0),
        new(27f, 27f, 0),
        new(50f, 18f, 0),
        new(50f, -8f, 0),
        new(26f, -2f, 0),
    };
    /// <summary>
    /// The m values are 0, 1, 2, 4 and 5; no entry has m = 3.
    /// </summary>
    static readonly (int m, string nome, Rect lugar, Vector3 vaga, string texto)[] MapasDaFila =
    {
        (0, "THE SKELD", new Rect(-28f, -19f, 47f, 27f), Vagas[0], "a nave da tripulação"),
        (1, "MIRA HQ", new Rect(-13f, -5f, 44f, 34f), Vagas[1], "a sede, acima da Terra"),
        (2, "POLUS", new Rect(-2f, -28f, 46f, 31f), Vagas[2], "o planeta gelado da base"),
        (4, "AIRSHIP", new Rect(-27f, -18f, 68f, 37f), Vagas[3], "do clã Toppat, de outro universo"),
        (5, "THE FUNGLE", new Rect(-28f, -18f, 58f, 37f), Vagas[4], "a ilha onde a nave caiu"),
    };

    static readonly Vector3 DentroDoOvni = new(-320, 320, 0);
    static readonly Vector3 DentroDaFila = new(320, 320, 0);
    static int _colunasDaFila = 8; //poltronas por fileira
    static int _fileirasDaFila = 5;

    /// <summary>
    /// Fora only takes the values 0 to 3, and two models share Fora = 1.
    /// </summary>
    static readonly ModeloDaFrota[] Modelos =
    {
        new(){ Casco = new Color(1, 1, 1), Fora = 0 },           //casco branco (o original)
        new(){ Casco = new Color(1, 0.8f, 0.74f), Fora = 1 },     //vermelho-claro
        new(){ Casco = new Color(0.74f, 0.88f, 1), Fora = 2 },    //ciano-claro
        new(){ Casco = new Color(0.82f, 1, 0.8f), Fora = 3 },     //verde-claro
        new(){ Casco = new Color(0.92f, 0.82f, 1), Fora = 1 },    //lilás
    };
    static readonly Vector3 LetreiroDaNave = new(0, 7.1f, 4);

    static readonly Vector3 LugarDaUi = new(0, -6000f, 0);

    static readonly Vector3 CasaDoOvni = new(0.5f, 14.6f, 0);
    static readonly Vector3 EstudioDaTela = new(9000f, 9000f, 0);
    static float _poseT = 1.35f;
    static Vector2 _ajusteDaCadeira = new(-0.03f, 0);
    static readonly Vector3 LugarDaViagem = new(8000f, 8000f, 0); //a viagem acontece longe do mapa de verdade

    private void CancelarEscolha()
    {
        // -1 marks that nothing is being chosen.
        _escolhendo = -1;
    }
    private void LimparCadeiras()
    {
        _dono.Cadeiras.Clear();
        // The editor is reopened only after the chair list has been emptied.
        AbrirEditor();
    }
    private void FecharEditor()
    {
        _editorAberto = false;
    }

    private void PorPontoDaRota((float X, float Y) p, Color cor)
    {
        // The point is a child of the ship at local z 17, drawn at 0.3 scale, and kept in
        // _pontosDaRota.
        var ponto = Peca(_nave.transform, ArteDaNave.Brilho(), new Vector3(p.X, p.Y, 17f), Vector3.one * 0.3f, cor);
        ponto.sortingOrder = 3;
        _pontosDaRota.Add(ponto);
    }

    private void AlternarJanela()
    {
        // A second call closes the window; opening is refused while NaveAberta is true.
        if (_janelaAberta)
        {
            _janelaAberta = false;
            return;
        }

        if (!NaveAberta)
            AbrirJanela();
    }

    private void AbrirViagem()
    {
        // _viagemFim = -1 means the trip has not started closing yet; PassoDaViagem checks this to
        // start the closing ramp only once.
        _viagemT = 0;
        _viagemFim = -1;
        _viagemTela = new GameObject("BelreRenFila_Viagem");
        _viagemTela.hideFlags = HideFlags.DontSave;
        _viagemTela.layer = CamadaDaTela;
        // The root survives scene loads, so the cutscene can keep playing while the destination
        // map loads.
        DontDestroyOnLoad(_viagemTela);
        _viagemTela.transform.position = LugarDaViagem;

        var cam = new GameObject("Camera") { layer = CamadaDaTela };
        cam.transform.SetParent(_viagemTela.transform, false);
        cam.transform.localPosition = new Vector3(0, 0, -60f);
        _camViagem = cam.AddComponent<Camera>();
        _camViagem.orthographic = true;
        _camViagem.orthographicSize = 13f;
        // Only objects on CamadaDaTela are drawn, so each piece below is moved onto that layer
        // explicitly.
        _camViagem.cullingMask = 1 << CamadaDaTela;
        _camViagem.clearFlags = CameraClearFlags.SolidColor;
        _camViagem.backgroundColor = new Color(0.008f, 0.01f, 0.025f);
        // Renders over every other camera.
        _camViagem.depth = 1000; //da frente: nada do resto aparece
        _camViagem.farClipPlane = 200f;

        //as estrelas que passam por baixo
        _estrelasViagem.Clear();
        _fogosViagem.Clear();
        // Each star gets a random position in the 52 x 28 band, a random size and a random alpha.
        // PassoDaViagem later reads the x scale back to set the star's speed.
        for (int i = 0; i < 150; i++)
        {
            var e = Peca(_viagemTela.transform, ArteDaNave.Brilho(),
                new Vector3(UnityEngine.Random.Range(-26f, 26f), UnityEngine.Random.Range(-14f, 14f), 40f),
                Vector3.one * UnityEngine.Random.Range(0.08f, 0.3f),
                new Color(1f, 1f, 1f, UnityEngine.Random.Range(0.4f, 1f)));
            e.gameObject.layer = CamadaDaTela;
            e.sortingOrder = -50;
            _estrelasViagem.Add(e.transform);
        }
        var mapa = MapaDaSala();
        // Only the background, the two cloud colours and the first orbiting entry are used here.
        var (fundo, nuvens, estrelas, orbitados) = TemaDoCeu(mapa);
        _camViagem.backgroundColor = fundo;

        //umas manchas grandes no céu, atrás das estrelas, para o céu não ficar liso
        _nuvensViagem.Clear();
        for (int i = 0; i < 5; i++)
        {
            // Clouds are spaced 11 units apart from x = -22 to 22. Even indices sit high and use
            // the cloud colour, odd ones sit low and use the star colour.
            var nuvem = Peca(_viagemTela.transform, ArteDoCeu.Nuvem(),
                new Vector3((i - 2) * 11f, (i % 2 == 0 ? 6f : -5f) + i, 46f),
                new Vector3(38f, 30f, 1f), i % 2 == 0 ? nuvens : estrelas);
            nuvem.transform.localRotation = Quaternion.Euler(0, 0, i * 71f);
            nuvem.gameObject.layer = CamadaDaTela;
            nuvem.sortingOrder = -60;
            _nuvensViagem.Add(nuvem.transform);
        }

        //um planeta de lado, com o tema do céu do mapa
        var (tipo, semente, cor, cor2, _, _, _) = orbitados[0];
        var pl = Peca(_viagemTela.transform, ArteDoCeu.Planeta(tipo, semente, cor, cor2), new Vector3(-17f, 7f, 45f), Vector3.one * 9f, Color.white);
        pl.gameObject.layer = CamadaDaTela;
        pl.sortingOrder = -55;
        // Added last on purpose: PassoDaViagem treats the final entry of _nuvensViagem as the
        // planet and scrolls it more slowly.
        _nuvensViagem.Add(pl.transform); //mesmo caminho do resto do céu: desce na rolagem

        // The glow uses the star colour of the sky theme at 0.7 alpha.
        _brilhoViagem = Peca(_viagemTela.transform, ArteDaNave.Brilho(), new Vector3(0, 12, 31), Vector3.one, new Color(estrelas.r, estrelas.g, estrelas.b, 0.7f));
        _brilhoViagem.gameObject.layer = CamadaDaTela;
        _brilhoViagem.sortingOrder = -45;

        // A 90 x 60 white sheet in front of the camera at sortingOrder 900 covers the whole view.
        // Its alpha is set every frame.
        _clarViagem = Peca(_viagemTela.transform, ArteDaNave.Branco(), new Vector3(0, 0, -50), new Vector3(90, 60, 1), new Color(0.85f, 0.95f, 1f, 1f));
        _clarViagem.gameObject.layer = CamadaDaTela;
        _clarViagem.sortingOrder = 900;

        //o mapa de destino: a foto dele, se existir, que cresce até tomar a tela
        var fotoDoMapa = MapaReal.FotoDe(mapa == 3 ? 0 : mapa);
        _mapaViagem = null;
        if (fotoDoMapa != null)
        {
            var pmapa = Peca(_viagemTela.transform, fotoDoMapa, new Vector3(0, 30, 30), Vector3.one, Color.white);
            pmapa.gameObject.layer = CamadaDaTela;
            pmapa.sortingOrder = -40;
            _mapaViagem = pmapa.transform;
            //o que se vê de fora do mapa: um planeta nos mapas que têm um, senão a própria foto escurecida
            _foraViagem = null;
            int daqui = mapa == 3 ? 0 : mapa;
            // Maps 1 and 2 show the sky theme's planet; map 5 shows a fixed planet with its own
            // two colours. Maps 0 and 4 show the same photo, darkened and tinted.
            if (daqui is 1 or 2 or 5 )
            {
                _foraViagem = Peca(_viagemTela.transform, mapa == 5 ? ArteDoCeu.Planeta(1, 51, new Color(0.05f, 0.45f, 0.55f), new Color(0.93f, 0.66f, 0.3f)) : ArteDoCeu.Planeta(tipo, semente, cor, cor2), new Vector3(0, 30, 29), Vector3.one, Color.white);
            }
            else
                _foraViagem = Peca(_viagemTela.transform, fotoDoMapa, new Vector3(0, 30, 29), Vector3.one, daqui == 0 ? new Color(0.2f, 0.26f, 0.28f, 0.86f) : new Color(0.4f, 0.1f, 0.11f, 0.84f));
            _foraViagem.gameObject.layer = CamadaDaTela;
            _foraViagem.sortingOrder = -39; //entre a foto (-40) e o resto
            _foraEhPlaneta = daqui is 1 or 2 or 5 ;
            // The name field stores the inverse of the photo's width so PassoDaViagem can size it.
            // For a photo 40 units wide the name is "0.025", and an amplitude of 3 gives a scale
            // of 0.075, so the photo is 3 world units wide.
            _mapaViagem.name = (1f / fotoDoMapa.bounds.size.x).ToString(System.Globalization.CultureInfo.InvariantCulture); //a escala dele p. caber inteiro
        }
        _moldeDaNave.SetActive(true);
        _naveViagem = _moldeDaNave.transform;
        // The ship template is reparented under the root, so destroying the root also destroys it.
        _naveViagem.SetParent(_viagemTela.transform, false);

        //os motores, um de cada lado
        foreach (float x in new float[] { -4.8f, 4.8f })
        {
            var bico = new GameObject("Motor") { layer = CamadaDaTela }.transform;
            bico.SetParent(_naveViagem, false);
            bico.localPosition = new Vector3(x, -3.45f, 0.7f);
            var fogo = Peca(bico, ArteDaNave.De("fogo"), new Vector3(0, -1.35f, 0), new Vector3(1.2f, 1f, 1f), Color.white);
            fogo.transform.localRotation = Quaternion.Euler(0, 0, 90);
            fogo.gameObject.layer = CamadaDaTela;
            fogo.sortingOrder = -10;
            // The nozzle is stored, not the flame, so scaling the nozzle stretches its flame
            // child.
            _fogosViagem.Add(bico);
        }

        SomDaNave.Tocar("subir", 0.8f); 
        Log.LogInfo("[fila] viagem: a nave parte para o mapa " + mapa);
    }

    void PassoDaViagem(bool pronto)
    {
        // Uses unscaled time so the animation runs even if timeScale changes. The step is capped
        // at 0.05 s so a long load hitch cannot make pieces jump.
        float dt = Mathf.Min(0.05f, Time.unscaledDeltaTime);
        _viagemT += dt;

        //encerra quando o novo mapa está pronto ou depois de muita espera
        if (_viagemFim < 0 && (pronto || _viagemT > 25f))
        {
            _viagemFim = _viagemT;
            SomDaNave.Tocar("viagem", 0.8f);
        }
        // fecho goes from 0 to 1 over the 0.5 s after the end is set. Example: ready at T = 4.0
        // gives fecho 0.5 at T = 4.25 and 1 at T = 4.5, when the trip closes.
        float fecho = _viagemFim < 0 ? 0f : Mathf.Clamp01((_viagemT - _viagemFim) / 0.5f);
        if (fecho >= 1f) { FecharViagem(); return; }

        //o branco da frente: abre brilhando, apaga, e volta branco no fecho
        if (_clarViagem != null)
            _clarViagem.color = new Color(0.85f, 0.95f, 1f, Mathf.Max(Mathf.Pow(Mathf.Clamp01(1f - _viagemT / 0.9f), 2f), Mathf.Pow(fecho, 3f)));
        //as sacudidas da câmera: as da saída e as do fecho
        float chacoalha = 0.05f + 0.25f * Mathf.Clamp01(1f - _viagemT / 1.5f) + 0.35f * fecho;
        _camViagem.transform.localPosition = new Vector3(Mathf.Sin(_viagemT * 67f) * chacoalha, Mathf.Sin(_viagemT * 79f) * chacoalha, -60f);
        // The view starts zoomed in (size 9) and widens to 13 over 2.2 s.
        _camViagem.orthographicSize = Mathf.Lerp(9f, 13f, Suave(Mathf.Clamp01(_viagemT / 2.2f)));

        //o céu descendo; o planeta (o último) mais devagar
        for (int i = 0; i < _nuvensViagem.Count; i++)
            if (_nuvensViagem[i] != null)
                _nuvensViagem[i].localPosition += new Vector3(0, -dt * (i == _nuvensViagem.Count - 1 ? 0.7f : 1.5f), 0);

        //as estrelas caindo de cima p. baixo
        foreach (var t in _estrelasViagem)
        {
            var l = t.localPosition;
            // The speed comes from the x scale because the y scale is stretched below. A star of
            // size 0.08 falls at about 30.8 units/s, one of size 0.3 at 66. Stars leaving the
            // bottom wrap to the top at a new random x.
            float s = Math.Abs(t.localScale.x);
            l.y -= dt * (18f + 160f * s);
            if (l.y < -14.5f) { l.y = 14.5f; l.x = UnityEngine.Random.Range(-26f, 26f); }
            t.localPosition = l;
            t.localScale = new Vector3(s, s * 7f, 1f); //esticadas pela velocidade
        }

        //a nave encolhendo e o mapa crescendo até virar a tela toda
        float chamada = 1f - Mathf.Exp(-_viagemT * 0.45f);
        if (_naveViagem != null)
        {
            // Over time the ship shrinks from full size toward half size. During the close it
            // drops to a tenth of that and rises 11 units out of view.
            float s = Mathf.Lerp(1f, 0.5f, chamada) * (1f - 0.9f * Suave(fecho));
            _naveViagem.localScale = new Vector3(s, s, 1f);
            _naveViagem.localPosition = new Vector3(Mathf.Sin(_viagemT * 1.3f) * 0.5f, Mathf.Lerp(-3f, -6.5f, chamada) + Suave(fecho) * 11f + Mathf.Sin(_viagemT * 2.1f) * 0.15f, 0);
            _naveViagem.localRotation = Quaternion.Euler(0, 0, Mathf.Sin(_viagemT * 1.3f + 1f) * 3f);
        }
        if (_mapaViagem != null)
        {
            // ampl is the photo's width in world units. It grows from 3 toward 24 and reaches up
            // to 3.5 times that during the close, filling the screen.
            float ampl = Mathf.Lerp(3f, 24f, chamada) * (1f + Suave(fecho) * 2.5f);
            float escala = ampl * float.Parse(_mapaViagem.name, System.Globalization.CultureInfo.InvariantCulture);
            _mapaViagem.localScale = new Vector3(escala, escala, 1f);
            // Multiplying by (1 - fecho) slides the photo to the centre (y = 0) by the end of the
            // close.
            _mapaViagem.localPosition = new Vector3(0, Mathf.Lerp(12f, 4.5f, chamada) * (1f - fecho), 30f);
            if (_foraViagem != null) //o de fora acompanha a foto e some antes do encerro
            {
                _foraViagem.transform.localPosition = _mapaViagem.localPosition + new Vector3(0, 0, -0.5f);
                _foraViagem.transform.localScale = _foraEhPlaneta ? Vector3.one * (ampl * 0.8f) : _mapaViagem.localScale;
                {
                    var c = _foraViagem.color;
                    // The outside view is fully faded once fecho reaches 1/2.2, about 0.45. For
                    // planet maps the photo stays hidden until the close, then fades in over the
                    // same range. The darkened copy sits in front of the photo (order -39 over
                    // -40), so fading it reveals the photo.
                    c.a = (_foraEhPlaneta ? 1f : 0.86f) * (1f - Mathf.Clamp01(fecho * 2.2f));
                    _foraViagem.color = c;
                    _mapaViagem.GetComponent<SpriteRenderer>().color = new Color(1, 1, 1, _foraEhPlaneta ? Mathf.Clamp01(fecho * 2.2f) : 1);
                }
            }
            if (_brilhoViagem != null) //o brilho atrás do mapa, crescendo junto
            {
                _brilhoViagem.transform.localPosition = _mapaViagem.localPosition + new Vector3(0, 0, 1);
                // The glow sits just behind the photo (z + 1), is wider than tall, and pulses by
                // 4%.
                _brilhoViagem.transform.localScale = new Vector3(ampl * 1.7f, ampl * 1.3f, 1f) * (1f + 0.04f * Mathf.Sin(_viagemT * 2f));
            }
        }
        for (int i = 0; i < _fogosViagem.Count; i++)
            if (_fogosViagem[i] != null)
                _fogosViagem[i].localScale = new Vector3(1f, 1.5f + 0.25f * Mathf.Sin(_viagemT * 29f + i * 2f), 1f); //o fogo nos bicos, piscando
    }

    void FecharViagem()
    {
        // Destroying the root also removes the camera, the sky pieces and the reparented ship
        // template. That is why the template reference and _moldeDe are reset alongside it.
        if (_viagemTela != null) Destroy(_viagemTela);
        _viagemTela = null;
        _moldeDaNave = null;
        _moldeDe = IntPtr.Zero;
        // These lists hold transforms of the destroyed root, so they are cleared to avoid stale
        // references.
        _estrelasViagem.Clear();
        _fogosViagem.Clear();
        _nuvensViagem.Clear();
        _brilhoViagem = _clarViagem = null;
        Log.LogInfo("[fila] viagem: fim");
    }

    private sealed class CadeiraNoEditor
    {
        public string Id;
        public string Nome;
        public string Tipo = "normal";
    }

    private sealed class Astro
    {
        public SpriteRenderer Sr;
        public Vector3 Base;
        public float Paralaxe, Giro, Alfa;
        public bool Saindo;
    }

    private sealed class PerdidoNaTela
    {
        public FilaApi.Perdido P;
        public Transform Raiz, Boneco;
        public TextMeshPro Nome;
        public AlvoDoClique Alvo;
        public float ProxOrdem, ProxVer;
        public SpriteRenderer Anel, Halo;
    }

    private sealed class Tela
    {
        public GameObject Raiz;
        public string Assinatura;
        public int Cena;
    }

    private sealed class Encontro
    {
        public Transform Raiz, FalaDele, FalaDela;
        public SpriteRenderer HaloDele, HaloDela;
        public readonly List<SpriteRenderer> Fio = new();
        public string TextoDele, TextoDela;
        public long Batida = -1;
    }

    private sealed class Lembranca
    {
        public string Perdido;
        public int Mapa;
        public int DuracaoMs, PassoMs;
        public int Chamou, Corpo, Ejetado;
        public int Quadros;
        public short[] Pos;
        public readonly List<FilaApi.Perdido> Gente = new();
        public readonly List<bool> MortoAntes = new();
        public readonly List<(int quando, int morto, int assassino)> Mortes = new();
        public readonly List<(int de, int em)> Votos = new();
        public readonly List<string> Falas = new();
    }

    private sealed class Ator
    {
        public Transform Raiz;
        public CosmeticsLayer Roupa;
        public PlayerAnimations Anim;
        public GameObject Corpo;
        public bool Andando, Vestido;
        public bool Esquerda; //a última direção andada
        public Vector2 Antes;
        public float ParouEm;
    }

    private sealed class Capsula
    {
        public Transform Raiz, Corpo;
        public SpriteRenderer Sr, Feixe, Anel;
        public PlayerControl Quem;
        public float T, Espera;
        public bool Pousou;
        /// <summary>
        /// Each entry pairs a renderer with a float recorded when it was added.
        /// </summary>
        public readonly List<(SpriteRenderer sr, float nasceu)> Rastro = new();
        public Vector3 DeOnde;
        public TextMeshPro Nome;
    }

    private sealed class Tripulante
    {
        public FilaApi.Linha L;
        public Transform Raiz;
        public Vector3 Alvo, AlvoParado;
        public Vector3 LugarNoOvni;
        public int OrdemNoOvni;
        public bool NoOvni, Pegar, Subindo, Feito;
        public float SobeT;
        public Vector3 SobeDe;
        public string Roupa, Etiqueta;
        public bool Saindo;
        public bool Parado;
        public AlvoDoClique Clique;
        public float Nasceu;
        public float Tam = -1;
    }

    private sealed class AlvoDoClique
    {
        public Transform T;
        public Vector2 Tam;
        public Vector2 Desvio;
        public Action Acao;
        public int Prioridade;
        public bool Cresce;
        public bool Tela;
        public float Realce;
        public Vector3 Escala;
    }

    private sealed class ModeloDaFrota
    {
        public Color Casco;
        public int Fora;
    }
}
