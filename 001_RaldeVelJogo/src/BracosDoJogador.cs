using System;
using BepInEx.Configuration;
using UnityEngine;
using RaldeVel.Nucleo;

namespace RaldeVel.Jogo;

/// <summary>Os bracos de um jogador + o desenho deles. Cada jogador tem 2.</summary>
internal sealed class BracosDoJogador
{
    public readonly PlayerControl Pc;
    public readonly IntPtr Ponteiro;
    public readonly BracoFisica E = new BracoFisica(-1), D = new BracoFisica(1);
    private DesenhoDoBraco _desE, _desD;

    // O quanto os bracos se "afundam" no proprio tronco (0 = na frente, 1 = dentro).
    public float Afundar;

    // O "corpo reativo": pequenos solavancos + mola do visual do corpo.
    public readonly CorpoReativo Reacao = new CorpoReativo();

    // Energia dos bracos.
    public readonly Forca Forca = new Forca();

    public float Escala = 0.9f;                          // 0,9 = padrao
    public int Olhar = +1;                               // pra onde esta olhando (+1 direita, -1 esquerda)

    public V2 Posicao, Vel;                              // posicao/velocidade reais (onde o jogador esta)
    public V2 Centro, OmbroE, OmbroD;                    // centro do corpo e onde cada braco comeca
    public bool Visivel, Local;
    public bool BracoDVisivel => _desD.Visivel;
    public bool BracoEVisivel => _desE.Visivel;
    public int Visto;
    public bool Destruido;

    // O ultimo lugar em chao seguro.
    public V2? UltimoSeguro;

    public bool ArmadoDuto = true;
    public float RaioX => 0.78f * _meiaL;                // a elipse do corpo (aproxima)
    public float RaioY => 0.92f * _meiaA;
    public float RaioDosPes()                            // raio do colisor dos pes
    {
        try
        {
            var circ = Pc.Collider != null ? Pc.Collider.TryCast<CircleCollider2D>() : null;
            // Abs because a flipped transform has a negative x scale. The radius is floored at
            // 0.05.
            if (circ != null) return Math.Max(0.05f, circ.radius * Math.Abs(circ.transform.lossyScale.x));
        }
        catch { }
        // Fallback when there is no circle collider, e.g. Escala 0.9 gives 0.18.
        return 0.2f * Escala;
    }
    internal void TrocarQualidade(Qualidade q)
    {
        // Qualidade mudou: recria os desenhos so desse jogador.
        if (Destruido) return;
        int camInt = 0;
        // Same rule as the constructor: 220 for the local player, 0 for everyone else.
        try { camInt = PlayerControl.LocalPlayer != null && Pc.Pointer == PlayerControl.LocalPlayer.Pointer ? 220 : 0; } catch { }
        // Both new drawings are built before the old ones are destroyed, so if a constructor
        // throws, the current drawings stay intact.
        var novoE = new DesenhoDoBraco("RaldeVel_E_" + Pc.PlayerId, q, camInt);
        var novoD = new DesenhoDoBraco("RaldeVel_D_" + Pc.PlayerId, q, camInt);
        _desE.Destruir(); _desD.Destruir();
        _desE = novoE; _desD = novoD;
    }

    public BracosDoJogador(PlayerControl pc, Qualidade q)
    {
        Pc = pc;
        Ponteiro = pc.Pointer;
        bool eu = false;
        try { eu = PlayerControl.LocalPlayer != null && pc.Pointer == PlayerControl.LocalPlayer.Pointer; } catch { }
        int camInt = eu ? 220 : 0;   // o jogador local usa 220
        _desE = new DesenhoDoBraco("RaldeVel_E_" + pc.PlayerId, q, camInt);
        _desD = new DesenhoDoBraco("RaldeVel_D_" + pc.PlayerId, q, camInt);
    }

    public BracoFisica Braco(int lado) => lado < 0 ? E : D;

    // Se o braco mira perto de outro jogador visivel.
    private bool MiraAlguem(BracoFisica br, EntradaDoBraco e)
    {
        if (!e.Controlado) return false;
        var dir = (e.Alvo - br.Ombro).Norm(V2.Zero);
        // Norm falls back to zero when the aim sits on the shoulder, which makes Len2 0.
        if (dir.Len2 < 0.5f) return false;
        foreach (var b in Bracos.Todos)
        {
            if (b == this || !b.Visivel) continue;
            var v = b.Centro - br.Ombro;
            float len = v.Len;
            if (len < 0.2f || len > 5f) continue;
            float cos = V2.Dot(v / len, dir);
            // The cone narrows with distance and never gets wider than cos 0.978 (about 12°).
            // Example: RaioX 0.3 at len 2 gives lim 0.925.
            float lim = Math.Min(0.978f, 1f - b.RaioX / len * 0.5f);
            if (cos >= lim) return true;
        }
        return false;
    }

    // O lugar real dos pes (onde encosta no chao).
    public V2 Pes()
    {
        try { var p = Pc.GetTruePosition(); return new V2(p.x, p.y); }
        catch { return Posicao; }
    }

    public void Destruir()
    {
        Destruido = true;
        // The camera is put back before the drawings go, so a destroyed player cannot leave the
        // offset applied.
        if (_camMexida) RestaurarCamera();
        try { RestaurarVisual(); } catch { }
        _desE.Destruir(); _desD.Destruir();
    }

    readonly Transform[] _vis = new Transform[2];                       // [0] = a forma do corpo (BodyForms), [1] = os cosmeticos
    readonly Vector3[] _visPos0 = new Vector3[2];                       // onde cada um esta de fabrica
    readonly Vector3[] _visEsc0 = new Vector3[2];
    readonly Quaternion[] _visRot0 = new Quaternion[2];
    float _visSx = 1f, _visSy = 1f;
    float _meiaL = 0.4f, _meiaA = 0.45f;                      // meia largura/altura do sprite do corpo
    float _olharSuave = 1f;
    Aparencia _apar = Aparencia.Padrao;
    V2 _centroRel, _centroRel0;                               // o centro da elipse em relacao aos pes; o 0 eh o do primeiro quadro
    V2 _centro3DAntes;                                        // centro no quadro 3D anterior
    V2 _frente3DAntes;                                        // onde o jogador olhava no quadro anterior
    bool _tem3D;                                              // ja teve ao menos um quadro 3D
    // Quantas vezes um braco foi girado junto com a frente 3D.
    public static int Carregadas3D;
    bool _medido;
    bool _temPos;

    // A foto dos bracos guardada quando o jogador morre (uma por morte).
    bool _fotoDaMorte;

    public void AplicarVisual()
    {
        // Corpo parado, sem altura e sem afundar: devolve o visual original.
        var rx = Reacao;
        // Besides rest, this path also runs when hidden, destroyed or animated by the game (vent,
        // ladder).
        if (!Visivel || Destruido || AnimacaoDoJogo() || !(!rx.Parado || rx.Altura > 0.001f || Afundar > 0.001f))
        {
            if (VisualMexido) RestaurarVisual();
            return;
        }
        if (_vis[0] == null || _vis[1] == null)
        {
            try
            {
                _vis[0] = Pc.transform.Find("BodyForms");
                _vis[1] = Pc.cosmetics != null ? Pc.cosmetics.transform : null;
                // Se os cosmeticos sao o proprio objeto raiz, nao mexe duas vezes (acumularia deslocamento).
                if (_vis[1] != null && _vis[1].Pointer == Pc.transform.Pointer) _vis[1] = null;
            }
            catch { }
            // Nothing found: _vis stays null, so the lookup is retried next frame.
            if (_vis[0] == null && _vis[1] == null) return;
        }
        // Na primeira vez guarda onde o visual esta de fabrica.
        if (!_visGuardado)
        {
            // The factory pose is captured once per move. RestaurarVisual clears _visGuardado, so
            // the next move captures it again.
            for (int i = 0; i < 2; i++)
            {
                if (_vis[i] != null)
                {
                    _visPos0[i] = _vis[i].localPosition;
                    _visEsc0[i] = _vis[i].localScale;
                    _visRot0[i] = _vis[i].localRotation;
                }
            }
            _visGuardado = true;
        }
        // Giro, amassado e altura do corpo.
        float ang = rx.Inclina + rx.Giro;
        // Example: Afundar 1 gives c = 0.45.
        float c = 1f - 0.55f * Mathf.Clamp01(Afundar);     // encolhe tudo ao afundar
        // Example: Amassa 0.2 with c 1 gives sx 1.11 and sy 0.89.
        float sx = (1f + rx.Amassa * 0.55f) * c, sy = (1f - rx.Amassa * 0.55f) * c;
        float lift = rx.Altura * Escala - 0.3f * Escala * Mathf.Clamp01(Afundar);   // negativo = afunda
        // The pivot below sits at the bottom of the ellipse when Giro is 0 and reaches the centre
        // once |Giro| is 40° or more.
        var centro = Posicao + _centroRel;
        // O pivo vai dos pes ao centro conforme o tamanho do giro.
        var pivo = V2.Lerp(centro - new V2(0, 0.92f * _meiaA), centro, Mathf.Clamp01(Mathf.Abs(rx.Giro) / 40f));
        var rot = Quaternion.Euler(0, 0, ang);
        for (int i = 0; i < 2; i++)
        {
            var t = _vis[i]; if (t == null) continue;
            // posicao de fabrica no mundo; corrige no espaco do pai (escala em x/y)
            var pai = t.parent;
            // The offset is computed in world units, then divided by the parent's lossyScale to
            // get local units. A scale near zero is treated as 1.
            Vector3 worldOrig = pai != null ? pai.TransformPoint(_visPos0[i]) : _visPos0[i];
            var dpd = pivo - new V2(worldOrig.x, worldOrig.y);
            var girado = new V2(dpd.X * sx, dpd.Y * sy).Gira(ang * Mathf.Deg2Rad);
            var delta = (dpd - girado) + new V2(0, lift);
            var escalaPai = pai != null ? pai.lossyScale : Vector3.one;
            var pos = _visPos0[i];
            pos.x += delta.X / (Math.Abs(escalaPai.x) > 0.0001f ? escalaPai.x : 1f);
            pos.y += delta.Y / (Math.Abs(escalaPai.y) > 0.0001f ? escalaPai.y : 1f);
            t.localPosition = pos;
            // Rotation and scale are always rebuilt from the factory values, so nothing builds up
            // from frame to frame.
            t.localRotation = _visRot0[i] * rot;
            var e = _visEsc0[i]; e.x *= sx; e.y *= sy;
            t.localScale = e;
        }
        // Kept so NoVisual can move the shoulders with the same transform.
        _visAng = ang; _visSx = sx; _visSy = sy; _visPivo = pivo; _visLift = lift; VisualMexido = true;
    }
    float _visAng;
    V2 _visPivo;
    float _visLift;
    public bool VisualMexido { get; private set; }
    internal bool LongeDaTela()                          // ta fora da tela
    {
        try
        {
            // In first person the body is never considered off screen.
            var cam = Camera.main; if (cam == null || ContratoPrimeiraPessoa.PrimeiraPessoaLigada) return false;
            var pos = cam.transform.position; var pj = Pc.transform.position;
            // Half the view height is orthographicSize, and half the width is that times aspect.
            // Each gets a 3-unit margin.
            float meiaAltura = cam.orthographicSize + 3f, meiaLargura = cam.orthographicSize * cam.aspect + 3f;
            return Math.Abs(pj.x - pos.x) > meiaLargura || Math.Abs(pj.y - pos.y) > meiaAltura;
        }
        catch { return false; }
    }
    bool _visGuardado, _ctrlEAntes, _ctrlDAntes;
    bool AnimacaoDoJogo()                                // o jogo esta animando o corpo (duto, escada): nao se mexe
    {
        try { return Pc.inVent || Pc.walkingToVent || Pc.onLadder; } catch { return false; }
    }
    void RestaurarVisual()
    {
        if (_visGuardado) for (int i = 0; i < 2; i++)
        {
            var t = _vis[i]; if (t == null) continue;
            t.localPosition = _visPos0[i]; t.localRotation = _visRot0[i]; t.localScale = _visEsc0[i];
        }
        _visGuardado = false; VisualMexido = false; _visAng = 0f; _visSx = _visSy = 1f; _visLift = 0f;
    }
    V2 NoVisual(V2 p)                                    // recalcula apos o giro/estica do visual proprio do corpo (ao redor do pivo)
    {
        // This repeats the math in AplicarVisual, so points follow the moved sprite.
        if (!VisualMexido) return p;
        var dp = p - _visPivo;
        var girado = new V2(dp.X * _visSx, dp.Y * _visSy).Gira(_visAng * Mathf.Deg2Rad);
        return _visPivo + girado + new V2(0, _visLift);
    }

    public void Esconder()
    {
        Visivel = false;
        _desE.Esconder(); _desD.Esconder();
    }

    /// <summary>O sprite do corpo do jogador (null se nao tiver).</summary>
    internal SpriteRenderer Corpo()
    {
        try { var cs = Pc.cosmetics; return cs != null ? cs.currentBodySprite?.BodySprite : null; } catch { return null; }
    }

    RaldeVel.Nucleo.Rede.EstadoCompacto _remoto;
    bool _temRemoto;
    float _remotoIdade;

    // Estado recebido dos outros jogadores.
    public void AplicarRemoto(in Nucleo.Rede.EstadoCompacto e, bool forcar = false)
    {
        // Pacote mais velho que o atual: descarta (forcar aceita sempre).
        if (!forcar && _temRemoto && _remotoIdade < 1f
            && e.Seq != _remoto.Seq && !Nucleo.Rede.Validacao.SeqMaisNova(e.Seq, _remoto.Seq))
            return;
        // A packet is dropped only when there is already a state, it is younger than 1 s, and its
        // Seq is different and not newer. A repeated Seq overwrites the state. After 1 s with
        // nothing accepted, any packet is taken, so a sequence that starts over cannot be blocked
        // forever.
        _remoto = e; _temRemoto = true; _remotoIdade = 0f;
    }
    public bool FacaRemota => !Local && _temRemoto && (_remoto.Bits & Nucleo.Rede.BitsDoEstado.Faca) != 0;
    public bool FacaRemotaNaEsquerda => (_remoto.Bits & Nucleo.Rede.BitsDoEstado.FacaE) != 0;
    internal V2 Frente3D => _frente3D;                                    // frente usada no ultimo quadro em primeira pessoa

    V2 _frente3D = new V2(0, 1);
    public void Quadro(float dt, ComandosDosBracos? cmd)
    {
        // Absorvido: nada de bracos.
        bool abs = false;
        try { abs = Gigante.Absorvido(Pc.PlayerId); } catch { }
        if (abs) { if (Visivel) Esconder(); return; }
        bool emDuto = false;
        // Preso ou dentro do duto (e vivo): os bracos ficam no duto.
        bool presoAgora = Presos.EstaPreso(this);
        // In a vent only after the walk into it ends. Dead players never count.
        try { emDuto = (presoAgora || Pc.inVent && !Pc.walkingToVent) && Pc.Data != null && !Pc.Data.IsDead; } catch { }
        // Not found inside a vent: the normal frame runs.
        if (emDuto) { var pp = Pc.transform.position; if (Dutos.DutoEmQueEsta(new V2(pp.x, pp.y), out var duto)) { QuadroNoDuto(dt, cmd, duto); return; } }

        bool cp = Local && Porao.Contem(this);
        // The camera is put back only when neither the basement nor the parasite is using it.
        if (_camMexida && !cp && !CameraDoParasita.Vendo) RestaurarCamera();   // ninguem mais mexe na camera: volta ao normal
        if (Local) Escuridao.Esconder();
        var corpo = Corpo();
        bool vivoAgora = false;
        // Any failure counts as not alive.
        try { vivoAgora = Pc != null && Pc.Data != null && !Pc.Data.IsDead && Pc.Visible && !Pc.inVent && corpo != null && corpo.enabled && corpo.gameObject.activeInHierarchy; } catch { vivoAgora = false; }

        if (!vivoAgora)
        {
            bool morto = false;
            try { morto = Pc.Data != null && Pc.Data.IsDead; } catch { }
            // One snapshot per death, and only with a position or while stuck, and a rope of at
            // least 2 nodes. The flag clears once the player is no longer dead.
            if (morto && !_fotoDaMorte && (_temPos || Presos.EstaPreso(this)) && E.Corda.Nos >= 2)
            {
                Cores(out var corM, out var sombraM);
                var am = AparenciaAgora();
                Aparencias.CorDoBraco(in am, corM, sombraM, _temManga, _manga, _mangaSombra, out var cor, out var sombra);
                try { BracosDosMortos.Guardar(Pc.PlayerId, E, D, Escala, cor, sombra); } catch { }
                _fotoDaMorte = true;
            }
            if (!morto) _fotoDaMorte = false;
            Esconder();
            E.Reiniciar(); D.Reiniciar();
            // The first live frame after this starts with zero velocity instead of jumping from a
            // stale position.
            _temPos = false;
            return;
        }
        _fotoDaMorte = false;

        var p3 = Pc.transform.position;
        var agora = new V2(p3.x, p3.y);
        if (_temPos && dt > 1e-5f)
        {
            var vel = (agora - Posicao) / dt;
            // Above 25 units/s it is treated as a teleport. Example: 1 unit in one 1/60 s frame is
            // 60 units/s.
            if (vel.Len > 25f) vel = V2.Zero;                            // teleporte: o braco nao tenta seguir
            Vel = M.Aproxima(Vel, vel, 22f, dt);
        }
        else Vel = V2.Zero;
        Posicao = agora; _temPos = true;

        var bd = corpo.bounds;
        var c3 = bd.center; var ex3 = bd.extents;
        Olhar = corpo.flipX ? -1 : 1;
        var relAlvo = new V2(c3.x - Posicao.X, c3.y - Posicao.Y);    // o centro da elipse em relacao aos pes
        // First frame: snap to the measured centre and size instead of easing in.
        if (!_medido) { _centroRel = relAlvo; _centroRel0 = relAlvo; _meiaL = ex3.x; _meiaA = ex3.y; _medido = true; }   // primeiro quadro: ja no lugar certo
        else if (!VisualMexido)
        {
            // Acompanha o centro e o tamanho do sprite (so com o visual sem mexer).
            _centroRel = M.Aproxima(_centroRel, relAlvo, 18f, dt);
            // While the visual is moved, tracking is frozen: the bounds would otherwise measure
            // the deformation applied here and feed it back.
            _meiaL = M.Aproxima(_meiaL, ex3.x, 10f, dt);     // acompanha a largura do sprite
            _meiaA = M.Aproxima(_meiaA, ex3.y, 10f, dt);
        }
        _olharSuave = M.Aproxima(_olharSuave, Olhar, 28f, dt);   // suaviza a virada de lado

        // Tamanho pela altura do sprite (compensa o visual encolhido).
        Escala = Math.Max(0.05f, _meiaA * 2f) * (VisualMexido && Afundar > 0 ? (float)Math.Sqrt(_visSx * _visSy) : 1f);
        Centro = Posicao + _centroRel;
        // O "x" depende de onde o personagem olha (+1/-1): braco da direita e da esquerda invertem de lado.
        float x = _olharSuave;
        // The lerp below swaps the near and far offsets, so the left arm stays on the left. At x =
        // +1, OmbroE = Centro + (-0.48·meiaL, 0.02·meiaA) and OmbroD = Centro + (0.72·meiaL, 0).
        // At x = -1, OmbroE = Centro + (-0.72·meiaL, 0). At x = 0, halfway through a turn, both
        // meet in the middle.
        var ombroE = Centro + new V2(x * 0.72f * _meiaL, 0);
        var ombroD = Centro + new V2(-x * 0.48f * _meiaL, 0.02f * _meiaA);
        var chegou = M.Clamp01((x + 1) * 0.5f);
        OmbroE = NoVisual(V2.Lerp(ombroE, ombroD, chegou));
        OmbroD = NoVisual(V2.Lerp(ombroD, ombroE, chegou));
        Centro = NoVisual(Centro);

        bool f3 = Local && ContratoPrimeiraPessoa.Frente3D(out _frente3D);
        if (f3)
        {
            // First person uses the first frame's centre offset, with the shoulders 0.6·meiaL to
            // each side, perpendicular to the facing.
            Centro = Posicao + _centroRel0;
            var lado = new V2(_frente3D.Y, -_frente3D.X);
            float up = 0.6f * _meiaL;
            OmbroE = Centro - lado * up; OmbroD = Centro + lado * up;
            // Only with a previous 3D frame. _tem3D clears outside first person, so coming back
            // does not rotate from a stale facing.
            if (_tem3D) { Carregar3D(E, _frente3DAntes, _frente3D); }
            if (_tem3D) { Carregar3D(D, _frente3DAntes, _frente3D); }
            _centro3DAntes = Centro; _frente3DAntes = _frente3D; _tem3D = true;
        }
        else _tem3D = false;
        E.Paredes = D.Paredes = Interacoes.Paredes;
        var pes = Pes();
        E.Chao = pes - OmbroE;
        D.Chao = pes - OmbroD;

        // Comandos do jogador local ou estado recebido pela rede.
        var eE = default(EntradaDoBraco); var eD = default(EntradaDoBraco);
        LerComandos(cmd, dt, ref eE, ref eD);
        // Without a local command, the previous PodeApontar values stay as they are.
        if (cmd != null) { E.PodeApontar = MiraAlguem(E, eE); D.PodeApontar = MiraAlguem(D, eD); }

        var perfil = Ajustes.Perfil;
        var fisica = Ajustes.Fisica;
        float corpoE = Ajustes.Perfil.Comprimento * Escala;
        float bonusMin = Gigante.BonusDoBraco(Pc.PlayerId);
        // The bonus adds to the body length only above 0.01. Otherwise the basement value alone
        // decides.
        E.CordaMax = D.CordaMax = Math.Max(Porao.CordaDoImpostor(this, corpoE), bonusMin > 0.01f ? corpoE + bonusMin : 0f);
        if (OpcoesDoAnfitriao.Infinitos)
        {
            // Bracos infinitos, menos a mao da faca.
            E.CordaMax = Faca.EhMaoDaFaca(this, E) ? 0f : float.PositiveInfinity;
            D.CordaMax = Faca.EhMaoDaFaca(this, D) ? 0f : float.PositiveInfinity;
        }
        E.Vigor = D.Vigor = Forca.Fator;    // a energia dos bracos

        // Repouso fixo so neste quadro.
        bool repE = false, repD = false;
        bool paradoE = false, paradoD = false;
        if (Local)
        {
            var bot = Gigante.AlvoDaMaoNoBotao();   // a mao mais perto do botao vai ate ele, se estiver livre
            if (bot != null)
            {
                // The hand nearer the button goes to it, and a tie goes to the right arm. If that
                // nearer hand is being controlled, neither hand is sent, because the farther one
                // is never tried.
                bool dMaisPerto = V2.Dist(OmbroD, bot.Value) <= V2.Dist(OmbroE, bot.Value);
                if (dMaisPerto && !eD.Controlado) { D.RepousoFixo = bot; repD = true; }
                else if (!dMaisPerto && !eE.Controlado) { E.RepousoFixo = bot; repE = true; }
            }
        }
        // Gesto da primeira pessoa: as maos nao seguem o comando.
        if (f3 && ContratoPrimeiraPessoa.GestoLigado)
        {
            // This comes after the button assignment, so a button hand still gets its fixed rest.
            eE.Controlado = false;
            eD.Controlado = false;
            ContratoPrimeiraPessoa.QuadrosDeGesto++;
        }
        // Em primeira pessoa, bracos livres repousam um pouco a frente dos ombros.
        if (f3)
        {
            float m = Ajustes.Perfil.Comprimento * Escala;
            if (!eE.Controlado && E.RepousoFixo == null && E.Ancora == null)
            {
                // Example: length times scale 1 puts the rest 0.1 ahead.
                E.RepousoFixo = OmbroE + _frente3D * (0.1f * m);    // 10% do comprimento a frente
                repE = true;
                // A free arm that holds nothing is eased to the rest point after Passo and its
                // velocity zeroed.
                paradoE = !Segura(E);
            }
            if (!eD.Controlado && D.RepousoFixo == null && D.Ancora == null)
            {
                D.RepousoFixo = OmbroD + _frente3D * (0.1f * m);
                repD = true;
                paradoD = !Segura(D);
            }
        }

        // Taken before Passo so the easing starts from the pre-step position.
        var maoEAntes = E.Mao; var maoDAntes = D.Mao;   // pra levar com suavidade os que ficaram em repouso
        E.Passo(dt, OmbroE, Vel, Escala, eE, perfil, Ajustes.Modelo, fisica);
        D.Passo(dt, OmbroD, Vel, Escala, eD, perfil, Ajustes.Modelo, fisica);
        if (Local) { Arremesso.Amostrar(E); Arremesso.Amostrar(D); }
        if (paradoE)
        {
            E.Mao = M.Aproxima(maoEAntes, E.RepousoFixo.Value, 14f, dt);
            E.Vel = V2.Zero;
        }
        if (paradoD)
        {
            D.Mao = M.Aproxima(maoDAntes, D.RepousoFixo.Value, 14f, dt);
            D.Vel = V2.Zero;
        }
        // Only rests set in this frame are cleared. A rest set elsewhere is left alone.
        if (repE) E.RepousoFixo = null;
        if (repD) D.RepousoFixo = null;

        // Camera: deslocada pelo parasita, pelo porao, ou volta ao normal.
        V2? desloc = Local ? CameraDoParasita.Desloc(Centro) : (V2?)null;
        // Priority goes parasite, then basement, then easing back to zero.
        if (desloc != null) CameraNaMao(desloc.Value, dt);
        else if (cp) CameraNaMao(Porao.OlharPraCima(this), dt);
        else if (_camMexida && Local) CameraNaMao(V2.Zero, dt);

        // Cansaco: mexer os bracos gasta energia.
        if (Local) CansarComOMovimento(dt);
        Desenhar(corpo, x);
    }

    /// <summary>No duto: os bracos ficam no lugar do duto e so saem com a tampa aberta.</summary>
    void QuadroNoDuto(float dt, ComandosDosBracos? cmd, Dutos.InfoDoDuto info)
    {
        var pp = Pc.transform.position;
        Posicao = new V2(pp.x, pp.y);
        Vel = V2.Zero;
        // Leaving the vent starts with zero velocity.
        _temPos = false;
        Escala = Math.Max(0.05f, _meiaA * 2f);
        float es = Escala;
        Centro = info.Lugar;
        OmbroE = info.Lugar + new V2(-0.1f * es, 0);
        OmbroD = info.Lugar + new V2(0.1f * es, 0);

        E.Paredes = D.Paredes = Interacoes.Paredes;
        E.Chao = info.Lugar - OmbroE;
        D.Chao = info.Lugar - OmbroD;

        // Pros outros jogadores a tampa conta como aberta.
        if (!Local && !info.Aberto) info.Aberto = true;
        var eE = default(EntradaDoBraco); var eD = default(EntradaDoBraco);
        LerComandos(cmd, dt, ref eE, ref eD);
        var preso = Presos.De(this);
        // A stuck non-impostor loses control of both arms.
        if (preso != null && !preso.Impostor) { eE.Controlado = false; eD.Controlado = false; }  // preso que nao eh impostor nao controla os bracos

        // Tampa fechada: so a mao da faca segue o comando.
        if (!info.Aberto)
        {
            // Lid closed: the left arm is controlled only with the knife drawn on the left, and
            // the right only with it drawn on the right.
            if (!Faca.Sacada || !Faca.NaEsquerda) eE.Controlado = false;
            if (!Faca.Sacada || Faca.NaEsquerda) eD.Controlado = false;
        }

        // Escurece a volta quando o jogador local nao pode ventar.
        if (Local)
        {
            if (!Dutos.PodeVentar(this)) Escuridao.Mostrar(info.Lugar, 0.55f * Math.Max(0.05f, _meiaA * 2f));
            else Escuridao.Esconder();
        }

        E.PodeApontar = D.PodeApontar = false;           // no duto eles nao apontam: repousam no duto
        E.RepousoFixo = info.Lugar;
        D.RepousoFixo = info.Lugar;
        // Stuck, not fallen and lid open: the right hand reaches for the rescuer's target, or is
        // raised when there is no rescuer.
        if (preso != null && !preso.Caiu && info.Aberto) D.RepousoFixo = preso.Salvador != null ? preso.MaoAlvo : Presos.MaoLevantada(preso, es);
        // Corda no duto: so impostor, com a opcao da sala ligada e a tampa aberta.
        bool impBraco = false; try { impBraco = Pc.Data.Role != null && Pc.Data.Role.IsImpostor && SalaBelrerenBr.ImpostorUsaBracoNoDuto; } catch { }
        float corpoD = Ajustes.Perfil.Comprimento * es;
        float cordaInteira = impBraco ? SalaBelrerenBr.CordaNoDuto(corpoD) : 0f;
        // A closed lid means no rope.
        E.CordaMax = D.CordaMax = info.Aberto ? cordaInteira : 0f;
        // A mao da faca fica no repouso do duto.
        if (Faca.EhMaoDaFaca(this, E)) E.CordaMax = 0f;
        if (Faca.EhMaoDaFaca(this, D)) D.CordaMax = 0f;
        var perfil = Ajustes.Perfil;
        var fisica = Ajustes.Fisica;
        E.Vigor = D.Vigor = Forca.Fator;
        E.Passo(dt, OmbroE, V2.Zero, es, eE, perfil, Ajustes.Modelo, fisica);
        D.Passo(dt, OmbroD, V2.Zero, es, eD, perfil, Ajustes.Modelo, fisica);
        E.RepousoFixo = null; D.RepousoFixo = null;

        // Camera: so olha pra onde os bracos estao, quando vao longe.
        V2 alvo = V2.Zero;
        if (impBraco && info.Aberto)
        {
            float corpo = Ajustes.Perfil.Comprimento * es;
            foreach (var br in new[] { E, D })
            {
                if (!br.Controlado) continue;
                var v = br.Mao - info.Lugar;
                // u goes from 0 at 2.2 lengths to 1 at 3.8. Example: length 1, hand 3 away gives u
                // 0.5 and a camera offset of 1.5. The larger of the two offsets wins.
                float u = M.Clamp01((v.Len - 2.2f * corpo) / (1.6f * corpo));
                if (v.Len2 * u * u > alvo.Len2) alvo = v * u;
            }
        }
        if (Local) CameraNaMao(alvo, dt);
        Visivel = true;
        Cores(out var cor, out var sombra);
        var sombraDir = new V2(0.5f, -0.86f).Norm(new V2(0, -1));
        float elRx = info.Meia.X * 0.75f, elRy = info.Meia.Y * 0.75f;
        // Just in front of the vent's depth.
        float zDuto = info.Z - 0.001f;

        // An arm resting on the vent within 0.2·es, uncontrolled and unanchored, is not drawn.
        bool eAberto = info.Aberto && (E.Controlado || E.Ancora != null || V2.Dist(E.Mao, info.Lugar) > 0.2f * es);
        bool dAberto = info.Aberto && (D.Controlado || D.Ancora != null || V2.Dist(D.Mao, info.Lugar) > 0.2f * es);
        if (eAberto) Montar(_desE, E, perfil, sombraDir, info.Lugar, elRx, elRy, zDuto, cor, sombra, 1f, info.Camada, info.Ordem);
        else _desE.Esconder();
        if (dAberto) Montar(_desD, D, perfil, sombraDir, info.Lugar, elRx, elRy, zDuto, cor, sombra, 1f, info.Camada, info.Ordem);
        else { _desD.Esconder(); }   // braco em repouso dentro do duto: nao aparece
    }

    /// <summary>Gasta a energia dos bracos controlados que fazem esforco sem estar ancorados.</summary>
    void CansarComOMovimento(float dt)
    {
        float taxa = SalaBelrerenBr.CansacoAgora;
        // A rate of zero or less never drains.
        if (taxa <= 0f) return;
        foreach (var br in new[] { E, D })
        {
            // Example: rate 1, Esforco 1, dt 1/60 costs about 0.00117 per frame. Anchored arms
            // cost nothing.
            if (br.Controlado && br.Esforco > 0.05f && br.Ancora == null)
                Forca.Gastar(dt * taxa * 0.07f * br.Esforco);
        }
    }

    static PerfilDoBraco _perfilParasita;
    static PerfilDoBraco PerfilParasita          // perfil que estica mais
    {
        get
        {
            // Built once from the profile at first use and kept afterwards.
            if (_perfilParasita == null) { _perfilParasita = Ajustes.Perfil.Copia(); _perfilParasita.EsticaMax = 7f; }
            return _perfilParasita;
        }
    }
    FollowerCamera _cam;
    LightSource _luz;
    Vector2 _camOffset0;
    Vector3 _luzLocal0;
    bool _camMexida;
    V2 _camAtual;
    float _proxApar; bool _temApar;
    string _skinId; int _skinTex;
    int _mangaVezes; IntPtr _mangaQuadro;
    bool _temManga;
    Color32 _manga, _mangaSombra;
    float _proxManga;

    /// <summary>Desloca a camera (e a luz do jogador) em direcao ao alvo; volta ao normal quando chega a zero.</summary>
    void CameraNaMao(V2 alvo, float dt)
    {
        // Not moved and no target: nothing to do.
        if (!_camMexida && alvo.Len2 < 1e-6f) return;
        try
        {
            if (!_camMexida)
            {
                _cam = Camera.main != null ? Camera.main.GetComponent<FollowerCamera>() : null;
                _luz = Pc.lightSource;
                // No FollowerCamera: returns without marking anything, so a later call tries
                // again.
                if (_cam == null) return;
                _camOffset0 = _cam.Offset;
                _luzLocal0 = _luz != null ? _luz.transform.localPosition : Vector3.zero;
                _camMexida = true;
                _camAtual = V2.Zero;
            }
            _camAtual = M.Aproxima(_camAtual, alvo, 5f, dt);
            var offset = new Vector2(_camOffset0.x + _camAtual.X, _camOffset0.y + _camAtual.Y);
            // In first person the camera offset is left alone, but the light still moves.
            if (_cam != null && !ContratoPrimeiraPessoa.PrimeiraPessoaLigada) _cam.Offset = offset;
            if (_luz != null)
            {
                var tl = _luz.transform;
                var desl = new Vector3(_camAtual.X, _camAtual.Y, 0f);
                // The world displacement is converted into the light parent's local space.
                var noPai = tl.parent != null ? tl.parent.InverseTransformVector(desl) : desl;
                tl.localPosition = _luzLocal0 + noPai;
            }
            // Restores once the target is zero and the current offset is under 0.01.
            if (alvo.Len2 < 1e-6f && _camAtual.Len < 0.01f) RestaurarCamera();
        }
        catch { }
    }

    void RestaurarCamera()
    {
        try
        {
            if (_cam != null) _cam.Offset = _camOffset0;
            if (_luz != null) _luz.transform.localPosition = _luzLocal0;
        }
        catch { }
        // The flags clear even if restoring failed.
        _camMexida = false;
        _camAtual = V2.Zero;
    }

    /// <summary>Le o comando local (pegada, soltar, arremesso) ou, sem comando, o ultimo estado recebido pela rede.</summary>
    void LerComandos(ComandosDosBracos? cmd, float dt, ref EntradaDoBraco eE, ref EntradaDoBraco eD)
    {
        if (cmd != null)
        {
            var c = cmd.Value;
            eE.Controlado = c.CtrlE; eE.Alvo = c.AlvoE;
            eD.Controlado = c.CtrlD; eD.Alvo = c.AlvoD;
            if (c.TrocarE)
            {
                // A toggle right after a grab is counted as ignored instead of flipping the grip.
                if (AgarrarAlvo.AcabouDeAgarrar(E)) AgarrarAlvo.FecharIgnorados++;
                else E.PegadaFechada = !E.PegadaFechada;
            }
            if (c.TrocarD)
            {
                if (AgarrarAlvo.AcabouDeAgarrar(D)) AgarrarAlvo.FecharIgnorados++;
                else D.PegadaFechada = !D.PegadaFechada;
            }
            // Largou o braco: solta a pegada (menos o que deve segurar ate soltar).
            if (Ajustes.SoltarAoLargarBraco.Value)
            {
                // Letting go of control opens the hand unless a grab, knife, bone or parasite hold
                // keeps it closed.
                if (_ctrlEAntes && !c.CtrlE && E.PegadaFechada && !AgarrarAlvo.SeguraAteSoltar(E) && !Faca.EhMaoDaFaca(this, E) && !Ossos.PrendeAMao(this, E)
                    && (!Local || !CameraDoParasita.SegurandoCom(E)))
                    E.PegadaFechada = false;
                if (_ctrlDAntes && !c.CtrlD && D.PegadaFechada && !AgarrarAlvo.SeguraAteSoltar(D) && !Faca.EhMaoDaFaca(this, D) && !Ossos.PrendeAMao(this, D)
                    && (!Local || !CameraDoParasita.SegurandoCom(D)))
                    D.PegadaFechada = false;
            }
            if (Local)
            {
                if (_ctrlEAntes && !c.CtrlE && Arremesso.Larga(this, E))
                {
                    E.PegadaFechada = false;
                    AgarrarAlvo.Largar(E);
                    Arremesso.Largadas++;
                }
                if (_ctrlDAntes && !c.CtrlD && Arremesso.Larga(this, D))
                {
                    D.PegadaFechada = false;
                    AgarrarAlvo.Largar(D);
                    Arremesso.Largadas++;
                }
            }
            // Updated after both checks, since they compare against the previous frame.
            _ctrlEAntes = c.CtrlE; _ctrlDAntes = c.CtrlD;
            if (Local && !ContratoPrimeiraPessoa.GestoLigado)
            {
                AgarrarAlvo.Encostar(this, E, c.CtrlE);
                AgarrarAlvo.Encostar(this, D, c.CtrlD);
            }
        }
        else if (_temRemoto)
        {
            _remotoIdade += dt;
            // Without packets for 2 s, outside a replay, the remote state is dropped and the arms
            // get default input.
            if (_remotoIdade > 2f && !TocarReplay.Ativo) _temRemoto = false;
            // Same length as Compactar, so angle and reach decode back to the sender's hand.
            float comp = Ajustes.Perfil.Comprimento * Escala + Gigante.BonusDoBraco(Pc.PlayerId);
            eE.Controlado = (_remoto.Bits & Nucleo.Rede.BitsDoEstado.ControlaE) != 0;
            eD.Controlado = (_remoto.Bits & Nucleo.Rede.BitsDoEstado.ControlaD) != 0;
            eE.Alvo = Nucleo.Rede.EstadoCompacto.Mao(OmbroE, _remoto.AnguloE, _remoto.AlcanceE, comp);
            eD.Alvo = Nucleo.Rede.EstadoCompacto.Mao(OmbroD, _remoto.AnguloD, _remoto.AlcanceD, comp);
            E.PegadaFechada = (_remoto.Bits & Nucleo.Rede.BitsDoEstado.PegadaE) != 0;
            D.PegadaFechada = (_remoto.Bits & Nucleo.Rede.BitsDoEstado.PegadaD) != 0;
            E.ForcarApontar = (_remoto.Bits & Nucleo.Rede.BitsDoEstado.ApontaE) != 0;
            D.ForcarApontar = (_remoto.Bits & Nucleo.Rede.BitsDoEstado.ApontaD) != 0;
        }
    }

    void Desenhar(SpriteRenderer corpo, float f)
    {
        var perfil = Ajustes.Perfil;
        Visivel = true;
        Cores(out Color32 cor, out Color32 sombra);
        float alfa = 1f;
        try { alfa = corpo.color.a; } catch { }
        // Profundidade: um pouco a frente do corpo, na mesma camada dele.
        float az = corpo.transform.position.z;

        int camada = corpo.sortingLayerID, ordem = corpo.sortingOrder;
        // The shadow leans away from the facing: f = +1 gives (-0.5, -0.86) before normalizing.
        var sombDir = new V2(-f * 0.5f, -0.86f).Norm(new V2(0, -1));   // direcao da sombra, pelo lado que olha
        var elipseC = Centro + new V2(f * 0.15f * _meiaL, -0.03f * _meiaA);
        float rx = 0.77f * _meiaL, ry = 0.92f * _meiaA, zPessoa = az - Profundidade.Frente;
        Montar(_desE, E, perfil, sombDir, elipseC, rx, ry, zPessoa, cor, sombra, alfa, camada, ordem);
        Montar(_desD, D, perfil, sombDir, elipseC, rx, ry, zPessoa, cor, sombra, alfa, camada, ordem);
    }

    /// <summary>Desenha um braco (e a aura do bonus, se tiver).</summary>
    void Montar(DesenhoDoBraco des, BracoFisica br, PerfilDoBraco perfil, V2 sombraDir, V2 elipseC,
                float rx, float ry, float z, Color32 cor, Color32 sombra, float alfa, int camada, int ordem)
    {
        var pose = new PoseDesenho
        {
            Ombro = br.Ombro, C1 = br.C1, C2 = br.C2, Mao = br.Mao, DirMao = br.DirMao,
            Linha = br.Corda.Nos >= 2 ? br.Corda.P : null, Escala = Escala, Lado = br.Lado,
            Fechamento = br.Fechamento, Aponta = br.Aponta, Virada = br.Virada,
            Tensao = br.Tensao,
            SombraDir = sombraDir, TemCorpo = true, CorpoCentro = elipseC, CorpoRx = rx, CorpoRy = ry,
            // Manga da roupa em cima do braco; sem manga, os bracos ficam nus.
            Manga = _temManga ? 0.3f * Escala : 0f,
        };
        if (!Local && !DesenhaEste()) { des.Esconder(); return; }
        var ap = AparenciaAgora();
        AtualizarManga();
        Aparencias.Medidas(in ap, out float mOmbro, out float mPunho, out float mMao, out float mCont);
        // A custom profile is built only when some measure differs from 1.
        if (mOmbro != 1f || mPunho != 1f || mMao != 1f || mCont != 1f) perfil = PerfilDoDesenho(perfil, mOmbro, mPunho, mMao, mCont);
        // O estilo pode trocar ou tirar a manga.
        bool temManga = _temManga; var manga = _manga; var mangaSombra = _mangaSombra;
        Aparencias.MangaDe(in ap, ref temManga, ref manga, ref mangaSombra);
        pose.Manga = temManga ? 0.3f * Escala : 0f;
        if (ap.Estilo == 2 && temManga)
        {
            // Style 2 with a sleeve covers 92% of the arm length.
            pose.Manga = Ajustes.Perfil.Comprimento * Escala * 0.92f;
            pose.MangaMax = 0.9f;
        }
        pose.Luva = ap.Luva;
        des.Luva(ap.TemLuva);
        var coresCC = Aparencias.Cores(in ap, cor, sombra, temManga, manga, mangaSombra);
        if (Gigante.BonusDoBraco(Pc.PlayerId) > 0.01f && Gigante.CorDoBonus(Pc.PlayerId, out var auraCor, out var auraSombra))
        {
            float trans = Gigante.TransicaoDoBonus(Pc.PlayerId);
            // Smoothstep: 0.25 gives about 0.156 and 0.5 gives 0.5.
            float blend = trans * trans * (3f - 2f * trans);                              // suave (ease-in-out)
            var mesCor = Mistura(auraCor, cor, blend);
            var mesSombra = Mistura(auraSombra, sombra, blend);
            pose.Escala = Escala * 1.3f;
            pose.Manga = Ajustes.Perfil.Comprimento * Escala * 0.8f;
            {
                // O braco na cor da aura; a manga fica com a cor da roupa (ou da pele).
                var coresG = CoresDoBraco.Iguais(mesCor, mesSombra);
                coresG.Manga = _temManga ? _manga : cor;
                coresG.MangaSombra = _temManga ? _mangaSombra : sombra;
                des.Desenhar(perfil, in pose, z, in coresG, alfa, camada, ordem);
            }
            var auraDes = des.NovaAura();      // halo pulsante em volta do braco
            var aurPose = pose; aurPose.Escala = pose.Escala * 1.75f; aurPose.Manga = 0f;
            // The pulse runs between 0.3 and 0.8, and the two arms are 1.7 rad out of phase.
            float pulso = 0.55f + 0.25f * (float)Math.Sin(Time.unscaledTime * 6f + (des == _desE ? 0f : 1.7f));
            Color32 violeta = new Color32(196, 96, 255, 255);
            auraDes.Desenhar(perfil, in aurPose, z + 0.00004f, violeta, violeta, pulso * alfa * (0.5f + 0.5f * blend), camada, ordem);
            return;
        }
        des.Aura?.Esconder();
        des.Desenhar(perfil, in pose, z, in coresCC, alfa, camada, ordem);
    }

    /// <summary>Aparencia atual do jogador, relida a cada 0,1 s (local) ou 0,5 s (outros).</summary>
    internal Aparencia AparenciaAgora()
    {
        float agora = Time.unscaledTime;
        // Cached until the next read is due.
        if (_temApar && agora < _proxApar) return _apar;
        _proxApar = agora + (Local ? 0.1f : 0.5f);
        _temApar = true;
        var nova = Aparencias.De(Pc);
        // Mudou o estilo: rele a manga.
        if (nova.Estilo != _apar.Estilo) RefazerManga();
        _apar = nova;
        return _apar;
    }

    /// <summary>Se os bracos deste jogador devem ser desenhados (opcao de quem desenha + distancia ao jogador local).</summary>
    bool DesenhaEste()
    {
        try { var quem = Ajustes.BracosDosOutros.Value; if (quem == QuemDesenha.Todos && Desempenho.LimitarOutros) quem = QuemDesenha.Perto; if (quem == QuemDesenha.Todos || FacaRemota || Interacoes.MeSegura(this)) return true; if (quem == QuemDesenha.Nenhum) return false; var eu = Bracos.Local; return eu == null || V2.Dist(eu.Centro, Centro) < 3.2f; } catch { return true; }
    }

    // Perfil do desenho com as medidas do estilo (em cache).
    PerfilDoBraco _perfilDesenho;
    float _perfilOmbro, _perfilPunho, _perfilMao, _perfilCont;
    /// <summary>Copia o perfil base com ombro, punho, mao e contorno escalados; refaz so quando as medidas mudam.</summary>
    PerfilDoBraco PerfilDoDesenho(PerfilDoBraco baseP, float ombro, float punho, float mao, float contorno)
    {
        // Rebuilt when any measure moves by more than 0.001.
        if (_perfilDesenho == null || Math.Abs(_perfilOmbro - ombro) > 0.001f || Math.Abs(_perfilPunho - punho) > 0.001f
            || Math.Abs(_perfilMao - mao) > 0.001f || Math.Abs(_perfilCont - contorno) > 0.001f)
        {
            _perfilDesenho = baseP.Copia();
            _perfilDesenho.RaioOmbro = baseP.RaioOmbro * ombro;
            _perfilDesenho.RaioPunho = baseP.RaioPunho * punho;
            _perfilDesenho.RaioPalma = baseP.RaioPalma * mao;
            _perfilDesenho.RaioDedo = baseP.RaioDedo * mao;
            _perfilDesenho.ComprimentoDedo = baseP.ComprimentoDedo * mao;
            _perfilDesenho.Contorno = baseP.Contorno * contorno;
            _perfilOmbro = ombro; _perfilPunho = punho; _perfilMao = mao; _perfilCont = contorno;
        }
        return _perfilDesenho;
    }

    /// <summary>Troca de roupa ou estilo: a proxima leitura rele a manga.</summary>
    internal void RefazerManga() { _skinId = "\0"; _skinTex = 0; _proxManga = 0f; }

    void AtualizarManga()
    {
        // Rele a manga no maximo a cada 1,5 s.
        float agora = Time.unscaledTime;
        if (agora < _proxManga) return;
        _proxManga = agora + 1.5f;
        string skin = null;
        try { skin = Pc.CurrentOutfit != null ? Pc.CurrentOutfit.SkinId : Pc.Data.DefaultOutfit.SkinId; } catch { }
        // No clothing: no sleeve.
        if (Manga.SemRoupa(skin)) { _skinId = skin; _skinTex = 0; _temManga = false; return; }
        Sprite quadro = null;
        try { quadro = Manga.Quadro(Pc.cosmetics); } catch { }
        // Returns without moving the stored skin, so the next check tries again.
        if (quadro == null) return;                                       // skin ainda carregando: proximo teste tenta de novo
        int tex = 0;
        try { tex = quadro.texture != null ? quadro.texture.GetInstanceID() : 0; } catch { }
        bool porValor = skin == _skinId && tex == _skinTex;
        // Same skin and texture: skipped when it is the same sprite or it was already read 3
        // times. A new sprite with the same values is read at most 3 times.
        if (porValor) { if (_mangaVezes >= 3 || quadro.Pointer == _mangaQuadro) return; }   // mesma pintura: passa
        _mangaVezes = porValor ? _mangaVezes + 1 : 1;
        _mangaQuadro = quadro.Pointer;
        _skinId = skin; _skinTex = tex;
        var cor = Manga.Cor(skin, quadro, _apar.Estilo != 0);
        _temManga = cor.HasValue;
        // The shadow is the sleeve colour darkened with 0.72.
        if (_temManga) { _manga = cor.Value; _mangaSombra = Manga.Escura(cor.Value, 0.72f); }
    }

    bool Segura(BracoFisica br) => br.PegadaFechada && AgarravelPerto.TemAlgo(this, br, soCoisas: false);

    /// <summary>Primeira pessoa: gira a mao e a velocidade do braco junto com a virada da frente.</summary>
    void Carregar3D(BracoFisica br, V2 fAntes, V2 fAgora)
    {
        if (br.Ancora != null) return;                         // ancorado: fica onde esta
        // For unit facings, the dot product is cos and the 2D cross product is sin of the turn.
        // The hand's offset from the previous centre is rotated and reattached to the current
        // centre. Example: facing (0,1) to (1,0) gives cs 0 and sn -1, a 90° clockwise turn.
        float cs = V2.Dot(fAntes, fAgora);
        float sn = fAntes.X * fAgora.Y - fAntes.Y * fAgora.X;
        var r = br.Mao - _centro3DAntes;
        br.Mao = Centro + new V2(r.X * cs - r.Y * sn, r.X * sn + r.Y * cs);
        var v = br.Vel;
        br.Vel = new V2(v.X * cs - v.Y * sn, v.X * sn + v.Y * cs);
        Carregadas3D++;
    }

    /// <summary>
    /// t 0 gives a and t 1 gives b. With blend 1 the arm takes the player colour.
    /// </summary>
    static Color32 Mistura(Color32 a, Color32 b, float t) => new Color32(
        (byte)(a.r + (b.r - a.r) * t), (byte)(a.g + (b.g - a.g) * t), (byte)(a.b + (b.b - a.b) * t), (byte)(a.a + (b.a - a.a) * t));

    /// <summary>Cor e sombra do jogador (cinza se nao der pra ler).</summary>
    void Cores(out Color32 cor, out Color32 sombra)
    {
        // The grey defaults stay when the id is out of range or the read fails.
        cor = new Color32(200, 200, 200, 255); sombra = new Color32(120, 120, 120, 255);
        try
        {
            int id = Pc.cosmetics.ColorId;
            var cores = Palette.PlayerColors; var sombras = Palette.ShadowColors;
            if (id >= 0 && cores != null && id < cores.Length) cor = cores[id];
            if (id >= 0 && sombras != null && id < sombras.Length) sombra = sombras[id];
        }
        catch { }
    }

    /// <summary>Estado dos bracos deste quadro pra mandar pela rede.</summary>
    public Nucleo.Rede.EstadoCompacto Compactar(byte seq)
    {
        var e = new Nucleo.Rede.EstadoCompacto { Jogador = Pc.PlayerId, Seq = seq };
        // The floor keeps the reach division finite.
        float comp = Math.Max(0.0001f, Ajustes.Perfil.Comprimento * Escala + Gigante.BonusDoBraco(Pc.PlayerId));
        var bits = Nucleo.Rede.BitsDoEstado.Nenhum;
        if (E.Controlado) bits |= Nucleo.Rede.BitsDoEstado.ControlaE;
        if (D.Controlado) bits |= Nucleo.Rede.BitsDoEstado.ControlaD;
        if (E.PegadaFechada) bits |= Nucleo.Rede.BitsDoEstado.PegadaE;
        if (D.PegadaFechada) bits |= Nucleo.Rede.BitsDoEstado.PegadaD;
        if (E.Aponta > 0.5f) bits |= Nucleo.Rede.BitsDoEstado.ApontaE;
        if (D.Aponta > 0.5f) bits |= Nucleo.Rede.BitsDoEstado.ApontaD;
        // The knife bits are sent only for the local player.
        if (Local && Faca.Sacada) { bits |= Nucleo.Rede.BitsDoEstado.Faca; if (Faca.NaEsquerda) bits |= Nucleo.Rede.BitsDoEstado.FacaE; }
        e.Bits = bits;
        var dE = E.Mao - E.Ombro; var dD = D.Mao - D.Ombro;
        e.AnguloE = Nucleo.Rede.EstadoCompacto.QuantAngulo(dE.Angulo);
        // Reach is a fraction of the arm length, so the receiver scales it by its own length.
        e.AlcanceE = Nucleo.Rede.EstadoCompacto.QuantAlcance(dE.Len / comp);
        e.AnguloD = Nucleo.Rede.EstadoCompacto.QuantAngulo(dD.Angulo);
        e.AlcanceD = Nucleo.Rede.EstadoCompacto.QuantAlcance(dD.Len / comp);
        return e;
    }
}
