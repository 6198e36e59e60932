/*
 * Declares the mod's settings as BepInEx config entries and binds them all in Carregar, each under
 * a section and key, with a default and a description written to the player's config file. Other
 * classes read an entry's Value when they need it. Until Carregar runs, every field is null, so an
 * early read throws. Readers such as Acoes.Tecla and Acoes.TeclaDoAgachar catch that and use their
 * own default key. Two defaults depend on the platform at the moment of binding.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace JalveTro;

/// <summary>
/// Os ajustes (config do BepInEx, salvos no arquivo do jogador): quer entrar em primeira pessoa
/// quando entra na nave, sensibilidade do mouse, campo de visão, se o balanço ao andar incomoda.
/// </summary>
internal static class Ajustes
{
    public static ConfigEntry<bool> ComecarLigado;
    public static ConfigEntry<KeyCode> TeclaLiga;
    public static ConfigEntry<float> Sensibilidade, SensibilidadeToque, CampoDeVisao;
    public static ConfigEntry<bool> InverterY, Balanco;
    public static ConfigEntry<Qualidade> QualidadeChao;
    public static ConfigEntry<bool> MostrarFps, ContornoObjetivos, ModeloPronto;
    public static ConfigEntry<float> EscalaAltura;
    public static ConfigEntry<bool> TripulantesModelados;
    public static ConfigEntry<bool> Monitor3D, ArmsNo3D;
    public static ConfigEntry<int> Suavizar;
    public static ConfigEntry<KeyCode> TeclaCorrer, TeclaPular, TeclaAgachar;
    public static ConfigEntry<bool> MostrarMaos;
    public static ConfigEntry<KeyCode> TeclaGestos, TeclaMouse;
    public static ConfigEntry<bool> Garra;
    public static ConfigEntry<KeyCode> TeclaGarra, TeclaTrocarMao;
    public static ConfigEntry<bool> MaosLiberadas;

    /// <summary>
    /// Must run before any entry is read. Bind returns the value already saved under the same
    /// section and key, so these defaults only apply when the file lacks that entry. Changing a
    /// section or key string therefore loses the player's saved choice, even if the field name
    /// stays the same; for example, ModeloPronto is stored as SkeldModelado.
    /// </summary>
    public static void Carregar(ConfigFile c)
    {
        ComecarLigado = c.Bind("Geral", "ComecarLigado", true, "Entra na nave já em primeira pessoa (a tecla liga/desliga, menos nas salas do BELREREN BR com Primeira Pessoa ligada).");
        TeclaLiga = c.Bind("Geral", "TeclaLiga", KeyCode.F5, "Tecla que liga/desliga a primeira pessoa no PC.");
        Sensibilidade = c.Bind("Controle", "Sensibilidade", 1.0f, "Mouse: quanto a câmera gira.");
        SensibilidadeToque = c.Bind("Controle", "SensibilidadeToque", 1.0f, "Celular: quanto a câmera gira arrastando o dedo direito.");
        InverterY = c.Bind("Controle", "InverterY", false, "Olhar pra cima/baixo invertido.");
        CampoDeVisao = c.Bind("Tela", "CampoDeVisao", 75f, "Abertura da câmera em graus (60 a 100).");
        Balanco = c.Bind("Tela", "BalancoAoAndar", true, "A câmera balança de leve quando anda.");
        // Chosen once, when binding: Baixa on mobile, Alta elsewhere. A value already saved in the
        // file wins over it.
        QualidadeChao = c.Bind("Tela", "Qualidade", Application.isMobilePlatform ? Qualidade.Baixa : Qualidade.Alta,
            "Nitidez do chão e das paredes (Baixa gasta menos memória; bom pro celular).");
        MostrarFps = c.Bind("Tela", "MostrarFps", false, "Mostra os quadros por segundo no canto.");
        ContornoObjetivos = c.Bind("Tela", "ContornoObjetivos", true, "Contorno nos objetivos: consoles das suas tarefas (amarelo, como no jogo), dutos pra quem pode usar (cor da função) e os painéis de energia da pista.");
        ModeloPronto = c.Bind("Tela", "SkeldModelado", true, "No Skeld, usa o modelo 3D \"Among Us - Map The Skeld\" de Modelista3d (Sketchfab, CC-BY-4.0) em vez do mapa montado das fotos do jogo.");
        EscalaAltura = c.Bind("Tela", "AlturaDoSkeld", 1.5f, "Quanto o Skeld modelado estica na altura (1,5 = parede de 1,32, mesa na cintura do tripulante).");
        Monitor3D = c.Bind("Tarefas", "Monitor3D", true, "A tela da tarefa aparece dentro de um monitor 3D e a câmera vira pro console (opção A). Desligado = a tela da tarefa por cima do 3D, como antes (opção B).");
        ArmsNo3D = c.Bind("Arms", "BracosNo3D", false, "Os braços do BelreRen Arms em 3D na 1ª pessoa (com o mundo dele: porão, parasitas, gigante, facas). Desligado (o padrão) = na 1ª pessoa ficam as mãos normais e o 3D não usa nada do Arms. Fora do 3D o Arms continua igual.");
        TripulantesModelados = c.Bind("Tela", "TripulantesEm3D", true, "Os outros jogadores em 3D (corpo modelado, com as cores do jogo); desligado = o desenho do jogo num cartão.");
        // The default is 2 on mobile and 4 elsewhere. As with the quality setting, a saved value
        // overrides it.
        Suavizar = c.Bind("Tela", "BordasSuaves", Application.isMobilePlatform ? 2 : 4, "Antisserrilhado do 3D (1 = desligado, 2, 4 ou 8). Na qualidade Baixa fica desligado.");
        TeclaCorrer = c.Bind("Controle", "TeclaCorrer", KeyCode.LeftShift, "Segura pra correr (só no Freeplay: online o servidor conta como trapaça).");
        // None is a real setting here. Acoes.TeclaPulo turns it into Space, or into C when an
        // assembly named RaldeVel is loaded. It then caches whatever key it resolved, so a change
        // to this entry later in the session is not picked up after the first read.
        TeclaPular = c.Bind("Controle", "TeclaPular", KeyCode.None, "Tecla do pulo (só a câmera pula). None = espaço, ou C se o BelreRen Arms estiver instalado (ele usa o espaço).");
        // Acoes.TeclaDoAgachar reads this entry and falls back to LeftControl if the read throws.
        TeclaAgachar = c.Bind("Controle", "TeclaAgachar", KeyCode.LeftControl, "Segura pra agachar (a câmera desce e anda mais devagar). Correndo, agachar desliza no chão. Os outros veem o seu boneco agachado.");
        TeclaGestos = c.Bind("Controle", "TeclaGestos", KeyCode.X, "Segura pra abrir a roleta de gestos; o mouse escolhe; solta pra fazer.");
        TeclaMouse = c.Bind("Controle", "TeclaSoltarMouse", KeyCode.LeftAlt, "Um toque solta o mouse (pra clicar), outro toque prende de novo.");
        MostrarMaos = c.Bind("Tela", "MostrarMaos", true, "Mostra as suas mãos na frente da câmera (gestos: 1 tchau, 2 joinha, 3 apontar, 4 palmas).");
        // Stored under section Maos with key MaosDeLancar, not under the Garra section that the
        // field name suggests.
        Garra = c.Bind("Maos", "MaosDeLancar", false, "As mãos de lançar (GrabPack: cano no pulso, Garra e a pista de obstáculos no Skeld) no lugar das mãos normais. Desligado = mãos normais (o padrão). Vale só no Freeplay (F6 liga/desliga). Online quem escolhe é a sala: \"Mãos de lançar\" no computador das configurações do lobby, pra todos.");
        // A key named TeclaLiga also exists under Geral. The two stay separate because BepInEx
        // identifies each entry by its section together with its key.
        TeclaGarra = c.Bind("Garra", "TeclaLiga", KeyCode.F6, "Liga/desliga as mãos de lançar e a pista (só no Freeplay; o mapa é montado de novo). F6: o G é do BelreRen Arms.");
        TeclaTrocarMao = c.Bind("Garra", "TeclaTrocarGarra", KeyCode.T, "Troca a mão direita: Normal, Salto (pulo alto) e Choque (leva energia), as que já ganhou nas estações. T: o Q é o MATAR do impostor.");
        MaosLiberadas = c.Bind("Garra", "GarrasLiberadas", false, "Todas as mãos desde o começo (pra gravar uma parte só, sem passar pelas estações).");
    }
}
