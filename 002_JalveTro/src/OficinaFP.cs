using System;
using System.Diagnostics;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace JalveTro;

/// <summary>
/// A ponte com a oficina 3D de outro pacote (`BelreRenOficina.Jogo.Oficina3D`): acha o tipo por reflexão, lê `Ativo`,
/// `Versao` e `EmUso`, chama `Montar`/`Desmontar` e, quando há, usa o `AlturaEm(x, z)` dela (ou do `Relevo` do mesmo
/// pacote) como a altura do chão do mundo (`Espaco.Chao`). O projeto não referencia o DLL do pacote.
/// </summary>
internal static class OficinaFP
{
    private const string Tipo = "BelreRenOficina.Jogo.Oficina3D";

    private static Type _t;
    private static MemberInfo _ativo, _versao, _emUso;
    private static MethodInfo _montar, _desmontar, _alturaEm;
    private static Func<float, float, float> _chao; // o `_alturaEm` já convertido em delegate
    private static float _procurarEm;
    private static bool _avisou;

    private static bool Achar()
    {
        if (_t != null) return true;
        // While the type is missing, the search runs at most every 10 s. Once _t is set, it is
        // never searched again.
        if (Time.unscaledTime < _procurarEm) return false;
        _procurarEm = Time.unscaledTime + 10f;
        try
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = null;
                // An assembly that throws on GetType is skipped instead of ending the search.
                try { t = asm.GetType(Tipo, false); }
                catch { }
                if (t is null) continue;

                // Cada leitura aceita uma propriedade ou um campo estático.
                MemberInfo mi = t.GetProperty("Ativo", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                _ativo = mi ?? t.GetField("Ativo", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                mi = t.GetProperty("Versao", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                _versao = mi ?? t.GetField("Versao", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                mi = t.GetProperty("EmUso", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                _emUso = mi ?? t.GetField("EmUso", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);

                _montar = t.GetMethod("Montar",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                    null, new[] { typeof(Transform) }, null);
                _desmontar = t.GetMethod("Desmontar",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                    null, Type.EmptyTypes, null);

                // A altura do chão num ponto: na oficina ou, sem ela lá, no `Relevo` do mesmo assembly; só vale se
                // devolver `float`.
                _alturaEm = t.GetMethod("AlturaEm",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                    null, new[] { typeof(float), typeof(float) }, null);
                string quemAltura = _alturaEm != null ? "Oficina3D" : "nao";
                if (_alturaEm is null)
                {
                    Type relevo = null;
                    try { relevo = asm.GetType("BelreRenOficina.Jogo.Relevo", false); }
                    catch { }
                    if (relevo != null)
                        _alturaEm = relevo.GetMethod("AlturaEm",
                            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                            null, new[] { typeof(float), typeof(float) }, null);
                    if (_alturaEm != null) quemAltura = "Relevo";
                }
                // Any return type other than float is dropped, since the Func<float, float, float>
                // delegate could not be made from it.
                if (_alturaEm != null && _alturaEm.ReturnType != typeof(float)) { _alturaEm = null; quemAltura = "nao (tipo)"; }

                // Logged only on the first find, even though an incomplete type is searched for
                // again.
                if (!_avisou)
                {
                    _avisou = true;
                    Plugin.Registro.LogInfo("[fp] Oficina 3D: achei " + Tipo
                        + " (Ativo=" + (_ativo != null) + " Versao=" + (_versao != null)
                        + " Montar=" + (_montar != null) + " Desmontar=" + (_desmontar != null)
                        + " AlturaEm=" + quemAltura + ")");
                }
                // Without Ativo or Montar, _t stays null, so the search repeats after 10 s. The
                // other assemblies are not tried in this pass.
                if (_ativo is null || _montar is null) return false;
                _t = t;
                return true;
            }
        }
        catch (Exception e) { Plugin.Registro.LogWarning("[fp] Oficina 3D: " + e.Message); }
        return false;
    }

    private static object Ler(MemberInfo m)
    {
        if (m is PropertyInfo pi) return pi.GetValue(null);
        if (m is FieldInfo fi) return fi.GetValue(null);
        return null;
    }

    // `Ativo`, `Versao` e `EmUso` lidos no máximo a cada 0,2 s.
    private static float _lerEm;
    private static bool _ativoLido, _emUsoLido;
    private static int _versaoLida;

    private static void LerAgora()
    {
        if (Time.unscaledTime < _lerEm) return;
        _lerEm = Time.unscaledTime + 0.2f;
        // Ativo and EmUso read false while the type is not found. Versao keeps its last value.
        _ativoLido = _emUsoLido = false;
        if (!Achar()) return;
        try
        {
            // A value that is not a bool reads as false; a Versao that is not an int reads 0.
            _ativoLido = Ler(_ativo) is bool b && b;
            _versaoLida = Ler(_versao) is int n ? n : 0;
            _emUsoLido = _emUso != null && Ler(_emUso) is bool b2 && b2;
        }
        catch { _ativoLido = _emUsoLido = false; }
    }

    /// <summary>Se a oficina existe e está ligada.</summary>
    public static bool Ativo { get { LerAgora(); return _ativoLido; } }

    /// <summary>Se a oficina diz que o chão dela está em uso.</summary>
    public static bool EmUso { get { LerAgora(); return _emUsoLido; } }

    /// <summary>A versão do chão dela, para montar de novo quando mudar.</summary>
    public static int Versao { get { LerAgora(); return _versaoLida; } }

    /// <summary>Monta o relevo da oficina sob `pai` e devolve a caixa dela, ou `null` quando a oficina não foi achada ou
    /// a caixa não vale.</summary>
    public static float[] Montar(Transform pai)
    {
        if (!Achar()) return null;
        // An exception thrown by Montar is not caught here and reaches the caller.
        var r = _montar.Invoke(null, new object[] { pai }) as float[];
        // Needs at least five finite values. A sixth, when present, is read by TetoProprio.
        if (r is not { Length: >= 5 }) return null;
        for (int i = 0; i < 5; i++)
            if (float.IsNaN(r[i]) || float.IsInfinity(r[i])) return null;
        // Uma caixa vazia ou achatada não vale.
        if (r[2] <= r[0] || r[3] <= r[1] || r[4] <= 0.1f) return null;

        // A altura do chão dela passa a ser a do mundo.
        if (_alturaEm != null)
        {
            try
            {
                // Guarda o método já convertido num delegate, sem a reflexão a cada chamada.
                _chao ??= (Func<float, float, float>)Delegate.CreateDelegate(typeof(Func<float, float, float>), _alturaEm);
            }
            catch (Exception e) { Plugin.Registro.LogWarning("[fp] Oficina 3D: altura do chão: " + e.Message); }
            Espaco.Chao = _chao;
        }
        Plugin.Registro.LogInfo("[fp] Oficina 3D: montei; chão com níveis=" + (Espaco.Chao != null));
        return r;
    }

    /// <summary>Se a caixa diz que a oficina tem teto próprio.</summary>
    public static bool TetoProprio(float[] r) => r != null && r.Length > 5 && r[5] > 0.5f;

    public static void Desmontar()
    {
        // O chão volta a ser o do mundo; registra quem pediu.
        if (Espaco.Chao != null)
        {
            string pilha = "";
            // Skips this method's own frame and joins the frames into one log line, cut to 400
            // characters.
            try { pilha = new StackTrace(1, false).ToString().Replace("\r", "").Replace("\n", " <- "); }
            catch { }
            Plugin.Registro.LogInfo("[fp] Oficina 3D: desmontar (o chão volta a ser reto) por "
                + (pilha.Length > 400 ? pilha[..400] : pilha));
        }
        // Cleared before calling into the other package, so the floor resets even if that call
        // fails.
        Espaco.Chao = null;
        try
        {
            // Só se o tipo e o método ainda estiverem no ar.
            if (Achar() && _desmontar != null)
                _desmontar.Invoke(null, null);
        }
        catch (Exception e) { Plugin.Registro.LogWarning("[fp] Oficina 3D: desmontar: " + e.Message); }
    }
}
