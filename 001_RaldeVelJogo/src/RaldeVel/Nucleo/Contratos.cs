namespace RaldeVel.Nucleo
{
    using System.Collections.Generic;

    /// <summary>Densidade da malha dos braços (o nível de detalhe escolhe uma).</summary>
    public enum Qualidade { Baixa, Media, Alta }

    /// <summary>O formato do braço: nome, alcance máximo e a curva ombro→mão.</summary>
    public interface IModeloDeBraco
    {
        string Nome { get; }
        float AlcanceMax(PerfilDoBraco p, float escala, float puxao);
        void Curva(PerfilDoBraco p, float escala, V2 ombro, V2 mao, int lado, out V2 c1, out V2 c2);
    }

    /// <summary>As paredes do mapa: que fração do caminho de→para está livre (1 = toda).</summary>
    public interface IParedes
    {
        float Livre(V2 de, V2 para);
    }

    /// <summary>Paredes que também dizem a normal da parede encontrada.</summary>
    public interface IParedesComNormal : IParedes
    {
        float Livre(V2 de, V2 para, out V2 normal);
    }

    /// <summary>O que um braço recebe da entrada: se está sendo controlado e para onde a mão vai.</summary>
    public struct EntradaDoBraco
    {
        public bool Controlado;
        public V2 Alvo;
    }

    /// <summary>Os comandos dos dois braços lidos da entrada num quadro.</summary>
    public struct ComandosDosBracos
    {
        public bool CtrlE, CtrlD;
        public bool TrocarE, TrocarD;
        public V2 AlvoE, AlvoD;
    }

    /// <summary>O corpo do jogador local, como a entrada precisa dele.</summary>
    public struct CorpoParaEntrada
    {
        public V2 OmbroE, OmbroD, Centro;
        public float Escala;
    }

    /// <summary>Quem lê a entrada dos braços (mouse e teclado, ou toque).</summary>
    public interface IEntradaBracos
    {
        string Nome { get; }
        void Ler(ref ComandosDosBracos c, in CorpoParaEntrada corpo);
    }

    /// <summary>Tudo o que a malha precisa para desenhar um braço numa pose.</summary>
    public struct PoseDesenho
    {
        public V2 Ombro, C1, C2, Mao, DirMao, SombraDir, CorpoCentro;
        /// <summary>A linha da corda, quando o braço é cobra (senão a curva C1/C2).</summary>
        public List<V2> Linha;
        public float Escala, Fechamento, Aponta, Virada, Tensao;
        public float CorpoRx, CorpoRy;
        /// <summary>Comprimento da manga e a fração máxima do braço que ela cobre.</summary>
        public float Manga, MangaMax;
        /// <summary>-1 esquerdo, 1 direito.</summary>
        public int Lado;
        public bool TemCorpo;
        /// <summary>Tipo de luva (Aparencia.SemLuva … UltimaLuva).</summary>
        public byte Luva;
    }
}

namespace RaldeVel.Nucleo.Rede
{
    /// <summary>O primeiro byte de cada mensagem.</summary>
    public enum TipoMensagem : byte
    {
        /// <summary>O quadro compacto dos dois braços.</summary>
        Estado = 1,
        // Os eventos vão de ParaUm a Comeco; Evento.Ler recusa os outros.
        ParaUm = 2,
        Queda,
        Impulso,
        AgarrarInicio,
        AgarrarFim,
        Escapar,
        Correcao,
        Duto,
        Decoracao,
        CameraDeSeguranca,
        Maromba,
        Gigante,
        FacaDoDuto,
        Comeco,
    }

    /// <summary>Os estados de cada braço no quadro compacto.</summary>
    [System.Flags]
    public enum BitsDoEstado : byte
    {
        Nenhum = 0,
        ControlaE = 1 << 0,
        ControlaD = 1 << 1,
        PegadaE = 1 << 2,
        PegadaD = 1 << 3,
        ApontaE = 1 << 4,
        ApontaD = 1 << 5,
        Faca = 1 << 6,
        FacaE = 1 << 7,
    }

    /// <summary>Por onde as mensagens dos braços saem.</summary>
    public interface ITransporteBracos
    {
        string Nome { get; }
        bool Online { get; }
        /// <summary>confiavel = false: estado que pode se perder (o próximo o substitui).</summary>
        void Enviar(byte[] dados, int n, bool confiavel = false);
    }
}
