/*
 * Draws, on the create-game screen, the host's live-queue panel and the seat editor that opens in
 * its place. It also starts showing a departed player's route on the map and loads that route's
 * heat map in the background. Edits go into `_cadeiras`, a local copy of `_dono.Cadeiras`, and
 * reach the server only through SalvarCadeiras. A successful save replaces `_dono` with the
 * server's reply. Each panel is rebuilt only when its signature string changes, so every value
 * that affects the drawing is part of that string. PassoDoCalor runs per frame and fades the heat
 * sprite and route dots in or out for whichever id is selected.
 */
namespace GarroTo.Servidor;

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using HarmonyLib;
using BepInEx.Unity.IL2CPP.Utils;
using UnityEngine;
using UnityEngine.ResourceManagement.AsyncOperations;
using InnerNet;
using PowerTools;
using System.Net.Http;
using System.Text.Json;
using TMPro;

        internal sealed partial class FilaDaLiveNoJogo : MonoBehaviour
        {
            // ------------------------------------------------ o EDITOR das cadeiras
            // Vive na tela de CRIAR JOGO: um quadro parado no meio da tela, com
            // toques em quadradinhos.
            // A lista aqui é só uma CÓPIA do que tem no servidor; o que importa mesmo é
            // o botão SALVAR (que leva ao servidor). "_avisoDoEditor" é recado (não deu
            // para salvar etc.).
            private List<CadeiraNoEditor>? _cadeiras;
            /// <summary>
            /// Friend pairs, with the id as Key and the display name as Value. PedirAmigos caps the
            /// list at 24 and the picker shows only the first 16. It stays null until the first
            /// successful response, and while null the picker shows the loading text.
            /// </summary>
            private List<KeyValuePair<string, string>>? _amigos;
            /// <summary>
            /// `_editorAberto` makes DesenharCriarSala draw the editor instead of the summary
            /// panel. `_pedAmigos` blocks a second friends request while one is still pending.
            /// </summary>
            private bool _editorAberto, _pedAmigos;
            /// <summary>
            /// The notice is part of the editor's signature, so setting it after a failed save
            /// forces a redraw that shows it.
            /// </summary>
            private string? _avisoDoEditor;

            // --------------------------------------------------------- a ROTA no mapa
            // A rota de quem saiu e, junto, o calor por onde a pessoa passou.

            private string? _rotaDe;
            /// <summary>
            /// The id whose heat was last requested. It is not cleared when the request fails, so
            /// the same id is not asked for again until another id is selected.
            /// </summary>
            private string? _calorDe;
            /// <summary>
            /// The id whose heat finished without fault. PassoDoCalor fades in only when the
            /// selected id matches it.
            /// </summary>
            private string? _calorFeito;
            /// <summary>
            /// The single pending heat request. A new one is started only while this is null.
            /// </summary>
            private Task<RotaDoPerdido.Calor>? _calorVindo;
            private SpriteRenderer? _calor;
            /// <summary>
            /// Heat opacity from 0 to 1, moved at 1.6 per second, so a full fade takes 0.625 s.
            /// </summary>
            private float _calorA;
            private Transform? _estacao;

            private Color _fundoDe, _fundoPara;
            private float _proxRisco;

            // --------------------------------------- o REGISTRO DOS QUE SAÍRAM
            private const int MaxPerdidosNaTela = 60;

            private string? _perdidoVisto;
            private bool _ceuEraPartida;
            private Transform _raizDosPerdidos;
            private float _proxPerdido;

            private bool _toqueDoLobby;

            private static AsyncOperationHandle<GameObject> _naveDaEjecao;
            private static bool _pediuEjecao;
            private static bool _semEjecao;
            private static ExileController? _cenaDaEjecao;
            private static float _pediuEjecaoEm;
            private static FilaApi.Eu? _eu;
            private static FilaApi.Lista? _lista;
            private static FilaApi.Lista? _dono;
            private static bool? _souDono;
            private float _proxEu, _proxLives, _proxDono, _proxLista, _proxVez;
            private float _olhar;
            private bool _pedEu, _pedLives, _pedDono, _pedLista, _pedVez, _pedAcao;
            private string? _aviso;
            private float _avisoAte;
            private string? _mudanca;
            private float _mudancaAte;
            private string? _codigoPendente;
            private float _codigoAte;
            private int _salaDaLive;
            private int _tentativasDeEntrar;
            private bool _janelaAberta;
            private bool _avisouErro;
            private bool _explicandoJanelinha;
            private static TMP_FontAsset? _fonte;
            private static TMP_FontAsset? _fonteDoJogo;
            private static PassiveButton? _modeloDoBotao;
            private PassiveButton? _botaoDoCodigo;
            private UnityEngine.UI.Button.ButtonClickedEvent? _cliqueOriginalDoCodigo;
            private MainMenuManager? _menu;
            private float _confirmarAte;
            private bool _confirmarAberta;
            private bool _dedoNaTela;
            private Vector2 _ultimaTela;
            private int _diagToques;
            private Vector2 _inicioDoToque;
            private bool _temInicio;

            private const string ChaveDaJanelinha = "BelreRenFila_JanelinhaExplicada";
            private float _olharLarguraEm;
            private const float PrazoDaVezSeg = 120f;
            private static Sprite? _molduraDoJogo;
            private bool _avisouBoneco;
            private string? _meuPerdidoPerto;
            private ExileController? _exilio;
            private bool _seraPerdido;
            private bool _exilioPronto;
            private float _exilioT;
            private float _proxPerguntaDoExilio;
            private float _perdendoT;
            private int _perguntasDoExilio;
            private string? _quemSai;
            private int _corDeQuemSai;
            private Vector3 _exilioDe, _exilioEscala, _exilioAntes, _exilioVel;
            private float _exilioAng, _exilioAngVel, _exilioAngAntes;
            private bool _exilioMediu;
            private Transform? _exilioExtra;
            private SpriteRenderer? _exilioRastro;
            private SpriteRenderer? _exilioEstrela;
            private TextMeshPro? _exilioTexto;
            private Cena _cena;
            private Lembranca _lem;
            private Transform? _palco, _placaDaReuniao, _ejetadoVoando, _barraDaLembranca, _moldura;
            private MapaReal _mapaDoTeatro;
            private SpriteRenderer? _visao, _faixaCima, _faixaBaixo, _flashDaMorte;
            private TextMeshPro? _textoDaEjecao;
            private float _cenaT, _veuDaLembranca;
            private int _mapaDaCena, _votosMostrados, _mortesTocadas;
            private bool _cenaParada;
            private string? _barraFeitaDaCena;
            private GameObject? _inativo;
            private MeetingCalledAnimation? _avisoDoJogo;
            private bool _avisoLigado;
            private TextMeshPro? _tituloDaReuniao, _tempoDaReuniao;
            private int _falasMostradas;
            private ExileController? _exilioDaLembranca;
            private const float LarguraDoBotaoDoMenu = 3.55f;
            private GameObject? _invMeio, _lojaMeio, _botaoLive;
            private nint _menuDosBotoes;
            private bool _painelLive;
            private float _encerrarAte;
            private static bool _contouALetra;
            private int _salaDasChegadas;
            private float _proxChegadas, _chegadasDesde;
            private GameObject? _fora;
            private nint _foraDoLobby;
            private SpriteRenderer? _foraSr, _foraVelho;
            private float _foraT;
            private Color _corDe, _corPara;
            private Transform? _raizDoMenu;
            private FilaApi.Lista? _universo;
            private bool _pedUniverso, _leuUniverso;
            private float _menuDesde, _proxUniverso, _proxNoMenu, _proxParticulas;
            private PlayerParticles? _particulas;
            private float _proxMenos;
            private const float LobbyZ = 10f;
            private Lugar _lugar;
            private GameObject? _nave;
            private Transform? _ceuRaiz;
            private nint _naveDoLobby;
            private bool _interesseNaFila;
            private float _proxLista2;
            private FilaApi.Lista? _listaArrumada;
            private Camera? _cam;
            private FollowerCamera? _segue;
            private Transform? _ui, _barra, _cartaoNave, _filaRaiz, _rotuloDaNossa;
            private float _faseDaNave, _proxNave;
            private bool _avisouNave, _segueAntes;
            private Color _fundoAntes;
            private Vector3 _deP, _paraP;
            private float _deH, _paraH;
            private int _curva;
            private Action? _chegou;
            private bool _partindo;
            private MeshRenderer? _ceuDoLobby;
            private const float LarguraDoMapa = 14f;
            private string? _escolhido, _movendo, _barraFeita, _cartaoFeito;
            private float _confirmarTirarAte;
            private bool _todosChegaram;
            private AlvoDoClique _sobre;
            private bool _apertado, _arrastou, _naTela;
            private Vector2 _apertouEm, _ultimoPonto;
            private float _pinca;
            private Transform? _gsm;
            private Vector3 _gsmAntes;
            private GameObject? _sombra, _paneEscondido;
            private bool _hudEscondido;
            private float _proxCantos, _proxBonecos;
            private const float EscalaDaNave = 2.6f;
            private const float EscalaDoBoneco = 0.46f;
            private const float EscOvni = 0.48f;
            private const float EscFila = 0.4f;
            private const float PassoX = 1.3f;
            private const float PassoY = 1.42f;
            private const float MeioDoChao = 2.08f;
            private bool _embarqueCheio;
            private Transform? _foraOvni, _foraFila, _salaOvni, _salaFila;
            private float _proxOlhar;
            private const float TempoDaViagem = 6.4f;
            private const float Disparo = 1.1f;
            private const float Clarao = 3.6f;
            private float _clarao;
            private int _quartoDoCeu, _faseDaViagem;
            private Vector2 _tremor, _tremorPosto;
            private SpriteRenderer? _veu;
            private const float AlturaDeDentro = 7.4f;
            private const int MaxTripulantes = 120;
            private FilaApi.Lista? _ultimaLista;
            private float _proxReler;
            private const float LarguraDoCracha = 3.3f;
            private float _cartaoNasceu;
            private bool _modoMenu, _filaFechada;
            private GameObject? _camerasDoMenu;
            private PlayerParticles? _flutuantes;
            private Camera? _uiDoMenu;
            private Transform? _uiRaizDoMenu;
            private static Transform? _moldeDoLobby;
            private Transform? _ovni;
            private SpriteRenderer? _raioDoOvni;
            private FaseDoOvni _faseDoOvni;
            private float _ovniT, _ovniSacode, _jogandoAte, _naoUsado;
            private SpriteRenderer? _tetoDoOvni, _brilhoDoOvni;
            private float _proxFaisca;
            private Vector3 _ovniAntes, _ovniDe, _ovniPara;
            private float _proxPreparo;
            private bool _regiaoPronta, _splashFeito;
            private AsyncOperationHandle<GameObject> _mapaVindo;
            private const int CamadaDaTela = 30;
            private GameObject? _telaOvni;
            private Transform? _ovniDaTela, _euNaTela;
            private Camera? _camDaTela;
            private SpriteRenderer? _raioDaTela, _escuroDaTela;
            private TextMeshPro? _textoDaTela;
            private float _telaT;
            private Assento _assento;
            private float _assentoT, _querSair;
            private Vector2 _antesDeSentar, _assentoDe;
            private SpriteRenderer? _contornoDaCadeira;
            private float _proxContorno, _proxOutros;
            private GameObject? _viagemTela, _moldeDaNave;
            private Camera? _camViagem;
            private Transform? _naveViagem, _mapaViagem;
            private float _viagemT;
            private SpriteRenderer? _brilhoViagem, _clarViagem, _foraViagem;
            private bool _foraEhPlaneta;
            private int _salaDaViagem;
            private nint _moldeDe;
            private bool _eraSalaDaFila;

            /// <summary>
            /// Declares the Windows FlashWindowEx function, with its settings struct passed by
            /// reference.
            /// </summary>
            [DllImport("user32.dll", EntryPoint = "FlashWindowEx")]
            private static extern bool FlashWindowEx(ref InfoDoPiscar info);

            /// <summary>
            /// Returns the create-game options only while their GameObject is active in the
            /// hierarchy. Otherwise it returns null, so callers can hide their panels when that
            /// screen is closed.
            /// </summary>
            private static CreateGameOptions? TelaDeCriar()
            {
                var tela = GameObject.FindObjectOfType<CreateGameOptions>();
                return tela != null && tela.gameObject.activeInHierarchy ? tela : null;
            }

            /// <summary>
            /// Builds the top-right summary panel: a toggle for the queue, a CADEIRAS button and a
            /// sentence describing the seats. It is shown only to the owner, only once `_dono` is
            /// loaded and only on the create-game screen.
            /// </summary>
            private void DesenharCriarSala(Transform menu)
            {
                // Nem o dono nem a tela de criar jogo: o quadro some.
                if (((!(_souDono ?? false)) || _dono == null) || TelaDeCriar() == null)
                {
                    // Both panels are hidden and the editor flag is cleared, so the next visit to
                    // the screen starts on the summary rather than the editor.
                    Sumir(_criar);
                    Sumir(_editor);
                    _editorAberto = false;
                    return;
                }
                // O EDITOR da sala abre no lugar do quadro (um painel só por vez).
                if (_editorAberto)
                {
                    // Only one panel shows at a time, so the summary is hidden before the editor
                    // draws.
                    Sumir(_criar);
                    DesenharEditor(menu);
                    return;
                }
                Sumir(_editor);
                // A FRASE do que tem na sala: as cadeiras que a pessoa ESCOLHEU.
                string sala = _dono.Normais + " da fila + " + _dono.Sorteadas + " sorteadas" + (_dono.Fixas > 0 ? " + " + _dono.Fixas + " fixas" : "") + " + a sua";
                // The signature combines the open flag, the seat sentence and whether the
                // confirmation window is still running. For example, Normais 10, Sorteadas 4 and
                // Fixas 0 give "10 da fila + 4 sorteadas + a sua". When `_confirmarAte` passes,
                // the last part flips to False and the button label goes back from "TOQUE DE
                // NOVO". When Refazer returns false, drawing and anchoring are skipped.
                if (!Refazer(_criar, menu, "BelreRenFila_Criar", _dono.Aberta + "|" + sala + "|" + (Time.unscaledTime < _confirmarAte))) return;
                Transform R = _criar.Raiz.transform;
                // Drawing uses order 300 for this panel. The finally block restores 200 even if a
                // draw call throws, so later panels are not left on the raised order.
                _ordem = 300;
                try
                {
                    Moldura(R, new Vector3(0f, 0.62f, 0.02f), new Vector2(2.6f, 1.5f));
                    // When the queue is open, a tap goes to ConfirmarMinhaFila(false), and during
                    // the confirmation window the label reads "TOQUE DE NOVO". When it is closed,
                    // a tap calls AbrirMinhaFila(true).
                    Botao(R, _dono.Aberta ? (Time.unscaledTime < _confirmarAte ? "TOQUE DE NOVO" : "FILA DA LIVE: LIGADA") : "FILA DA LIVE: DESLIGADA", new Vector3(0f, 0.95f, -0.01f), new Vector2(2.3999999f, 0.42f), _dono.Aberta ? BotaoForte : BotaoNeutro,
                        () => { if (_dono.Aberta) ConfirmarMinhaFila(false); else AbrirMinhaFila(true); }, 1.5f);
                    Botao(R, "CADEIRAS", new Vector3(0f, 0.45f, -0.01f), new Vector2(2.3999999f, 0.36f), BotaoNeutro, AbrirEditor, 1.5f);
                    Texto(R, new Vector3(0f, 0.13f, 0f), sala, 1.2f, Cinza, TextAlignmentOptions.Center, new Vector2(2.3999999f, 0.24f), false, false);
                }
                finally { _ordem = 200; }
                Ancorar(_criar.Raiz, AspectPosition.EdgeAlignments.RightTop, new Vector3(1.55f, 0.2f, -60f));
            }

            // Abre/recarrega o editor das cadeiras (a partir do que está no servidor).
            private void AbrirEditor()
            {
                // Makes new editor objects holding each server seat's type, id and name. Editing
                // them therefore leaves the objects in `_dono.Cadeiras` untouched until a save
                // replaces `_dono`.
                _cadeiras = new List<CadeiraNoEditor>();
                foreach (var c in _dono!.Cadeiras)
                    _cadeiras.Add(new CadeiraNoEditor { Tipo = c.Tipo, Id = c.Id, Nome = c.Nome });
                // With no seats from the server, a default layout is built: one owner seat, ten
                // seats with the class's default type and four drawn seats. That is 15 in total,
                // which the grid lays out as three rows of five.
                if (_cadeiras.Count == 0)
                {
                    _cadeiras.Add(new CadeiraNoEditor { Tipo = "dono" });
                    for (int e = 0; e < 10; e++) _cadeiras.Add(new CadeiraNoEditor());
                    for (int s = 0; s < 4; s++) _cadeiras.Add(new CadeiraNoEditor { Tipo = "sorteada" });
                }
                // -1 means the friend picker is closed.
                _escolhendo = -1;
                _avisoDoEditor = null;
                _editorAberto = true;
                // Friends are requested every time the editor opens. The pending flag keeps
                // repeated opens from stacking requests.
                PedirAmigos();
            }

            // Busca a lista de amigos (no máximo 24) para as cadeiras fixas.
            private void PedirAmigos()
            {
                if (_pedAmigos) return;
                _pedAmigos = true;
                AmigosApi.Amigos(null, r =>
                {
                    _pedAmigos = false;
                    // On any code other than 200 the previous list is kept, which is null if
                    // nothing has loaded yet.
                    if (r.Codigo != 200) return;
                    _amigos = new List<KeyValuePair<string, string>>();
                    // Keeps id and name from each person and stops adding once 24 are stored.
                    foreach (var pessoa in AmigosApi.LerLista(r.Corpo, "amigos").Pessoas)
                        if (_amigos.Count < 24) _amigos.Add(new KeyValuePair<string, string>(pessoa.Id, pessoa.Nome));
                    // `_olhar` is reset to zero after each response here, and after each save
                    // response in SalvarCadeiras.
                    _olhar = 0f;
                });
            }

            /// <summary>
            /// Draws the centered seat editor. Without a seat list there is nothing to edit, so the
            /// editor flag is cleared instead.
            /// </summary>
            private void DesenharEditor(Transform pai)
            {
                if (_cadeiras == null)
                {
                    _editorAberto = false;
                    return;
                }
                // The signature is made of each seat's type plus id, the picker index, the notice
                // and the friend count, which is -1 while the list is null. For example, owner,
                // normal and drawn seats with no ids, no picker and no friends give
                // "dono,normal,sorteada|-1||-1". Any seat change, picker change, notice or friends
                // arrival alters it and triggers a rebuild.
                string assinatura = string.Join(",", _cadeiras.ConvertAll(c => c.Tipo + c.Id)) + "|" + _escolhendo + "|" + _avisoDoEditor + "|" + (_amigos?.Count ?? -1);
                if (!Refazer(_editor, pai, "BelreRenFila_Editor", assinatura)) return;
                _ordem = 300;
                try { DesenharEditorDentro(); }
                finally { _ordem = 200; }
                Ancorar(_editor.Raiz, AspectPosition.EdgeAlignments.Center, new Vector3(0f, 0f, -70f));
            }

            private void DesenharEditorDentro()
            {
                Transform R = _editor.Raiz.transform;
                Moldura(R, new Vector3(0f, 0f, 0.03f), new Vector2(7.6f, 5f));
                Texto(R, new Vector3(0f, 2.16f, 0f), "AS CADEIRAS DA SALA DA FILA", 3f, Branco, TextAlignmentOptions.Center, new Vector2(6.3999996f, 0.45f), true, true);
                Texto(R, new Vector3(0f, 1.88f, 0f), "Toque numa cadeira: FILA → SORTEADA → FIXA (um amigo) → FILA", 1.3f, Cinza, TextAlignmentOptions.Center, new Vector2(7f, 0.28f), false, false);
                // Escolhendo o amigo de uma cadeira fixa.
                if (_escolhendo >= 0)
                {
                    // The seat number shown is one-based, matching the numbers in the grid.
                    Texto(R, new Vector3(0f, 1.5f, 0f), "Quem fica sempre na cadeira " + (_escolhendo + 1) + "?", 1.6f, CorFixa, TextAlignmentOptions.Center, new Vector2(6.6f, 0.3f), true, false);
                    if (_amigos == null)
                        Texto(R, Vector3.zero, "Carregando os amigos...", 1.5f, Cinza, TextAlignmentOptions.Center, new Vector2(6.6f, 0.4f), false, false);
                    else if (_amigos.Count == 0)
                        Texto(R, Vector3.zero, "Sem amigos na lista do BELREREN BR ainda. Adicione pelo painel de AMIZADES.", 1.4f, Cinza, TextAlignmentOptions.Center, new Vector2(6.6f, 0.6f), false, false);
                    else
                    {
                        // Friends are laid out four per row, for at most four rows. For h=5 the
                        // column is 1 and the row is 1, giving x = -2.85 + 1.9 = -0.95 and y = 1 -
                        // 0.5 = 0.5.
                        for (int h = 0; h < _amigos.Count && h < 16; h++)
                        {
                            KeyValuePair<string, string> amigo = _amigos[h];
                            int coluna = h % 4;
                            int linha = h / 4;
                            // The seat index is copied into a local so each button's lambda writes
                            // to the seat being chosen, even after `_escolhendo` is reset.
                            int qual = _escolhendo;
                            Botao(R, amigo.Value, new Vector3(-2.85f + coluna * 1.9f, 1f - linha * 0.5f, -0.01f), new Vector2(1.75f, 0.42f), CorFixa, () =>
                            {
                                // Picking a friend turns the seat fixed, stores that friend's id
                                // and name, and closes the picker. The new signature then redraws
                                // the grid.
                                _cadeiras![qual].Tipo = "fixa";
                                _cadeiras[qual].Id = amigo.Key;
                                _cadeiras[qual].Nome = amigo.Value;
                                _escolhendo = -1;
                            }, 1.5f);
                        }
                    }
                    // Going back only closes the picker. The seat keeps the drawn type
                    // TrocarCadeira left on it.
                    Botao(R, "VOLTAR", new Vector3(0f, -2.15f, -0.01f), new Vector2(1.8f, 0.42f), BotaoNeutro, () => { _escolhendo = -1; }, 1.5f);
                    return;
                }
                // A grade das cadeiras, cinco por linha.
                for (int k = 0; k < _cadeiras!.Count; k++)
                {
                    CadeiraNoEditor m = _cadeiras[k];
                    // Five seats per row, 1.47 apart, and one unit lower per row through integer
                    // division. For k=7 the column is 2 and the row is 1, giving x of about -0.01
                    // and y = 0.08.
                    Vector3 p = new Vector3(-2.9499998f + (k % 5) * 1.47f, 1.08f - (k / 5), -0.01f);
                    // Any type other than owner, drawn or fixed is labeled as a queue seat. A
                    // fixed seat without a name falls back to "FIXA".
                    string rotulo = m.Tipo switch { "dono" => "VOCÊ", "sorteada" => "★ SORTEADA", "fixa" => m.Nome ?? "FIXA", _ => "FILA" };
                    Color corDoTipo = m.Tipo switch { "dono" => CorDono, "sorteada" => CorSorteada, "fixa" => CorFixa, _ => CorFila };
                    Color corDoRotulo = m.Tipo switch { "dono" => CorDono, "sorteada" => new Color(0.8f, 0.68f, 1f, 1f), "fixa" => new Color(0.45f, 0.9f, 0.55f, 1f), _ => Branco };
                    int qual = k;
                    // The owner seat is drawn as a plain plate with no click action, so
                    // TrocarCadeira is never called for it and its type cannot cycle.
                    if (m.Tipo == "dono")
                        Placa(R, "Dono", p, new Vector2(1.37f, 0.9f), FundoClaro);
                    else
                        Botao(R, "", p, new Vector2(1.37f, 0.9f), FundoClaro, () => TrocarCadeira(qual), 1.5f);
                    Placa(R, "Tipo", p + new Vector3(0f, -0.4f, -0.005f), new Vector2(1.37f, 0.1f), corDoTipo);
                    var boneco = new FilaApi.Linha { Nome = m.Nome ?? "" };
                    // The figure's color index is picked per seat type, and a fixed seat gets -1.
                    boneco.Cor = m.Tipo switch { "sorteada" => 5, "fixa" => -1, _ => 15 };
                    Boneco(R, p + new Vector3(0f, 0.12f, -0.02f), boneco, 0.2f, m.Tipo == "dono");
                    // Shows the seat's one-based number in its top-left corner.
                    Texto(R, p + new Vector3(-0.53f, 0.32f, -0.03f), (k + 1).ToString(), 1.3f, Cinza, TextAlignmentOptions.Center, new Vector2(0.3f, 0.22f), true, true);
                    ComContorno(Texto(R, p + new Vector3(0f, -0.24f, -0.03f), rotulo, 1.5f, corDoRotulo, TextAlignmentOptions.Center, new Vector2(1.3f, 0.24f), true, true));
                }
                // Only the exact types "normal", "sorteada" and "fixa" are counted. The owner seat
                // appears separately as "1 sua".
                int normais = _cadeiras.FindAll(c => c.Tipo == "normal").Count;
                int sorteadas = _cadeiras.FindAll(c => c.Tipo == "sorteada").Count;
                int fixas = _cadeiras.FindAll(c => c.Tipo == "fixa").Count;
                Texto(R, new Vector3(0f, -1.6f, 0f), normais + " da fila (por ordem de chegada) · " + sorteadas + " sorteadas (por participação na live) · " + fixas + " fixas · 1 sua", 1.3f, Cinza, TextAlignmentOptions.Center, new Vector2(7f, 0.28f), false, false);
                if (_avisoDoEditor != null)
                    Texto(R, new Vector3(0f, -1.88f, 0f), _avisoDoEditor, 1.3f, Ouro, TextAlignmentOptions.Center, new Vector2(7f, 0.26f), false, false);
                // Clearing `_dono.Cadeiras` before reopening makes AbrirEditor rebuild the 15-seat
                // default. This changes only the local `_dono` until a save succeeds.
                Botao(R, "PADRÃO", new Vector3(-2.4f, -2.2f, -0.01f), new Vector2(1.6f, 0.42f), BotaoNeutro, () =>
                {
                    _dono!.Cadeiras.Clear();
                    AbrirEditor();
                }, 1.5f);
                // Cancel just closes the editor. Its edits are lost because the next AbrirEditor
                // copies from `_dono` again.
                Botao(R, "CANCELAR", new Vector3(0f, -2.2f, -0.01f), new Vector2(1.8f, 0.42f), BotaoNeutro, () => { _editorAberto = false; }, 1.5f);
                Botao(R, "SALVAR", new Vector3(2.4f, -2.2f, -0.01f), new Vector2(1.8f, 0.42f), BotaoForte, SalvarCadeiras, 1.5f);
            }

            // FILA → SORTEADA → FIXA (escolher o amigo) → FILA.
            private void TrocarCadeira(int i)
            {
                // The cycle goes normal to drawn, drawn to the friend picker, and any other type,
                // including fixed, back to normal with id and name cleared. A drawn seat becomes
                // fixed only when a friend is actually picked.
                CadeiraNoEditor cadeira = _cadeiras![i];
                switch (cadeira.Tipo)
                {
                    case "normal":
                        cadeira.Tipo = "sorteada";
                        return;
                    case "sorteada":
                        _escolhendo = i;
                        PedirAmigos();
                        return;
                    default:
                        cadeira.Tipo = "normal";
                        cadeira.Id = null;
                        cadeira.Nome = null;
                        return;
                }
            }

            private void SalvarCadeiras()
            {
                // `_pedAcao` is a shared busy flag. Taps arrive while a request is pending are
                // ignored, and the flag is cleared in the response callback.
                if (_pedAcao) return;
                _pedAcao = true;
                var cadeiras = new List<FilaApi.CadeiraDaSala>();
                // Only type and id are sent. Names are not part of the request.
                foreach (var c in _cadeiras!)
                    cadeiras.Add(new FilaApi.CadeiraDaSala { Tipo = c.Tipo, Id = c.Id });
                Log.LogInfo("[fila] ação: salvar as cadeiras (" + cadeiras.Count + ")");
                // The current open state is kept while saving the seats, and true is sent if
                // `_dono` is missing.
                FilaApi.Abrir(_dono?.Aberta ?? true, cadeiras, r =>
                {
                    _pedAcao = false;
                    if (r.Codigo == 200)
                    {
                        // On success the server's reply becomes the new `_dono` and the editor
                        // closes. On failure the editor stays open with the server's problem text
                        // or a fallback message.
                        _dono = FilaApi.LerLista(r.Corpo);
                        _editorAberto = false;
                        Avisar("Cadeiras salvas.");
                    }
                    else
                    {
                        _avisoDoEditor = r.Problema ?? "Não deu para salvar agora. Tente de novo.";
                    }
                    _olhar = 0f;
                });
            }

            /// <summary>
            /// Starts showing a departed player's route. An id not in `_perdidos` is ignored.
            /// Setting `_rotaDe` is what leads PassoDoCalor to request that route's heat.
            /// </summary>
            private void VerRota(string id)
            {
                if (!_perdidos.TryGetValue(id, out var perdido)) return;
                string nome = perdido.P.Nome;
                FecharCartaoDaNave();
                _rotaDe = id;
                _mapaVisto = -1;
                SomDaNave.Tocar("viagem", 0.8f);
                // VistaDeTudo is called once for each of its two values, then the view travels
                // there over 1.4 s.
                Viajar(VistaDeTudo().Item1, VistaDeTudo().Item2, 1.4f, null, 0);
                Avisar("A rota de " + TextoPuro.De(nome, 20) + ": vermelho é onde mais passou; dourado, por onde andou agora; branco, para onde vai");
            }

            // O calor da rota: pedido em segundo plano e mostrado aos poucos.
            private void PassoDoCalor(float dt)
            {
                // The route target takes priority over `_perdidoVisto`. While NaLembranca is true
                // no id is chosen, so the heat fades out.
                string? id = !NaLembranca ? _rotaDe ?? _perdidoVisto : null;
                // A new request starts only for an id different from the last requested one, only
                // when none is pending, and only when the id is still in `_perdidos`. Switching
                // ids mid-request waits for the current task to finish first.
                if (id != null && id != _calorDe && _calorVindo == null && _perdidos.TryGetValue(id, out var perdido))
                {
                    _calorDe = id;
                    long de = perdido.P.QuandoMs;
                    long ate = (long)(HoraDoEspaco() * 1000d);
                    // The window runs from the departure time to now, in milliseconds. If the
                    // departure time is missing or not earlier than now, the last 3,600,000 ms are
                    // used instead. For example, with now at 5,000,000 and QuandoMs at 0, de
                    // becomes 1,400,000.
                    if (de <= 0L || de >= ate) de = ate - 3600000L;
                    // The route is built on the thread pool so the frame is not blocked. Its
                    // result is polled below.
                    _calorVindo = Task.Run(() => RotaDoPerdido.Fazer(id, de, ate));
                }
                if (_calorVindo != null && _calorVindo.IsCompleted)
                {
                    // The task is taken and its field cleared before building, so the next frame
                    // can start another request.
                    Task<RotaDoPerdido.Calor> pronto = _calorVindo;
                    _calorVindo = null;
                    if (!pronto.IsFaulted) MontarCalor(pronto.Result);
                    // After a faulted task `_calorFeito` is null, so the opacity target becomes 0
                    // and the heat fades out.
                    _calorFeito = pronto.IsFaulted ? null : _calorDe;
                }
                // The heat fades toward 1 only while the selected id is the one whose heat is
                // built, and toward 0 otherwise.
                _calorA = Mathf.MoveTowards(_calorA, id != null && id == _calorFeito ? 1f : 0f, dt * 1.6f);
                if (_calor == null) return;
                // Below 0.01 opacity the sprite is disabled rather than drawn almost invisible.
                _calor.enabled = _calorA > 0.01f;
                _calor.color = new Color(1f, 1f, 1f, 0.85f * _calorA);
                for (int i = 0; i < _pontosDaRota.Count; i++)
                {
                    SpriteRenderer ponto = _pontosDaRota[i];
                    if (ponto == null) continue;
                    ponto.enabled = _calorA > 0.01f;
                    Color cor = ponto.color;
                    // Each dot's alpha pulses between 0.05 and 0.85 times `_calorA`. Each later
                    // dot lags by 0.35 radians, so the pulse travels along the route.
                    cor.a = _calorA * (0.45f + 0.4f * Mathf.Sin(_faseDaNave * 4f - i * 0.35f));
                    ponto.color = cor;
                    // Dot size follows the camera's zoom at 2.2% of its orthographic size, clamped
                    // to 0.14 to 0.9. A size of 10 gives 0.22, and with no camera the minimum 0.14
                    // is used.
                    ponto.transform.localScale = Vector3.one * Mathf.Clamp((_cam != null ? _cam.orthographicSize : 0f) * 0.022f, 0.14f, 0.9f);
                }
            }
        }
