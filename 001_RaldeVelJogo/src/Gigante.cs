/*
 * Runs a giant parasite boss event: it decides when the giant may be released, spawns it in the
 * hold and animates its body and mouth every frame. All state is static on this partial class.
 * SoltarAgora sets the position, crater, health, phase and start time, and Corpo, Boca and BocaPos
 * read them later. Online, only the owner spawns the giant directly, and other clients send a
 * request through Avisar. Liberado and PodeSoltar only read match state and settings, so the
 * button logic can call them every frame.
 */
using System;
using System.Collections.Generic;
using RaldeVel.Nucleo;
using TMPro;
using UnityEngine;

namespace RaldeVel.Jogo
{
    internal static partial class Gigante
    {
        /// <summary>
        /// Phase that drives Ativo, Lutando, Morreu and MostraPorao. Soltar and PodeSoltar only
        /// proceed while it is Fase.Nada, and SoltarAgora moves it to Fase.Cena.
        /// </summary>
        private static Fase _fase;
        private static nint _navio;
        /// <summary>
        /// Set by SoltarAgora. While it is true, Liberado refuses before any other check.
        /// </summary>
        private static bool _usado;
        public static bool ForcarLiberado;
        /// <summary>
        /// World position of the vent picked by AcharCratera, or of the vent nearest to the crater
        /// the host reported.
        /// </summary>
        private static V2 _cratera;
        private static V2 _pos;
        private static V2 _posRede;
        private static V2 _posPorao;
        private static Vent _ventCratera;
        private static GameObject _raiz;
        private static SpriteRenderer _corpo;
        private static SpriteRenderer _crateraSr;
        private static SpriteRenderer _bocaFundo;
        private static SpriteRenderer _bocaDentes;
        /// <summary>
        /// Current mouth opening, eased toward _bocaAlvo inside Boca. Zero is closed and one is
        /// fully open.
        /// </summary>
        private static float _boca;
        private static float _bocaAlvo;
        /// <summary>
        /// Peak of the decaying jelly wobble. Together with _geleiaT0 it gives amplitude
        /// _geleiaA·e^(−2.4·elapsed).
        /// </summary>
        private static float _geleiaA;
        private static bool _geleiaFormou;
        private static bool _geleiaSaiu;
        /// <summary>
        /// Scene start in unscaled seconds. It is set 0.06 s after release, so tCena in Corpo is
        /// briefly negative.
        /// </summary>
        private static float _t0;
        private static float _vida;
        private static float _vidaMax;
        private static float _subida;
        private static float _liquido;
        /// <summary>
        /// Count of completed tasks at release time, read from GameData, or 0 if reading it throws.
        /// </summary>
        private static int _tasksAntes;
        private static GameObject _barra;
        private static SpriteRenderer _barraFundo;
        private static SpriteRenderer _barraVida;
        private static TextMeshPro _barraNome;
        private static Vector2 _camAntes;
        private static bool _camMexida;
        private static bool _sombraDesligada;
        private static bool _fechouPorao;
        private static bool _rugiu1;
        private static bool _rugiu2;
        private static bool _rugiu3;
        private static List<V2> _caminhoAndar;
        private static float _progAndar;
        private static float _proxAndar;
        private static float _proxRugido;
        private static float _proxPassoSom;
        public static int Pegos;
        public static int Cortes;
        public static int Acertos;
        public static int Forcadas;
        public static int Encostados;
        public static float DanoTotal;

        private const float DuracaoDaCena = 15f;

        /// <summary>
        /// Base factor of Esc, the size multiplier used by every body, arm and leg measurement.
        /// </summary>
        private const float Escala0 = 1.2f;

        /// <summary>
        /// When it has any value, Online reports true even without a network, and SouDono returns
        /// this value.
        /// </summary>
        public static bool? FingirDono;
        private static float _proxVidaRede;
        private static float _proxPosRede;
        public static int Recebidos;
        public static int Mandados;

        public static int MortosPeloGigante;
        private static int _buscasNoQuadro;

        private static nint _enfeitesDoNavio;

        private static GameObject _branco;
        private static SpriteRenderer _brancoSr;
        private static bool _normalizado;
        private const float ExplodeAte = 0.55f;
        private const float BrancoAte = 1.6f;
        private const float SomeAte = 3f;
        private static nint _alavancasDoNavio;
        private static V2 _maoNaAlavanca;
        public static int Puxadas;
        public static int PuxadasDoGigante;
        public static int Desistiu;
        private const float AlavancaTempo = 0.8f;
        private const float AlavancaDesiste = 6f;
        private static float _proxPortasAgora;
        public static int PortasAcertadas;
        private const float BonusMax = 3f;
        public static int Buffs;
        public static int PedrasCriadas;
        public static int Mirados;
        private static bool _pedrasIniciais;
        public static int ObjetosDeOutros;
        /// <summary>
        /// Timeline marks in seconds measured from _t0. CorteFim ends the scene window in which
        /// MostraPorao reports the hold.
        /// </summary>
        private const float SobeIni = 6.2f;
        private const float ParedeFim = 8.4f;
        private const float CorteFim = 9.8f;
        private const float SaiFim = 12f;
        private const float Troca = 12.4f;
        private const float SocoIni = 12.6f;
        private const float SocoBate = 13.25f;
        private const float SocoFim = 13.9f;
        private const float CorteAlto = 9f;
        private const float FormaInicial = 0.24f;
        private static GameObject _corteA;
        private static GameObject _corteB;
        private static V2 _desloc;
        private static SpriteRenderer _furoParede;
        private static float _paredeTopo;
        private static V2 _foco;
        private static bool _focoIni;
        private static bool _trocou;
        private static bool _socou;
        private static bool _furou;
        private static bool _desmoronou;
        private static float _proxRonco;
        private static int _engoliuParasitas;
        private static int _engoliuOvos;
        private static int _engoliuCorpos;
        private static int _totalParasitas;
        private static int _totalOvos;
        private static int _totalCorpos;
        private static bool _nasceuDeOvo;
        private static SpriteRenderer _botaoSr;
        private static Sprite _botaoSprite0;
        private static bool _botaoQuebrado;
        private static bool _pularCamera;
        private static SpriteRenderer _aura;
        public static int Atordoadas;
        public static int Soltaram;
        public static int Ganchos;
        public static int Quebras;
        private static float _proxPlano;
        private static float _proxQuebra;
        private static float _proxGancho;
        private static List<V2> _ganchoCam;
        private static V2 _ganchoAncora;
        private static DesenhoDoBraco _ganchoDes;
        private static float _debate;
        private static bool _debAntesE;
        private static bool _debAntesD;
        private static bool _avisouDebate;
        private static SpriteRenderer _debFundo;
        private static SpriteRenderer _debCheia;
        public static int Cortadores;
        public static int Segundas;

        /// <summary>
        /// Starts a wobble only if it is at least as strong as what remains of the current one.
        /// Example: a 0.42 kick from 0.5 s ago has decayed to about 0.42·e^(−1.2) ≈ 0.13, so a
        /// request of 0.3 replaces it and 0.1 is ignored.
        /// </summary>
        internal static void Geleia(float a)
        {
            // Unscaled time, so a changed time scale never speeds up or freezes the decay.
            float agora = Time.unscaledTime;
            float atual = _geleiaA * (float)Math.Exp(-2.4f * (agora - _geleiaT0));
            if (a < atual) return;
            _geleiaA = a;
            _geleiaT0 = agora;
        }

        internal static V2 BocaPos()
        {
            // Before Montar has built the body, the mouth is estimated from the feet position and
            // the current Esc.
            if (_corpo == null) return _pos + new V2(0f, 0.52f * Esc);
            Vector3 p = _corpo.transform.position;
            Vector3 s = _corpo.transform.localScale;
            // The body's local scale already includes the squash from Corpo, so 0.6376 of its
            // vertical scale follows the mouth as the body stretches.
            return new V2(p.x, p.y + 0.6376f * s.y);
        }

        /// <summary>
        /// Opens the mouth fully and schedules it to close after por seconds. Boca clears the
        /// target once that time passes.
        /// </summary>
        internal static void Bocejo(float por)
        {
            _bocaAlvo = 1f;
            _fecharBocaEm = Time.unscaledTime + por;
        }

        public static bool Ativo
        {
            // True both during the opening scene and in the fight. Lutando is true only for the
            // fight.
            get { return _fase == Fase.Ativo || _fase == Fase.Cena; }
        }

        public static bool Lutando
        {
            get { return _fase == Fase.Ativo; }
        }

        public static bool Morreu
        {
            get { return _fase == Fase.Morto; }
        }

        public static float Vida01
        {
            get
            {
                // The negated comparison also catches NaN, so a zero or NaN maximum yields 0
                // instead of a division result.
                if (!(_vidaMax > 0f)) return 0f;
                return M.Clamp01(_vida / _vidaMax);
            }
        }

        public static bool MostraPorao
        {
            // True for the first CorteFim seconds of the scene, or whenever ViajandoNoPorao holds.
            get { return (_fase == Fase.Cena && Time.unscaledTime - _t0 < CorteFim) || ViajandoNoPorao; }
        }

        internal static bool EhRegras(byte sub)
        {
            return sub == 25;
        }

        private static bool Online
        {
            // Any FingirDono value counts as online. Otherwise the network must be up and the
            // match must not be Freeplay.
            get { return FingirDono.HasValue || (RedeBracos.Online && !Autoridade.Freeplay); }
        }

        private static bool SouDono
        {
            get
            {
                // Offline the local client is always the owner. If the host lookup throws, the
                // client is treated as not owning.
                if (FingirDono.HasValue) return FingirDono.Value;
                if (!Online) return true;
                try { return AmongUsClient.Instance != null && AmongUsClient.Instance.AmHost; }
                catch { return false; }
            }
        }

        private static void Avisar(Rede r, byte alvo, V2 v, short c, bool garantido = true)
        {
            // Mandados counts every attempt, including ones that send nothing because the network
            // is down.
            Mandados++;
                if (RedeBracos.Online)
                    RedeBracos.Mandar(Nucleo.Rede.TipoMensagem.Gigante, alvo, (byte)r, v, c, garantido);
        }

        internal static void MandarRegras(byte bitsBaixos, V2 v, short c)
        {
            // The rule bits travel in the byte target slot of the message.
            if (RedeBracos.Online) Avisar(Rede.Regras, bitsBaixos, v, c);
        }

        internal static void MandarParasita(int tipo, byte id, V2 v, short c, bool garantido)
        {
            if (!RedeBracos.Online) return;
            Rede r;
            // Mapping of tipo: 0 is position, 1 is grab and 2 is slap. Any other value is sent as
            // a release.
            switch (tipo)
            {
                case 2: r = Rede.ParasitaTapa; break;
                case 1: r = Rede.ParasitaPegou; break;
                case 0: r = Rede.ParasitaPos; break;
                default: r = Rede.ParasitaSoltou; break;
            }
            Avisar(r, id, v, c, garantido);
        }

        internal static void AvisarRacha(int id, V2 pos)
        {
            // Only the owner broadcasts cracks. The id is cast to a byte, so values above 255
            // wrap.
            if (Online && SouDono) Avisar(Rede.Racha, (byte)id, pos, 0);
        }

        /// <summary>A comida que falta para ele ficar de pé.</summary>
        public static bool Liberado(out string falta)
        {
            falta = "";
            // The checks run in order: already used, hold not ready, then forced, then Freeplay.
            // Only when none of these decides does it fall through to the body and death counts.
            if (_usado) { falta = "já foi usada nesta partida"; return false; }
            if (!Porao.Pronto) { falta = "sem porão"; return false; }
            if (ForcarLiberado) return true;
            // FingirDono keeps the count check in force even in Freeplay.
            if (Autoridade.Freeplay && !FingirDono.HasValue) return true;   // sozinho, junta os corpos que tiver

            // vivos counts every connected player, dead or alive. mortos counts the dead among
            // them.
            int vivos = 0, mortos = 0;
            try
            {
                var players = GameData.Instance.AllPlayers;
                var it = players.GetEnumerator();
                while (it.MoveNext())
                {
                    var p = it.Current;
                    if (p == null || p.Disconnected) continue;
                    vivos++;
                    if (p.IsDead) mortos++;
                }
            }
            catch { }

            int corpos = CorposDoPorao.Quantos;
            // Example: 9 connected players give meta = ceil(5.85) = 6 bodies. At least 5 dead are
            // also needed. With 0 players the target is still 1 body.
            int meta = Math.Max(1, (int)Math.Ceiling(0.65 * vivos));
            if (corpos < meta || mortos < 5)
            {
                falta = "corpos " + corpos + "/" + meta + ", mortos " + mortos + "/5";
                return false;
            }
            return true;
        }

        /// <summary>Se o botão tem por que aparecer.</summary>
        public static bool PodeSoltar()
        {
            // Hidden when only arms are enabled, when a giant already exists or when the giant
            // setting is off. Outside Freeplay it also needs Online.
            if (Ajustes.SoBracos.Value || _fase != Fase.Nada || !Ajustes.GiganteLigado.Value) return false;
            if (!Autoridade.Freeplay && !Online) return false;
            string falta;
            return Liberado(out falta);
        }

        /// <summary>Solta o gigante; online, quem não é o dono pede ao host.</summary>
        public static void Soltar()
        {
            string falta = "";
            // The reason from Liberado is appended to Ultimo. If the phase is not Nada, Liberado
            // is never called and the parentheses are left empty.
            if (_fase != Fase.Nada || !Liberado(out falta)) { Ultimo = "gigante: ainda não (" + falta + ")"; return; }

            // A non-owner only sends PedirSoltar and sets no local state.
            if (Online && !SouDono)
            {
                Avisar(Rede.PedirSoltar, 0, V2.Zero, 0);
                Ultimo = "pedi pro host soltar o gigante";
                return;
            }
            SoltarAgora(V2.Zero, 0, 0f);
        }

        /// <summary>
        /// Parameters come from the host's Soltar message. Zero values mean a local release, which
        /// gives the default crater, 2 arms and 100 health.
        /// </summary>
        private static void SoltarAgora(V2 crateraDoHost, int bracosDoHost, float vidaDoHost)
        {
            if (Ajustes.SoBracos.Value) return;
            var ss = ShipStatus.Instance;
            if (ss == null) return;
            _usado = true;
            // Keeps the ship's native pointer to identify this ship instance.
            _navio = ss.Pointer;

            AcharCratera(ss);
            // A host crater that is non-zero and more than 0.3 units away from the locally found
            // one replaces the local choice with the nearest local vent, so all clients share one
            // crater.
            if (crateraDoHost.Len2 > 0.01f && V2.Dist(crateraDoHost, _cratera) > 0.3f)
            {
                try
                {
                    float mais = float.MaxValue;
                    foreach (var vt in ss.AllVents)
                    {
                        if (vt == null) continue;
                        V2 vv = new V2(vt.transform.position.x, vt.transform.position.y);
                        float d = V2.Dist(vv, crateraDoHost);
                        if (d < mais) { mais = d; _ventCratera = vt; _cratera = vv; }
                    }
                }
                catch { }
            }

            int bracos;
            if (bracosDoHost > 0)
            {
                // The host's arm count is capped at 40.
                bracos = Math.Min(40, bracosDoHost);
            }
            else
            {
                bracos = 2;
            }

            var porao = Porao.Sala;
            // The giant starts 1.4 units above the bottom edge of the hold, centred horizontally.
            _posPorao = new V2(porao.center.x, porao.yMin + 1.4f);
            _pos = _posPorao;

            // Montar must run after _cratera and _pos are set, because it places the sprites at
            // those positions. The arms and legs come after it because NovaPerna reads _pos and
            // Esc.
            Montar();
            ZerarCena();
            PrepararCenaDoPorao();
            EscolherEspecial();
            Colar();

            for (int i = 0; i < bracos; i++) NovoBraco(i, 255);
            for (int i = 0; i < 6; i++) NovaPerna(i);

            // Health from the host is used as sent. A value of zero or less falls back to 100.
            _vidaMax = vidaDoHost > 0f ? vidaDoHost : 100f;
            _vida = _vidaMax;
            try { _tasksAntes = GameData.Instance != null ? GameData.Instance.CompletedTasks : 0; }
            catch { _tasksAntes = 0; }

            // Music is prepared before _t0 is fixed and played after it.
            _fase = Fase.Cena;
            Musica.Preparar();
            _t0 = Time.unscaledTime + 0.06f;
            Musica.Tocar();
            _rugiu1 = _rugiu2 = _rugiu3 = false;
            if (Online && SouDono)
                Avisar(Rede.Soltar, (byte)bracos, _cratera, (short)Math.Min(30000f, _vidaMax));

            Ultimo = "o parasita gigante está se formando no porão (" + bracos + " braços, vida " + _vidaMax.ToString("0") + ")";
            Sons.Tocar(Som.Gosma, new Vector2(_pos.X, _pos.Y), 1f, 0.45f);
        }

        /// <summary>
        /// True for the local player's own character, or for dummies in Freeplay. Any exception
        /// counts as false.
        /// </summary>
        private static bool Mexe(PlayerControl pc)
        {
            try { return pc != null && (pc.AmOwner || (Autoridade.Freeplay && pc.isDummy)); }
            catch { return false; }
        }

        // O vent da cafeteria; sem ele, o vent mais perto do centro de todos.
        private static void AcharCratera(ShipStatus ss)
        {
            // Cleared first, so a failed search leaves no stale vent. _cratera keeps its old value
            // if no vent is found.
            _ventCratera = null;
            try
            {
                Vent achado = null;
                // The first vent whose position lies inside the cafeteria room area wins.
                // Iteration order decides if several qualify.
                foreach (var vt in ss.AllVents)
                {
                    if (vt == null) continue;
                    Vector2 p = vt.transform.position;
                    foreach (var sala in ss.AllRooms)
                    {
                        if (sala != null && sala.RoomId == SystemTypes.Cafeteria && sala.roomArea != null && sala.roomArea.OverlapPoint(p))
                        {
                            achado = vt;
                            break;
                        }
                    }
                    if (achado != null) break;
                }

                if (achado == null)
                {
                    // Fallback: average all vent positions, then take the vent nearest that mean.
                    // With no vents, achado stays null.
                    V2 centro = V2.Zero;
                    int n = 0;
                    foreach (var vt in ss.AllVents)
                    {
                        if (vt == null) continue;
                        centro += new V2(vt.transform.position.x, vt.transform.position.y);
                        n++;
                    }
                    if (n > 0) centro *= 1f / n;

                    float mais = float.MaxValue;
                    foreach (var vt in ss.AllVents)
                    {
                        if (vt == null) continue;
                        float d = V2.Dist(new V2(vt.transform.position.x, vt.transform.position.y), centro);
                        if (d < mais) { mais = d; achado = vt; }
                    }
                }

                _ventCratera = achado;
                if (achado != null)
                    _cratera = new V2(achado.transform.position.x, achado.transform.position.y);
            }
            catch (Exception e)
            {
                // Errors are only reported in Ultimo. Nothing is rethrown.
                Ultimo = "cratera: " + e.Message;
            }
        }

        private static void Montar()
        {
            // The crater and body are children of one root. Both start at zero scale, so they stay
            // invisible until scaled. Corpo rescales the body every frame.
            _raiz = new GameObject("RaldeVel_gigante");
            Transform raiz = _raiz.transform;
            // Z comes from y/1000 so that draw order follows vertical position. Small offsets
            // layer the crater, body and details.
            _crateraSr = PoraoArte.Peca(raiz, "cratera", PoraoArte.Cratera(), new Vector3(_cratera.X, _cratera.Y, _cratera.Y / 1000f + 0.002f), 1f, 0f);
            _crateraSr.transform.localScale = Vector3.zero;
            _corpo = PoraoArte.Peca(raiz, "corpo", PoraoArte.Gigante(), new Vector3(_pos.X, _pos.Y, _pos.Y / 1000f - 0.0005f), 1f, 0f);
            _corpo.transform.localScale = Vector3.zero;
            _bocaFundo = PoraoArte.Peca(raiz, "boca_fundo", PoraoArte.BocaFundo(), Vector3.zero, 1f, 0f);
            _bocaDentes = PoraoArte.Peca(raiz, "boca_dentes", PoraoArte.BocaDentes(), Vector3.zero, 1f, 0f);
            // The mouth pieces stay hidden until Boca finds the mouth open.
            _bocaFundo.gameObject.SetActive(false);
            _bocaDentes.gameObject.SetActive(false);
            _boca = 0f;
            _bocaAlvo = 0f;
            _fecharBocaEm = -1f;
            _geleiaA = 0f;
            _geleiaFormou = false;
            _geleiaSaiu = false;
            _bichinhos.Clear();

            Transform corpo = _corpo.transform;
            // Each row holds local x, y and scale. Rotation comes from i·37 mod 40 − 20, spreading
            // angles over −20..19. Example: i=1 gives 17 and i=2 gives 14.
            float[,] ovos =
            {
                { -0.95f, 0.45f, 0.7f }, { -0.68f, 0.28f, 0.55f }, { 0.9f, 0.42f, 0.75f }, { 0.62f, 0.26f, 0.5f },
                { -0.25f, 1.78f, 0.55f }, { 0.22f, 1.84f, 0.65f }, { 1.05f, 1.15f, 0.5f },
            };
            for (int i = 0; i < ovos.GetLength(0); i++)
                Enfeite(corpo, PoraoArte.Ovo(), ovos[i, 0], ovos[i, 1], ovos[i, 2], i * 37 % 40 - 20f, -0.0002f);

            // Each row holds local x, y, scale and rotation in degrees.
            float[,] ossos =
            {
                { -1.18f, 1.05f, 0.85f, 35f }, { 1.15f, 1.3f, 0.8f, -30f }, { -0.45f, 1.95f, 0.75f, 72f },
                { 0.85f, 1.75f, 0.7f, -58f }, { -1f, 0.15f, 0.7f, 10f },
            };
            for (int i = 0; i < ossos.GetLength(0); i++)
                Enfeite(corpo, PoraoArte.Osso(), ossos[i, 0], ossos[i, 1], ossos[i, 2], ossos[i, 3], 0.0001f);

            Enfeite(corpo, PoraoArte.Teia(), -1.02f, 1.85f, 0.65f, 0f, -0.0001f).color = new Color(1f, 1f, 1f, 0.7f);
            Enfeite(corpo, PoraoArte.Teia(), 1.05f, 1.92f, 0.6f, 90f, -0.0001f).color = new Color(1f, 1f, 1f, 0.7f);

            // The critters keep their base offset and a phase of i·1.7 in _bichinhos, so that
            // Corpo can move them out of step.
            float[,] bichos = { { -0.95f, 1.45f }, { 0.95f, 0.85f }, { 0.1f, 0.22f }, { -0.5f, 1.2f } };
            for (int i = 0; i < bichos.GetLength(0); i++)
            {
                var sr = Enfeite(corpo, PoraoArte.Parasita(), bichos[i, 0], bichos[i, 1], 0.3f, 0f, -0.0003f);
                _bichinhos.Add((sr, new V2(bichos[i, 0], bichos[i, 1]), i * 1.7f));
            }
        }

        /// <summary>
        /// The sprite is created at the origin and then given a local position, so coordinates are
        /// relative to the parent and scale with the body.
        /// </summary>
        private static SpriteRenderer Enfeite(Transform pai, Sprite s, float x, float y, float escala, float giro, float z)
        {
            SpriteRenderer sr = PoraoArte.Peca(pai, "enfeite", s, Vector3.zero, escala, giro);
            sr.transform.localPosition = new Vector3(x, y, z);
            return sr;
        }

        private static float Esc
        {
            // Product of several size factors. The skin bonus is capped at 10 skins, or +20%.
            // Example: with the other factors at 1 and 5 skins, Esc = 1.2·1.1 = 1.32.
            get { return Escala0 * _tamanho * _forma * TamanhoDoEstagio * (1f + 0.02f * Math.Min(10, PelesCount)); }
        }

        private static V2 Centro()
        {
            // Body centre, one Esc above the feet plus the current rise.
            return _pos + new V2(0f, 1f * Esc + _subida);
        }

        private static float Raio()
        {
            return 1.15f * Esc;
        }

        /// <summary>
        /// The shoulder sits on an ellipse around the centre with radii 1.05·Esc and 0.82·Esc. Ang
        /// is in degrees.
        /// </summary>
        private static V2 Ombro(Braco b)
        {
            float ang = b.Ang * 3.1415927f / 180f;
            return Centro() + new V2((float)Math.Cos(ang) * 1.05f * Esc, (float)Math.Sin(ang) * 0.82f * Esc);
        }

        private static void NovoBraco(int k, byte dono)
        {
            // Even k goes on the right and odd k on the left. Example: k=7 waits 1.5 + 2·0.6 = 2.7
            // s.
            var b = new Braco { Lado = k % 2 == 0 ? 1 : -1, Espera = 1.5f + k % 5 * 0.6f };
            Cores(dono, out b.Cor, out b.Sombra);
            // The main drawing uses the current quality at resolution 96. The two extra drawings
            // are low quality at 48.
            b.Des = new DesenhoDoBraco("RaldeVel_gigante_braco" + k, Desempenho.Qualidade, 96);
            b.DesA = new DesenhoDoBraco("RaldeVel_gigante_bracoA" + k, Qualidade.Baixa, 48);
            b.DesP = new DesenhoDoBraco("RaldeVel_gigante_bracoP" + k, Qualidade.Baixa, 48);
            _bracos.Add(b);
            // Angles are recomputed for every arm on each add, so earlier arms shift as new ones
            // arrive.
            Espalhar();
        }

        // Direita de -35° a 75°, esquerda de 215° a 105°.
        private static void Espalhar()
        {
            int direita = 0, esquerda = 0;
            foreach (var b in _bracos)
            {
                if (b.Lado > 0) direita++;
                else esquerda++;
            }

            int iD = 0, iE = 0;
            foreach (var b in _bracos)
            {
                if (b.Lado > 0)
                {
                    // Example: three right arms get −35°, 20° and 75°. A single arm gets t = 0.5,
                    // which is 20° on the right or 160° on the left.
                    float t = direita > 1 ? (float)iD++ / (direita - 1) : 0.5f;
                    b.Ang = -35f + 110f * t;
                }
                else
                {
                    float t = esquerda > 1 ? (float)iE++ / (esquerda - 1) : 0.5f;
                    b.Ang = 215f - 110f * t;
                }
            }
        }

        private static void NovaPerna(int k)
        {
            // Legs 0–2 go on the left and 3–5 on the right. Their x offsets are 0.55, 0.97 and
            // 1.39, and their y offsets are −0.12, 0 and −0.12.
            float lado = k < 3 ? -1f : 1f;
            int i = k % 3;
            var p = new Perna { Off = new V2(lado * (0.55f + 0.42f * i), -0.12f + 0.12f * (i % 2)) };
            p.Des = new DesenhoDoBraco("RaldeVel_gigante_perna" + k, Qualidade.Baixa, 32);
            // The foot starts at its offset scaled by the current Esc.
            p.Pe = _pos + p.Off * Esc;
            _pernas.Add(p);
        }

        private static void Cores(byte id, out Color32 cor, out Color32 sombra)
        {
            cor = new Color32(120, 52, 140, 255);
            sombra = new Color32(72, 28, 92, 255);
            // An id of 255 means no player, and the default purple is kept. Colour ids outside the
            // palettes also keep the defaults.
            if (id == 255) return;
            try
            {
                var info = GameData.Instance.GetPlayerById(id);
                int corId = info != null ? info.DefaultOutfit.ColorId : -1;
                var cores = Palette.PlayerColors;
                var sombras = Palette.ShadowColors;
                if (corId >= 0 && corId < cores.Length) cor = cores[corId];
                if (corId >= 0 && corId < sombras.Length) sombra = sombras[corId];
            }
            catch { }
        }

        private static void Corpo(float agora)
        {
            if (_corpo == null) return;
            float andando = _caminhoAndar != null ? 1f : 0f;
            // A slow breathing pulse, plus a faster bob while a walking path exists.
            float resp = 1f + 0.035f * (float)Math.Sin(agora * 2.4f) + 0.03f * andando * (float)Math.Sin(agora * 7f);
            float visivel = _fase == Fase.Cena ? CorpoVisivelNaCena(agora) : 1f;
            float tCena = agora - _t0;

            // Two one-time jelly kicks during the scene, at 0.05 s and 10.7 s.
            if (_fase == Fase.Cena && !_geleiaFormou && tCena >= 0.05f)
            {
                _geleiaFormou = true;
                Geleia(0.42f);
            }
            if (_fase == Fase.Cena && !_geleiaSaiu && tCena >= 10.7f)
            {
                _geleiaSaiu = true;
                Geleia(0.3f);
            }

            float tGeleia = agora - _geleiaT0;
            float geleia = _geleiaA * (float)Math.Exp(-2.4f * tGeleia) * (float)Math.Sin(11f * tGeleia);

            // While the body is partly visible in the scene, height grows with the square of
            // visibility. Example: at 0.5 the width is 0.775 and the height is 0.25.
            float largura = visivel;
            float altura = visivel;
            if (_fase == Fase.Cena && visivel > 0f && visivel < 1f)
            {
                largura = 0.55f + 0.45f * visivel;
                altura = visivel * visivel;
            }

            // Breathing widens x while narrowing y. The jelly wobble squeezes x by 0.6·g and
            // stretches y by g. Melting widens the body and flattens it, keeping at least 15% of
            // its height.
            float sx = Esc * resp * largura * (1f + 0.8f * _liquido) * (1f - 0.6f * geleia);
            float sy = Esc / resp * altura * Math.Max(0.15f, 1f - 0.8f * _liquido) * (1f + geleia);
            _corpo.transform.localScale = new Vector3(sx, sy, 1f);
            _corpo.transform.position = new Vector3(_pos.X,
                _pos.Y - 0.12f * Esc + _subida + 0.04f * andando * (float)Math.Sin(agora * 7f),
                _pos.Y / 1000f - 0.0005f);

            // Colour priority: melting tint first, then the fading flash of the first 1.8 s, then
            // a redder tint for stage 2 and stage 3 or higher.
            float brilho = _fase == Fase.Cena ? M.Clamp01(1f - tCena / 1.8f) : 0f;
            if (_liquido > 0f)
                _corpo.color = new Color(0.85f, 1f, 0.85f, 1f - 0.5f * _liquido);
            else if (brilho > 0f && tCena >= 0f)
                _corpo.color = new Color(1f - 0.1f * brilho, 1f, 1f - 0.05f * brilho, 1f - 0.35f * brilho);
            else
                _corpo.color = _estagio >= 3 ? new Color(1f, 0.62f, 0.62f, 1f)
                    : _estagio == 2 ? new Color(1f, 0.8f, 0.8f, 1f)
                    : Color.white;

            Boca(agora, sx, sy);

            // Each critter orbits its base on a small ellipse. It flips horizontally with the sign
            // of cos(t), so it faces its direction of travel.
            foreach (var (sr, base0, fase0) in _bichinhos)
            {
                if (sr == null) continue;
                float t = agora * 0.9f + fase0;
                sr.transform.localPosition = new Vector3(base0.X + 0.12f * (float)Math.Cos(t), base0.Y + 0.08f * (float)Math.Sin(t * 1.3f), -0.0003f);
                float esc = 0.3f * (1f + 0.08f * (float)Math.Sin(agora * 9f + fase0));
                sr.transform.localScale = new Vector3((float)Math.Cos(t) > 0f ? esc : -esc, esc, 1f);
            }
        }

        private static void Boca(float agora, float sx, float sy)
        {
            if (_bocaFundo == null || _bocaDentes == null || _corpo == null) return;
            // Ends a Bocejo once its time is up.
            if (_fecharBocaEm > 0f && agora >= _fecharBocaEm)
            {
                _fecharBocaEm = -1f;
                _bocaAlvo = 0f;
            }
            // Uses rate 12 when the mouth opens and rate 16 when it closes.
            _boca = M.Aproxima(_boca, _bocaAlvo, _bocaAlvo > _boca ? 12f : 16f, Time.deltaTime);

            // The mouth is hidden when nearly closed, when the body is over 30% melted or when it
            // is squashed almost flat. Active state is only toggled on change.
            bool aberta = _boca > 0.03f && _liquido < 0.3f && sy > 0.05f;
            if (_bocaFundo.gameObject.activeSelf != aberta)
            {
                _bocaFundo.gameObject.SetActive(aberta);
                _bocaDentes.gameObject.SetActive(aberta);
            }
            if (!aberta) return;

            V2 p = BocaPos();
            float z = _corpo.transform.position.z;
            // Even a barely open mouth is drawn at 36% of its height.
            float abre = 0.36f + 0.64f * _boca;
            // The back is drawn just in front of the body and the teeth slightly further in front.
            _bocaFundo.transform.position = new Vector3(p.X, p.Y - 0.06f * _boca * sy, z - 0.0001f);
            _bocaFundo.transform.localScale = new Vector3(sx, sy * abre, 1f);
            _bocaDentes.transform.position = new Vector3(p.X, p.Y - 0.06f * _boca * sy, z - 0.0002f);
            _bocaDentes.transform.localScale = new Vector3(sx, sy * abre, 1f);
        }

        internal static float ZDentroDaBoca
        {
            get
            {
                if (_corpo == null) return _pos.Y / 1000f;
                // This depth lies between the mouth back and the teeth, so objects placed here
                // appear inside the mouth.
                return _corpo.transform.position.z - 0.00015f;
            }
        }

        private static void Tremer(float dur, float forca)
        {
            // Any failure to find or shake the camera is ignored.
            try
            {
                var cam = Camera.main != null ? Camera.main.GetComponent<FollowerCamera>() : null;
                if (cam != null) cam.ShakeScreen(dur, forca);
            }
            catch { }
        }
    }
}
