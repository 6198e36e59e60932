/*
 * Holds static diagnostic entry points whose bodies are empty, so calling them changes nothing.
 */
namespace JalveTro;

internal static class Diagnostico
{
    public static void Movimento(PlayerControl eu, string ui)
    {
    }

    public static void Comecou()
    {
    }

    public static void Antes()
    {
    }

    public static void Depois(string onde)
    {
    }
}
