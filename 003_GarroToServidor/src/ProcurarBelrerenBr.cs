using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GarroTo.Servidor;

// Na região BelreRen BR, o Find a Game ganha etiquetas, molduras e efeitos nas fichas das salas, com
// o que o servidor manda sobre cada uma, e um resumo no painel de detalhes. Nas outras regiões
// nada muda.
internal sealed class ProcurarBelrerenBr : MonoBehaviour
{
    /// <summary>
    /// Raised whenever the room list is replaced or emptied. Cards and the details panel keep the
    /// value they were built with, and a mismatch makes them rebuild.
    /// </summary>
    private static int _versao;
    private static string _etag;
    /// <summary>
    /// Only ever replaced as a whole, and only inside the callback the main thread runs, so Decorar
    /// and OlharMais never see a half-filled dictionary.
    /// </summary>
    private static Dictionary<int, Sala> _salas = new();
    /// <summary>
    /// Allows one request at a time. It is cleared in the queued callback, not when the background
    /// task ends.
    /// </summary>
    private static bool _pedindo;
    private static float _proxima;
    /// <summary>
    /// Seconds between requests. The server can change it through "proximaEmSeg", but only to a
    /// value from 5 to 120.
    /// </summary>
    private static float _intervalo = 10;
    private static bool _avisouErro;

    /// <summary>
    /// Per instance, unlike the rest of the state. It limits decorating and the panel check to one
    /// pass every 0.2 s, while Animar runs every frame.
    /// </summary>
    private float _olhar;

    public ProcurarBelrerenBr(IntPtr ptr) : base(ptr)
    {
    }

    /// <summary>
    /// What the server said about one room, already clamped and cut by Ler.
    /// </summary>
    private sealed class Sala
    {
        public int Criadores;
        public bool Fixada;
        public bool SoMod;
        public string Nivel;
        public string Codigo;
        public string Chance;
        public int Faixa = 4;
        public int Xp = 1;
        public readonly List<KeyValuePair<string, bool>> Mods = new();
    }

    // O recibo da ficha: o que ela tinha antes da gente mexer (fundos, cores e tamanho da letra)
    // e o que a gente escreveu nela.
    private sealed class Ficha
    {
        /// <summary>
        /// True only when Aplicar actually changed something. Desfazer is called, and the rewrite
        /// check in Decorar is trusted, only while this is set.
        /// </summary>
        public bool Mexida;
        public SpriteRenderer Fundo1;
        public SpriteRenderer Fundo2;
        public Sprite Sprite1;
        public Sprite Sprite2;
        public Color CorFundo1;
        public Color CorFundo2;
        public Color CorTexto1;
        public Color CorTexto2;
        public bool Auto1;
        public bool Auto2;
        public float Tam1;
        public float Tam2;
        public string Escrito1;
        public string Escrito2;
        // O efeito do destaque: a moldura na borda, o brilho que pulsa em volta e a faixa de luz
        // que varre a ficha.
        public GameObject Moldura;
        public GameObject Brilho;
        public GameObject Faixa;
        public int Efeito;
        public Color CorDoEfeito;
        public int Id = int.MinValue;
        /// <summary>
        /// _versao starts at 0 and only grows, so -1 makes the first Decorar pass over a new
        /// receipt always redo the card.
        /// </summary>
        public int Versao = -1;
    }

    // O painel de detalhes dessa sala, junto das peças que ele montou.
    private sealed class Mais
    {
        public int Id = int.MinValue;
        public int Versao = -1;
        public readonly List<GameObject> Pecas = new();
        public Transform Entrar;
        public Vector3 EntrarAntes;
    }

    /// <summary>
    /// Keyed by the container's native pointer. Passo clears it when the search screen goes away,
    /// because those pointers no longer refer to live cards.
    /// </summary>
    private static readonly Dictionary<IntPtr, Ficha> _fichas = new();
    private static Mais _mais;
    private static Sprite _pilula;      // fundo da etiqueta
    private static Sprite _moldura;    // só a casca da borda da ficha
    private static Sprite _brilho;    // halo em volta da moldura
    private static Sprite _faixa;     // o facho de luz que varre a ficha

    private static readonly Color Vermelho = Cor(0xD9, 0x24, 0x29);
    private static readonly Color Ouro = Cor(0xF5, 0xC5, 0x18);
    private static readonly Color SobreOuro = Cor(0x1A, 0x14, 0x00);     // tinta escura pra ouro ler
    private static readonly Color Roxo = Cor(0x7C, 0x3A, 0xED);
    private static readonly Color Laranja = Cor(0xF9, 0x73, 0x16);
    private static readonly Color SobreLaranja = Cor(0x1A, 0x0A, 0x00);
    private static readonly Color AzulFundo = Cor(0x12, 0x21, 0x3A);
    private static readonly Color AzulTexto = Cor(0x6C, 0xB0, 0xFF);
    private static readonly Color ModFundo = Cor(0x3A, 0x12, 0x14);
    private static readonly Color ModTexto = Cor(0xFF, 0x5A, 0x5A);

    private static ManualLogSource Log => Plugin.Registro;

    /// <summary>
    /// Takes 0–255 channels, e.g. 0xD9 = 217 becomes 0.851, always fully opaque.
    /// </summary>
    private static Color Cor(int r, int g, int b)
        => new(r / 255f, g / 255f, b / 255f, 1);

    // A primeira exceção aparece no log, o resto se cala.
    private void Update()
    {
        try
        {
            Passo();
        }
        catch (Exception excecao)
        {
            // Static, so only the first exception while the plugin is loaded gets logged, whatever
            // screen it came from.
            if (_avisouErro) return;
            _avisouErro = true;
            Log.LogWarning("[procurar] " + excecao.GetType().Name + ": " + excecao.Message);
        }
    }

    private void Passo()
    {
        if (!FindAGameManager.InstanceExists)
        {
            // Saiu da busca: o painel de detalhes morre com a tela dele, e as fichas
            // antigas não existem mais.
            if (_fichas.Count > 0)
            {
                _fichas.Clear();
                // The panel's pieces are not destroyed here: they went away with the screen, so
                // only the reference is dropped.
                _mais = null;
            }

            return;
        }

        FindAGameManager tela = FindAGameManager.Instance;
        bool aqui = NaRegiao();

        if (aqui && !_pedindo && Time.unscaledTime >= _proxima) Pedir(tela);

        if (Time.unscaledTime >= _olhar)
        {
            // Decorating and the panel check run at most five times a second. The moving effects
            // still update every frame through Animar.
            _olhar = Time.unscaledTime + 0.2f;
            Decorar(tela, aqui);
            OlharMais(tela, aqui);
        }

        Animar();
    }

    private static bool NaRegiao()
        => ServerManager.InstanceExists && ServerManager.Instance.CurrentRegion?.Name == "BelreRen BR";

    private void Pedir(FindAGameManager tela)
    {
        // The timer moves forward before any early return. With no client, a wait in progress or
        // the refusal pause, the next try still waits a full interval.
        _proxima = Time.unscaledTime + _intervalo;
        HttpClient? cliente = SalaApi.ClienteSeTiver();
        if (cliente == null || SalaApi.Esperando) return;
        // Não chama a rede enquanto dura a pausa de uma recusa do servidor.
        if (SalaApi.PausaDaRecusa) return;

        _pedindo = true;
        // Both values are read on the main thread before Task.Run, so the background task never
        // touches the statics.
        string usada = SalaApi.ChaveDeAgora;
        string etag = _etag;

        // ConfigureAwait(false): esta continuação roda fora da thread principal do jogo, então aqui
        // só se lê a resposta; o resto vai pra fila que a thread principal esvazia (SalaApi.Respostas).
        Task.Run(async () =>
        {
            // 0 stands for "no usable answer": a network failure, or a 200 whose body failed to
            // parse. It lands in the branch that empties the list.
            int codigo = 0;
            string? novaEtag = null;
            Dictionary<int, Sala>? novas = null;
            int proxima = 0;
            try
            {
                using var pedido = new HttpRequestMessage(HttpMethod.Get, "https://salas.example/api/mod/salas");
                // Sending the last ETag lets the server answer 304, which keeps the current list
                // untouched.
                if (!string.IsNullOrEmpty(etag)) pedido.Headers.TryAddWithoutValidation("If-None-Match", etag);

                using HttpResponseMessage r = await cliente.SendAsync(pedido).ConfigureAwait(false);
                codigo = (int)r.StatusCode;
                novaEtag = r.Headers.ETag?.ToString();
                SalaApi.EsperarSePedir(r);
                if (r.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    using JsonDocument dados = JsonDocument.Parse(await r.Content.ReadAsStringAsync().ConfigureAwait(false));
                    // Ler returns an empty dictionary, never null, when "salas" is missing. A 200
                    // without a list therefore clears every room and bumps _versao.
                    novas = Ler(dados.RootElement, out proxima);
                }
            }
            catch
            {
                codigo = 0;
            }

            // Everything that touches the statics or Unity objects runs inside this queued action.
            SalaApi.Respostas.Enqueue(() =>
            {
                // Cleared first, so an exception later in this callback cannot block all further
                // requests.
                _pedindo = false;
                SalaApi.Recusada(codigo, usada);
                if (novas != null)
                {
                    _salas = novas;
                    _etag = novaEtag;
                    _versao++;
                    // A missing value parses as 0 and keeps the current interval. 30 means polling
                    // every 30 s. Values such as 2 or 600 are ignored.
                    if (proxima >= 5 && proxima <= 120) _intervalo = proxima;
                }
                // Qualquer resposta que não seja 200 nem 304 esvazia a lista, pra não mostrar
                // salas velhas. O 304 fica com o que já se sabia.
                else if (codigo != 304 && codigo != 200 && _salas.Count > 0)
                {
                    // Only when there was something to drop. Repeated failures then don't keep
                    // raising _versao and forcing every card to rebuild.
                    _salas = new();
                    _etag = null;
                    _versao++;
                }
            });
        });
    }

    private static Dictionary<int, Sala> Ler(JsonElement raiz, out int proxima)
    {
        // A missing value, a non-number or one outside Int32 all give 0, which the caller treats
        // as "keep the interval".
        proxima = raiz.TryGetProperty("proximaEmSeg", out JsonElement n)
            && n.ValueKind == JsonValueKind.Number && n.TryGetInt32(out int ns) ? ns : 0;

        var nova = new Dictionary<int, Sala>();
        if (!raiz.TryGetProperty("salas", out JsonElement salas) || salas.ValueKind != JsonValueKind.Array) return nova;

        foreach (JsonElement o in salas.EnumerateArray())
        {
            // At most 300 rooms are kept. Extra entries are ignored.
            if (nova.Count >= 300) break;
            if (o.ValueKind != JsonValueKind.Object) continue;
            // Entries without an integer id are skipped. With a duplicate id, the later entry wins
            // at the assignment below.
            if (!o.TryGetProperty("id", out JsonElement id) || !id.TryGetInt32(out int chave)) continue;

            var sala = new Sala
            {
                Faixa = Inteiro(o, "faixa", 4),
                Criadores = Math.Clamp(Inteiro(o, "criadores", 0), 0, 99),
                Fixada = o.TryGetProperty("fixada", out var fx) && fx.ValueKind == JsonValueKind.True,
                SoMod = o.TryGetProperty("soMod", out var sm) && sm.ValueKind == JsonValueKind.True,
            };

            if (o.TryGetProperty("destaque", out var d) && d.ValueKind == JsonValueKind.Object)
            {
                string nivel = Texto(d, "nivel", 10);
                // Any other level string means no highlight.
                sala.Nivel = nivel is "ultra" or "limitado" or "raro" ? nivel : null;
                // The invariant culture keeps the code's case the same on every system locale.
                sala.Codigo = Texto(d, "codigo", 6).ToUpperInvariant();
                sala.Chance = Texto(d, "texto", 12);
                sala.Xp = Math.Clamp(Inteiro(d, "xp", 1), 1, 100);
                // A highlight needs a code. Without one the level is dropped, so the card gets no
                // level label and no level frame.
                if (sala.Codigo.Length == 0) sala.Nivel = null;
            }

            if (o.TryGetProperty("mods", out var mods) && mods.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement m in mods.EnumerateArray())
                {
                    if (sala.Mods.Count >= 4) break;
                    // The first non-object entry ends the mod list, unlike the room list, which
                    // only skips bad entries.
                    if (m.ValueKind != JsonValueKind.Object) break;
                    string nome = Texto(m, "nome", 24);
                    // Empty names are skipped and don't count toward the limit of four.
                    if (nome.Length > 0)
                        sala.Mods.Add(new KeyValuePair<string, bool>(
                            nome, m.TryGetProperty("ligado", out var l) && l.ValueKind == JsonValueKind.True));
                }
            }

            nova[chave] = sala;
        }

        return nova;
    }

    private static int Inteiro(JsonElement o, string nome, int padrao)
        => o.TryGetProperty(nome, out var x) && x.ValueKind == JsonValueKind.Number && x.TryGetInt32(out int v)
            ? v : padrao;

    /// <summary>
    /// Never returns null: a missing field or a non-string gives "", so Codigo.Length is always
    /// readable.
    /// </summary>
    private static string Texto(JsonElement o, string nome, int max)
        => o.TryGetProperty(nome, out var x) && x.ValueKind == JsonValueKind.String
            ? TextoPuro.De(x.GetString(), max) : "";

    private static void Decorar(FindAGameManager tela, bool aqui)
    {
        // gameContainers é a lista que o FindAGameManager já mantém,
        // com as fichas que estão na tela.
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<GameContainer>? containers =
            tela.gameContainers;
        if (containers == null) return;

        foreach (GameContainer c in containers)
        {
            if (c == null) continue;

            // O recibo guarda o estado da ficha antes da gente mexer, um por container.
            if (!_fichas.TryGetValue(c.Pointer, out Ficha? f))
            {
                // The receipt is taken the first time a card is seen, before anything here changes
                // it. A card missing a tag gets no receipt and is tried again on every pass.
                f = Guardar(c);
                if (f == null) continue;
                _fichas[c.Pointer] = f;
            }

            // Hidden cards keep their receipt and their marks until they are visible again.
            if (!c.gameObject.activeInHierarchy) continue;

            int id = c.gameListing.GameId;

            // Alguém mexeu no texto depois: outro mod ou o próprio jogo reescreveu a ficha.
            // A ficha só é refeita quando é outra sala, outra resposta, ou quando o que ela
            // mostra agora não é o que estava no recibo.
            Sala? sala = aqui && _salas.TryGetValue(id, out Sala? s) ? s : null;
            bool alguemMexeu = f.Mexida
                && (c.tag1.text != f.Escrito1 || c.tag2.text != f.Escrito2);

            // Same room, same response and text as it was left: nothing to do.
            if (f.Id == id && f.Versao == _versao && !alguemMexeu) continue;

            // If our text is still on the card, the game is asked to write its own again. If
            // someone else rewrote it, only the looks are restored and their text stays.
            if (f.Mexida && !alguemMexeu) Desfazer(c, f, reescrever: true);
            else if (f.Mexida) Desfazer(c, f, reescrever: false);

            f.Id = id;
            f.Versao = _versao;

            // With no room data (other region or unknown id), the card stays restored. Id and
            // Versao are still recorded, so it isn't redone until one of them changes.
            if (sala != null) Aplicar(c, f, sala);
        }
    }

    // O recibo de como a ficha ficou antes da gente mexer: os dois fundos com o sprite e a cor
    // originais, as cores e o tamanho da letra.
    private static Ficha? Guardar(GameContainer c)
    {
        // Both tags are required, because Desfazer and Aplicar use them without checking.
        if (c.tag1 == null || c.tag2 == null) return null;

        var f = new Ficha
        {
            Fundo1 = c.tag1.transform.parent != null ? c.tag1.transform.parent.GetComponent<SpriteRenderer>() : null,
            Fundo2 = c.tag2.transform.parent != null ? c.tag2.transform.parent.GetComponent<SpriteRenderer>() : null,
            CorTexto1 = c.tag1.color,
            CorTexto2 = c.tag2.color,
            Auto1 = c.tag1.enableAutoSizing,
            Auto2 = c.tag2.enableAutoSizing,
            Tam1 = c.tag1.fontSize,
            Tam2 = c.tag2.fontSize,
        };

        // Sprite and colour are stored only for backgrounds that exist. Desfazer checks the same
        // thing before restoring.
        if (f.Fundo1 != null) { f.Sprite1 = f.Fundo1.sprite; f.CorFundo1 = f.Fundo1.color; }
        if (f.Fundo2 != null) { f.Sprite2 = f.Fundo2.sprite; f.CorFundo2 = f.Fundo2.color; }

        return f;
    }

    // Volta a ficha ao que era. Com reescrever, o jogo escreve o texto da ficha de novo.
    private static void Desfazer(GameContainer c, Ficha f, bool reescrever)
    {
        if (f.Fundo1 != null) { f.Fundo1.sprite = f.Sprite1; f.Fundo1.color = f.CorFundo1; }
        if (f.Fundo2 != null) { f.Fundo2.sprite = f.Sprite2; f.Fundo2.color = f.CorFundo2; }

        c.tag1.color = f.CorTexto1;
        c.tag2.color = f.CorTexto2;
        c.tag1.enableAutoSizing = f.Auto1;
        c.tag2.enableAutoSizing = f.Auto2;
        c.tag1.fontSize = f.Tam1;
        c.tag2.fontSize = f.Tam2;

        // A moldura, o brilho e o facho são peças por sala: o que não fosse removido aqui
        // ficaria de uma sala pra outra.
        if (f.Moldura != null) Object.Destroy(f.Moldura);
        if (f.Brilho != null) Object.Destroy(f.Brilho);
        if (f.Faixa != null) Object.Destroy(f.Faixa);
        f.Moldura = f.Brilho = f.Faixa = null;
        // With 0, Animar skips this card.
        f.Efeito = 0;

        f.Mexida = false;
        // Runs after colours and sizes are restored, so the rewritten text starts from the
        // original look.
        if (reescrever) c.SetupGameInfo();
    }

    private static void Aplicar(GameContainer c, Ficha f, Sala sala)
    {
        bool mexeu = false;

        // Criadores de conteúdo, fixada e mod: se uma sala acumula mais de uma, só a mais
        // importante vai na primeira etiqueta.
        bool etiquetouSoMod = false;
        // First-tag priority: creators, then pinned, then mod.
        if (sala.Criadores > 0)
        {
            Etiqueta(c.tag1, f.Fundo1,
                sala.Criadores == 1 ? "1 Criador de Conteúdo" : sala.Criadores + " Criadores de Conteúdo",
                Vermelho, Color.white, f.Tam1);
            mexeu = true;
        }
        else if (sala.Fixada)
        {
            Etiqueta(c.tag1, f.Fundo1, "FIXADA", AzulFundo, AzulTexto, f.Tam1);
            mexeu = true;
        }
        else if (sala.SoMod)
        {
            Etiqueta(c.tag1, f.Fundo1, "MOD", ModFundo, ModTexto, f.Tam1);
            mexeu = etiquetouSoMod = true;
        }

        // O código e a chance do destaque vão na segunda etiqueta.
        if (sala.Nivel != null)
        {
            Etiqueta(c.tag2, f.Fundo2,
                sala.Codigo + " · " + sala.Chance,
                CorDoNivel(sala.Nivel), LetraDoNivel(sala.Nivel), f.Tam2);
            mexeu = true;
        }
        else if (sala.SoMod && !etiquetouSoMod)
        {
            // Mod moves to the second tag only when there is no highlight to show there.
            Etiqueta(c.tag2, f.Fundo2, "MOD", ModFundo, ModTexto, f.Tam2);
            mexeu = etiquetouSoMod = true;
        }

        // Sem etiqueta livre pro mod, ele vai na frente do texto da primeira.
        if (sala.SoMod && !etiquetouSoMod)
            c.tag1.text = "<color=#FF5A5A><b>MOD</b></color> · " + c.tag1.text;

        // A moldura da ficha na cor do destaque ou da etiqueta. Ultra e Limitado ganham também o
        // brilho, e o Ultra a faixa de luz.
        Color? corMoldura = sala.Nivel switch
        {
            "ultra" => Roxo,
            "limitado" => Laranja,
            _ when sala.Fixada => AzulTexto,
            _ when sala.Criadores > 0 => Vermelho,
            _ when sala.Nivel == "raro" => Ouro,
            _ when sala.SoMod => ModTexto,
            _ => null,
        };
        // Frame colour order differs from the tag order. Ultra and limited win, but raro ranks
        // below pinned and creators, so a pinned raro room gets a blue frame, not gold.
        if (corMoldura.HasValue)
        {
            // Without this child the card gets no frame or effects, and this block does not count
            // as a change.
            Transform? arte = c.transform.Find("Container/BorderBackground");
            if (arte != null)
            {
                var desenho = arte.GetComponent<SpriteRenderer>();
                // The renderer's size is only used in sliced or tiled mode. Otherwise a fallback
                // of 9.6 × 0.7 units is used.
                Vector2 tamanho = desenho != null && desenho.drawMode != SpriteDrawMode.Simple
                    ? desenho.size : new Vector2(9.6f, 0.7f);
                // 0.045 larger on each side than the art. Frame and glow sit 0.05 on opposite
                // sides of the art in depth.
                f.Moldura = Pedaco("BelreRenBrMoldura", arte.parent,
                    new Vector3(arte.localPosition.x, arte.localPosition.y, arte.localPosition.z - 0.05f),
                    Moldura(), tamanho + new Vector2(0.09f, 0.09f), corMoldura.Value);
                // 2 for ultra, 1 for limited, 0 for every other frame.
                f.Efeito = sala.Nivel == "ultra" ? 2 : sala.Nivel == "limitado" ? 1 : 0;
                f.CorDoEfeito = corMoldura.Value;

                if (f.Efeito > 0)
                {
                    // 0.25 wider and 0.21 taller than the art on each side. The starting alpha is
                    // overwritten by Animar on the next frame.
                    f.Brilho = Pedaco("BelreRenBrBrilho", arte.parent,
                        new Vector3(arte.localPosition.x, arte.localPosition.y, arte.localPosition.z + 0.05f),
                        Brilho(), tamanho + new Vector2(0.5f, 0.42f),
                        new Color(corMoldura.Value.r, corMoldura.Value.g, corMoldura.Value.b, 0.5f));
                }

                // A faixa de luz só aparece dentro da máscara da ficha.
                if (f.Efeito > 1)
                {
                    // Starts at x 0. Animar drives x every frame, keeping y and z.
                    f.Faixa = Pedaco("BelreRenBrFaixa", arte.parent,
                        new Vector3(0f, arte.localPosition.y, 0.15f),
                        Faixa(), new Vector2(0.9f, tamanho.y),
                        new Color(1f, 1f, 1f, 0.35f), fatiado: false);
                    f.Faixa.GetComponent<SpriteRenderer>().maskInteraction = SpriteMaskInteraction.VisibleInsideMask;
                }

                mexeu = true;
            }
        }

        // O recibo grava o texto que está lá AGORA, com a etiqueta e o mod já escritos: é ele que o
        // Decorar confere pra saber se outro mod reescreveu a ficha por cima.
        f.Mexida = mexeu;
        // Read back after every write, so the comparison in Decorar matches exactly what the
        // TextMeshPro now holds.
        f.Escrito1 = c.tag1.text;
        f.Escrito2 = c.tag2.text;
    }

    // A etiqueta: a letra encolhe até 55% do tamanho pra caber, e o fundo vira uma pílula.
    private static void Etiqueta(TextMeshPro t, SpriteRenderer fundo, string texto, Color corFundo, Color corTexto,
        float tamanho)
    {
        // The sizes come from the receipt, not the current size, so applying a label again never
        // keeps shrinking it. A size of 4 gives a range of 2.2 to 4.
        t.text = texto;
        t.color = corTexto;
        t.enableAutoSizing = true;
        t.fontSizeMax = tamanho;
        t.fontSizeMin = tamanho * 0.55f;

        if (fundo != null)
        {
            fundo.sprite = Pilula();
            fundo.color = corFundo;
        }
    }

    // Uma peça nova ao lado da arte da ficha. Fatiada, o sprite estica pelas 9 fatias no tamanho
    // pedido; senão, a escala estica o sprite inteiro.
    private static GameObject Pedaco(string nome, Transform pai, Vector3 pos, Sprite sprite, Vector2 tam,
        Color cor, bool fatiado = true)
    {
        var go = new GameObject(nome);
        // Same layer as the art, so it is rendered and culled the same way.
        go.layer = pai.gameObject.layer;
        go.transform.SetParent(pai, false);
        go.transform.localPosition = pos;

        var rend = go.AddComponent<SpriteRenderer>();
        rend.sprite = sprite;
        rend.color = cor;

        if (fatiado)
        {
            rend.drawMode = SpriteDrawMode.Sliced;
            rend.size = tam;
        }
        else
        {
            // The size is in units at 100 px per unit. The 32 × 8 light strip is 0.32 × 0.08
            // units, so a 0.9 × 0.7 target scales it by 2.8125 × 8.75.
            go.transform.localScale = new Vector3(
                tam.x / (sprite.rect.width / 100f),
                tam.y / (sprite.rect.height / 100f), 1f);
        }

        return go;
    }

    // Os efeitos que passeiam, quadro a quadro: o brilho pulsa na cor do destaque (mais forte no
    // Ultra) e a faixa de luz cruza a ficha de um lado pro outro.
    private static void Animar()
    {
        float t = Time.unscaledTime;
        foreach (Ficha f in _fichas.Values)
        {
            if (f.Efeito == 0) continue;

            if (f.Brilho != null)
            {
                var brilho = f.Brilho.GetComponent<SpriteRenderer>();
                // Ultra alpha swings 0.10–0.80 at 4.2 rad/s (about 1.5 s per pulse). Limited
                // swings 0.05–0.55 at 2.6 rad/s (about 2.4 s).
                float forca = (f.Efeito > 1 ? 0.45f : 0.30f)
                    + (f.Efeito > 1 ? 0.35f : 0.25f) * Mathf.Sin(t * (f.Efeito > 1 ? 4.2f : 2.6f));
                brilho.color = new Color(f.CorDoEfeito.r, f.CorDoEfeito.g, f.CorDoEfeito.b, Mathf.Clamp01(forca));
            }

            if (f.Faixa != null)
            {
                const float passo = 2.6f; // segundos pra cruzar a ficha
                // 0 to 1 over each 2.6 s, then back to 0: at t = 1.3 s the strip is at x 0, and it
                // jumps from 5.2 back to −5.2.
                float fase = t % passo / passo;
                Vector3 pos = f.Faixa.transform.localPosition;
                f.Faixa.transform.localPosition = new Vector3(Mathf.Lerp(-5.2f, 5.2f, fase), pos.y, pos.z);
            }
        }
    }

    // O painel de detalhes: só é refeito quando muda a sala aberta ou chega outra resposta.
    private static void OlharMais(FindAGameManager tela, bool aqui)
    {
        FindGameMoreInfoPopup p = tela.findGameMoreInfoPopUp;
        if (p == null) return;

        bool aberto = p.gameObject.activeInHierarchy;
        // int.MinValue marks "closed", so closing and reopening a room forces a rebuild.
        int id = aberto ? p.gameListing.GameId : int.MinValue;
        Sala? sala = aberto && aqui && _salas.TryGetValue(id, out Sala? s) ? s : null;

        // Having a room must match having pieces. A room with nothing built, or pieces left with
        // no room, forces a rebuild.
        if (_mais != null && _mais.Id == id && _mais.Versao == _versao && (sala == null) == (_mais.Pecas.Count == 0))
            return;

        // _mais must be assigned before MontarMais, which reads it instead of taking it as a
        // parameter.
        LimparMais();
        _mais = new Mais { Id = id, Versao = _versao };
        if (sala != null) MontarMais(tela, p, sala);
    }

    private static void LimparMais()
    {
        if (_mais == null) return;
        foreach (GameObject peca in _mais.Pecas)
            if (peca != null) Object.Destroy(peca);
        _mais.Pecas.Clear();
        // Puts the join button back where MontarMais found it.
        if (_mais.Entrar != null) _mais.Entrar.localPosition = _mais.EntrarAntes;
        _mais = null;
    }

    // Monta no painel um título, até duas etiquetas iguais às da ficha e até duas linhas de resumo
    // copiadas dos filtros do próprio painel.
    private static void MontarMais(FindAGameManager tela, FindGameMoreInfoPopup popup, Sala s)
    {
        Transform raiz = popup.transform;
        Transform? titulo = raiz.Find("TitleSettings");
        Transform? filtrosModo = raiz.Find("ClassicFilters/FiltersRoles");
        Transform? filtros = raiz.Find("ClassicFilters");
        // All three are needed to place the copies. Without any of them the panel stays as it is.
        if (titulo == null || filtrosModo == null || filtros == null) return;

        var linhas = new List<(string Texto, Color Fundo, Color Letra)>();
        // At most two labels: the level and creators come first, and pinned or mod only fill a
        // free slot.
        if (s.Nivel != null) linhas.Add((s.Codigo + " · " + s.Chance, CorDoNivel(s.Nivel),
            LetraDoNivel(s.Nivel)));
        if (s.Criadores > 0) linhas.Add((
            s.Criadores == 1 ? "1 Criador de Conteúdo" : s.Criadores + " Criadores de Conteúdo",
            Vermelho, Color.white));
        if (s.Fixada && linhas.Count < 2) linhas.Add(("FIXADA", AzulFundo, AzulTexto));
        if (s.SoMod && linhas.Count < 2) linhas.Add(("SÓ MOD", ModFundo, ModTexto));

        var itens = new List<KeyValuePair<string, string>>();
        foreach (KeyValuePair<string, bool> mod in s.Mods)
            itens.Add(new KeyValuePair<string, string>(mod.Key, mod.Value ? "Sim" : "Não"));
        if (s.Nivel == "ultra" && s.Xp > 1)
            itens.Add(new KeyValuePair<string, string>("Bônus de XP", s.Xp + "×"));
        // At most two items. Mods come first, so the XP bonus only shows with fewer than two mods.
        if (itens.Count > 2) itens.RemoveRange(2, itens.Count - 2);

        // Nada pra contar além do que os textos de fábrica já dizem? Fica como está.
        if (linhas.Count == 0 && itens.Count == 0) return;

        Mais m = _mais!;

        GameObject titulo2 = Instantiate(titulo.gameObject, raiz);
        titulo2.name = "BelreRenBrTitulo";
        // The title, labels and items share this strip at y −0.8 to −1.1.
        titulo2.transform.localPosition = new Vector3(titulo.localPosition.x, -0.8f, titulo.localPosition.z);
        Traduzivel(titulo2);
        var t2 = titulo2.GetComponentInChildren<TextMeshPro>();
        if (t2 != null) t2.text = "BELREREN BR";
        m.Pecas.Add(titulo2);

        // O molde das etiquetas é o fundo da segunda etiqueta da primeira ficha que tiver um.
        Transform? fonte = null;
        // With no card that has a second background, the labels are skipped, but the title and
        // items are still built.
        foreach (GameContainer c in tela.gameContainers)
            if (c != null && c.tag2 != null && c.tag2.transform.parent != null)
            {
                fonte = c.tag2.transform.parent;
                break;
            }

        if (fonte != null)
        {
            for (int i = 0; i < linhas.Count; i++)
            {
                GameObject eti = Instantiate(fonte.gameObject, raiz);
                eti.name = "BelreRenBrEtiqueta" + i;
                // Labels at x 0.95 and 2.60.
                eti.transform.localPosition = new Vector3(0.95f + i * 1.65f, -0.8f, titulo.localPosition.z);
                var te = eti.GetComponentInChildren<TextMeshPro>();
                if (te != null) Etiqueta(te, eti.GetComponent<SpriteRenderer>(), linhas[i].Texto,
                    linhas[i].Fundo, linhas[i].Letra, te.fontSize);
                m.Pecas.Add(eti);
            }
        }

        float esq = filtros.localPosition.x - 2.7f;
        float dir = filtros.localPosition.x - 0.4f;

        for (int i = 0; i < itens.Count; i++)
        {
            // As mesmas duas colunas dos filtros: nome na primeira linha, resposta na segunda.
            GameObject item = Instantiate(filtrosModo.gameObject, raiz);
            item.name = "BelreRenBrItem" + i;
            // The item's z adds the filter block's z to its own, because the copy now sits
            // directly under the panel.
            item.transform.localPosition = new Vector3(i == 0 ? esq : dir, -1.1f,
                filtros.localPosition.z + filtrosModo.localPosition.z);
            Traduzivel(item);

            var te = item.transform.Find("Text")?.GetComponent<TextMeshPro>();
            var te2 = item.transform.Find("Text2")?.GetComponent<TextMeshPro>();
            if (te != null)
            {
                te.text = itens[i].Key;
                te.enableAutoSizing = true; // nome comprido encolhe pra caber na coluna
                te.fontSizeMax = te.fontSize;
                te.fontSizeMin = te.fontSize * 0.6f;
            }
            if (te2 != null) te2.text = itens[i].Value;
            m.Pecas.Add(item);
        }

        // O botão de entrar desce pra não cobrir as linhas novas.
        Transform? entrar = raiz.Find("Join Game");
        if (entrar != null)
        {
            m.Entrar = entrar;
            m.EntrarAntes = entrar.localPosition;
            // Only moves the button down: −2.0 stays, −1.2 goes to −1.6.
            entrar.localPosition = new Vector3(entrar.localPosition.x,
                Mathf.Min(entrar.localPosition.y, -1.6f), entrar.localPosition.z);
        }
    }

    private static Color CorDoNivel(string nivel) => nivel switch
    {
        "ultra" => Roxo,
        "limitado" => Laranja,
        _ => Ouro,
    };

    private static Color LetraDoNivel(string nivel) => nivel switch
    {
        "ultra" => Color.white,
        "limitado" => SobreLaranja,
        _ => SobreOuro,
    };

    // Tira os tradutores das cópias, senão eles trocariam o texto escrito aqui.
    private static void Traduzivel(GameObject go)
    {
        // Includes inactive children, so no translator is left to wake up later.
        foreach (var t in go.GetComponentsInChildren<TextTranslatorTMP>(true))
            Object.Destroy(t);
    }

    /// <summary>
    /// 48 px solid square, 18 px corners, 20 px 9-slice margins.
    /// </summary>
    internal static Sprite Pilula()
        => _pilula ??= Arredondado(48, 18f, 0f, 20);
    /// <summary>
    /// Same square with 16 px corners, only a 5 px shell, and 18 px margins.
    /// </summary>
    private static Sprite Moldura()
        => _moldura ??= Arredondado(48, 16f, 5f, 18);

    // Quadrado de n pixels com os cantos arredondados; com espessura, o miolo é apagado e sobra
    // só a casca da borda.
    private static Sprite Arredondado(int n, float raio, float espessura, int corte)
    {
        // Built once and cached in the static fields. HideAndDontSave keeps it through scene
        // changes.
        var tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
        tex.wrapMode = TextureWrapMode.Clamp;

        var cores = new Color32[n * n];
        for (int y = 0; y < n; y++)
        for (int x = 0; x < n; x++)
        {
            float dist = DistanciaAoRetangulo(x + 0.5f, y + 0.5f, n, raio);
            // Soft edge: fully opaque at 0.5 px inside, transparent at 0.5 px outside.
            float fundo = Mathf.Clamp01(0.5f - dist);                                     // borda de fora
            // With a thickness of 5, pixels more than about 5.5 px inside the edge become
            // transparent, leaving the ring.
            float miolo = espessura <= 0 ? 1f : Mathf.Clamp01(dist + espessura + 0.5f);   // miolo apagado
            byte alfa = (byte)(255f * fundo * miolo);
            cores[y * n + x] = new Color32(255, 255, 255, alfa);
        }

        tex.SetPixels32(cores);
        // No mipmaps, and the CPU copy is released. These pixels can't be read back afterwards.
        tex.Apply(false, true);

        // The border gives the 9-slice margins, so corners keep their shape when stretched in
        // Sliced mode.
        Sprite sprite = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f, 0,
            SpriteMeshType.FullRect, new Vector4(corte, corte, corte, corte));
        sprite.hideFlags = HideFlags.HideAndDontSave;
        return sprite;
    }

    // Dentro do retângulo conta negativo, e por cima do cantinho o raio é a distância até o centro do arco.
    private static float DistanciaAoRetangulo(float x, float y, int n, float raio)
    {
        // Signed distance to a rounded square. With n 48 and radius 18, the centre gives −24 and
        // the corner pixel (0.5, 0.5) gives about +6.75, so it is transparent.
        float dx = Mathf.Abs(x - n / 2f) - (n / 2f - raio);
        float dy = Mathf.Abs(y - n / 2f) - (n / 2f - raio);
        return new Vector2(Mathf.Max(dx, 0), Mathf.Max(dy, 0)).magnitude
            + Mathf.Min(Mathf.Max(dx, dy), 0) - raio;
    }

    // O halo da moldura: forte junto da borda de dentro e sumindo pro miolo, que fica no zero.
    private static Sprite Brilho()
    {
        if (_brilho != null) return _brilho;

        const int n = 64;
        const float raio = 24f, queda = 3f;

        var tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
        tex.wrapMode = TextureWrapMode.Clamp;

        var cores = new Color32[n * n];
        for (int y = 0; y < n; y++)
        for (int x = 0; x < n; x++)
        {
            float dist = DistanciaAoRetangulo(x + 0.5f, y + 0.5f, n, raio);
            // Zero outside. Inside, it rises over the first 3 px and fades out 22 px in. At 3 px
            // in: 0.864 squared ≈ 0.75, alpha 190.
            float forca = dist > 0 ? 0 : Mathf.Clamp01(1 + dist / (raio - 2)) * Mathf.Clamp01(-dist / queda);
            cores[y * n + x] = new Color32(255, 255, 255, (byte)(255f * forca * forca));
        }

        tex.SetPixels32(cores);
        tex.Apply(false, true);

        _brilho = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f, 0,
            SpriteMeshType.FullRect, new Vector4(raio + 4, raio + 4, raio + 4, raio + 4));
        _brilho.hideFlags = HideFlags.HideAndDontSave;
        return _brilho;
    }

    // A listra de luz da ficha: mais forte no meio e sumindo pros dois lados.
    private static Sprite Faixa()
    {
        if (_faixa != null) return _faixa;

        const int larg = 32, alt = 8;
        var tex = new Texture2D(larg, alt, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
        tex.wrapMode = TextureWrapMode.Clamp;

        var cores = new Color32[larg * alt];
        for (int y = 0; y < alt; y++)
        for (int x = 0; x < larg; x++)
        {
            // 0 at the centre column, 1 at the edges. Column 8 gives 0.469, so alpha (0.531)² ×
            // 255 ≈ 71, the same in every row.
            float meio = Mathf.Abs((x + 0.5f) / larg - 0.5f) * 2;
            byte alfa = (byte)(255f * Mathf.Clamp01(1f - meio) * Mathf.Clamp01(1f - meio));
            cores[y * larg + x] = new Color32(255, 255, 255, alfa);
        }

        tex.SetPixels32(cores);
        tex.Apply(false, true);

        // No border, because this sprite is stretched by scale rather than sliced.
        _faixa = Sprite.Create(tex, new Rect(0, 0, larg, alt), new Vector2(0.5f, 0.5f), 100f);
        _faixa.hideFlags = HideFlags.HideAndDontSave;
        return _faixa;
    }
}
