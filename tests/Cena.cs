namespace Testes;

/// <summary>A cena é uma só no processo dos testes (os testes que a usam estão na coleção "cena").</summary>
static class Cena
{
    /// <summary>
    /// Os objetos escondidos que cada plug-in põe para rodar a cada quadro. Um carregamento anterior no
    /// mesmo processo os deixa vivos (DontDestroyOnLoad): saem antes do próximo, senão tudo roda duas vezes.
    /// </summary>
    public static bool Pulso(string nome) => nome is "RaldeVel" or "VelveTra" or "BelreZa";
}
