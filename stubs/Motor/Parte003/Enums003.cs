// Stand-in do jogo (Assembly-CSharp e AmongUs.*) e do motor (UnityEngine.Rendering): enums que o 003 usa.
namespace UnityEngine.Rendering
{
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }
}

/// <summary>Os textos traduzidos do jogo; o 003 registra uma região com o id 1003.</summary>
public enum StringNames { NoTranslation = 0, ExitGame = 1 }

public enum StatID
{
    BodiesReported, EmergenciesCalled, TasksCompleted, AllTasksCompleted, SabotagesFixed, ImpostorKills, TimesMurdered,
    TimesEjected, CrewmateStreak, TimesImpostor, TimesCrewmate, GamesStarted, GamesFinished, CrewmateVoteWins,
    CrewmateTaskWins, ImpostorVoteWins, ImpostorKillsWins, ImpostorSabotageWins, Kills, TimesExiled,
    CrewmateGamesWonByTasks, CrewmateGamesWonByVote, ImpostorGamesWonByKill, ImpostorGamesWonBySabotage,
    ImpostorGamesWonByVote, PetPatted, StreakCrewmateGamesWon, TaggableGames, TaggableGamesWon,
    TaggableGamesWonByCrewmate, TaggableGamesWonByTag,
}

namespace AmongUs.GameOptions
{
    public enum GameModes { None, Normal, HideNSeek, NormalFools, SeekFools }
    public enum ByteOptionNames { MapId, KillDistance, TaskBarMode }
    public enum RulesPresets { Standard, Custom, Casual, Hardcore, Crazy, Hidden, Chaos }
}
