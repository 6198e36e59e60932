// Os comandos dos perdidos da fila da live do 003 no anfitrião de exemplo: o tempo da vez que passa no
// serviço (quem foi chamado e não chega fica "perdendo" a vez, depois perdido), a ejeção da reunião como o
// jogo a abre e a lembrança de uma partida que o servidor do jogo guarda no serviço.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using InnerNet;
using UnityEngine;

namespace Anfitriao
{
    static class Comandos003Perdidos
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Ligar()
        {
            // O menu principal do jogo tem ao fundo os tripulantes que flutuam no espaço (as partículas).
            Mundo.MontouMenu += () =>
            {
                var fundo = new GameObject("PlayerParticles").AddComponent<PlayerParticles>();
                fundo.transform.position = new Vector3(0f, 0f, 10f);
                for (int i = 0; i < 6; i++)
                {
                    var p = new GameObject("PlayerParticle").AddComponent<PlayerParticle>();
                    p.transform.SetParent(fundo.transform, false);
                    p.transform.localPosition = new Vector3(-5f + 2f * i, i % 2 == 0 ? 1.5f : -1.5f, 0f);
                    p.gameObject.AddComponent<SpriteRenderer>().sprite = Mundo.SpriteEmBranco(80, 100);
                }
            };
            // O servidor do jogo guarda cada partida online desde o começo.
            Mundo.MontouPartida += () => new GameObject("LembrancaDaPartida").AddComponent<LembrancaDaPartida>();
        }

        [Comando("votar", "A B|pular: na reunião aberta, o jogador A vota no jogador B (ou pula)")]
        static void Votar(Anfitriao a, string arg)
        {
            var p = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var reuniao = MeetingHud.Instance ?? throw new InvalidOperationException("não há reunião");
            var cartao = reuniao.playerStates.First(c => c.PlayerId == byte.Parse(p[0]));
            cartao.VotedFor = p[1] == "pular" ? PlayerVoteArea.SkippedVote : byte.Parse(p[1]);
        }

        [Comando("entrar", "CODIGO: a tela de entrar com código do jogo entra nesse saguão")]
        static void Entrar(Anfitriao a, string arg)
        {
            var cliente = AmongUsClient.Instance;
            cliente.StartCoroutine(cliente.CoJoinOnlineGameFromCode(GameCode.GameNameToInt(arg.Trim().ToUpperInvariant()), true));
        }

        [Comando("prazo-br", "SEG [eu]: o tempo da vez passa SEG segundos na fila do último criador (eu: a deste PC); com menos de 30 s, quem foi chamado está perdendo a vez; passado o prazo, ficou perdido; os perdidos dela andam SEG segundos pela rota")]
        static void Prazo(Anfitriao a, string arg)
        {
            var p = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var id = p.Length > 1 && p[1] == "eu" ? Comandos003Live.Eu().Id : Comandos003Live._live.Id;
            if (id == null) throw new InvalidOperationException("nenhum criador ao vivo (live-br)");
            Comandos003Live.Mandar(HttpMethod.Post, Comandos003Live.Servico + "filas/" + id + "/prazo", new { segundos = int.Parse(p[0]) });
            a.Saida.WriteLine($"[anfitrião] o prazo da vez andou {p[0]} s");
        }

        [Comando("exilar", "ID | fim: a reunião ejeta o jogador ID (a tela da ejeção, com ele atravessando o espaço); fim: a ejeção acaba e ele fica morto")]
        static void Exilar(Anfitriao a, string arg)
        {
            var velha = ExileController.Instance;
            if (arg.Trim() == "fim")
            {
                if (velha == null) throw new InvalidOperationException("não há ejeção");
                velha.WrapUp();
                return;
            }
            if (velha != null) UnityEngine.Object.DestroyImmediate(velha.gameObject);
            var quem = PlayerControl.AllPlayerControls.ToArray().FirstOrDefault(p => p != null && p.PlayerId == byte.Parse(arg.Trim()))
                       ?? throw new ArgumentException($"não há jogador {arg.Trim()}");
            var reuniao = MeetingHud.Instance;
            // O servidor do jogo manda ao serviço a lembrança da partida, com os votos da reunião que ejetou.
            UnityEngine.Object.FindObjectOfType<LembrancaDaPartida>()?.Mandar(a, quem, reuniao);
            if (reuniao != null) UnityEngine.Object.DestroyImmediate(reuniao.gameObject);
            // Como no jogo: a tela da ejeção vai na câmera, com o boneco de quem sai e os dois textos.
            var ex = new GameObject("ExileController").AddComponent<ExileController>();
            ex.gameObject.SetActive(false);
            if (Camera.main != null) ex.transform.SetParent(Camera.main.transform, false);
            ex.transform.localPosition = new Vector3(0f, 0f, -40f);
            var boneco = new GameObject("Player");
            boneco.transform.SetParent(ex.transform, false);
            ex.Player = boneco.AddComponent<PoolablePlayer>();
            var cos = new GameObject("Cosmetics").AddComponent<CosmeticsLayer>();
            cos.transform.SetParent(boneco.transform, false);
            cos.nameText = Texto("Names", cos.transform, "", 0.7f);
            ex.Text = Texto("Text", ex.transform, "", 0.9f);
            ex.ImpostorText = Texto("ImpostorText", ex.transform, "", 0.5f);
            bool impostor = quem.Data.Role != null && quem.Data.Role.IsImpostor;
            int faltando = PlayerControl.AllPlayerControls.ToArray().Count(p => p != null && p != quem && !p.Data.IsDead && p.Data.Role != null && p.Data.Role.IsImpostor);
            ex.BeginForTesting(quem.Data.DefaultOutfit, false, impostor, true, faltando, 0);
            ex.initData.networkedPlayer = quem.Data;
            a.Saida.WriteLine($"[anfitrião] ejeção: {quem.Data.PlayerName}");
        }

        [Comando("cheia", "CODIGO [nao]: o servidor do jogo recusa quem tenta entrar nesse saguão (cheio); nao: volta a deixar")]
        static void Cheia(Anfitriao a, string arg)
        {
            var p = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            int codigo = GameCode.GameNameToInt(p[0].ToUpperInvariant());
            bool deixa = p.Length > 1 && p[1] == "nao";
            if (deixa) AmongUsClient.SalasCheias.Remove(codigo);
            else AmongUsClient.SalasCheias.Add(codigo);
            a.Saida.WriteLine($"[anfitrião] saguão {p[0].ToUpperInvariant()} {(deixa ? "aceita quem entra" : "cheio: recusa quem entra")}");
        }

        static TMPro.TextMeshPro Texto(string nome, Transform pai, string texto, float y)
        {
            var t = new GameObject(nome).AddComponent<TMPro.TextMeshPro>();
            t.transform.SetParent(pai, false);
            t.transform.localPosition = new Vector3(0f, y, 0f);
            t.text = texto;
            return t;
        }
    }

    /// <summary>
    /// O servidor do jogo guardando uma partida online: onde cada jogador estava a cada 200 ms (em centésimos;
    /// quem saiu fica de fora), quem morreu e quando; na ejeção, a lembrança vai ao serviço no formato de
    /// fila/lembranca (POST /api/anfitriao/salas/{codigo}/lembranca), que a guarda para cada conta da partida.
    /// </summary>
    public sealed class LembrancaDaPartida : MonoBehaviour
    {
        public LembrancaDaPartida() { }
        public LembrancaDaPartida(IntPtr p) : base(p) { }

        const int PassoMs = 200;
        readonly List<PlayerControl> _gente = new();
        readonly List<bool> _mortoAntes = new();
        readonly List<short> _pos = new();
        readonly List<object> _mortes = new();
        int _quadros;
        float _proximo;

        void Start()
        {
            foreach (var p in PlayerControl.AllPlayerControls)
                if (p != null && p.Data != null) { _gente.Add(p); _mortoAntes.Add(p.Data.IsDead); }
        }

        void Update()
        {
            if (AmongUsClient.Instance == null || AmongUsClient.Instance.GameState != InnerNetClient.GameStates.Started
                || ExileController.Instance != null || Time.time < _proximo) return;
            _proximo = Time.time + PassoMs / 1000f;
            for (int i = 0; i < _gente.Count; i++)
            {
                var p = _gente[i];
                bool aqui = p != null && !p.Data.Disconnected;
                _pos.Add(aqui ? Centesimos(p.transform.position.x) : short.MinValue);
                _pos.Add(aqui ? Centesimos(p.transform.position.y) : short.MinValue);
                if (aqui && p.Data.IsDead && !_mortoAntes[i])
                {
                    _mortoAntes[i] = true;
                    _mortes.Add(new { ms = _quadros * PassoMs, vitima = i, assassino = -1 });
                }
            }
            _quadros++;
        }

        static short Centesimos(float v) => (short)Mathf.Clamp(Mathf.RoundToInt(v * 100f), -32767, 32767);

        public void Mandar(Anfitriao a, PlayerControl ejetado, MeetingHud reuniao)
        {
            var cliente = AmongUsClient.Instance;
            if (cliente == null || cliente.NetworkMode != NetworkModes.OnlineGame || cliente.GameId == 0 || _quadros == 0) return;
            var bytes = new byte[_pos.Count * 2];
            Buffer.BlockCopy(_pos.ToArray(), 0, bytes, 0, bytes.Length);
            var votos = reuniao == null ? new List<object>() : reuniao.playerStates
                .Where(c => c.PlayerId is byte && c.VotedFor != PlayerVoteArea.HasNotVoted && c.VotedFor != PlayerVoteArea.MissedVote && c.VotedFor != PlayerVoteArea.DeadVote)
                .Select(c => (object)new { de = _gente.FindIndex(p => p != null && p.PlayerId == c.PlayerId), em = c.VotedFor == PlayerVoteArea.SkippedVote ? -1 : _gente.FindIndex(p => p != null && p.PlayerId == c.VotedFor) })
                .ToList();
            var corpo = new
            {
                mapa = (int)GameOptionsManager.Instance.CurrentGameOptions.MapId, duracaoMs = (_quadros - 1) * PassoMs, passoMs = PassoMs,
                chamou = -1, corpo = -1, ejetado = _gente.IndexOf(ejetado),
                jogadores = _gente.Select((p, i) => new
                {
                    nome = p != null ? p.Data.PlayerName : "", cor = p != null ? p.Data.DefaultOutfit.ColorId : 0,
                    chapeu = p?.Data.DefaultOutfit.HatId, roupa = p?.Data.DefaultOutfit.SkinId, visor = p?.Data.DefaultOutfit.VisorId,
                    impostor = p != null && p.Data.Role != null && p.Data.Role.IsImpostor, morto = p != null && p.Data.IsDead,
                }),
                quadros = Convert.ToBase64String(bytes), mortes = _mortes, votos,
            };
            string codigo = GameCode.IntToGameName(cliente.GameId);
            Comandos003Live.Mandar(HttpMethod.Post, Comandos003Live.Servico + "salas/" + codigo + "/lembranca", corpo);
            a.Saida.WriteLine($"[anfitrião] lembrança da partida {codigo} no serviço: {_quadros} quadros, {_mortes.Count} mortes, {votos.Count} votos");
        }
    }
}
