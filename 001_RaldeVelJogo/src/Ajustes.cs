/*
 * Loads the mod's settings from a BepInEx config file into static fields and turns the chosen
 * physics preset into arm-physics numbers. `Carregar` binds every entry, wraps sixteen of them as
 * `RegraDoMundo` rules, and hooks change events that call `RegrasDaSala.Invalidar` or
 * `AplicarPreset`. `AplicarPreset` takes the preset and intensity from `RegrasDaSala` rather than
 * from the local entries. It copies the preset's values into the shared `Fisica` object and sets
 * `ForcaImpacto`. Every field here stays null until `Carregar` runs, so it must be called before
 * any other code reads them.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Il2CppInterop.Runtime.Injection;
using TMPro;

namespace RaldeVel.Jogo
{
    /// <summary>
    /// Global holder for the config entries and the derived physics values; all members are static,
    /// so every reader shares one copy.
    /// </summary>
    internal static class Ajustes
    {
        /// <summary>
        /// Together with `TeclaAgarrar`, this is one of two keys that can trigger a grab; entries
        /// start null and get a value only in `Carregar`.
        /// </summary>
        public static ConfigEntry<KeyCode> TeclaPegada;
        public static ConfigEntry<KeyCode> TeclaAgarrar;
        public static ConfigEntry<bool> AgarrarAoEncostar;
        /// <summary>
        /// Picks how the grab key behaves over time (toggle versus hold); the enum values are
        /// listed in the entry's description text.
        /// </summary>
        public static ConfigEntry<ModoPegada> Pegada;
        public static ConfigEntry<bool> SoltarAoLargarBraco;
        /// <summary>
        /// A float multiplier where 0 disables the cost, per the bound description; nothing here
        /// clamps it.
        /// </summary>
        public static ConfigEntry<float> CansacoDoBraco;
        /// <summary>
        /// Stored as a raw int mouse-button index rather than an enum, so values outside 0 to 2 are
        /// not rejected at bind time.
        /// </summary>
        public static ConfigEntry<int> BotaoEsquerdo;
        public static ConfigEntry<int> BotaoDireito;
        public static ConfigEntry<float> Sensibilidade;
        public static ConfigEntry<bool> Ligado;
        public static ConfigEntry<RaldeVel.Nucleo.Qualidade> QualidadeGrafica;
        // ---- Física mole (Fisica) ----
        public static ConfigEntry<Preset> PresetFisica;
        public static ConfigEntry<float> Intensidade;

        /// <summary>
        /// Each `RegraDoMundo` wraps one bool entry together with an int index and a string key,
        /// which can be null; the indices passed in `Carregar` run from 0 to 15, each used once.
        /// </summary>
        public static RegraDoMundo PermitirAgarrar, PermitirArremessar, PermitirEmpurrar, PermitirCarregarCorpos;
        public static RegraDoMundo PortasComResistencia, DutosFisicos, TripulanteCaiNoDuto;
        public static RegraDoMundo EliminacaoPorQueda, FacaFisica, SoFacaEDuto, ParasitaNoDuto, RastroDoCorpo;
        public static RegraDoMundo PoraoLigado, ParasitasNoPorao;
        public static RegraDoMundo GiganteLigado;
        /// <summary>
        /// When this rule is set, the five rules flagged in `Carregar` with `DesligaComSoBracos`
        /// are tied to it, and changing its entry invalidates the room rules.
        /// </summary>
        public static RegraDoMundo SoBracos;
        public static ConfigEntry<bool> TarefasComBraco;
        public static ConfigEntry<bool> RedeLigada;
        public static ConfigEntry<AlcanceBraco> Alcance;
        public static ConfigEntry<AlcanceDuto> AlcanceNoDuto;
        // ---- Celular (Celular) ----
        public static ConfigEntry<bool> HudNoPc;
        /// <summary>
        /// Five separate float entries share one declaration; the ranges in their descriptions (for
        /// example 0.6 to 1.8 for size) are not enforced in this method.
        /// </summary>
        public static ConfigEntry<float> TamanhoCelular, TransparenciaCelular, DeslocCelularX, DeslocCelularY, LimiarArrasto;
        public static ConfigEntry<ModoDeToque> ModoToque;
        public static ConfigEntry<KeyCode> TeclaFaca, TeclaSairDoDuto;
        // ---- Visual ----
        public static ConfigEntry<string> EstiloDoBraco;
        /// <summary>
        /// Appearance values are plain ints whose meaning comes from codes in each description (for
        /// example 0 means no glove for `Luva`).
        /// </summary>
        public static ConfigEntry<int> CorDaManga, Luva, TamanhoDaMao, GrossuraDoBraco, ContornoDoBraco;
        // ---- Conforto ----
        public static ConfigEntry<int> VolumeDosSons;
        public static ConfigEntry<QuemDesenha> BracosDosOutros;
        public static ConfigEntry<int> BracosNoInventario;
        public static ConfigEntry<bool> DicasLigadas, TremorLigado;
        public static ConfigEntry<float> DicaSegundos;
        public static ConfigEntry<bool> Canhoto;
        public static ConfigEntry<KeyCode> TeclaSoltar;
        /// <summary>
        /// Reuses the same `Qualidade` enum as `QualidadeGrafica` but is bound separately, under
        /// the "Conforto" section.
        /// </summary>
        public static ConfigEntry<RaldeVel.Nucleo.Qualidade> QualidadeNoCelular;
        public static ConfigEntry<int> NivelDosBracos;

        /// <summary>
        /// `ConfigFile.Bind` returns the value already saved under that section and key, or creates
        /// it with the given default. Calling this a second time would add the `SettingChanged`
        /// handlers again, so each later change would run the handlers once per call.
        /// </summary>
        public static void Carregar(ConfigFile c)
        {
            Ligado = c.Bind("Geral", "Ligado", true, "Liga os braços. Desligado: o mod não desenha nem lê nada.");
            TeclaPegada = c.Bind("Controles", "TeclaPegada", KeyCode.G, "Fecha/abre a mão dos braços selecionados (mouse apertado). Sem botão do mouse: os dois.");
            TeclaAgarrar = c.Bind("Controles", "TeclaAgarrar", KeyCode.Space, "AGARRAR (a principal). A TeclaPegada antiga também vale.");
            AgarrarAoEncostar = c.Bind("Controles", "AgarrarAoEncostar", true, "A mão que você está mexendo e encosta em algo que dá pra pegar (gente, corpo, tampa, osso, objeto, alavanca...) agarra sozinha e segura até o SOLTAR. Rápido demais é tapa. O que está ao alcance ganha contorno e o AGARRAR acende. Desligado: só agarra pelo AGARRAR.");
            Pegada = c.Bind("Controles", "ModoPegada", ModoPegada.Alternar, "Alternar: um toque fecha, outro abre (a mão fica travada fechada sozinha). Segurar: fechada só enquanto a tecla está apertada; dois toques rápidos travam.");
            CansacoDoBraco = c.Bind("Fisica", "CansacoDoBraco", 1f, "Quanto ESTICAR o braço além do normal gasta de força (0 = não cansa, 1 = normal, 2 = o dobro). Cansado, o braço estica menos.");
            SoltarAoLargarBraco = c.Bind("Controles", "SoltarAoLargarBraco", true, "Soltou o botão do braço (mouse ou dedo), a mão abre e larga o que segura (com embalo, arremessa).");
            BotaoEsquerdo = c.Bind("Controles", "BotaoBracoEsquerdo", 0, "Botão do mouse do braço esquerdo (0 = esquerdo, 1 = direito, 2 = do meio).");
            BotaoDireito = c.Bind("Controles", "BotaoBracoDireito", 1, "Botão do mouse do braço direito.");
            Sensibilidade = c.Bind("Controles", "Sensibilidade", 1f, "1 = a mão vai até o mouse. Maior = braço mais solto pro mesmo gesto.");
            QualidadeGrafica = c.Bind("Visual", "Qualidade", RaldeVel.Nucleo.Qualidade.Media, "Baixa / Media / Alta: só muda a suavidade das curvas, nunca a mecânica.");
            PresetFisica = c.Bind("Fisica", "Preset", Preset.Party, "Leve, Party ou CaosTotal.");
            Intensidade = c.Bind("Fisica", "Intensidade", 1f, "Multiplica a força dos impactos do preset (0,2 a 3).");
            // The bool entry is created by `Bind` first, then handed to the rule along with its
            // index and key, so the rule reads the same entry the config file saves.
            PermitirAgarrar = new RegraDoMundo(c.Bind("Jogadores", "PermitirAgarroes", true, "Agarrar outros jogadores."), 0, "bracos_agarrar");
            PermitirArremessar = new RegraDoMundo(c.Bind("Jogadores", "PermitirArremessos", true, "Arremessar quem está agarrado."), 1, "bracos_arremessar");
            PermitirEmpurrar = new RegraDoMundo(c.Bind("Jogadores", "PermitirEmpurroes", true, "Tapas e empurrões mexem o outro jogador."), 2, "bracos_empurrar");
            PermitirCarregarCorpos = new RegraDoMundo(c.Bind("Jogadores", "PermitirCarregarCorpos", true, "Arrastar corpos."), 3, "bracos_corpos");
            PortasComResistencia = new RegraDoMundo(c.Bind("Ambiente", "PortasComResistencia", true, "Segurar a porta com as mãos quando ela fecha (a porta continua empurrando)."), 4, "bracos_portas");
            DutosFisicos = new RegraDoMundo(c.Bind("Ambiente", "DutosFisicos", true, "A tampa do duto se agarra e se puxa com a mão; o duto fica aberto até alguém fechar."), 5, "bracos_dutos");
            // This rule and several below pass null instead of a string key; only the bool entry
            // and the index identify them.
            TripulanteCaiNoDuto = new RegraDoMundo(c.Bind("Ambiente", "QuedaDoTripulante", true, "Tripulante que pisa num duto aberto cai; com a mão fechada (G) se segura na borda e sobe puxando os braços. Impostor/engenheiro ENTRA no duto ao cair no buraco."), 6, null);
            EliminacaoPorQueda = new RegraDoMundo(c.Bind("Ambiente", "EliminacaoPorQueda", false, "Quem cai até o fundo é eliminado. Desligado: o duto cospe de volta."), 7, null);
            FacaFisica = new RegraDoMundo(c.Bind("Impostor", "FacaFisica", true, "Impostor saca a faca e elimina por contato (mesmo cooldown do botão MATAR, sem teleporte)."), 8, "bracos_faca");
            TeclaFaca = c.Bind("Controles", "TeclaFaca", KeyCode.F, "Saca/guarda a faca (só impostor).");
            EstiloDoBraco = c.Bind("Visual", "EstiloDoBraco", "C", "(29/11, escolha dele: C) A = o de antes; B = a manga na cor do OMBRO da roupa e o braço mais cheio, afinando até o punho; C = B com a manga comprida até o punho.");
            TeclaSairDoDuto = c.Bind("Controles", "TeclaSairDoDuto", KeyCode.V, "Tripulante que caiu no duto: sai por ele (também tem o botão SAIR).");
            Alcance = c.Bind("Fisica", "AlcanceDoBraco", AlcanceBraco.Normal, "Até onde o braço normal vai: Curto, Normal ou Longo. (Na sala do BELREREN BR vale o que a sala escolher.)");
            AlcanceNoDuto = c.Bind("Impostor", "AlcanceNoDuto", AlcanceDuto.Infinito, "Até onde o braço do impostor chega dentro do duto: Normal, Longo, MuitoLongo ou Infinito (anda como uma cobra, fazendo curvas).");
            RastroDoCorpo = new RegraDoMundo(c.Bind("Ambiente", "RastroDoCorpo", true, "Corpo arrastado deixa um rastro no chão (marca de arrasto, sem sangue)."), 11, "bracos_rastro");
            GiganteLigado = new RegraDoMundo(c.Bind("Ambiente", "ParasitaGigante", true, "A sabotagem do parasita gigante (uma vez por partida; corpos de 65% dos jogadores no porão e 5 mortos). Por enquanto só no Freeplay."), 14, null);
            PoraoLigado = new RegraDoMundo(c.Bind("Ambiente", "Porao", true, "Quem afunda de vez no buraco do duto (7 s preso) cai no porão: buracos de todos os dutos no teto, corpos esquecidos com teia, parasitas. O impostor sai de lá subindo pelo buraco com o braço."), 12, null);
            ParasitasNoPorao = new RegraDoMundo(c.Bind("Ambiente", "ParasitasNoPorao", true, "Parasitas no porão: matam tripulante que encosta (impostor eles ignoram)."), 13, null);
            RedeLigada = c.Bind("Rede", "Ligada", true, "Rede dos braços nas salas do BELREREN BR com Braços ligado (todo mundo vê os braços de todo mundo, agarra, puxa, cai). Fora dessas salas o mod não manda nada.");
            TarefasComBraco = c.Bind("Ambiente", "TarefasComBraco", true, "Lixo, cartão e fios se fazem com o braço (a mão segue o mouse com física; botão esquerdo ou G fecha a mão). O impostor finge fechando a mão no console.");
            ParasitaNoDuto = new RegraDoMundo(c.Bind("Impostor", "ParasitaNoDuto", true, "Dentro do duto o braço do impostor estica muito mais (parasita); esticando muito, a câmera e a visão vão até a mão."), 10, null);
            SoFacaEDuto = new RegraDoMundo(c.Bind("Impostor", "SoFacaEDuto", true, "Tira os botões MATAR e RESPIRO (e o duto do engenheiro): só mata com a faca encostando e só entra no duto caindo no buraco aberto. No lugar aparecem FACA e AGARRAR."), 9, null);
            SoBracos = new RegraDoMundo(c.Bind("Ambiente", "SoBracos", true, "Modo do vídeo 1: braços sem porão, sem parasitas e sem o monstro; ninguém cai no duto; impostor e engenheiro entram pelo botão de dutar do jogo, que só aparece e só funciona com a tampa daquele duto aberta. Online vale o do host."), 15, null);
            // Flags the porão, parasite, giant, duct-fall and fall-elimination rules; the flag is
            // set once after construction, so the constructors above are not told about it.
            foreach (RegraDoMundo desligavel in new[] { PoraoLigado, ParasitasNoPorao, GiganteLigado, TripulanteCaiNoDuto, EliminacaoPorQueda })
                desligavel.DesligaComSoBracos = true;
            // Only `SoBracos` has a handler here that clears the cached room rules; changing the
            // other rule entries triggers no invalidation in this method.
            SoBracos.Cfg.SettingChanged += (_, __) => RegrasDaSala.Invalidar();
            HudNoPc = c.Bind("Celular", "HudNoPc", false, "Mostra os três controles do celular também no PC (para testar).");
            TamanhoCelular = c.Bind("Celular", "Tamanho", 1f, "Tamanho dos três controles (0,6 a 1,8).");
            TransparenciaCelular = c.Bind("Celular", "Opacidade", 0.85f, "Opacidade dos controles (0,15 a 1).");
            DeslocCelularX = c.Bind("Celular", "DeslocX", 0f, "Move os controles na horizontal (fração da tela, ex.: -0,1).");
            DeslocCelularY = c.Bind("Celular", "DeslocY", 0f, "Move os controles na vertical (fração da tela).");
            LimiarArrasto = c.Bind("Celular", "LimiarArrasto", 0.18f, "Quanto o dedo anda (fração do controle) pra virar arrasto e não toque.");
            ModoToque = c.Bind("Celular", "ModoToque", ModoDeToque.Ambos, "Analogicos = só os três controles; Arrastar = arrastar na tela (lado direito mexe a mão direita, lado esquerdo a esquerda, os dois pra cima = AGARRAR); Ambos = os dois.");
            CorDaManga = c.Bind("Aparencia", "CorDaManga", 0, "0 = a da roupa; 1 = sem manga; 2 em diante = as cores do jogo (2 = a primeira). O braço e a mão são sempre da cor do boneco.");
            Luva = c.Bind("Aparencia", "Luva", 0, "0 = sem luva; 1 = clássica; 2 = sem dedos; 3 = comprida; 4 = bandagem; 5 = pulseira.");
            TamanhoDaMao = c.Bind("Aparencia", "TamanhoDaMao", 100, "Tamanho da mão em % (80 a 130). Só desenho: o alcance e a colisão não mudam.");
            GrossuraDoBraco = c.Bind("Aparencia", "GrossuraDoBraco", 100, "Grossura do braço em % (80 a 120). Só desenho.");
            ContornoDoBraco = c.Bind("Aparencia", "Contorno", 0, "0 = normal; 1 = fino; 2 = grosso; 3 = na cor do braço, escura.");
            VolumeDosSons = c.Bind("Conforto", "VolumeDosSons", 100, "Volume dos sons dos braços em % (0 a 100).");
            DicasLigadas = c.Bind("Conforto", "Dicas", true, "As dicas na faixa de cima. Desligado: só aparecem os avisos de conexão.");
            DicaSegundos = c.Bind("Conforto", "DicaSegundos", 0f, "Quantos segundos a dica fica na faixa de cima (0 = pelo tamanho do texto).");
            BracosNoInventario = c.Bind("Aparencia", "BracosNoInventario", 0, "(06/12, v6.2) Braços no boneco do INVENTÁRIO (Cor, Chapéu, Roupa...): 0 = automático (quando a sala tem Braços; no menu principal, sempre); 1 = sempre; 2 = nunca (só na aba BRAÇOS).");
            BracosDosOutros = c.Bind("Conforto", "BracosDosOutros", QuemDesenha.Todos, "Todos, Perto (quem está perto de você) ou Nenhum. Só desenho: quem segura uma faca ou está te segurando aparece sempre.");
            TremorLigado = c.Bind("Conforto", "Tremor", true, "A mão treme quando o braço está cansado ou fazendo força.");
            QualidadeNoCelular = c.Bind("Conforto", "QualidadeNoCelular", RaldeVel.Nucleo.Qualidade.Baixa, "A qualidade do desenho no celular (Baixa é a mais leve).");
            TeclaSoltar = c.Bind("Controles", "TeclaSoltar", KeyCode.None, "Solta o que as mãos seguram. None = o próprio AGARRAR solta.");
            Canhoto = c.Bind("Celular", "Canhoto", false, "Espelha os controles dos braços: o AGARRAR vai para a direita e os dois analógicos dos lados trocam de lugar.");
            NivelDosBracos = c.Bind("Conforto", "Desempenho", 0, "(06/12) Desempenho dos braços: 0 = automático (segue o BelreRen Otimização ou mede o FPS), 1 = bonito, 2 = equilibrado, 3 = rápido. Só muda o desenho (curvas, faíscas, quantos braços dos outros), nunca a física.");
            // Placed after all bindings, including `NivelDosBracos`, so any entry it reads already
            // exists.
            Desempenho.Migrar();
            // Runs before `AplicarPreset`, so any host options it loads are in place when the
            // first physics values are computed.
            OpcoesDoAnfitriao.Carregar(c);
            // Computes `Fisica` and `ForcaImpacto` once at load; without this, they would keep
            // their initial values until the preset or intensity entry changed.
            AplicarPreset();
            // Both local entries re-run the computation on change. The computation itself reads
            // the room's values, so a local change has effect only as far as `RegrasDaSala`
            // reflects it.
            PresetFisica.SettingChanged += (_, __) => AplicarPreset();
            Intensidade.SettingChanged += (_, __) => AplicarPreset();
        }

        /// <summary>
        /// Shared instances created when the class is first used; being readonly, the references
        /// never change, and `AplicarPreset` writes into `Fisica` field by field so every holder of
        /// that reference sees the new values.
        /// </summary>
        public static readonly RaldeVel.Nucleo.PerfilDoBraco Perfil = new RaldeVel.Nucleo.PerfilDoBraco();
        public static readonly RaldeVel.Nucleo.AjustesDeFisica Fisica = new RaldeVel.Nucleo.AjustesDeFisica();
        /// <summary>
        /// `Modelo` is typed by the interface but always holds a `BracoDeBorracha` instance.
        /// </summary>
        public static readonly RaldeVel.Nucleo.IModeloDeBraco Modelo = new RaldeVel.Nucleo.BracoDeBorracha();

        /// <summary>
        /// Starts from a fresh `AjustesDeFisica`, overrides some of its fields for the current room
        /// preset, then copies seven fields into the shared `Fisica`. Fields of `Fisica` not copied
        /// here keep whatever they held before.
        /// </summary>
        public static void AplicarPreset()
        {
            // Preset e Intensidade seguem a SALA, não a config local.
            RaldeVel.Nucleo.AjustesDeFisica p = new RaldeVel.Nucleo.AjustesDeFisica();
            // Base impact multiplier for the default branch; only `Leve` (0.6) and `CaosTotal`
            // (1.8) change it.
            float impacto = 1f;
            // Uses the room's current preset, not `PresetFisica`, so the values follow the room's
            // choice.
            switch (RegrasDaSala.PresetAgora)
            {
                // Softer preset: lower top speed (14), elasticity and swing, with impact scaled
                // down to 0.6.
                case Preset.Leve: p.FreqControlado = 4.2f; p.AmortControlado = 0.62f; p.FreqSolto = 2.4f; p.AmortSolto = 0.36f; p.VelMax = 14f; p.Elasticidade = 0.7f; p.Balanco = 0.8f; impacto = 0.6f; break;
                // Stronger preset: looser damping, top speed 24, elasticity 1.6, and impact 1.8.
                case Preset.CaosTotal: p.FreqControlado = 5.2f; p.AmortControlado = 0.38f; p.FreqSolto = 2f; p.AmortSolto = 0.17f; p.VelMax = 24f; p.Elasticidade = 1.6f; p.Balanco = 1.3f; impacto = 1.8f; break;
                // Any other preset, including `Party`, keeps the defaults of a new
                // `AjustesDeFisica` with impact 1.
                default: break;
            }
            // Intensity is clamped to 0.2 to 3. For example, 5 becomes 3 and 0.1 becomes 0.2, so
            // `CaosTotal` with intensity 5 gives impact 1.8 × 3 = 5.4.
            float k = UnityEngine.Mathf.Clamp(RegrasDaSala.IntensidadeAgora, 0.2f, 3f);
            // The values are copied into the existing object rather than replacing it, since
            // `Fisica` is readonly.
            Fisica.FreqControlado = p.FreqControlado; Fisica.AmortControlado = p.AmortControlado;
            Fisica.FreqSolto = p.FreqSolto; Fisica.AmortSolto = p.AmortSolto; Fisica.VelMax = p.VelMax;
            Fisica.Elasticidade = p.Elasticidade; Fisica.Balanco = p.Balanco;
            // Final impact is the preset factor times the clamped intensity; `Leve` at intensity
            // 0.1 gives 0.6 × 0.2 = 0.12, and `Party` at 2 gives 2.
            ForcaImpacto = impacto * k;
        }

        /// <summary>
        /// Holds 1 until the first `AplicarPreset` call, then always equals the preset factor times
        /// the clamped intensity.
        /// </summary>
        public static float ForcaImpacto = 1f;
    }
}
