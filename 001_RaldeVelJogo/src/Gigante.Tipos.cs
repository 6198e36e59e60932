using System;
using System.Collections.Generic;
using System.Text.Json;
using HarmonyLib;
using InnerNet;
using UnityEngine;
using Object = UnityEngine.Object;
using RaldeVel.Nucleo;

namespace RaldeVel.Jogo;

internal static partial class Gigante
{
    private enum Fase { Nada, Cena, Ativo, Morto }
    /// <summary>
    /// These values travel as one byte each; renumbering them breaks play between clients that
    /// disagree.
    /// </summary>
    private enum Rede : byte
    {
        PedirSoltar = 1, Soltar = 2, Vida = 3, Braco = 4,
        Pego = 5, Dano = 6, Morreu = 7, Porta = 8,
        Corte = 9, Tampa = 10, Pos = 11, Engolido = 12,
        Decoracao = 13, Racha = 14, Atordoar = 15, Soltou = 16,
        Buff = 17,
        PortasAgora = 18,    // o estado das portas de um mapa
        ObjPego = 19,        // um objeto que o gigante agarrou
        ObjJogado = 20,      // e onde ele jogou, em que lado esta
        ParasitaPos = 21,    // o lugar de cada parasita do gigante morto
        ParasitaPegou = 22,  // um parasita agarrou uma pessoa
        ParasitaTapa = 23,
        ParasitaSoltou = 24, // na hora de ela largar
        Regras = 25,         // regras que mudam no meio da partida
    }

    /// <summary>ltima mensagem vinda da rede (para a faixa de depurao).</summary>
    public static string Ultimo = "";

    private static float _fecharBocaEm = -1f;

    private static float _geleiaT0 = -100f;
    private static float _tamanho = 1f;
    private static int _estagio = 1;

    private static readonly List<Braco> _bracos = [];
    private static readonly List<Perna> _pernas = [];
    private static readonly List<Pedaco> _pedacos = [];
    private static readonly List<Objeto> _objetos = [];
    private static readonly HashSet<nint> _tampasArrancadas = [];
    private static readonly Dictionary<nint, float> _trancadas = [];
    private static readonly Dictionary<nint, bool> _portaAntes = [];
    private static readonly Dictionary<BracoFisica, bool> _antes = [];
    private static readonly List<(SpriteRenderer, V2, V2, float)> _gotas = [];
    private static readonly List<(SpriteRenderer, V2, float)> _bichinhos = [];
    private static readonly List<Vent> _ventsSemTampa = [];
    private static readonly List<EnfeiteDoMapa> _enfeitesDoMapa = [];
    private static float _explosaoT0 = -1f;
    private static int _portasFechadasAntes = -1;

    // alavancas (no Airship) que seguram as portas abertas, e o assalto
    private static readonly List<Alavanca> _alavancas = [];
    private static readonly HashSet<nint> _fechadasNaLuta = [];
    private static float _maoNaAlavancaAte = -1f;
    private static readonly Dictionary<long, (PlainDoor, float)> _bloqueioCache = [];

    // xp do gigante (mais a soma de poderes dos mortos que se comem)
    private static readonly Dictionary<byte, float> _bonus = [];
    private static readonly Dictionary<byte, float> _bonusT0 = [];
    private static readonly Dictionary<byte, Color32> _corBonus = [];
    private static readonly Dictionary<byte, Color32> _sombraBonus = [];
    private static readonly Dictionary<byte, Gigante.Rastro> _rastros = [];
    private static float _forma = 1f;
    private static readonly List<Collider2D> _botaoCols = [];
    private static float _corteASai = -1f;
    private static readonly List<GameObject> _entulhos = [];
    private static float _ganchoT0 = -1f;

    // as peles das cabeτas (veja Gigante.Peles)
    private static readonly Dictionary<string, Sprite?> _metades = [];
    private static readonly List<Pele> _peles = [];
    private static readonly HashSet<byte> _ids = [];
    private static readonly HashSet<byte> _marcados = [];
    private static readonly List<PlayerControl> _vivosDentro = [];
    public static string MetadeErro = "";
    private static readonly List<Viagem> _viagens = [];

    // os corpos e os impostores que estΘo no porτo
    private static readonly List<NoPorao> _noPorao = [];
    private static readonly List<BracosDoJogador> _impostoresNoPorao = [];

    private sealed class Braco
    {
        public DesenhoDoBraco? Des;
        public DesenhoDoBraco? DesA;
        public DesenhoDoBraco? DesP;
        public SpriteRenderer? Encaixe;
        public Color32 Cor, Sombra;
        public int Lado;
        public float Ang;
        public int Estado;
        public PlayerControl? Alvo;
        public int Papel;
        /// <summary>Atordoado: o tempo em que a mψo fica sem fazer nada, e de novo.</summary>
        public float AtordoaAte, AtordoaCD;
        public byte Puxando = 255;
        public float Puxa, Espera, TEstado;
        public int VentT = -1, VentG = -1;
        /// <summary>Se a rota vai pelo duto e nΘo pelo porτo (que estß fechado).</summary>
        public bool PorDuto;
        public float Max = 22f;
        public float Disputa;
        public List<V2>? Cam, CamA;
        public float Prog, ProxCaminho;
        public PlainDoor? Porta;
        public V2 Borda;
        public readonly List<V2> Linha = [];
        public readonly List<V2> LinhaA = [];
        public readonly List<V2> LinhaP = [];

        public int EstadoMandado = -1;
        public V2 MaoRede;
        public float ProxRede;
        public V2 FimDoCaminho;
    }

    private sealed class Perna
    {
        public DesenhoDoBraco? Des;
        public V2 Pe, PeDe, PePara, Off;
        public float TPasso = -1f;
    }

    private sealed class Alavanca
    {
        public PlainDoor? Porta;
        public V2 Pos, Vao;
        public bool Vertical;
        public float Ang;
        public GameObject? Go;
        public SpriteRenderer? Base, Cabo, Luz, Halo;
        public float Cd, Toque, Tranco;
        public float PuxaGigante;
        /// <summary>Segurada por alguem que trava a porta enquanto aperta.</summary>
        public bool Segurada, SeguradaPorMim, SeguradaForte;
    }

    private sealed class Rastro
    {
        public V2 Pos, Vel;
        public float T;
    }

    private sealed class Pele
    {
        public byte Id;
        public GameObject? Go;
        public SpriteRenderer? Sr;
        public SpriteRenderer? Gosma;
        public float Ang;
        public float Tilt;
        public float Nasce;
        public bool CabecaFora;
        public bool Cortada;
        public SpriteRenderer? Furo;
        public bool Saiu;
        public V2 Bc;
        public float Alto = 1f;
    }

    /// <summary>Um corpo viajando do porτo do gigante para a cratera.</summary>
    private sealed class Viagem
    {
        public PlayerControl Pc = null!;
        public byte Id;
        public int Etapa;
        public float T, Prog;
        public List<V2> Cam = null!;
        public Porao.Furo FA = null!, FB = null!;
        public readonly List<V2> Linha = [];
        public readonly List<V2> LinhaA = [];
        public readonly List<V2> LinhaP = [];
        public int VentA = -1, VentB = -1;
        public bool PorDuto;
        public DesenhoDoBraco? Puxador, PuxadorA, PuxadorP;
        public Color32 Cor, Sombra;
        public V2 Pos;
        public SpriteRenderer? Copia;
        public V2 CopiaDe;
        public float CopiaEsc;
    }

    private sealed class NoPorao
    {
        public byte Id;
        public PlayerControl? Pc;
        public DeadBody? Corpo;
        public V2 Pos;
        public Braco? B;
        public float T0;
        public bool Feito;
        public Vector3 Esc0;
        public V2 Pega;
    }

    private sealed class Pedaco
    {
        public DesenhoDoBraco? Des;
        public DesenhoDoBraco? Contorno;
        public List<V2> Linha = null!;
        public List<V2>? Temp;
        public Color32 Cor, Sombra;
        public float Z;
        public Objeto? Obj;
        public float Comp;
        public float AbsT = -1;
        public float T0;
        public BracosDoJogador? Quem;
        public BracoFisica? Mao;
    }

    private sealed class Objeto
    {
        public GameObject Go = null!;
        public SpriteRenderer Sr = null!;
        public V2 Pos, Vel;
        public Vector3 Escala = new(0.9f, 0.9f, 1f);
        public float Massa;
        public float Giro, VelGiro;
        public BracoFisica? Mao;
        public string Nome = null!;
        public Pedaco? DoPedaco;
        public bool Mirado;
        public bool EhPedra;
        public bool Jogado;
        public bool MaoDRemota;
        /// <summary>Caiu da mψo de um gigante remoto: sσ cai e acerta no chγo, nada de rede.</summary>
        public bool DoOutro;
        /// <summary>De quem ele foi pego. Para devolvΙ-lo de onde saiu.</summary>
        public byte DonoRemoto = 255;
        public float UltimoAcerto = -9f;
    }

    private sealed class EnfeiteDoMapa
    {
        public SpriteRenderer Sr = null!;
        public V2 Centro;
        public Bounds B;
        public readonly List<Collider2D> Desligados = [];
        public bool Tirado;
    }

    private static void Peles(float agora)
    {
        // Outside the scene the body counts as fully visible.
        float a = _fase == Fase.Cena ? CorpoVisivelNaCena(agora) : 1f;
        V2 c = Centro();
        // Without a body, depth follows the same Y / 1000 rule used for the bodies.
        Vector3 gp = _corpo != null ? _corpo!.transform.position : new Vector3(_pos.X, _pos.Y, _pos.Y / 1000f);
        Vector3 ge = _corpo != null ? _corpo!.transform.localScale : new Vector3(Esc, Esc, 1f);
        // The head ring is centred 1.0576 body heights above the body's pivot.
        float cx = gp.x, cy = gp.y + 1.0576f * ge.y;
        foreach (Pele p in _peles)
        {
            if (p.Go == null) continue;
            // Nasce goes from 0 to 1 over .8 s. The tip (bico) is full at .3, and the whole skin
            // (inteiro) grows from .25 to 1.
            p.Nasce = MathF.Min(1f, p.Nasce + Time.deltaTime / .8f);
            float bico = M.Clamp01(p.Nasce / .3f);
            float inteiro = M.Clamp01((p.Nasce - .25f) / .75f);
            // Skins live only while the body shows, is less than half melted and has a real width.
            bool viva = a > .05f && _liquido < .5f && ge.x > .01f;
            // A cut skin stays hidden until inteiro passes zero, about .2 s after it sprouts.
            bool visivel = viva && (!p.Cortada || inteiro > 0f);
            if (p.Go.activeSelf != visivel) p.Go.SetActive(visivel);
            if (p.Furo != null && p.Furo.gameObject.activeSelf != viva)
                p.Furo.gameObject.SetActive(viva);
            if (!viva) continue;
            // Saiu keeps the plop and the wobble to one time per skin.
            if (p.Cortada && inteiro > 0f && !p.Saiu)
            {
                p.Saiu = true;
                Sons.Tocar(Som.Plop, new Vector2(cx, cy), .9f, .6f);
                Geleia(.12f);
            }
            float sa = MathF.Sin(p.Ang), ca = MathF.Cos(p.Ang);
            // Heads on the lower half sit closer in. Straight down (sa = -1) the offset shrinks to
            // 1 / 1.25 = 0.8 of the upper value.
            float off = 1.14f * ge.x * (sa < 0f ? 1f / (1f - .25f * sa) : 1f);
            float py = .92f * ge.y;
            float aj = p.Cortada ? .96f : .94f;
            float x = cx + ca * off * aj, y = cy + sa * py * aj;
            float bal = 3f * MathF.Sin(agora * 1.8f + p.Ang * 3f);
            float rot = p.Ang * 180f / MathF.PI + (p.CabecaFora ? -90f : 90f) + p.Tilt + bal;
            // Uncut skins grow with Nasce. Cut ones keep full l and use the stretch below.
            float l = .5f * Esc / p.Alto * a * (p.Cortada ? 1f : p.Nasce);
            float Lx = l, Ly = l;
            if (p.Cortada && inteiro < 1f)
            {
                float q = M.Suave(inteiro);
                // Height overshoots by up to 30% halfway through (sin peaks at inteiro .5), then
                // settles at l.
                Ly = l * q * (1f + .3f * MathF.Sin(inteiro * MathF.PI));
                Lx = l * (.75f + .25f * q);
            }
            // O centro do pedaτo desenha na origem e carrega o deslocamento
            // consigo, e a rotaτo manda para a direτo em que ela aponta.
            float r = rot * MathF.PI / 180f, co = MathF.Cos(r), si = MathF.Sin(r);
            float bx = p.Bc.X * l, by = p.Bc.Y * l;
            // The Bc point, scaled by l and rotated, is taken off so that point lands on (x, y).
            // Cut skins sit in front of the hole (-.003 against -.0029); uncut ones sit just
            // behind the body.
            p.Go.transform.position = new Vector3(x - (bx * co - by * si), y - (bx * si + by * co), gp.z + (p.Cortada ? -.003f : 2e-4f));
            p.Go.transform.localEulerAngles = new Vector3(0, 0, rot);
            p.Go.transform.localScale = new Vector3(Lx, Ly, 1f);
            if (p.Furo != null)
            {
                float w = .5f * Esc * .62f * bico * a, hh = .5f * Esc * .2f * bico * a;
                p.Furo.transform.position = new Vector3(x, y, gp.z - .0029f);
                p.Furo.transform.localEulerAngles = new Vector3(0, 0, rot);
                p.Furo.transform.localScale = new Vector3(w, hh, 1f);
            }
        }
        foreach (PlayerControl j in _vivosDentro)
        {
            if (j == null) continue;
            try
            {
                // Reapplied every frame, so swallowed players stay hidden and pinned under the
                // centre for as long as they are inside.
                if (j.Visible) j.Visible = false;
                if (Mexe(j)) SnapPes(j, c + new V2(0, -.36f));
                // moveable is changed only on the owning client.
                if (j.AmOwner) j.moveable = false;
            }
            catch { }
        }
    }

    /// <summary>Quem sai da lata volta a aparecer ao lado do gigante.</summary>
    private static void Soltos()
    {
        // The counter moves only for players that still exist, so null entries leave no gaps in
        // the spacing.
        int i = 0;
        foreach (PlayerControl j in _vivosDentro)
        {
            if (j == null) continue;
            // Cada um num lado pra nΘo voltar a cair em cima dos outros.
            float ang = i++ * 0.9f;
            V2 lado = _pos + new V2(MathF.Cos(ang) * 1.5f, MathF.Sin(ang) * 0.8f - 0.3f);
            try
            {
                j.Visible = true;
                if (Mexe(j)) SnapPes(j, lado);
                if (j.AmOwner) j.moveable = true;
            }
            catch { }
        }
        foreach (Pele p in _peles)
        {
            try { if (p.Go != null) Object.Destroy(p.Go); } catch { }
        }
        // Each journey is ended before the list is cleared.
        foreach (Viagem v in _viagens) Acabar(v, false);
        // Ids and marks are cleared too, so the next round of swallowing starts empty.
        _viagens.Clear(); _peles.Clear(); _vivosDentro.Clear(); _ids.Clear(); _marcados.Clear();
    }

    /// <summary>Desmonta as viagens e as peles sem derrubar a cena: no fim do
    /// assalto ela continua, sσ esvaziada.</summary>
    private static void LimparViagens()
    {
        foreach (Viagem v in _viagens)
        {
            // Only the pulling arms are torn down here; the journeys are not ended through Acabar.
            try { v.Puxador.Destruir(); v.PuxadorA.Destruir(); v.PuxadorP.Destruir(); } catch { }
            try { if (v.Pc != null && v.Pc.AmOwner) v.Pc.moveable = true; } catch { }
        }
        foreach (PlayerControl j in _vivosDentro)
        {
            try { if (j != null) { j.Visible = true; if (j.AmOwner) j.moveable = true; } } catch { }
        }
        foreach (Pele p in _peles)
        {
            try { if (p.Go != null) Object.Destroy(p.Go); } catch { }
        }
        _viagens.Clear(); _peles.Clear(); _vivosDentro.Clear(); _ids.Clear(); _marcados.Clear();
        // Unlike Soltos, this also empties the basement lists.
        _noPorao.Clear(); _impostoresNoPorao.Clear();
    }

    private static string ViagensResumo()
    {
        System.Text.StringBuilder sb = new();
        sb.Append(_viagens.Count);
        // Example: "2 3:1d 5:0r" means two journeys, each written as id:stage, with d for a duct
        // route and r otherwise.
        foreach (Viagem v in _viagens) sb.Append(' ').Append(v.Id).Append(':').Append(v.Etapa).Append(v.PorDuto ? 'd' : 'r');
        return sb.ToString();
    }

    /// <summary>Monta a lista de mortas e de impostores que estις no porτo,
    /// e o lugar de cada uma na cratera.</summary>
    private static int PrepararCenaDoPorao()
    {
        _noPorao.Clear();
        _impostoresNoPorao.Clear();
        int mortas = 0;
        foreach (CorposDoPorao.Registro r in CorposDoPorao.Todos)
        {
            // Records that turned (Virou) or lost their body are skipped.
            if (r.Virou || r.Corpo == null) continue;
            _noPorao.Add(new NoPorao { Id = r.Id, Corpo = r.Corpo, Pos = r.Pos });
        }
        foreach (BracosDoJogador bj in Porao.QuemEsta())
        {
            bool vivo = false, imp = false;
            try { vivo = !bj.Pc.Data.IsDead; imp = bj.Pc.Data.Role != null && bj.Pc.Data.Role.IsImpostor; }
            catch { }
            if (!vivo) continue; // os que morreram viram os corpos de cima
            // Impostors are kept apart and are not swallowed; TerminarPorao puts them back beside
            // the crater.
            if (imp) _impostoresNoPorao.Add(bj);
            else { _noPorao.Add(new NoPorao { Id = bj.Pc.PlayerId, Pc = bj.Pc, Pos = bj.Pes() }); mortas++; }
        }
        return mortas;
    }

    /// <summary>Cada uma vai da sua saίda do porτo atι o gigante,
    /// uma de cada vez em cada braτo.</summary>
    private static void AgarrarNoPorao(float t, float dt)
    {
        for (int i = 0; i < _noPorao.Count; i++)
        {
            NoPorao n = _noPorao[i];
            if (n.Feito) continue;
            // k is at least 1 so the timing math never divides by zero.
            int k = Math.Max(1, _bracos.Count);
            // Heads go out in waves, one per arm at a time: i / k is integer division, so with 3
            // arms the fifth (i = 4) waits 1.6 + 1 * 1.15 + 1 * .15 = 1.6 + 1.3.
            float dali = 1.6f + i / k * 1.15f + (i % k) * .15f;
            if (t < dali) continue;
            if (n.B == null)
            {
                n.B = _bracos[i % _bracos.Count];
                n.T0 = dali;
                Sons.Tocar(Som.Estica, new Vector2(_pos.X, _pos.Y), 0.8f, .7f);
                try { if (n.Corpo != null) n.Esc0 = n.Corpo!.transform.localScale; } catch { }
                var p = n.Corpo != null ? BracosDosMortos.MaoDe(n.Corpo!, Centro()) : null;
                // Grab offset from the body's position to its hand; zero when there is no body.
                n.Pega = p != null ? p.Value - n.Pos : V2.Zero;
            }
            float k2 = t - n.T0;
            V2 o = Ombro(n.B);
            // Living players are followed where they are now; bodies are fixed at their recorded
            // spot.
            V2 alvo = (n.Pc != null ? PosDe(n.Pc, n.Pos) : n.Pos) + n.Pega;
            V2 ponta;
            if (k2 < 0.55f)
                // Esticando o braτo: a caveira ainda parada na cratera.
                ponta = V2.Lerp(o, alvo, M.Suave(k2 / 0.55f));
            else
            {
                float f = M.Clamp01((k2 - 0.55f) / .75f);
                V2 l = Centro();
                // f * f eases in: halfway through the lift only a quarter of the distance is done.
                ponta = V2.Lerp(alvo, l, f * f);
                if (n.Corpo != null)
                {
                    try
                    {
                        // Pega * (1 - f) shrinks to zero, so the grabbed point slides onto the
                        // hand as the lift ends.
                        V2 topoDoCorpo = ponta - n.Pega * (1f - f);
                        // The depth is held just in front of the giant's own Y / 1000 depth, so
                        // the body never passes behind it while rising.
                        n.Corpo.transform.position = new Vector3(topoDoCorpo.X, topoDoCorpo.Y - 0.2f, Math.Min(topoDoCorpo.Y / 1000f, _pos.Y / 1000f - 0.0001f));
                        float encolhe = f > 0.55f ? 1f - (f - 0.55f) / .45f * .85f : 1f;
                        if (n.Esc0.sqrMagnitude > 0)
                            n.Corpo.transform.localScale = new Vector3(n.Esc0.x * encolhe, n.Esc0.y * encolhe * (1f + .3f * f), n.Esc0.z);
                    }
                    catch { }
                }
                if (n.Pc != null && Mexe(n.Pc)) SnapPes(n.Pc, ponta + new V2(0, -.36f));
                // Feito already cleared the arm's line, so the redraw below is skipped.
                if (f >= 1f) { Feito(n); continue; }
            }
            // While carrying, the arm line is rebuilt every frame from 9 points, arched .25 up at
            // the middle.
            n.B.Prog = 1f;
            n.B.Linha.Clear();
            for (int j = 0; j <= 8; j++)
            {
                float p = j / 8f;
                n.B.Linha.Add(V2.Lerp(o, ponta, p) + new V2(0f, .25f * MathF.Sin(p * MathF.PI)));
            }
        }
    }

    /// <summary>Onde o corpo estß agora, para acompanhar na descida.</summary>
    private static V2 PosDe(PlayerControl pc, V2 senao)
    {
        // Lifted .3 from the true position; falls back to the given point if the lookup throws.
        try { Vector2 p = pc.GetTruePosition(); return new V2(p.x, p.y + .3f); } catch { return senao; }
    }

    private static void Feito(NoPorao n)
    {
        n.Feito = true;
        if (n.B != null) { n.B.Prog = 0f; n.B.Linha.Clear(); }
        if (n.Corpo != null)
        {
            // Some com o corpo de verdade na mesma hora.
            try { Object.Destroy(n.Corpo!.gameObject); } catch { }
            CorposDoPorao.Esquecer(n.Id);
        }
        // Bodies pass null here; only a living player is taken out of the basement.
        Porao.Tirar(n.Pc != null ? Bracos.DoJogador(n.Id) : null);
        // A player this client may not move is only marked here. The return skips the swallow, the
        // sound and the counter.
        if (n.Pc != null && Online && !Mexe(n.Pc))
        {
            // Dono de outro jogador: fica marcado.
            _marcados.Add(n.Id);
            return;
        }
        Engolir(n.Id, n.Pc);
        Sons.Tocar(Som.Gosma, new Vector2(_pos.X, _pos.Y), 1f, .7f);
        _engoliuCorpos++;
        Geleia(.2f);
    }

    /// <summary>Os braτos acabaram o assalto e o chefe ja morreu: quem ta
    /// na mψo vai para a lata imediatamente, e os braτos vτo descansar.
    /// </summary>
    private static void TerminarPorao()
    {
        // Anything still in transit is finished at once, with no animation.
        foreach (NoPorao n in _noPorao) if (!n.Feito) Feito(n);
        foreach (Braco b in _bracos) { b.Prog = 0f; b.Linha.Clear(); }
        // Cada impostor do porτo cai na frente do gigante, se for local ou
        // se houver autoridade sobre ele.
        foreach (BracosDoJogador bj in _impostoresNoPorao)
        {
            if (bj == null) continue;
            // A remote impostor is moved only when this client has authority over it.
            if (!bj.Local && !Autoridade.PodeMover(bj)) continue;
            try
            {
                Porao.Tirar(bj);
                SnapPes(bj.Pc, LugarComVisao(_cratera));
                if (bj.Local) bj.Pc.moveable = true;
            }
            catch { }
        }
        _impostoresNoPorao.Clear();
        Porao.LimparDentro();
    }

    /// <summary>Nunca por dentro de uma parede: prefere um lugar livre em
    /// volta da cratera.</summary>
    private static V2 LugarComVisao(V2 c)
    {
        for (int i = 0; i < 8; i++)
        {
            // Tries 8 spots at 45 degree steps, starting on the left, on a 2.2 by 1.3 ellipse
            // shifted .5 down. If none has a free path, it uses 1.6 straight below.
            double a = System.Math.PI + i * System.Math.PI / 4.0;
            V2 alvo = c + new V2((float)System.Math.Cos(a) * 2.2f, (float)System.Math.Sin(a) * 1.3f - 0.5f);
            // Only a fully clear line from the crater counts as free.
            if (Interacoes.Paredes.Livre(c, alvo) >= 1f) return alvo;
        }
        return c + new V2(0f, -1.6f);
    }
}
