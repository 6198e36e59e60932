using System.Text;

namespace GarroTo.Servidor;

/// <summary>
/// Texto que vem do servidor, pronto para um TextMeshPro: sem tags de rich text, sem caracteres de
/// controle e com no máximo <c>max</c> letras. Nunca devolve null.
/// </summary>
internal static class TextoPuro
{
    /// <summary>Numa linha só: quebras viram espaço.</summary>
    internal static string De(string? s, int max) => Limpar(s, max, false);

    /// <summary>Mantém as quebras de linha.</summary>
    internal static string ComLinhas(string? s, int max) => Limpar(s, max, true);

    private static string Limpar(string? s, int max, bool linhas)
    {
        if (string.IsNullOrEmpty(s) || max <= 0) return "";
        var sb = new StringBuilder(s.Length);
        bool dentro = false;
        foreach (char ch in s)
        {
            // De '<' até '>' é tag: some.
            if (ch == '<') { dentro = true; continue; }
            if (ch == '>' && dentro) { dentro = false; continue; }
            if (dentro) continue;
            if (ch == '\r') continue;
            if (ch == '\n') { sb.Append(linhas ? '\n' : ' '); continue; }
            if (char.IsControl(ch)) continue;
            sb.Append(ch);
        }
        var limpo = sb.ToString().Trim();
        if (limpo.Length > max)
        {
            limpo = limpo.Substring(0, max);
            // Não deixa meio par de surrogates no fim.
            if (char.IsHighSurrogate(limpo[^1])) limpo = limpo.Substring(0, max - 1);
            limpo = limpo.TrimEnd();
        }
        return limpo;
    }
}
