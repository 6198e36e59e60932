// Stand-in do jogo (Assembly-CSharp): o que as telas do menu fazem quando o jogador as usa, para a
// janela da conta, as estatísticas, a lista de amigos e a busca de jogos do 003. O anfitrião monta os
// objetos; aqui ficam só os passos de estado que o jogo dá ao abrir ou clicar.
using System.Globalization;
using AmongUs.Data;
using UnityEngine;

/// <summary>A janela de estatísticas do jogo: ao abrir e a cada aba, escreve os números no texto.</summary>
public partial class StatsPopup
{
    public int AbaDoJogo;

    void OnEnable() => MostrarAba(0);

    /// <summary>Aba 0: os números da conta; aba 1: os das funções, em pares rótulo/valor.</summary>
    public void MostrarAba(int aba)
    {
        AbaDoJogo = aba;
        if (StatsText == null) return;
        var st = DataManager.Player.Stats;
        string Par(string rotulo, uint valor) => "<align=left>" + rotulo + ":<line-height=0><align=right>" + valor.ToString(CultureInfo.InvariantCulture) + "<line-height=1em>\n";
        StatsText.text = aba == 0
            ? Par("Partidas", st.GetStat(StatID.GamesStarted)) + Par("Abates", st.GetStat(StatID.Kills)) + Par("Tarefas feitas", st.GetStat(StatID.TasksCompleted))
            : Par("A Função Engenheiro ganha", st.GetStat(StatID.CrewmateGamesWonByTasks)) + Par("A Função Impostor ganha", st.GetStat(StatID.ImpostorGamesWonByKill))
              + Par("Vezes de impostor", st.GetStat(StatID.TimesImpostor));
    }
}

/// <summary>A lista de amigos: o objeto fica na cena; abrir e fechar é mostrar o painel "Menu".</summary>
public partial class FriendsListUI
{
    /// <summary>Abre ou fecha o painel (o botão de amigos do menu).</summary>
    public void Alternar()
    {
        var m = transform.Find("Menu");
        if (m != null) m.gameObject.SetActive(!m.gameObject.activeSelf);
    }
}

/// <summary>
/// A busca de jogos: a lista das salas se refaz de tempos em tempos (cada cartão reescreve os seus
/// textos), e um cartão tocado abre o painel de detalhes daquela sala.
/// </summary>
public partial class FindAGameManager
{
    public float ProximaLista;

    void Update()
    {
        if (Time.unscaledTime < ProximaLista) return;
        ProximaLista = Time.unscaledTime + 5f;
        foreach (var c in gameContainers) if (c != null) c.SetupGameInfo();
    }

    public void MostrarMais(GameContainer c)
    {
        if (findGameMoreInfoPopUp == null || c == null) return;
        findGameMoreInfoPopUp.gameListing = c.gameListing;
        if (findGameMoreInfoPopUp.titleText != null) findGameMoreInfoPopUp.titleText.text = c.gameListing.HostName;
        findGameMoreInfoPopUp.gameObject.SetActive(true);
    }
}
