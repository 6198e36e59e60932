namespace RaldeVel.Jogo
{
    /// <summary>O preset da física mole (2 bits nas regras da sala: 0, 1, 2).</summary>
    public enum Preset { Leve, Party, CaosTotal }

    /// <summary>Alternar: um toque fecha, outro abre. Segurar: fechada só enquanto a tecla está apertada.</summary>
    public enum ModoPegada { Alternar, Segurar }

    /// <summary>No celular: os três analógicos, arrastar na tela, ou os dois.</summary>
    public enum ModoDeToque { Analogicos, Arrastar, Ambos }

    /// <summary>De quem os braços são desenhados: todos, só de quem está perto, ou de ninguém.</summary>
    public enum QuemDesenha { Todos, Perto, Nenhum }

    /// <summary>Até onde o braço normal vai.</summary>
    public enum AlcanceBraco { Curto, Normal, Longo }

    /// <summary>Até onde o braço do impostor chega dentro do duto.</summary>
    public enum AlcanceDuto { Normal, Longo, MuitoLongo, Infinito }
}
