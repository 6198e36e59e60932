/*
 * Works out which hand and arm rules are in force for the match and packs them into one integer
 * code. The base code comes from the host's received code when following the host, from the local
 * config entries in freeplay, and is 0 otherwise. Room settings then override single options, and
 * the chaos flag decides whether the four extra options may stay on. Conta caches the result once
 * per frame and every public property calls it, so DoHost, EsquecerHost and Invalidar only have to
 * reset the frame marker. Carregar must run before the local config can count, since CodigoDoCfg
 * returns 0 while the entries are unbound.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace RaldeVel.Jogo
{
    // (06/12) As opções que o anfitrião liga para a sala: o que a mão arranca do mapa, quando o
    // objeto arrancado volta pro lugar, se as câmeras se mexem e o modo caos com as opções extras.
    // Quem segue o anfitrião usa o código que veio dele; a config da sala pode trocar cada opção.
    internal static class OpcoesDoAnfitriao
    {
        /// <summary>
        /// Room setting keys; for the six on/off ones, Liga cuts off the shared seven-character
        /// prefix to name each overridden option in DaSala.
        /// </summary>
        public const string IdPegar = "bracos_pegar";
        public const string IdConserto = "bracos_conserto";
        public const string IdCameras = "bracos_cameras";
        public const string IdCaos = "bracos_caos";
        public const string IdInfinitos = "bracos_infinitos";
        public const string IdSuperForca = "bracos_super_forca";
        public const string IdQuicam = "bracos_quicam";
        public const string IdAgarrao = "bracos_agarrao_livre";

        public static ConfigEntry<int> CfgPegar;
        public static ConfigEntry<int> CfgConserto;
        public static ConfigEntry<bool> CfgCameras;
        public static ConfigEntry<bool> CfgCaos;
        public static ConfigEntry<bool> CfgInfinitos;
        public static ConfigEntry<bool> CfgSuperForca;
        public static ConfigEntry<bool> CfgQuicam;
        public static ConfigEntry<bool> CfgAgarrao;

        /// <summary>
        /// Bit layout of the code: bits 0–1 hold Pegar, bits 2–3 hold Conserto, and these flags sit
        /// above them. The camera bit is inverted: set means the cameras stay put, so a code of 0
        /// leaves them movable.
        /// </summary>
        private const int BitCameraPresa = 1 << 4;
        private const int BitCaos = 1 << 5;
        private const int BitInfinitos = 1 << 6;
        private const int BitSuperForca = 1 << 7;
        private const int BitQuicam = 1 << 8;
        private const int BitAgarrao = 1 << 9;

        /// <summary>
        /// Last code received from the host and whether one has arrived; RecebidosDoHost counts the
        /// first code and each change, not repeats.
        /// </summary>
        private static int _doHost;
        private static bool _temDoHost;
        public static int RecebidosDoHost;

        internal static void Carregar(ConfigFile c)
        {
            // The descriptions are only shown to the user; CodigoDoCfg clamps the integer entries
            // to the ranges described here.
            CfgPegar = c.Bind("Sala", "PegarObjetos", 0,
                "(06/12, v7) O que a mão arranca do mapa: 0 = só decorações (padrão), 1 = decorações, mesas e coisas pesadas, 2 = tudo (só com o ModoCaos).");
            CfgConserto = c.Bind("Sala", "ObjetoSeConserta", 0,
                "(06/12, v7) Quando o objeto arrancado volta pro lugar: 0 = 8 s parado (padrão), 1 = 30 s, 2 = em cada reunião, 3 = nunca.");
            CfgCameras = c.Bind("Sala", "MoverCameras", true,
                "(06/12, v7) As câmeras de segurança se arrancam e mudam de lugar com a mão.");
            CfgCaos = c.Bind("Sala", "ModoCaos", false,
                "(06/12, v7) Libera as opções que podem quebrar a partida (pegar tudo, braços infinitos, super força, objetos que quicam, agarrão sem limite).");
            CfgInfinitos = c.Bind("Sala", "BracosInfinitos", false,
                "(06/12, v7, caos) O braço de todo mundo estica sem limite, contornando as paredes (a mão da faca não).");
            CfgSuperForca = c.Bind("Sala", "SuperForca", false,
                "(06/12, v7, caos) Tapas, empurrões e arremessos 2,5x mais fortes.");
            CfgQuicam = c.Bind("Sala", "ObjetosQuicam", false,
                "(06/12, v7, caos) O objeto jogado quica nas paredes e quase não para.");
            CfgAgarrao = c.Bind("Sala", "AgarraoSemLimite", false,
                "(06/12, v7, caos) Segura alguém pelo tempo que quiser; quem é solto pode ser agarrado de novo logo.");
        }

        private static int CodigoDoCfg()
        {
            // Unbound entries, before Carregar has run, give the all-default code 0.
            if (CfgPegar == null)
            {
                return 0;
            }
            // Example: PegarObjetos 1 and ObjetoSeConserta 2 give 1 | (2 << 2) = 9; with cameras
            // off and chaos on it becomes 9 | 16 | 32 = 57. Out-of-range values are clamped, so 7
            // for pegar reads as 2.
            int c = Mathf.Clamp(CfgPegar.Value, 0, 2) | (Mathf.Clamp(CfgConserto.Value, 0, 3) << 2);
            if (!CfgCameras.Value)
            {
                c |= BitCameraPresa;
            }
            if (CfgCaos.Value)
            {
                c |= BitCaos;
            }
            if (CfgInfinitos.Value)
            {
                c |= BitInfinitos;
            }
            if (CfgSuperForca.Value)
            {
                c |= BitSuperForca;
            }
            if (CfgQuicam.Value)
            {
                c |= BitQuicam;
            }
            if (CfgAgarrao.Value)
            {
                c |= BitAgarrao;
            }
            return c;
        }

        // (06/12) Lado do convidado: guarda o codigo que veio do anfitriao.
        internal static void DoHost(int codigo)
        {
            // A repeated identical code does not raise the counter.
            if (!_temDoHost || codigo != _doHost)
            {
                RecebidosDoHost++;
            }
            // Keeps only the low 15 bits; Conta reads bits 0–9 of what remains.
            _doHost = codigo & 0b111_1111_1111_1111;
            _temDoHost = true;
            // Forces Conta to recompute on the next read, even within the same frame.
            _quadro = -1;
        }

        internal static void EsquecerHost()
        {
            // With no host code, a follower falls back to code 0 in Conta.
            _temDoHost = false;
            _doHost = 0;
            _quadro = -1;
        }

        // (06/12) Cfg mudou: a opcao e recalculada na proxima leitura.
        internal static void Invalidar()
        {
            // Needed because the per-frame cache would otherwise hide a config change until the
            // next frame.
            _quadro = -1;
        }

        /// <summary>
        /// -1 never matches Time.frameCount, so the first read always computes.
        /// </summary>
        private static int _quadro = -1;
        private static int _codigo;
        private static Pegar _pegar;
        private static Conserto _conserto;
        private static bool _cameras;
        private static bool _caos;
        private static bool _infinitos;
        private static bool _superForca;
        private static bool _quicam;
        private static bool _agarrao;
        private static string _daSala = ""; // (06/12) o que VEIO da config da sala (bracos_*)

        private static void Conta()
        {
            // Every property read later in the same frame reuses the values from the first read.
            int quadro = Time.frameCount;
            if (quadro == _quadro)
            {
                return;
            }
                        _quadro = quadro;
            // Base code: a follower uses the host's code, or 0 until one arrives; otherwise the
            // local config counts only in freeplay, else 0.
            int v = RegrasDaSala.SeguindoHost
                ? (_temDoHost ? _doHost : 0)
                : (Autoridade.Freeplay ? CodigoDoCfg() : 0);
            bool caos = (v & BitCaos) != 0;

            // Two bits can hold 3, which Math.Min turns into Tudo.
            OpcoesDoAnfitriao.Pegar pegar = (OpcoesDoAnfitriao.Pegar)Math.Min(2, v & 0b11);
            Conserto conserto = (Conserto)((v >> 2) & 0b11);
            bool cameras = (v & BitCameraPresa) == 0;
            bool infinitos = (v & BitInfinitos) != 0;
            bool superForca = (v & BitSuperForca) != 0;
            bool quicam = (v & BitQuicam) != 0;
            bool agarrao = (v & BitAgarrao) != 0;
            string ds = "";
            // Room values override the base code one option at a time; absent or unrecognized
            // values keep it, and each override is noted in ds.
            string valor = SalaBelrerenBr.ValorDaSala(IdPegar);
            if (valor == "decoracao") { pegar = Pegar.Decoracoes; ds += "pegar "; }
            else if (valor == "pesados") { pegar = Pegar.Pesados; ds += "pegar "; }
            else if (valor == "tudo") { pegar = Pegar.Tudo; ds += "pegar "; }
            valor = SalaBelrerenBr.ValorDaSala(IdConserto);
            if (valor == "8") { conserto = Conserto.Oito; ds += "conserto "; }
            else if (valor == "30") { conserto = Conserto.Trinta; ds += "conserto "; }
            else if (valor == "reuniao") { conserto = Conserto.Reuniao; ds += "conserto "; }
            else if (valor == "nunca") { conserto = Conserto.Nunca; ds += "conserto "; }
            Liga(IdCameras, ref cameras, ref ds);
            Liga(IdCaos, ref caos, ref ds);
            Liga(IdInfinitos, ref infinitos, ref ds);
            Liga(IdSuperForca, ref superForca, ref ds);
            Liga(IdQuicam, ref quicam, ref ds);
            Liga(IdAgarrao, ref agarrao, ref ds);
            // Chaos gating runs after the room overrides, so a room switching on SuperForca
            // without chaos still has it dropped, and Tudo falls back to Pesados. Example: base
            // code 2 (Tudo) without the chaos bit ends as Pesados, code 1.
            if (!caos)
            {
                infinitos = superForca = quicam = agarrao = false; // sem Caos, nunca no codigo
                if (pegar == Pegar.Tudo)
                {
                    pegar = Pegar.Pesados;
                }
            }
            _pegar = pegar;
            _conserto = conserto;
            _cameras = cameras;
            _caos = caos;
            _infinitos = infinitos;
            _superForca = superForca;
            _quicam = quicam;
            _agarrao = agarrao;
            _daSala = ds.TrimEnd(); // (06/12) o que mudou pela config da sala (o resumo mostra)
            // Re-encodes the final values, so Codigo reflects room overrides and chaos gating
            // rather than the raw input. A host code of 3 in the pegar bits comes out as 2.
            _codigo = ((int)pegar) | (((int)conserto) << 2)
                | (cameras ? 0 : BitCameraPresa)
                | (caos ? BitCaos : 0) | (infinitos ? BitInfinitos : 0)
                | (superForca ? BitSuperForca : 0) | (quicam ? BitQuicam : 0)
                | (agarrao ? BitAgarrao : 0);
        }

        /// <summary>
        /// Only the exact strings "on" and "off" change the flag; Substring(7) leaves the option
        /// name without its prefix, for example "caos".
        /// </summary>
        private static void Liga(string id, ref bool valor, ref string ds)
        {
            string o = SalaBelrerenBr.ValorDaSala(id);
            if (o == "on")
            {
                valor = true;
                ds += id.Substring(7) + " ";
            }
            else if (o == "off")
            {
                valor = false;
                ds += id.Substring(7) + " ";
            }
        }

        // --- o que vale na partida ---

        public static int Codigo { get { Conta(); return _codigo; } }

        /// <summary>
        /// Each property runs Conta first, so a read always reflects the current frame's sources.
        /// </summary>
        public static Pegar PegarAgora { get { Conta(); return _pegar; } }

        public static Conserto ConsertoAgora { get { Conta(); return _conserto; } }

        public static bool CamerasMexem { get { Conta(); return _cameras; } }

        public static bool Caos { get { Conta(); return _caos; } }

        public static bool Infinitos { get { Conta(); return _infinitos; } }

        public static bool SuperForca { get { Conta(); return _superForca; } }

        public static bool Quicam { get { Conta(); return _quicam; } }

        public static bool AgarraoSemLimite { get { Conta(); return _agarrao; } }

        public static string DaSala { get { Conta(); return _daSala; } } // (06/12) o que VEIO da config da sala

        // --- bloco de comportamento: cada método lê o campo certo ---

        public static float MultiplicadorDeForca => SuperForca ? 2.5f : 1f;

        /// <summary>
        /// Seconds an object left untouched waits before returning; Reuniao and Nunca give
        /// infinity, so a timer compared against it never runs out.
        /// </summary>
        public static float VoltaParado
        {
            get
            {
                switch (ConsertoAgora)
                {
                    case Conserto.Oito:  return 8f;
                    case Conserto.Trinta: return 30f;
                    default:              return float.PositiveInfinity;
                }
            }
        }

        /// <summary>
        /// The same mapping for an object being held: 40 s or 60 s, else infinity.
        /// </summary>
        public static float VoltaSegurando
        {
            get
            {
                switch (ConsertoAgora)
                {
                    case Conserto.Oito:  return 40f;
                    case Conserto.Trinta: return 60f;
                    default:              return float.PositiveInfinity;
                }
            }
        }

        /// <summary>
        /// The numeric values match the bit fields, so Conta can cast between the enums and the
        /// code in both directions.
        /// </summary>
        public enum Pegar { Decoracoes = 0, Pesados = 1, Tudo = 2 }

        public enum Conserto { Oito = 0, Trinta = 1, Reuniao = 2, Nunca = 3 }

        /// <summary>
        /// The default branch covers Tudo and any value outside the enum.
        /// </summary>
        public static string NomePegar(Pegar p)
        {
            switch (p)
            {
                case Pegar.Pesados:    return "decorações e mesas";
                case Pegar.Decoracoes: return "só decorações";
                default:               return "tudo (caos)";
            }
        }

        /// <summary>
        /// The default branch covers Nunca and any value outside the enum.
        /// </summary>
        public static string NomeConserto(Conserto c)
        {
            switch (c)
            {
                case Conserto.Reuniao: return "em cada reunião";
                case Conserto.Trinta:   return "depois de 30 s";
                case Conserto.Oito:     return "depois de 8 s";
                default:                return "nunca";
            }
        }

        public static string Resumo()
        {
            Conta();
            // Diagnostic line that joins the cached values with the host-tracking state; daSala
            // lists the options the room config overrode.
            return $"anfitriao: codigo={_codigo} pegar={_pegar} conserto={_conserto} cameras={(_cameras ? "mexem" : "presas")} caos={_caos} infinitos={_infinitos} superforca={_superForca} quicam={_quicam} agarrao={_agarrao} seguindoHost={RegrasDaSala.SeguindoHost} temDoHost={_temDoHost} doHost={_doHost} recebidos={RecebidosDoHost} daSala=[{_daSala}]";
        }
    }
}
