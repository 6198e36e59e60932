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
