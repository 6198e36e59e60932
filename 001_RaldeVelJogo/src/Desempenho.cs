using System;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx;
using RaldeVel.Nucleo;
using UnityEngine;

namespace RaldeVel.Jogo
{
    // Controla o nível de detalhe observando o desempenho de vez em quando.
    // Ela olha se o jogo aguenta, se sobra para melhorar ou se vai ficar
    // brigando, trocando de nível toda hora porque o desempenho oscila na
    // borda. Tem uma barreira contra exagero: uma troca só depois de alguns
    // segundos seguidos, trava de subida após dar problema logo depois de subir
    // e no máximo uma troca a cada seis segundos.
    // Com um nível escolhido na mão ela não interfere.
    internal static class Desempenho
    {
        public const int Automatico = 0;
        public const int Bonito = 1;
        public const int Equilibrado = 2;
        public const int Rapido = 3;

        private static readonly string[] _nomes = { "automático", "bonito", "equilibrado", "rápido" };
        // Nível atual do automático (braço). -1 até escolher.
        private static int _auto = -1;
        private static float _fps = -1f;
        private static float _ms;
        // Desde quando, seguido, o jogo não aguenta o alvo (-1: não).
        private static float _baixoDesde = -1f;
        // Desde quando, seguido, o jogo aguenta sobrando fácil (-1: não).
        private static float _sobraDesde = -1f;
        // Desde quando, seguido, está tão fraco que cogita só os de perto.
        private static float _muitoBaixoDesde = -1f;
        // Desde quando, seguido, aguenta direito depois de ter limitado.
        private static float _okDesde = -1f;
        private static float _proxTroca;
        // Se o jogo piora logo depois de uma subida, novas subidas ficam travadas
        // por um tempo.
        private static float _ultimaSubida = -99f;
        private static float _travaSubida;
        // Com BelreRen Otimização: nível que o arquivo dela indica (-1 = nenhum).
        private static int _doOtimizacao = -1;
        private static bool _limiteDoOtimizacao;
        private static DateTime _arqData;
        private static float _proxArquivo;
        private static string _perfilOtim = "";
        public static string Ultimo = "";
        public static int Trocas;

        private static readonly Regex _rePerfil = new Regex(
            @"""Perfil""\s*:\s*""([^""]*)""", RegexOptions.CultureInvariant);
        private static readonly Regex _reNivel = new Regex(
            @"""Nivel""\s*:\s*(-?\d+)", RegexOptions.CultureInvariant);
        private static readonly Regex _reLigada = new Regex(
            @"""Ligada""\s*:\s*(true|false)", RegexOptions.CultureInvariant);

        public static string Nome(int n)
        {
            return n >= 0 && n < _nomes.Length ? _nomes[n] : "?";
        }

        // Começa no equilibrado.
        private static int Inicial => Desempenho.Equilibrado;
        private static int Melhor => Desempenho.Bonito;

        // Só os braços de perto continuam quando o jogo sofre mesmo no nível rápido.
        public static bool LimitarOutros { get; private set; }

        // O que vale de fato, na ordem que manda: o que o usuário escolheu; senão a
        // sugestão do BelreRen Otimização; senão o automático.
        public static int Nivel
        {
            get
            {
                int escolhido = Escolhido;
                if (escolhido >= Bonito && escolhido <= Rapido)
                    return escolhido;
                // Only Equilibrado or Rapido are ever stored here, so > 0 means the add-on has a
                // suggestion.
                if (_doOtimizacao > 0)
                    return _doOtimizacao;
                // First read starts the automatic level at Equilibrado, even before any frame is
                // measured.
                if (_auto < 0) _auto = Inicial;
                return _auto;
            }
        }

        // A configuração de braços. Automático deixa a medição por FPS escolher.
        private static int Escolhido
        {
            get
            {
                // If the setting cannot be read, this behaves as automatic.
                try { return Ajustes.NivelDosBracos.Value; }
                catch { return Automatico; }
            }
        }

        // Qualidade da malha conforme o nível.
        public static Qualidade Qualidade =>
            Nivel == Rapido ? Qualidade.Baixa
            : Nivel == Bonito ? Qualidade.Alta
            : Qualidade.Media;

        public static string Texto()
        {
            int escolhido = Escolhido;
            if (escolhido != Automatico) return Nome(escolhido);
            string s = "automático: " + Nome(Nivel);
            if (_doOtimizacao > 0) return s + " (BelreRen Otimização)";
            if (LimitarOutros) s += ", só os de perto";
            // FPS is shown only after the first measured frame.
            return _fps > 0f ? s + " (" + Mathf.RoundToInt(_fps) + " FPS)" : s;
        }

        // A qualidade antiga decidia a malha. Se o jogador tinha escolhido um valor
        // diferente do padrão, respeita: vira o nível equivalente.
        internal static void Migrar()
        {
            try
            {
                var velha = Ajustes.QualidadeGrafica.Value;
                // Runs once in effect: after migrating, the old setting is reset to its default,
                // so later calls return here.
                if (velha == (Qualidade)Ajustes.QualidadeGrafica.DefaultValue) return;
                Ajustes.NivelDosBracos.Value =
                    velha == Qualidade.Baixa ? Rapido
                    : velha == Qualidade.Alta ? Bonito : Equilibrado;
                Ultimo = "migrado da qualidade antiga " + velha + " para " + Nome(Ajustes.NivelDosBracos.Value);
                Ajustes.QualidadeGrafica.Value = (Qualidade)Ajustes.QualidadeGrafica.DefaultValue;
            }
            catch { }
        }

        // FPS alvo: o do jogo quando ele define uma meta, limitado entre 10 e 60;
        // senão 60.
        private static float Alvo
        {
            get
            {
                int meta = 0;
                try { meta = Application.targetFrameRate; } catch { }
                // targetFrameRate is -1 or 0 when the game sets no cap, which gives 60. A cap of
                // 144 also gives 60, and a cap of 5 gives 10.
                return Mathf.Clamp(meta > 0 ? meta : 60, 10f, 60f);
            }
        }

        // Registra cada quadro e reavalia o nível (de vez em quando, e só no
        // automático). msBracos = quanto os braços custaram no quadro.
        internal static void Quadro(float dt, double msBracos, bool temBracos)
        {
            // Frames of zero length or longer than 0.25 s (under 4 FPS, such as a stall) are
            // skipped, so one hitch does not drag the average and 1/dt never divides by zero.
            if (dt <= 0f || dt > 0.25f) return;
            float f = 1f / dt;
            // Frame-rate smoothing weighted by frame time: at 60 FPS each frame moves the average
            // about 1.7% toward the new reading, so it settles over roughly a second. The first
            // valid frame seeds it directly.
            _fps = _fps < 0f ? f : _fps + (f - _fps) * Math.Min(1f, dt);
            // Arm cost is smoothed at half that speed, over roughly two seconds.
            _ms += ((float)msBracos - _ms) * Math.Min(1f, dt * 0.5f);

            float agora = Time.unscaledTime;
            // O arquivo do BelreRen Otimização é conferido de 10 em 10 s.
            if (agora >= _proxArquivo) { _proxArquivo = agora + 10f; LerOtimizacao(); }
            // When the level is not the automatic one's own, or there are no arms, every timer is
            // cleared so that a return to automatic starts counting from zero. LimitarOutros then
            // follows only the optimisation add-on's ultra low profile.
            if (Escolhido != Automatico || _doOtimizacao > 0 || !temBracos)
            {
                _okDesde = _muitoBaixoDesde = _sobraDesde = _baixoDesde = -1f;
                LimitarOutros = Escolhido == Automatico && _doOtimizacao > 0 && _limiteDoOtimizacao;
                return;
            }
            if (_auto < 0) _auto = Inicial;

            float alvo = Alvo;
            // Tolerância para não trocar de nível toda hora quando o FPS fica beirando a meta.
            _baixoDesde = _fps < alvo * 0.8f ? (_baixoDesde < 0f ? agora : _baixoDesde) : -1f;
            _sobraDesde = _fps >= alvo * 0.95f ? (_sobraDesde < 0f ? agora : _sobraDesde) : -1f;
            if (_auto == Rapido)
            {
                // Segue barato quando dá conta só dos braços de perto: só volta aos
                // de fora se aguentar direito por um tempo, para não oscilar.
                _muitoBaixoDesde = _fps < alvo * 0.7f ? (_muitoBaixoDesde < 0f ? agora : _muitoBaixoDesde) : -1f;
                _okDesde = _fps >= alvo * 0.9f ? (_okDesde < 0f ? agora : _okDesde) : -1f;
            }
            else { _muitoBaixoDesde = _okDesde = -1f; LimitarOutros = false; }

            // After any change, nothing else changes for 6 s.
            if (agora < _proxTroca) return;

            // Dropping is checked first, so it wins over everything else. A higher number is a
            // cheaper level, so +1 steps down in quality.
            if (_baixoDesde >= 0f && agora - _baixoDesde >= 3f && _auto < Rapido)
            {
                // If the game struggles within 20 s of a climb, climbing is blocked for the next
                // 120 s.
                if (agora - _ultimaSubida < 20f) _travaSubida = agora + 120f;
                Trocar(_auto + 1, alvo, agora);
            }
            else if (_auto == Rapido && !LimitarOutros && _muitoBaixoDesde >= 0f && agora - _muitoBaixoDesde >= 5f)
            {
                LimitarOutros = true; _proxTroca = agora + 6f; Trocas++;
                Anotar("só os braços de perto", alvo);
            }
            else if (LimitarOutros && _okDesde >= 0f && agora - _okDesde >= 10f)
            {
                LimitarOutros = false; _proxTroca = agora + 6f; Trocas++; _okDesde = -1f;
                Anotar("todos os braços de novo", alvo);
            }
            else if (!LimitarOutros && _sobraDesde >= 0f && agora - _sobraDesde >= 12f && _auto > Melhor && agora >= _travaSubida)
            {
                _ultimaSubida = agora;
                Trocar(_auto - 1, alvo, agora);
            }
        }

        private static void Trocar(int novo, float alvo, float agora)
        {
            _auto = novo; _proxTroca = agora + 6f;
            _okDesde = _muitoBaixoDesde = _sobraDesde = _baixoDesde = -1f;
            Trocas++;
            Anotar("nível " + Nome(novo), alvo);
        }

        private static void Anotar(string o, float alvo)
        {
            Ultimo = o + " (" + Mathf.RoundToInt(_fps) + " FPS, alvo " + Mathf.RoundToInt(alvo)
                + ", braços " + _ms.ToString("0.00") + " ms)";
            try { Plugin.Registro.LogInfo("[arms] desempenho automático: " + Ultimo); } catch { }
        }

        // Olha o arquivo do BelreRen Otimização, só quando ele muda. Lê `Ligada`,
        // depois `Perfil` (equilibrado/desempenho/ultra low), e o `Nivel`
        // numérico como plano B. Se não conseguir, segue o automático normal.
        private static void LerOtimizacao()
        {
            try
            {
                string path = Path.Combine(Paths.ConfigPath, "belreren-mods-otimizacoes.json");
                if (!File.Exists(path)) { _doOtimizacao = -1; _limiteDoOtimizacao = false; _perfilOtim = ""; return; }
                var info = new FileInfo(path);
                // The file is parsed again only when its write time changes.
                if (info.LastWriteTimeUtc == _arqData) return;
                _arqData = info.LastWriteTimeUtc;
                // Cleared before parsing, so an unreadable or unrecognised file falls back to
                // automatic.
                _doOtimizacao = -1; _limiteDoOtimizacao = false; _perfilOtim = "";
                // Files over 64 KiB are ignored.
                if (info.Length > 64 * 1024) return;
                string txt = File.ReadAllText(path);
                // Desligada: os braços seguem o próprio automático.
                Match lg = _reLigada.Match(txt);
                // "Ligada": false wins over any Perfil or Nivel in the same file.
                if (lg.Success && lg.Groups[1].Value == "false") { _perfilOtim = "original"; return; }
                Match p = _rePerfil.Match(txt);
                if (p.Success)
                {
                    _perfilOtim = p.Groups[1].Value.ToLowerInvariant();
                    if (_perfilOtim == "equilibrado") _doOtimizacao = Equilibrado;
                    else if (_perfilOtim == "desempenho") _doOtimizacao = Rapido;
                    else if (_perfilOtim.Replace(" ", "").Replace("_", "") == "ultralow")
                    {
                        _doOtimizacao = Rapido; _limiteDoOtimizacao = true;
                    }
                    // A Perfil that is present but unknown leaves automatic in charge, and Nivel
                    // is not tried.
                    return;
                }
                Match n = _reNivel.Match(txt);
                if (n.Success)
                {
                    // An out-of-range number throws here, and the catch clears the suggestion.
                    int nv = int.Parse(n.Groups[1].Value);
                    _perfilOtim = "nivel " + nv;
                    // Outros valores ficam com o automático dos braços.
                    if (nv == Equilibrado || nv == Rapido) _doOtimizacao = nv;
                }
            }
            catch { _doOtimizacao = -1; _limiteDoOtimizacao = false; }
        }

        public static string Resumo()
        {
            return "desempenho: escolhido=" + Nome(Escolhido) + " vale=" + Nome(Nivel)
                + " qualidade=" + Qualidade + " fps=" + _fps.ToString("0.0") + " alvo=" + Alvo
                + " bracos=" + _ms.ToString("0.000") + "ms limitar=" + LimitarOutros
                + " otimizacao=[" + _perfilOtim + "]" + (_doOtimizacao > 0 ? "->" + Nome(_doOtimizacao) : "")
                + " trocas=" + Trocas + " ultimo=[" + Ultimo + "] texto=[" + Texto() + "]";
        }
    }
}
