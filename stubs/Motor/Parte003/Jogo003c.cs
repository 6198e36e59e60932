// Stand-in do jogo (Assembly-CSharp, InnerNet, AmongUs.GameOptions): opções da partida, regiões e servidores,
// o cliente (entrar por código, sair), o começo da partida, a nave e o saguão, o fim de partida. Objetos
// comuns; cada método faz só a mudança de estado que o nome diz.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using AmongUs.GameOptions;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace AmongUs.GameOptions
{
    /// <summary>No interop as interfaces do jogo viram classes.</summary>
    public abstract partial class IGameOptions : Il2CppSystem.Object
    {
        public abstract byte MapId { get; }
        public abstract RulesPresets RulesPreset { get; set; }
        public abstract GameModes GameMode { get; }
        public abstract void SetByte(ByteOptionNames nome, byte valor);
        public abstract byte GetByte(ByteOptionNames nome);
    }

    /// <summary>As opções normais da partida: os bytes por nome, a predefinição e o modo.</summary>
    public partial class NormalGameOptionsV09 : IGameOptions
    {
        readonly Dictionary<ByteOptionNames, byte> _bytes = new();
        RulesPresets _preset = RulesPresets.Standard;
        public override byte MapId => GetByte(ByteOptionNames.MapId);
        public override RulesPresets RulesPreset { get => _preset; set => _preset = value; }
        public override GameModes GameMode => GameModes.Normal;
        public override void SetByte(ByteOptionNames nome, byte valor) => _bytes[nome] = valor;
        public override byte GetByte(ByteOptionNames nome) => _bytes.TryGetValue(nome, out var v) ? v : (byte)0;
    }
}

public partial class GameOptionsManager
{
    static GameOptionsManager _instancia;
    public static GameOptionsManager Instance => _instancia ??= new GameOptionsManager();
    public IGameOptions CurrentGameOptions = new NormalGameOptionsV09();
    public IGameOptions GameHostOptions;
}

public partial class LogicOptions
{
    public int Sincronizou;
    /// <summary>Manda as opções do host para os outros (aqui: conta o envio e as copia para as do host).</summary>
    public void SyncOptions()
    {
        Sincronizou++;
        GameOptionsManager.Instance.GameHostOptions = GameOptionsManager.Instance.CurrentGameOptions;
    }
}

public partial class GameManager : MonoBehaviour
{


    static GameManager _instancia;



}

public enum DisconnectReasons { ExitGame = 0, GameFull, GameStarted, GameNotFound, Custom = 8, Error = 17, Kicked = 18, Banned = 19 }

namespace InnerNet
{
    public enum MatchMakerModes { None, Client, HostAndClient }
}

public partial class AmongUsClient
{
    public InnerNet.MatchMakerModes mode = InnerNet.MatchMakerModes.None;
    public Il2CppSystem.Collections.Generic.List<AssetReference> ShipPrefabs = new();
    public Il2CppSystem.Collections.Generic.List<InnerNet.InnerNetObject> NonAddressableSpawnableObjects = new();
    public PlayerControl PlayerPrefab;
    public int TutorialMapId;
    public DisconnectReasons UltimoMotivo;
    /// <summary>Quem monta o mundo ouve: entrou numa sala pelo código, saiu do jogo.</summary>
    public static event Action<int> AoEntrar;
    public static event Action AoSair;

    /// <summary>Entra na sala do código: o cliente fica nela (quem monta o mundo monta o saguão).</summary>
    public IEnumerator CoJoinOnlineGameFromCode(int codigo, bool comDados = true)
    {
        mode = InnerNet.MatchMakerModes.Client;
        NetworkMode = NetworkModes.OnlineGame;
        yield return null;
        if (Recusar(codigo)) yield break;
        GameId = codigo;
        GameState = GameStates.Joined;
        AoEntrar?.Invoke(codigo);
    }

    /// <summary>Sai da sala: volta ao estado de fora, e quem monta o mundo volta ao menu.</summary>
    public void ExitGame(DisconnectReasons motivo)
    {
        UltimoMotivo = motivo;
        GameState = GameStates.NotJoined;
        GameId = 0;
        mode = InnerNet.MatchMakerModes.None;
        AoSair?.Invoke();
    }
}

// ---------------------------------------------------------------- regiões e servidores
/// <summary>No interop as interfaces do jogo viram classes (daí o Cast&lt;IRegionInfo&gt;).</summary>
public abstract partial class IRegionInfo : Il2CppSystem.Object
{
    public abstract string Name { get; }
    public abstract Il2CppReferenceArray<ServerInfo> Servers { get; }
}

public partial class ServerInfo : Il2CppSystem.Object
{
    public ServerInfo(string nome, string ip, ushort porta, bool dtls) { Name = nome; Ip = ip; Port = porta; UseDtls = dtls; }
    public string Name { get; }
    public string Ip { get; }
    public ushort Port { get; }
    public bool UseDtls { get; }
}

public partial class StaticHttpRegionInfo : IRegionInfo
{
    readonly string _nome;
    readonly Il2CppReferenceArray<ServerInfo> _servidores;
    public StaticHttpRegionInfo(string nome, StringNames traduzido, string ping, Il2CppReferenceArray<ServerInfo> servidores, string[] dns)
    { _nome = nome; TranslateName = traduzido; PingServer = ping; _servidores = servidores; }
    public override string Name => _nome;
    public StringNames TranslateName { get; }
    public string PingServer { get; }
    public override Il2CppReferenceArray<ServerInfo> Servers => _servidores;
}


public partial class ServerManager
{
    readonly List<IRegionInfo> _regioes = new();
    public IRegionInfo CurrentRegion { get; private set; }

    public IRegionInfo[] AvailableRegions => _regioes.ToArray();
    /// <summary>Põe a região na lista; uma de mesmo nome é trocada por ela.</summary>
    public void AddOrUpdateRegion(IRegionInfo r)
    {
        int i = _regioes.FindIndex(x => x.Name == r.Name);
        if (i >= 0) _regioes[i] = r; else _regioes.Add(r);
    }
    public void SetRegion(IRegionInfo r)
    {
        if (!_regioes.Contains(r)) AddOrUpdateRegion(r);
        CurrentRegion = r;
    }
}

// ---------------------------------------------------------------- saguão, nave, corpos, fim de partida
public partial class GameStartManager
{
    public enum StartingStates { NotStarting, Countdown, Starting }
    public StartingStates startState = StartingStates.NotStarting;
    public PassiveButton EditButton, GameRoomButton;
    public LobbyInfoPane LobbyInfoPane;
}

public partial class LobbyInfoPane : MonoBehaviour { public LobbyInfoPane() { } public LobbyInfoPane(IntPtr p) : base(p) { } }

public partial class LobbyBehaviour
{
    public Vector2[] SpawnPositions = Enumerable.Range(0, 15).Select(i => new Vector2(MathF.Cos(i * MathF.PI * 2f / 15f) * 2.5f, MathF.Sin(i * MathF.PI * 2f / 15f) * 1.6f)).ToArray();
}

public partial class ShipStatus
{
    public OverlayKillAnimation ReportOverlay, EmergencyOverlay;
    public ExileController ExileCutscenePrefab;
}

public partial class OverlayKillAnimation : MonoBehaviour { }

public partial class KillOverlay
{
    public OverlayKillAnimation Mostrando;
    public NetworkedPlayerInfo.PlayerOutfit DeQuem;
    /// <summary>Mostra o aviso de reunião (relato ou emergência) com a cara de quem.</summary>
    public void ShowMeeting(OverlayKillAnimation modelo, NetworkedPlayerInfo.PlayerOutfit quem) { Mostrando = modelo; DeQuem = quem; gameObject.SetActive(true); }
}

public partial class DeadBody
{


}

public partial class PlayerControl
{

}

public partial class PlayerPhysics
{

}

public partial class EndGameNavigation
{
    public PassiveButton PlayAgainButton, ExitButton;
    public int Seguiu;
    /// <summary>"Jogar de novo": volta ao saguão da mesma sala.</summary>
    public void NextGame()
    {
        Seguiu++;
        var c = AmongUsClient.Instance;
        if (c != null) c.GameState = InnerNet.InnerNetClient.GameStates.Joined;
    }
}

namespace AmongUs.Data.Player
{
    public partial class PlayerStatsData
    {
        /// <summary>XP para sair do nível atual: 100 mais 50 por nível.</summary>
        public uint XpForNextLevel => 100u + 50u * Level;
    }
}
