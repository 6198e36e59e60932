using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using AmongUs.GameOptions;
using UnityEngine;

namespace GarroTo.Servidor;

/// <summary>
/// Espectro que atravessa as paredes — SOMENTE na regiao do servidor dono.
/// A api diz se o modo esta ligado na nossa sala; enquanto atravessa, a
/// coleira segura o boneco no chao da parte do mapa em que ele esta.
/// </summary>
internal sealed partial class EspectroAtravessa : MonoBehaviour
{
    private bool _ligada;           // a api ligou o modo "passa por tudo"
    private bool _perguntando;      // pergunta em curso
    private bool   _regiao;              // a regiao atual e a do servidor dono
    private bool _avisouAtravessa;

    private int    _tentativas;          // perguntas feitas
    private float  _proxPergunta;
    private float  _proxRegiao;

    // depois de um erro: nao mexe em nada ate esta hora
    private float  _pausaAte;

    private Collider2D? _desligado;   // collider que desligamos
    private static int _erros;        // erros seguidos (para de logar)

    /// <summary>
    /// Coleira: a grade da parte do mapa em que o eu esta.
    /// </summary>
    private Grade? _gradeDaColeira;
    private Rigidbody2D? _corpoDaColeira;
    private Transform? _bonecoDaColeira;
    private Vector2 _ultimo;
    private bool _temUltimo;
    private bool _atravessando;
    private bool _viuParado;
    private bool _aparecendo;

    // volta maxima ate o chao quando se aparece fora do que o jogo deixa parar
    private const float RaioDaVolta = 80f;
    private IntPtr _nave = IntPtr.Zero;

    public EspectroAtravessa(IntPtr ptr) : base(ptr) { }

    private void Update()
    {
        float agora = Time.unscaledTime;
        // While the pause set after an error is running, the whole frame is skipped, so a
        // repeating exception is tried at most once every 2 s.
        if (agora < _pausaAte) return;
        try
        {
            Quadro(agora);
        }
        catch (Exception e)
        {
            _pausaAte = agora + 2f;
            // The collider is given back before anything else, so a failing frame does not leave
            // it switched off; if even that throws, the reference is dropped so later calls do not
            // touch it again.
            try { Religar(); } catch { _desligado = null; }
            // _erros is static and shared with the leash, so only the first five failures overall
            // are logged.
            if (_erros++ < 5) Plugin.Registro.LogWarning("[espectro] " + e.GetType().Name + ": " + e.Message);
        }
    }

    private void OnDisable()
    {
        // Turning the component off gives the collider back and clears the match state, so a later
        // enable starts with no stale grid or last point.
        try { Religar(); } catch { _desligado = null; }
        Esquecer();
    }

    // Coleira: enquanto atravessa, cada passo da fisica e conferido contra o
    // chao da parte do mapa; fora dele, o boneco volta para o ultimo ponto
    // permitido.
    private void FixedUpdate()
    {
        // The leash acts only while passing through, and not during the appearing step, which
        // moves the body itself.
        if (_gradeDaColeira is null || !_atravessando || _aparecendo)
        {
            return;
        }
        if (Time.unscaledTime < _pausaAte)
        {
            return;
        }
        try
        {
            Segurar();
        }
        catch (Exception e)
        {
            // With no grid the leash is off until a grid is set again, and the character is not
            // held at all.
            _gradeDaColeira = null; // falha segurando: solta a coleira
            if (_erros++ < 5) Plugin.Registro.LogWarning("[espectro] coleira: " + e.GetType().Name + ": " + e.Message);
        }
    }

    private void Segurar()
    {
        Rigidbody2D? corpo = _corpoDaColeira;
        Transform? boneco = _bonecoDaColeira;
        if (corpo is null || boneco is null)
        {
            return;
        }
        Vector2 fisica = corpo.position;
        Vector3 visual = boneco.position;
        // Both the physics body and the drawn transform are checked; a point counts as good only
        // when both are inside the widened floor.
        bool fisicaOk = _gradeDaColeira!.Permitido(fisica.x, fisica.y);
        // e o VISUAL tambem
        bool visualOk = _gradeDaColeira!.Permitido(visual.x, visual.y);
        if (fisicaOk && visualOk)
        {
            // Only the physics position is stored, and both body and transform are put back to it.
            _ultimo = fisica;
            _temUltimo = true;
            return;
        }
        // saiu do que o jogo deixa parar: volta para o ultimo ponto bom
        if (!_temUltimo)
        {
            // Before any good point has been seen there is nowhere to return to, so the character
            // is left where it is.
            return; // ainda nao viu o lugar
        }
        // Only x and y are restored; the transform keeps its own z.
        boneco.position = new Vector3(_ultimo.x, _ultimo.y, visual.z);
        corpo.position = _ultimo;
        // Zeroing the velocity keeps the next physics step from carrying the body straight back
        // out.
        corpo.velocity = Vector2.zero;
    }

    private void Aparecendo(PlayerControl eu, Rigidbody2D corpo, Grade grade, Vector2 aqui, bool foraDaReuniao)
    {
        // This is set first so FixedUpdate leaves the body alone while it is moved here.
        _aparecendo = true;
        _atravessando = false;
        _viuParado = false;
        // fora do chao: volta para o chao mais perto de onde apareceu — pela
        // rede quando houver NetTransform
        if (foraDaReuniao && !grade.Alcancavel(aqui.x, aqui.y))
        {
            if (grade.ChaoMaisPerto(aqui.x, aqui.y, RaioDaVolta, out Vector2 chao))
            {
                // With a NetTransform the move goes through SnapTo so it is sent over the network;
                // without one only the local body moves.
                if (eu.NetTransform is not null)
                {
                    eu.NetTransform.SnapTo(chao);
                }
                else
                {
                    corpo.position = chao;
                    corpo.velocity = Vector2.zero;
                }
                Plugin.Registro.LogInfo("[espectro] apareceu fora do chao: voltou " + Vector2.Distance(aqui, chao).ToString("0.00", CultureInfo.InvariantCulture) + " u para o chao mais perto");
            }
            else
            {
                Plugin.Registro.LogWarning("[espectro] apareceu fora do chao e sem chao a menos de " + RaioDaVolta + " u");
            }
        }
        // The collider comes back only after any move, at the corrected spot.
        Religar();
    }

    /// <summary>
    /// Zera o que aprendemos da partida.
    /// </summary>
    private void Esquecer()
    {
        _atravessando = false;
        _viuParado = false;
        _aparecendo = false;
        _gradeDaColeira = null;
        _corpoDaColeira = null;
        _bonecoDaColeira = null;
        // Clearing the grid and bodies turns the leash off; _ultimo is kept but ignored while
        // _temUltimo is false.
        _temUltimo = false;
    }

    /// <summary>
    /// O mapa da partida — no tutorial, o do tutorial.
    /// </summary>
    private static int MapaDaPartida(AmongUsClient cliente)
    {
        if (cliente.NetworkMode == NetworkModes.FreePlay)
        {
            // In free play the map comes from the tutorial id, not the game options.
            return cliente.TutorialMapId;
        }
        IGameOptions? opcoes = GameOptionsManager.Instance != null ? GameOptionsManager.Instance.CurrentGameOptions : null;
        // -1 when no options exist; Grade.Do returns null for a negative map.
        return opcoes?.MapId ?? -1;
    }

    // ---------- identificacao pela api ----------

    private void Perguntar(float agora)
    {
        // At most three questions per instance, at least 8 s apart, one at a time, and only with a
        // key, while the api is not asking to wait, and in the owner's region.
        if (_perguntando || _tentativas >= 3 || agora < _proxPergunta || !SalaApi.TemChave || SalaApi.Esperando || !NaRegiao(agora))
        {
            return;
        }
        HttpClient? http = SalaApi.ClienteSeTiver();
        if (http is null)
        {
            return;
        }
        _perguntando = true;
        // Counted and timed before the request starts, so a failed request still uses one of the
        // three tries.
        _tentativas++;
        _proxPergunta = agora + 8f;
        // The ship and key are captured now and handed to Resposta with the reply, since both can
        // change while the request runs.
        nint daPartida = _nave;
        string usada = SalaApi.ChaveDeAgora; // a chave pode mudar no meio
        Task.Run(async () =>
        {
            int codigo = 0;
            // Stays null when there is no OK reply, unlike false, which means the server answered
            // without the mode on.
            bool? ligada = null;
            try
            {
                using HttpResponseMessage resposta = await http.GetAsync("https://sala-api.example/api/mod/sala/atual")
                    .ConfigureAwait(false);
                codigo = (int)resposta.StatusCode;
                // Every response goes through EsperarSePedir, not only OK ones.
                SalaApi.EsperarSePedir(resposta);
                if (resposta.StatusCode == HttpStatusCode.OK)
                {
                    using JsonDocument doc = JsonDocument.Parse(await resposta.Content.ReadAsStringAsync().ConfigureAwait(false));
                    JsonElement raiz = doc.RootElement;
                    // Only a JSON literal true at valores.espectro turns the mode on; missing,
                    // other types or the string "true" give false.
                    ligada = raiz.ValueKind == JsonValueKind.Object
                        && raiz.TryGetProperty("valores", out JsonElement v) && v.ValueKind == JsonValueKind.Object
                        && v.TryGetProperty("espectro", out JsonElement e) && e.ValueKind == JsonValueKind.True;
                }
            }
            catch
            {
                // Also resets a status already read, so a body that fails to parse is reported as
                // no response.
                codigo = 0; // sem resposta
            }
            // The result goes through SalaApi.Respostas so Resposta runs on the Unity thread, not
            // the pool thread.
            SalaApi.Respostas.Enqueue(() => Resposta(codigo, ligada, usada, daPartida)); // thread da Unity
        });
    }

    private bool NaRegiao(float agora)
    {
        // The region name is read at most every 0.5 s; in between the cached answer is used.
        if (agora < _proxRegiao)
        {
            return _regiao;
        }
        _proxRegiao = agora + 0.5f;
        IRegionInfo? regiao = DestroyableSingleton<ServerManager>.InstanceExists
            ? DestroyableSingleton<ServerManager>.Instance.CurrentRegion
            : null;
        // With no ServerManager or no current region, this counts as outside the region.
        _regiao = regiao is not null && regiao.Name == "BelreRen BR";
        return _regiao;
    }

    private void Religar()
    {
        Collider2D? fora = _desligado;
        // The field is cleared before enabling, so a throw from enabled leaves nothing to retry
        // later.
        _desligado = null;
        if (fora is not null)
        {
            fora.enabled = true;
        }
    }

    // ------------------------------------------------------------------
    // COLEIRA DO ESPECTRO
    //
    // UMA grade por mapa: o chao em que o jogo deixa parar, alargado pela
    // coleira.
    // ------------------------------------------------------------------

    internal sealed class Grade
    {
        /// <summary>
        /// Converted to cells in Ler: with a cell of 0.25 u this is 8 cells.
        /// </summary>
        internal const float Coleira = 2f; // u alem do chao que ainda contam como permitidos
        public int Mapa;

        private float _x0;
        private float _y0;
        private float _cel;
        private int _colunas;
        private int _linhas;
        private bool[]? _permitido;  // o chao alargado pela coleira
        /// <summary>
        /// Parts are counted through the four side neighbours, on the raw floor.
        /// </summary>
        internal const int MinimoDaParte = 64; // celulas: parte menor que isso nao conta como chao
        private bool[]? _chao;
        private HashSet<int>? _pequenas; // celulas das partes menores que o minimo

        private static readonly Dictionary<int, Grade> _grades = new();
        private static readonly HashSet<int> _pedindo = new();          // estao a caminho
        private static readonly Dictionary<int, float> _naoAntes = new(); // nao pergunta de novo antes disso
        /// <summary>
        /// Once a map's grid came from the server it is never asked for again.
        /// </summary>
        private static readonly HashSet<int> _doServidor = new();       // do servidor: ganha da local

        /// <summary>
        /// A grade do mapa <paramref name="mapa"/> — do servidor quando ja
        /// chegou, a local se nao.
        /// </summary>
        internal static Grade? Do(int mapa)
        {
            if (mapa < 0)
            {
                return null;
            }
            if (_grades.TryGetValue(mapa, out Grade? g))
            {
                return g;
            }

            // A local grid is cached and later replaced by the server's; a local read that fails
            // is not cached and is parsed again on the next call.
            g = Ler(GradesDosMapas.DoMapa(mapa), mapa); // local: aparece na hora
            if (g != null)
            {
                _grades[mapa] = g;
            }
            return g;
        }

        public bool Permitido(float x, float y)
        {
            // Floor, not truncation: with x0 = 0, cel 0.5 and x = -0.2 the index is -1 and falls
            // outside; truncation would give 0.
            int i = (int)Math.Floor((x - _x0) / _cel);
            int j = (int)Math.Floor((y - _y0) / _cel);
            // Anything outside the grid counts as not allowed.
            return i >= 0 && j >= 0 && i < _colunas && j < _linhas && _permitido![j * _colunas + i];
        }

        /// <summary>
        /// Pede a grade deste mapa a api; quando chega, ganha da local.
        /// </summary>
        internal static void Pedir(int mapa)
        {
            // Only maps 0 to 5 are asked for, and never while one is in flight or already came
            // from the server.
            if (mapa < 0 || mapa > 5 || _doServidor.Contains(mapa) || _pedindo.Contains(mapa))
            {
                return;
            }
            if (_naoAntes.TryGetValue(mapa, out float naoAntes) && Time.unscaledTime < naoAntes)
            {
                return; // pediu ha pouco: tenta de novo em 15 s
            }
            HttpClient? http = SalaApi.ClienteSeTiver();
            if (http is null || SalaApi.Esperando)
            {
                return;
            }
            _pedindo.Add(mapa);
            // The 15 s mark is set when asking, so a failure is retried no sooner than 15 s after
            // that attempt began.
            _naoAntes[mapa] = Time.unscaledTime + 15f;
            string usada = SalaApi.ChaveDeAgora;
            Task.Run(async () =>
            {
                int codigo = 0;
                Grade? lida = null;
                try
                {
                    using HttpResponseMessage resposta = await http.GetAsync("https://sala-api.example/api/mod/mapas/" + mapa + "/chao").ConfigureAwait(false);
                    codigo = (int)resposta.StatusCode;
                    SalaApi.EsperarSePedir(resposta);
                    if (resposta.StatusCode == HttpStatusCode.OK)
                    {
                        using JsonDocument doc = JsonDocument.Parse(await resposta.Content.ReadAsStringAsync().ConfigureAwait(false));
                        if (doc.RootElement.ValueKind == JsonValueKind.Object
                            && doc.RootElement.TryGetProperty("grade", out JsonElement valor)
                            && valor.ValueKind == JsonValueKind.String)
                        {
                            // Server text goes through the same checks; a malformed grid gives
                            // null and the local one stays.
                            lida = Ler(valor.GetString(), mapa);
                        }
                    }
                }
                catch
                {
                    lida = null; // sem grade desta vez
                }
                SalaApi.Respostas.Enqueue(() =>
                {
                    // The shared sets are only touched here, on the Unity thread; the pool thread
                    // only builds lida.
                    _pedindo.Remove(mapa);
                    // Every status is passed on, including 0 for no response.
                    SalaApi.Recusada(codigo, usada);
                    if (lida != null)
                    {
                        _grades[mapa] = lida;
                        _doServidor.Add(mapa);
                    }
                    Plugin.Registro.LogInfo("[espectro] grade do mapa " + mapa + ": " + (lida != null ? "ok" : "sem resposta (" + codigo + ")"));
                });
            });
        }

        /// <summary>Le uma grade em texto — descarta se estiver torta.</summary>
        internal static Grade? Ler(string? texto, int mapa)
        {
            // The size limit is checked before splitting, so a huge text is never split.
            if (string.IsNullOrEmpty(texto) || texto.Length > 2_000_000)
            {
                return null; // vazia ou grande demais
            }
            Grade g = new() { Mapa = mapa };
            bool[]? chao = null;
            foreach (string raw in texto.Split('\n'))
            {
                string linha = raw.Trim();
                string[] sep = linha.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (sep.Length == 0)
                {
                    continue;
                }
                // "p cel" sets the cell size, "m" sets origin and size in fields 4 to 7, "l row
                // start len ..." marks runs; other tags and wrong field counts are ignored.
                switch (sep[0])
                {
                    case "p" when sep.Length == 2:
                        g._cel = Numero(sep[1]);
                        break;
                    case "m" when sep.Length == 7:
                        g._x0 = Numero(sep[3]);
                        g._y0 = Numero(sep[4]);
                        // A field that is not a number makes int.Parse throw out of Ler instead of
                        // returning null.
                        g._colunas = int.Parse(sep[5], CultureInfo.InvariantCulture);
                        g._linhas = int.Parse(sep[6], CultureInfo.InvariantCulture);
                        // At most 1,000,000 cells; the product is taken as long so 50000 x 50000
                        // cannot wrap around before the check.
                        if (g._colunas <= 0 || g._linhas <= 0 || (long)g._colunas * g._linhas > 1_000_000)
                        {
                            return null;
                        }
                        // A second "m" line replaces the array and drops the runs read before it.
                        chao = new bool[g._colunas * g._linhas];
                        break;
                    // "l" lines before "m" are ignored; each needs the row plus at least one start
                    // and length pair.
                    case "l" when chao != null && sep.Length >= 4 && sep.Length % 2 == 0:
                        int numeroDaLinha = int.Parse(sep[1], CultureInfo.InvariantCulture);
                        if (numeroDaLinha < 0 || numeroDaLinha >= g._linhas)
                        {
                            return null;
                        }
                        for (int k = 2; k < sep.Length; k += 2)
                        {
                            int inicio = int.Parse(sep[k], CultureInfo.InvariantCulture);
                            int tamanho = int.Parse(sep[k + 1], CultureInfo.InvariantCulture);
                            // A run must fit in its row: with 100 columns, start 95 with length 5
                            // passes, length 6 rejects the whole grid.
                            if (inicio < 0 || tamanho <= 0 || inicio + tamanho > g._colunas)
                            {
                                return null;
                            }
                            for (int j = inicio; j < inicio + tamanho; j++)
                            {
                                chao[numeroDaLinha * g._colunas + j] = true;
                            }
                        }
                        break;
                }
            }
            // Needs an "m" line and a positive cell size; the negated test also rejects NaN.
            if (chao is null || !(g._cel > 0f))
            {
                return null;
            }
            g._chao = chao;

            int colunas = g._colunas;
            int linhas = g._linhas;
            // distancia (em celulas) de cada celula ate o chao mais perto
            float[] distancia = new float[colunas * linhas];
            for (int i = 0; i < distancia.Length; i++)
            {
                // Two-pass distance: a straight step costs 1 and a diagonal 1.4142; 1e9 stands for
                // no floor found yet.
                distancia[i] = chao[i] ? 0f : 1e9f;
            }
            // primeira passada: de baixo para cima, da esquerda para a direita
            for (int j = 0; j < linhas; j++)
            {
                for (int i = 0; i < colunas; i++)
                {
                    int a = j * colunas + i;
                    if (distancia[a] == 0f)
                    {
                        continue;
                    }
                    float d = distancia[a];
                    if (i > 0) { d = Math.Min(d, distancia[a - 1] + 1f); }
                    if (j > 0)
                    {
                        d = Math.Min(d, distancia[a - colunas] + 1f);
                        if (i > 0) { d = Math.Min(d, distancia[a - colunas - 1] + 1.4142f); }
                        if (i < colunas - 1) { d = Math.Min(d, distancia[a - colunas + 1] + 1.4142f); }
                    }
                    distancia[a] = d;
                }
            }
            // segunda passada: no sentido contrario
            for (int j = linhas - 1; j >= 0; j--)
            {
                for (int i = colunas - 1; i >= 0; i--)
                {
                    int a = j * colunas + i;
                    if (distancia[a] == 0f)
                    {
                        continue;
                    }
                    float d = distancia[a];
                    if (i < colunas - 1) { d = Math.Min(d, distancia[a + 1] + 1f); }
                    if (j < linhas - 1)
                    {
                        d = Math.Min(d, distancia[a + colunas] + 1f);
                        if (i < colunas - 1) { d = Math.Min(d, distancia[a + colunas + 1] + 1.4142f); }
                        if (i > 0) { d = Math.Min(d, distancia[a + colunas - 1] + 1.4142f); }
                    }
                    distancia[a] = d;
                }
            }
            // A cell of 0.5 gives 4 cells: three straight steps plus one diagonal (4.41) is
            // outside.
            float maximo = Coleira / g._cel; // Coleira u => celulas
            g._permitido = new bool[distancia.Length];
            for (int k = 0; k < distancia.Length; k++)
            {
                g._permitido[k] = distancia[k] <= maximo;
            }
            return g;
        }

        private static float Numero(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

        // -------- chao cru (sem a coleira) --------

        private bool Em(int i, int j)
        {
            return i >= 0 && j >= 0 && i < _colunas && j < _linhas && _chao![j * _colunas + i];
        }

        public bool Alcancavel(float x, float y)
        {
            // Raw floor, without the leash margin.
            return Em((int)Math.Floor((x - _x0) / _cel), (int)Math.Floor((y - _y0) / _cel));
        }

        /// <summary>
        /// O centro da celula de chao mais perto de (x, y), a no maximo
        /// <paramref name="raio"/> u — so celulas com chao em volta e fora das
        /// partes pequenas.
        /// </summary>
        public bool ChaoMaisPerto(float x, float y, float raio, out Vector2 chao)
        {
            chao = default;
            // NaN or infinite coordinates and a radius that is not positive give false.
            if (float.IsNaN(x) || float.IsInfinity(x) || float.IsNaN(y) || float.IsInfinity(y) || !(raio > 0f))
            {
                return false;
            }
            float gx = (x - _x0) / _cel;
            float gy = (y - _y0) / _cel;
            // Keeps the int casts below in range.
            if (Math.Abs(gx) > 1e6f || Math.Abs(gy) > 1e6f)
            {
                return false;
            }
            int ci = (int)Math.Floor(gx);
            int cj = (int)Math.Floor(gy);
            // Radius 80 with a cell of 0.5 searches up to 160 square rings.
            int aneis = (int)Math.Ceiling(raio / _cel);
            bool achou = false;
            float melhor = 0f;
            for (int anel = 0; anel <= aneis; anel++)
            {
                for (int dj = -anel; dj <= anel; dj++)
                {
                    // nas linhas da borda do anel anda tudo; nas do meio, so as duas pontas
                    int passo = dj == -anel || dj == anel ? 1 : 2 * anel;
                    for (int di = -anel; di <= anel; di += Math.Max(1, passo))
                    {
                        int i = ci + di;
                        int j = cj + dj;
                        // A candidate needs floor in its whole 3x3 block and must not belong to a
                        // small part.
                        if (!Interna(i, j))
                        {
                            continue;
                        }
                        float cx = _x0 + (i + 0.5f) * _cel;
                        float cy = _y0 + (j + 0.5f) * _cel;
                        float d2 = (cx - x) * (cx - x) + (cy - y) * (cy - y);
                        // Distance is measured to the cell centre and must be within raio.
                        if (d2 <= raio * raio && (!achou || d2 < melhor))
                        {
                            achou = true;
                            melhor = d2;
                            chao = new Vector2(cx, cy);
                        }
                    }
                }
                // Any centre in the next ring is at least (anel + 0.5) cells away along one axis,
                // so a best within that cannot be beaten.
                if (achou && Math.Sqrt(melhor) <= (anel + 0.5f) * _cel)
                {
                    break; // nenhum anel de fora pode ter coisa mais perto
                }
            }
            return achou;
        }

        private bool Interna(int i, int j)
        {
            for (int dj = -1; dj <= 1; dj++)
            {
                for (int di = -1; di <= 1; di++)
                {
                    if (!Em(i + di, j + dj))
                    {
                        return false;
                    }
                }
            }
            return !Pequenas().Contains(j * _colunas + i);
        }

        private HashSet<int> Pequenas()
        {
            // Computed once per grid, then reused.
            if (_pequenas != null)
            {
                return _pequenas;
            }
            HashSet<int> pequenas = new();
            bool[] visto = new bool[_chao!.Length];
            Queue<int> fila = new();
            List<int> parte = new();
            for (int inicio = 0; inicio < visto.Length; inicio++)
            {
                if (visto[inicio] || !_chao[inicio])
                {
                    continue;
                }
                parte.Clear();
                // Marked when queued, so each cell enters the queue once.
                visto[inicio] = true;
                fila.Enqueue(inicio);
                while (fila.Count > 0)
                {
                    int atual = fila.Dequeue();
                    parte.Add(atual);
                    int ci = atual % _colunas;
                    int cj = atual / _colunas;
                    for (int v = 0; v < 4; v++)
                    {
                        int ni = ci + (v == 0 ? 1 : v == 1 ? -1 : 0);
                        int nj = cj + (v == 2 ? 1 : v == 3 ? -1 : 0);
                        if (Em(ni, nj))
                        {
                            int vizinho = nj * _colunas + ni;
                            if (!visto[vizinho])
                            {
                                visto[vizinho] = true;
                                fila.Enqueue(vizinho);
                            }
                        }
                    }
                }
                // A 5 x 10 island has 50 cells, below 64, so none of its cells can be a landing
                // point.
                if (parte.Count < MinimoDaParte)
                {
                    pequenas.UnionWith(parte);
                }
            }
            _pequenas = pequenas;
            return pequenas;
        }
    }
}
