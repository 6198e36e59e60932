// Stand-in do serviço web do BELREREN BR: o estado que ele guarda em memória (contas e chaves, os saguões
// que o servidor do jogo vê, amigos, convites, filas, suporte, avisos) e as regras que várias rotas usam.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace ServidorBr;

sealed class Conta
{
    public string Id = "", Nick = "", Puid, CodigoDeAmigo = "", Canal, Tag = "";
    public bool Criador, AoVivo;
    public DateTime VistoEm = DateTime.MinValue;
    public readonly HashSet<string> Amigos = new(), PedidosRecebidos = new(), Bloqueados = new(), TiposDesligados = new();
    public readonly List<Convite> Convites = new();
    public readonly Dictionary<string, JsonNode> Padrao = new();
    public int Partidas, Vitorias, Abates, Tarefas, Mortes, Expulsoes, PartidasDeImpostor, VitoriasDeImpostor, Xp;
    public readonly List<(DateTime Quando, int Xp)> Ganhos = new();
    public int RarosPontos, RarosVezes; public string RarosUltimo = "";
    public readonly Dictionary<string, int> RarosCodigos = new();
    public readonly List<Aviso> Avisos = new();
    public readonly List<Pedido> Suporte = new();
    public JsonNode Lembranca;
    public int Nivel => 1 + Xp / 100;
}

sealed class Convite { public string Id = "", De = ""; public string Codigo = ""; public DateTime Expira; }
sealed class Aviso { public long N; public string Tipo = "", Rotulo = "", Texto = "", Onde = ""; public DateTime Hora; public bool Particular; }
sealed class Pedido
{
    public string Id = "", Categoria = "", Assunto = "", Contesta, Estado = "aberto";
    public DateTime Hora;
    public readonly List<(bool Equipe, string Texto, DateTime Hora)> Mensagens = new();
}

sealed class Jogador
{
    public int Id; public string Nome = "", Puid; public int Cor = -1;
    public bool Host, Mod, Impostor, Vivo = true, Venceu, Expulso;
    public int Tasks, Abates;
}

sealed class Sala
{
    public string Codigo = ""; public int GameId, Mapa; public bool Publica, EmPartida;
    public List<Jogador> Jogadores = new();
    public readonly Dictionary<string, JsonNode> Valores = new();
    public int Versao = 1;
    public readonly List<string> ParaPostar = new();
    public readonly Dictionary<string, Ponte> Pontes = new() { ["bracos"] = new(), ["garra"] = new() };
    // O espião da partida em curso: a conta escolhida, as falas dos impostores e o que ele já analisou.
    public string Espiao; public int AnalisesUsadas;
    public readonly List<(int Numero, int Impostor, string Texto)> Falas = new();
    public readonly HashSet<int> Analisadas = new();
    public Jogador Host => Jogadores.FirstOrDefault(j => j.Host);
}

sealed class Ponte
{
    public long Seq;
    public readonly List<(long Seq, int J, string D)> Quadros = new();
}

sealed class Fila
{
    public Conta Dono;
    public bool Aberta;
    public string Telao = Estado.Aleatorio(43, "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_");
    public List<(string Tipo, string Id)> Cadeiras = new() { ("dono", null), ("normal", null), ("normal", null), ("normal", null), ("normal", null) };
    public readonly List<Vez> Linhas = new();
    public readonly List<(Conta C, int Mapa, DateTime Quando, int Cor)> Perdidos = new();
    public int Jogaram, Faltas;
    public readonly List<double> TemposParaLotar = new();
    public DateTime? ComecouALotar;
    public int Normais => Cadeiras.Count(c => c.Tipo == "normal");
    public int Sorteadas => Cadeiras.Count(c => c.Tipo == "sorteada");
    public int Fixas => Cadeiras.Count(c => c.Tipo == "fixa");
}

sealed class Vez
{
    public Conta C; public string Estado = "esperando", Vaga = "normal", UltimoGanho = "";
    public DateTime Entrou; public long PrazoMs; public int? De;
}

static class Estado
{
    public static readonly object Trava = new();
    public static readonly Dictionary<string, Conta> Contas = new();
    public static readonly Dictionary<string, Conta> Chaves = new();
    public static readonly Dictionary<string, Sala> Salas = new(StringComparer.OrdinalIgnoreCase);
    public static readonly Dictionary<string, Fila> Filas = new();
    public static readonly Dictionary<int, string> Grades = new();
    // Ligação pelo jogo: id do pedido → (sala, puid, nick, código, validade, erros).
    public static readonly Dictionary<string, Ligacao> Ligacoes = new();
    // Twitch: o "state" do endereço de autorização → a conta que pediu.
    public static readonly Dictionary<string, Conta> Twitch = new();
    static int _contas;

    public sealed class Ligacao { public string Sala = "", Puid, Nick = "", Codigo = ""; public DateTime Expira; public int Erros; }

    public static string Aleatorio(int n, string letras = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789")
    {
        var s = new char[n];
        for (int i = 0; i < n; i++) s[i] = letras[RandomNumberGenerator.GetInt32(letras.Length)];
        return new string(s);
    }

    public static Conta NovaConta(string nick, string puid)
    {
        var c = new Conta { Id = "c" + (++_contas) + Aleatorio(6).ToLowerInvariant(), Nick = nick ?? "", Puid = puid };
        c.CodigoDeAmigo = Limpo(c.Nick, "jogador") + "#" + (1000 + RandomNumberGenerator.GetInt32(9000));
        Contas[c.Id] = c;
        return c;
    }

    static string Limpo(string s, string seNada)
    {
        var l = new string((s ?? "").Where(char.IsLetterOrDigit).Take(10).ToArray()).ToLowerInvariant();
        return l.Length == 0 ? seNada : l;
    }

    public static string NovaChave(Conta c)
    {
        var chave = "brk_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();
        Chaves[chave] = c;
        return chave;
    }

    // Um jogador do saguão é a conta quando o PUID bate; se um dos dois não tem PUID, vale o nome.
    public static bool EhDela(Jogador j, Conta c) =>
        c.Puid != null && j.Puid != null ? j.Puid == c.Puid : j.Nome == c.Nick && c.Nick != "";

    public static (Sala Sala, Jogador Jogador) Onde(Conta c)
    {
        foreach (var s in Salas.Values)
            foreach (var j in s.Jogadores)
                if (EhDela(j, c)) return (s, j);
        return (null, null);
    }

    public static Conta ContaDe(Jogador j) => Contas.Values.FirstOrDefault(c => EhDela(j, c));

    public static string EstadoDe(Conta c)
    {
        var (s, _) = Onde(c);
        if (s != null) return s.EmPartida ? "partida" : "lobby";
        return DateTime.UtcNow - c.VistoEm < TimeSpan.FromSeconds(60) ? "online" : "offline";
    }

    public static readonly Dictionary<string, string> Tipos = new()
    {
        ["suporte"] = "Suporte", ["denuncia"] = "Denúncias", ["punicao"] = "Punições", ["rank"] = "Nível e ranking", ["codigo"] = "Códigos raros",
        ["boost"] = "Boosts", ["amigo"] = "Amigos", ["recorde"] = "Recordes", ["live"] = "Lives e fila",
    };

    public static void Avisar(Conta c, string tipo, string rotulo, string texto, string onde = "", bool particular = false)
    {
        if (c.TiposDesligados.Contains(tipo) && tipo != "suporte") return;
        long n = c.Avisos.Count == 0 ? 1 : c.Avisos[^1].N + 1;
        c.Avisos.Add(new Aviso { N = n, Tipo = tipo, Rotulo = rotulo, Texto = texto, Onde = onde, Hora = DateTime.UtcNow, Particular = particular });
        if (c.Avisos.Count > 20) c.Avisos.RemoveAt(0);
    }

    public static long Agora => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    // Um código de sala é raro quando repete uma letra três vezes seguidas; todo igual é "ultra".
    public static (string Nivel, int Xp)? Raridade(string codigo)
    {
        if (codigo.Length >= 4 && codigo.All(ch => ch == codigo[0])) return ("ultra", 100);
        for (int i = 2; i < codigo.Length; i++)
            if (codigo[i] == codigo[i - 1] && codigo[i] == codigo[i - 2]) return ("raro", 10);
        return null;
    }

    // O servidor do jogo contou o saguão de novo: fim de partida soma os números, começo escolhe o
    // espião, e as filas dos criadores andam.
    public static void SalaMudou(Sala s, bool estavaEmPartida)
    {
        if (!estavaEmPartida && s.EmPartida) ComecouPartida(s);
        if (estavaEmPartida && !s.EmPartida) AcabouPartida(s);
        foreach (var f in Filas.Values) Andar(f);
    }

    static void ComecouPartida(Sala s)
    {
        s.Falas.Clear(); s.Analisadas.Clear(); s.AnalisesUsadas = 0; s.Espiao = null;
        if (s.Valores.TryGetValue("espiao", out var v) && v is JsonValue jv && jv.TryGetValue(out bool liga) && liga)
        {
            var podem = s.Jogadores.Where(j => !j.Impostor).Select(ContaDe).Where(c => c != null).ToList();
            if (podem.Count > 0) s.Espiao = podem[RandomNumberGenerator.GetInt32(podem.Count)].Id;
        }
        // Quem estava na sala de um criador pela fila jogou: sai da fila.
        foreach (var f in Filas.Values)
            if (Onde(f.Dono).Sala == s)
                f.Jogaram += f.Linhas.RemoveAll(v => v.Estado == "nasala");
    }

    static void AcabouPartida(Sala s)
    {
        var raro = Raridade(s.Codigo);
        foreach (var j in s.Jogadores)
        {
            var c = ContaDe(j);
            if (c == null) continue;
            c.Partidas++; if (j.Venceu) c.Vitorias++;
            if (j.Impostor) { c.PartidasDeImpostor++; if (j.Venceu) c.VitoriasDeImpostor++; }
            c.Abates += j.Abates; c.Tarefas += j.Tasks;
            if (!j.Vivo) c.Mortes++;
            if (j.Expulso) c.Expulsoes++;
            int xp = 10 + (j.Venceu ? 20 : 0) + 5 * j.Abates + 2 * j.Tasks;
            int nivel = c.Nivel;
            c.Xp += xp; c.Ganhos.Add((DateTime.UtcNow, xp));
            if (c.Nivel > nivel) Avisar(c, "rank", "Nível", "Você chegou ao nível " + c.Nivel + ".");
            if (raro is (string n, int pontos))
            {
                c.RarosPontos += pontos; c.RarosVezes++; c.RarosUltimo = s.Codigo;
                c.RarosCodigos[s.Codigo] = c.RarosCodigos.GetValueOrDefault(s.Codigo) + 1;
                Avisar(c, "codigo", "Código " + n, "Você jogou na sala " + s.Codigo + ".", s.Codigo);
            }
        }
    }

    // A fila anda: vence quem passou do prazo, quem chegou à sala do criador está "nasala", e as
    // cadeiras livres chamam o primeiro da fila (as sorteadas, alguém ao acaso).
    public static void Andar(Fila f)
    {
        long agora = Agora;
        var (sala, _) = Onde(f.Dono);
        foreach (var v in f.Linhas.ToList())
        {
            if ((v.Estado == "chamado" || v.Estado == "embarque") && sala != null && sala.Jogadores.Any(j => EhDela(j, v.C)))
                v.Estado = "nasala";
            else if ((v.Estado == "chamado" || v.Estado == "embarque") && agora > v.PrazoMs)
            {
                f.Linhas.Remove(v); f.Faltas++;
                f.Perdidos.Add((v.C, sala?.Mapa ?? 0, DateTime.UtcNow, Onde(v.C).Jogador?.Cor ?? -1));
                if (f.Perdidos.Count > 500) f.Perdidos.RemoveAt(0);
            }
        }
        if (!f.Aberta || sala == null || sala.EmPartida) return;
        foreach (var (tipo, id) in f.Cadeiras)
            if (tipo == "fixa" && f.Linhas.FirstOrDefault(v => v.C.Id == id && v.Estado == "esperando") is Vez fixo) Chamar(f, fixo, "fixa");
        foreach (var vaga in new[] { "normal", "sorteada" })
        {
            int cadeiras = vaga == "normal" ? f.Normais : f.Sorteadas;
            int ocupadas = f.Linhas.Count(v => v.Vaga == vaga && v.Estado != "esperando");
            var esperando = f.Linhas.Where(v => v.Estado == "esperando").ToList();
            if (ocupadas == 0 && esperando.Count > 0 && f.ComecouALotar == null) f.ComecouALotar = DateTime.UtcNow;
            for (; ocupadas < cadeiras && esperando.Count > 0; ocupadas++)
            {
                var v = vaga == "normal" ? esperando[0] : esperando[RandomNumberGenerator.GetInt32(esperando.Count)];
                esperando.Remove(v);
                Chamar(f, v, vaga);
            }
            if (vaga == "normal" && ocupadas >= cadeiras && cadeiras > 0 && f.ComecouALotar is DateTime t)
            { f.TemposParaLotar.Add((DateTime.UtcNow - t).TotalSeconds); f.ComecouALotar = null; }
        }
    }

    public static void Chamar(Fila f, Vez v, string vaga)
    {
        v.Estado = "chamado"; v.Vaga = vaga; v.PrazoMs = Agora + 120_000;
        v.UltimoGanho = vaga == "sorteada" ? "Sorteado na fila de " + f.Dono.Nick : "";
        Avisar(v.C, "live", "Fila", "Chegou a sua vez na fila de " + f.Dono.Nick + ".");
    }

    public static Fila FilaDe(Conta c) => Filas.Values.FirstOrDefault(f => f.Linhas.Any(v => v.C == c));
}
