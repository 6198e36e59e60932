/*
 * Exchanges per-frame data with another component in the same process through AppDomain SetData
 * and GetData under fixed string keys. Each outgoing float array is allocated once, registered
 * under its key and then rewritten in place, so a holder of the array sees new values without
 * fetching it again. Publicar writes arm state by player id, PublicarMundo packs world objects
 * into fixed regions, and PublicarAlvo, PublicarToque and PublicarFoco write the grab target,
 * touch circles and look point. The getters read flags and vectors published under the mira,
 * semarms and gesto keys, unless a Fingir field overrides them.
 */
using System;
using RaldeVel.Nucleo;
using HarmonyLib;
using UnityEngine;

namespace RaldeVel.Jogo
{
    internal static class ContratoPrimeiraPessoa
    {
        public const string ChaveEstado = "belreren.arms.estado";
        public const string ChaveMira = "belreren.fp.mira";
        public const string ChaveMundo = "belreren.arms.mundo";
        public const string ChaveFoco = "belreren.arms.foco";
        /// <summary>
        /// Holds x, y and a valid flag, and _focoNoQuadro records whether Foco was called since the
        /// last PublicarFoco.
        /// </summary>
        private static float[] _foco;
        private static bool _focoNoQuadro;
        private static RaldeVel.Nucleo.V2 _focoPonto;
        public const string ChaveAlvo = "belreren.arms.alvo";
        private static float[] _alvo;
        public const string ChaveToque = "belreren.arms.toque";
        private const int MaxToques = 13;
        /// <summary>
        /// Slot 0 holds the count, followed by up to MaxToques triples of x, y and radius, for
        /// 3·13+1 = 40 floats.
        /// </summary>
        private static float[] _toque;
        public const string ChaveSemArms = "belreren.fp.semarms";
        internal static bool FingirSemArms;
        private static float[] _semArms;
        /// <summary>
        /// SemArmsNo3D will not query again before this time, and the starting value of -99 lets
        /// the first call query at once.
        /// </summary>
        private static float _proxBuscaSemArms = -99f;
        public const string ChaveGesto = "belreren.fp.gesto";
        internal static bool FingirGesto;
        public static int QuadrosDeGesto;
        internal static Nullable<RaldeVel.Nucleo.V2> FingirFrente;
        /// <summary>
        /// These are the start offsets and capacities of regions inside the world array. Each
        /// writer receives its start and maximum and returns how many entries it wrote.
        /// </summary>
        public const int Tampas = 32, MaxTampas = 32;
        public const int Furos = 288, MaxFuros = 16;
        public const int ParasitasIni = 384, MaxParasitas = 32;
        public const int OssosIni = 704, MaxOssos = 32;
        public const int BracosGigante = 896, MaxBracosGigante = 16;
        public const int PontosGigante = 12;
        public const int Facas = 1312, MaxFacas = 16;
        public const int CoresGigante = 1344;
        public const int SombrasGigante = 1408;
        public const int TamanhoMundo = 1536;
        private static float[] _mundo;
        private static int _quadroMundo;
        /// <summary>
        /// Minimums start at 9 and maximums at 0, so the first sample sets both.
        /// </summary>
        public static float AlcMinE = 9f, AlcMinD = 9f;
        public static float AlcMaxE, AlcMaxD, PuloMax;
        public static int CruzouE, CruzouD, Amostras;
        private static bool _acimaE, _acimaD;
        private static bool _temAntes;
        private static V2 _relEAntes, _relDAntes;
        private const int Campos = 16;
        /// <summary>
        /// Arm state uses Campos floats for each of Jogadores player-id slots, 16·256 = 4096 in
        /// all.
        /// </summary>
        private const int Jogadores = 256;
        private static float[] _estado;
        public static int Publicados;
        public static void PublicarAlvo()
        {
            try
            {
                // Layout: slot 0 is 1 when there is a target, 1 is its type as an integer, 2 is
                // its Id or -1, 3 and 4 its position, 5 its radius, 6 the Direita flag, and 7
                // whether the local arms are holding.
                if (_alvo == null) { _alvo = new float[8]; AppDomain.CurrentDomain.SetData(ChaveAlvo, _alvo); }
                var a = AgarrarAlvo.Atual;
                _alvo[0] = a.T == AgarrarAlvo.Tipo.Nada ? 0f : 1f;
                _alvo[1] = (int)a.T;
                _alvo[2] = a.T == AgarrarAlvo.Tipo.Nada ? -1f : a.Id;
                _alvo[3] = a.Pos.X; _alvo[4] = a.Pos.Y; _alvo[5] = a.Raio;
                _alvo[6] = a.Direita ? 1f : 0f;
                _alvo[7] = AgarrarAlvo.Segurando(Bracos.Local) ? 1f : 0f;
            }
            catch { }
        }
        public static void PublicarToque()
        {
            try
            {
                if (_toque == null) { _toque = new float[3 * MaxToques + 1]; AppDomain.CurrentDomain.SetData(ChaveToque, _toque); }
                // The shared list is emptied and refilled on each call. Each source has its own
                // try, so one failing does not drop the other's circles.
                _circulos.Clear();
                try { HudCelular.CirculosNaTela(_circulos); } catch { }
                try { Botoes.CirculosNaTela(_circulos); } catch { }
                // Circles past the 13th are dropped, and triples beyond the count keep their old
                // values.
                int n = Math.Min(MaxToques, _circulos.Count);
                _toque[0] = n;
                for (int i = 0; i < n; i++)
                { _toque[1 + 3 * i] = _circulos[i].Item1.X; _toque[2 + 3 * i] = _circulos[i].Item1.Y; _toque[3 + 3 * i] = _circulos[i].Item2; }
            }
            catch { }
        }
        // Projeção 3D ligada e publicando: é quem decide se o desenho 2D recua.
        internal static bool SemArmsNo3D
        {
            get
            {
                if (FingirSemArms) return true;
                try
                {
                    // Enquanto não há o que ler, busca no máximo uma vez por segundo.
                    if (_semArms == null)
                    {
                        float tmp = UnityEngine.Time.unscaledTime;
                        // Once an array is found it is kept, and later calls only test slot 0
                        // against 0.5.
                        if (tmp < _proxBuscaSemArms) return false;
                        _proxBuscaSemArms = tmp + 1f;
                        _semArms = AppDomain.CurrentDomain.GetData(ChaveSemArms) as float[];
                    }
                    return _semArms != null && _semArms.Length >= 1 && _semArms[0] > 0.5f;
                }
                catch { return false; }
            }
        }
        // Publicado pelo plugin 3D: gesto ligado.
        internal static bool GestoLigado
        {
            get
            {
                if (FingirGesto) return true;
                try
                {
                    var d = AppDomain.CurrentDomain.GetData(ChaveGesto) as float[];
                    return d != null && d.Length >= 1 && d[0] > 0.5f;
                }
                catch { return false; }
            }
        }
        // Para qual lado a câmera está apontada.
        internal static bool Frente3D(out RaldeVel.Nucleo.V2 frente)
        {
            frente = new RaldeVel.Nucleo.V2(0f, 1f);
            if (FingirFrente.HasValue) { frente = FingirFrente.Value; return true; }
            try
            {
                var v = AppDomain.CurrentDomain.GetData(ChaveMira) as float[];
                // Needs at least six values with slot 3 at 0.5 or more, and a false return leaves
                // frente at (0, 1).
                if (v == null || v.Length < 6 || v[3] < 0.5f) return false;
                var f = new RaldeVel.Nucleo.V2(v[4], v[5]);
                float m = f.Len;
                if (float.IsNaN(m) || m < 0.5f) return false;
                // The vector is normalised, so (3, 4) has length 5 and becomes (0.6, 0.8). NaN
                // lengths and lengths under 0.5 are refused.
                frente = f * (1f / m);
                return true;
            }
            catch { return false; }
        }
        // onde a cabeça do 3D deve olhar neste quadro.
        internal static void Foco(RaldeVel.Nucleo.V2 ponto)
        {
            _focoPonto = ponto;
            // The point is valid only until the next PublicarFoco, so Foco must be called in every
            // frame that wants it.
            _focoNoQuadro = true;
        }
        public static void PublicarFoco()
        {
            try
            {
                if (_foco == null) { _foco = new float[3]; AppDomain.CurrentDomain.SetData(ChaveFoco, _foco); }
                // Without a Foco call since the last publish, only the flag drops to 0, and the
                // old x and y remain.
                if (_focoNoQuadro)
                {
                    _foco[0] = _focoPonto.X;
                    _foco[1] = _focoPonto.Y;
                    _foco[2] = 1f;
                }
                else _foco[2] = 0f;
                if (_mundo != null) // cópia do foco no mundo
                {
                    // Slots 24–26 of the world array mirror these values. PublicarMundo clears
                    // that array, so it must run before this for the copy to survive.
                    _mundo[24] = _foco[0];
                    _mundo[25] = _foco[1];
                    _mundo[26] = _foco[2];
                }
            }
            catch { }
            // Reset even when publishing throws, so a point never carries over into the next
            // frame.
            _focoNoQuadro = false;
        }
        internal static bool PrimeiraPessoaLigada
        {
            get
            {
                // The flag is read from slot 3 when the array has four or more values, and from
                // slot 2 when it has exactly three.
                try { var v = AppDomain.CurrentDomain.GetData(ChaveMira) as float[]; return v != null && v.Length >= 3 && (v.Length >= 4 ? v[3] : v[2]) >= 0.5f; }
                catch { return false; }
            }
        }
        public static void PublicarMundo()
        {
            try
            {
                if (_mundo == null)
                {
                    _mundo = new float[TamanhoMundo];
                    AppDomain.CurrentDomain.SetData(ChaveMundo, _mundo);
                }
                // Cleared on every call, so objects gone since the last frame leave nothing
                // behind. Slot 1 then rises by one per call.
                Array.Clear(_mundo, 0, _mundo.Length);
                _mundo[0] = 1f;
                _mundo[1] = (_quadroMundo = _quadroMundo + 1);
                // Slots 10–15 receive the counts the writers return, and a writer that throws
                // leaves its count at 0 without stopping the others.
                try { _mundo[10] = Porao.ParaO3D(_mundo, 0, Furos, MaxFuros); } catch { }
                try { _mundo[11] = Dutos.ParaO3D(_mundo, Tampas, MaxTampas); } catch { }
                try { _mundo[12] = Parasitas.ParaO3D(_mundo, ParasitasIni, MaxParasitas); } catch { }
                try { _mundo[13] = Ossos.ParaO3D(_mundo, OssosIni, MaxOssos); } catch { }
                try { _mundo[15] = Jogo.Gigante.ParaO3D(_mundo, 0, BracosGigante, MaxBracosGigante, PontosGigante); } catch { }
                int nf = 0;
                foreach (var b in Bracos.Todos)
                {
                    if (nf >= MaxFacas) break;
                    if (b == null || b.Destruido || b.Pc == null) continue;
                    bool sac; bool esq;
                    // The local arms take knife state from Jogo.Faca, and other arms take it from
                    // their own remote fields.
                    if (b.Local) { sac = Jogo.Faca.Sacada; esq = Jogo.Faca.NaEsquerda; }
                    else { sac = b.FacaRemota; esq = b.FacaRemotaNaEsquerda; }
                    if (!sac) continue;
                    // Each drawn knife takes two floats from Facas: the PlayerId, then 0 for
                    // NaEsquerda and 1 otherwise. There are at most 16 knives, with their count in
                    // slot 23.
                    _mundo[Facas + nf * 2] = b.Pc.PlayerId;
                    _mundo[Facas + nf * 2 + 1] = esq ? 0f : 1f;
                    nf++;
                }
                _mundo[23] = nf;
            }
            catch { }
        }
        // Medidor de alcance: a que distância a mão fica do ombro, quantas vezes cruza 0,25
        // e o maior salto entre duas amostras.
        internal static void ZerarMedidor()
        {
            // Clearing _temAntes makes the next sample count as the first, so no crossing or jump
            // is counted for it.
            AlcMinE = AlcMinD = 9f;
            AlcMaxE = AlcMaxD = PuloMax = 0f;
            Amostras = CruzouE = CruzouD = 0;
            _temAntes = false;
        }
        private static void Medir(float aE, float aD, V2 relE, V2 relD)
        {
            Amostras++;
            if (aE < AlcMinE) AlcMinE = aE;
            if (aE > AlcMaxE) AlcMaxE = aE;
            if (aD < AlcMinD) AlcMinD = aD;
            if (aD > AlcMaxD) AlcMaxD = aD;
            bool cE = aE >= 0.25f, cD = aD >= 0.25f;
            if (_temAntes)
            {
                // A crossing is a change of side of 0.25 between consecutive samples, so 0.2
                // followed by 0.3 adds one to CruzouE.
                if (cE != _acimaE) CruzouE++;
                if (cD != _acimaD) CruzouD++;
                // The jump is the larger of the two hands' displacements of the
                // hand-minus-shoulder vector since the previous sample.
                float pularia = V2.Dist(relE, _relEAntes);
                float pulariaD = V2.Dist(relD, _relDAntes);
                if (pulariaD > pularia) pularia = pulariaD;
                if (pularia > PuloMax) PuloMax = pularia;
            }
            _acimaE = cE; _acimaD = cD;
            _relEAntes = relE; _relDAntes = relD;
            _temAntes = true;
        }
        internal static string Medidor()
        {
            return "amostras=" + Amostras
                + " alcE=" + AlcMinE.ToString("0.00") + ".." + AlcMaxE.ToString("0.00")
                + " alcD=" + AlcMinD.ToString("0.00") + ".." + AlcMaxD.ToString("0.00")
                + " cruzou0,25 E=" + CruzouE.ToString() + " D=" + CruzouD.ToString()
                + " puloMax=" + PuloMax.ToString("0.000");
        }
        public static void Publicar()
        {
            try
            {
                if (_estado == null) { _estado = new float[Campos * Jogadores]; AppDomain.CurrentDomain.SetData(ChaveEstado, _estado); }
                // Only the presence flag in field 15 is zeroed for every slot, and other fields
                // keep old values, so a reader must check field 15 first.
                for (int i = 0; i < Jogadores; i++) { _estado[i * Campos + 15] = 0f; }
                foreach (var b in Bracos.Todos)
                {
                    if (b == null || b.Destruido || !b.Visivel || b.Pc == null) { continue; }
                    int pid;
                    try { pid = b.Pc.PlayerId; } catch { continue; }
                    // Ids outside 0..255 would index past the array, so they are skipped.
                    if (pid < 0 || pid >= Jogadores) { continue; }
                    int o = pid * Campos;
                    // Full reach is profile length times Escala plus the bonus, floored at 0.0001
                    // so the divisions below never divide by zero. With length 1, Escala 1 and no
                    // bonus, a hand 0.5 from its shoulder gives 0.5, and one 1.2 away is clamped
                    // to 1.
                    float alcance = Math.Max(0.0001f, Ajustes.Perfil.Comprimento * b.Escala + Jogo.Gigante.BonusDoBraco(b.Pc.PlayerId));
                    _estado[o + 0] = b.E.Mao.X;
                    _estado[o + 1] = b.E.Mao.Y;
                    _estado[o + 2] = b.D.Mao.X;
                    _estado[o + 3] = b.D.Mao.Y;
                    _estado[o + 4] = Math.Min(1f, V2.Dist(b.E.Mao, b.E.Ombro) / alcance);
                    _estado[o + 5] = Math.Min(1f, V2.Dist(b.D.Mao, b.D.Ombro) / alcance);
                    _estado[o + 6] = b.E.PegadaFechada ? 1f : 0f;
                    _estado[o + 7] = b.D.PegadaFechada ? 1f : 0f;
                    _estado[o + 8] = Interacoes.AgarrandoQuem(b.E);
                    _estado[o + 9] = Interacoes.AgarrandoQuem(b.D);
                    // posição XY dos ombros.
                    _estado[o + 10] = b.E.Ombro.X; _estado[o + 11] = b.E.Ombro.Y;
                    _estado[o + 12] = b.D.Ombro.X; _estado[o + 13] = b.D.Ombro.Y;
                    _estado[o + 14] = b.Escala;
                    _estado[o + 15] = 1f;
                    if (b.Local)
                    {
                        // Only the local arms feed the reach meter, using the clamped ratios just
                        // written.
                        Medir(_estado[o + 4], _estado[o + 5], b.E.Mao - b.E.Ombro, b.D.Mao - b.D.Ombro);
                    }
                }
                // Counts only the calls that got through the loop without an exception.
                Publicados++;
            }
            catch { }
        }
        public static bool Mira(out RaldeVel.Nucleo.V2 mira)
        {
            mira = RaldeVel.Nucleo.V2.Zero;
            try
            {
                var v = AppDomain.CurrentDomain.GetData(ChaveMira) as float[];
                // Requires at least three values, a flag in slot 2 of 0.5 or more, and non-NaN x
                // and y; otherwise mira stays zero.
                if (v == null || v.Length < 3) { return false; }
                if (v[2] < 0.5f) { return false; }
                if (float.IsNaN(v[0]) || float.IsNaN(v[1])) { return false; }
                mira = new RaldeVel.Nucleo.V2(v[0], v[1]);
                return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// Reused by PublicarToque, which empties it at the start of each call.
        /// </summary>
        private static readonly System.Collections.Generic.List<(V2, float)> _circulos = new System.Collections.Generic.List<(V2, float)>();
    }
}
