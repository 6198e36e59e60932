using System;
using System.Linq;
using UnityEngine;

namespace JalveTro;

/// <summary>
/// Correr, pular e agachar. Correr só no Freeplay ou na corrida da sala; pular sobe e desce a
/// própria câmera (com as mãos de lançar, quem pula é o corpo).
/// </summary>
internal static class Acoes
{
    /// <summary>
    /// Peak height of the camera-only jump. With the grab hands the same height goes to the body
    /// jump instead.
    /// </summary>
    public const float AlturaPulo = 0.42f;
    public const float TempoPulo = 0.55f;

    public static float Altura;
    public static bool Correndo;
    static PlayerPhysics _fisica;
    /// <summary>
    /// -1 is the idle sentinel for both: _pulo below zero means not jumping, and _velBase below
    /// zero means no base speed has been captured yet.
    /// </summary>
    static float _pulo = -1f, _velBase = -1f;
    static IntPtr _avisouNaPartida = new IntPtr(-1);
    public static bool CorrerToque, TesteCorrer; // celular: botão da tela OU o controle em teste
    public static float FovExtra; // a aceleração da corrida abre o campo de visão, como no CODM
    public static float Folego = 1f; // correndo gasta o folego; sem ele, descansa
    static float _descansa;
    static bool _cansado;

    // abaixar: a câmera desce e o boneco anda mais lento; correndo abaixado, o boneco DESLIZA
    // no chão (corpo + câmera), devagar, e depois levanta sozinho
    public const float DesceAgachado = 0.2f, DesceDeslize = 0.30f, TempoDeslize = 0.8f, VelAgachado = 0.55f;
    public static bool Agachado, Deslizando, AgacharToque, TesteAgachar;
    public static float Abaixar, Inclina; // a descida atual da câmera; e a inclinação do deslize (sai no ângulo da câmera)
    public static Vector2? DelDeslize; // o olhar travado do deslize
    static float _desliza = -1f;
    static bool _queriaAgachar;
    static Vector2 _dirDeslize;

    // cansado (folego vazio)
    public static bool Cansado => _cansado;

    // o multiplicador que o passo do boneco (prefixo no NetworkTransform) aplica na velocidade
    // publicada na rede: 1 em pé, 0,55 agachado, e 1 deslizando (o corpo anda pela física)
    public static float MultAndar => Agachado && !Deslizando ? VelAgachado : 1f;
    // a tecla do agachar (configurável no arquivo de config, padrão Ctrl esquerdo)
    public static KeyCode TeclaDoAgachar
    {
        // Any failure reading the entry, such as the config not being bound yet, falls back to
        // left Ctrl.
        get { try { return Ajustes.TeclaAgachar.Value; } catch { return KeyCode.LeftControl; } }
    }
    private static KeyCode _teclaPulo; // cache da tecla (0 = ainda não decidiu)

    // a tecla do pulo: a do config; None usa espaço, ou C caso o BelreRen Arms esteja instalado (ele
    // usa o espaço pra agarrar)
    public static KeyCode TeclaDoPulo => TeclaPulo;
    static KeyCode TeclaPulo
    {
        get
        {
            // The cache is never None once filled, because the fallback below always picks Space
            // or C. So the key is resolved once per session, and a later config change isn't seen
            // until restart.
            if (_teclaPulo != KeyCode.None) return _teclaPulo;
            var k = KeyCode.None;
            try { k = Ajustes.TeclaPular.Value; } catch { }
            if (k == KeyCode.None)
            {
                // Only assemblies already loaded at the first read are checked, by exact assembly
                // name.
                var arms = AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "RaldeVel");
                k = arms ? KeyCode.C : KeyCode.Space;
                Plugin.Registro.LogInfo($"[fp] pular: tecla {k}{(arms ? " (o BelreRen Arms usa o espaço pra AGARRAR)" : "")}");
            }
            return _teclaPulo = k;
        }
    }

    // correr no Freeplay: online o servidor do Among Us compara a posição do jogador com a
    // velocidade máxima
    public static bool NoFreeplay
    {
        // Any failure reading the client counts as not in Freeplay, so running stays off.
        get { try { return AmongUsClient.Instance != null && AmongUsClient.Instance.NetworkMode == NetworkModes.FreePlay; } catch { return false; } }
    }

    /// <summary>Pode correr: no Freeplay ou na corrida da sala do BelreRen BR.</summary>
    public static bool PodeCorrer => NoFreeplay || SalaBelrerenBr.CorridaNaSala;

    public static void Pular()
    {
        // This path leaves _pulo untouched, so the camera never jumps while the grab hands are on.
        if (Garra.Ativa) { Corpo.Pular(AlturaPulo); return; } // com as mãos de lançar, o pulo é do corpo
        // A press during a jump is dropped, not queued.
        if (_pulo >= 0f) return; // já pulando
        _pulo = 0f;
    }

    // a corrida: 1,5x a velocidade do jogo; o folego dura 6 s correndo, volta em 4 s depois de
    // 0,8 s parado; vazio, cansa até voltar a 35%
    public const float VelCorrida = 1.5f, GastoFolego = 1f / 6f, VoltaFolego = 1f / 4f, EsperaFolego = 0.8f, SaiCansaco = 0.35f;

    static KeyCode Tecla(BepInEx.Configuration.ConfigEntry<KeyCode> e, KeyCode padrao)
    {
        try { return e.Value; } catch { return padrao; }
    }

    /// <summary>
    /// Todo quadro da primeira pessoa: lê correr, pular, agachar e a roda de gestos, e move a
    /// altura, o folego, o FOV extra, a descida e o deslize. uiOuDuto: tela aberta ou dentro do
    /// duto, quando nada disso vale (só termina o que já estava no ar).
    /// </summary>
    public static void Quadro(PlayerControl eu, bool uiOuDuto, float dt)
    {
        bool celular = Application.isMobilePlatform || Entrada.SimularCelular;
        // a física do boneco local: a velocidade base é lida quando ele muda (nova partida)
        PlayerPhysics fis = null;
        try { fis = eu.MyPhysics; } catch { }
        if (fis != null && (_fisica == null || _fisica.Pointer != fis.Pointer))
        {
            _fisica = fis; _velBase = fis.Speed; Correndo = false;
        }

        // a roda de gestos: segurar a tecla abre no meio da tela, o mouse escolhe, soltar faz;
        // 1 a 4 fazem o gesto direto
        if (!celular && !uiOuDuto)
        {
            var tg = Tecla(Ajustes.TeclaGestos, KeyCode.X);
            if (Input.GetKeyDown(tg)) RodaGestos.Abrir(new Vector2(Screen.width * 0.5f, Screen.height * 0.5f));
            else if (Input.GetKeyUp(tg)) RodaGestos.Soltar();
            for (int i = 1; i <= 4; i++)
                if (Input.GetKeyDown(KeyCode.Alpha0 + i)) Maos.Gesto((Gesto)i);
        }
        RodaGestos.Quadro(uiOuDuto);

        // pulo: só a câmera, num arco de TempoPulo com o topo em AlturaPulo
        if (!uiOuDuto && !celular && Input.GetKeyDown(TeclaDoPulo)) Pular();
        if (_pulo >= 0f)
        {
            _pulo += dt;
            float t = _pulo / TempoPulo;
            if (t >= 1f) { _pulo = -1f; Altura = 0f; }
            else Altura = AlturaPulo * 4f * t * (1f - t);
        }

        // correr
        bool teclaCorrer = !celular && Input.GetKey(Tecla(Ajustes.TeclaCorrer, KeyCode.LeftShift));
        bool querCorrer = !uiOuDuto && (TesteCorrer || CorrerToque || teclaCorrer);
        if (querCorrer && !PodeCorrer)
        {
            // avisa uma vez por partida que online não dá
            IntPtr nave = IntPtr.Zero;
            try { if (ShipStatus.Instance != null) nave = ShipStatus.Instance.Pointer; } catch { }
            if (_avisouNaPartida != nave)
            {
                _avisouNaPartida = nave;
                Aviso.Mostrar("Correr: só no Freeplay ou na sala com a corrida ligada");
            }
            querCorrer = false;
        }
        float velocidade = 0f;
        try { velocidade = fis != null ? fis.body.velocity.magnitude : 0f; } catch { }
        bool andando = velocidade > 0.1f || Entrada.UltimaEntrada.sqrMagnitude > 0.01f;
        bool corre = querCorrer && !_cansado && !Agachado && andando;
        if (corre)
        {
            Folego = Mathf.Max(0f, Folego - GastoFolego * dt);
            _descansa = 0f;
            if (Folego <= 0f) { _cansado = true; corre = false; }
        }
        else
        {
            _descansa += dt;
            if (_descansa >= EsperaFolego) Folego = Mathf.Min(1f, Folego + VoltaFolego * dt);
            if (_cansado && Folego >= SaiCansaco) _cansado = false;
        }
        if (corre != Correndo && _fisica != null && _velBase > 0f)
        {
            try { _fisica.Speed = corre ? _velBase * VelCorrida : _velBase; } catch { }
        }
        Correndo = corre;
        FovExtra = Mathf.MoveTowards(FovExtra, Correndo ? 8f : 0f, dt * 24f);

        // agachar; correndo, o agachar que começa agora vira deslize
        bool querAgachar = !uiOuDuto && (TesteAgachar || AgacharToque || (!celular && Input.GetKey(TeclaDoAgachar)));
        if (querAgachar && !_queriaAgachar && Correndo && !Deslizando)
        {
            Deslizando = true; _desliza = 0f;
            Vector2 v = Vector2.zero;
            try { v = fis.body.velocity; } catch { }
            _dirDeslize = v.sqrMagnitude > 0.01f ? v.normalized : PrimeiraPessoa.Frente;
            try { if (_fisica != null && _velBase > 0f) _fisica.Speed = _velBase; } catch { }
            Correndo = false; AgacharToque = false;
        }
        _queriaAgachar = querAgachar;
        float descer;
        if (Deslizando)
        {
            _desliza += dt;
            float t = _desliza / TempoDeslize;
            if (t >= 1f || uiOuDuto)
            {
                // acabou: levanta sozinho
                Deslizando = false; _desliza = -1f; DelDeslize = null;
                Agachado = false; _queriaAgachar = true;
                descer = 0f;
            }
            else
            {
                Agachado = true;
                // o deslize começa na velocidade da corrida e perde força até parar
                DelDeslize = _dirDeslize * (VelCorrida * (1f - t));
                descer = DesceDeslize;
            }
        }
        else
        {
            Agachado = querAgachar;
            descer = Agachado ? DesceAgachado : 0f;
        }
        Abaixar = Mathf.MoveTowards(Abaixar, descer, dt * 1.5f);
        Inclina = Mathf.MoveTowards(Inclina, Deslizando ? 6f : 0f, dt * 30f);

        BarraFolego.Quadro(Folego, _cansado, uiOuDuto, dt);
    }

    /// <summary>Volta tudo pro normal (sala do Vanilla, reunião, mapa aberto).</summary>
    public static void Soltar()
    {
        // The speed is restored only while running with a captured base. This has to run before
        // Correndo is cleared below.
        try { if (Correndo && _fisica != null && _velBase > 0f) _fisica.Speed = _velBase; } catch { }
        // The touch toggles are cleared too, otherwise running or crouching would resume on
        // return.
        Correndo = false; CorrerToque = false; _pulo = -1f; Altura = 0f; FovExtra = 0f;
        Agachado = false; Deslizando = false; AgacharToque = false; _desliza = -1f; DelDeslize = null;
        Abaixar = 0f; Inclina = 0f; _queriaAgachar = false;
        BotoesToque.Esconder(); BarraFolego.Esconder(); RodaGestos.Fechar();
    }
}
