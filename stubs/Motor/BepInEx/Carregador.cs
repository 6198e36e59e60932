// Stand-in do carregador (BepInEx 6): BasePlugin com Log e Config, o atributo BepInPlugin, o arquivo
// .cfg de verdade (valores mantidos entre execuções), ConfigEntry e o log na saída padrão.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string nome, string versao) { GUID = guid; Name = nome; Version = versao; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    /// <summary>
    /// BepInExRootPath has a public setter here and the other paths follow it, whereas in BepInEx
    /// these paths are read-only to plugins and the loader sets them from the game's location.
    /// </summary>
    public static class Paths
    {
        /// <summary>A pasta do carregador; o anfitrião a escolhe antes de carregar.</summary>
        public static string BepInExRootPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static string GameRootPath => Path.GetDirectoryName(BepInExRootPath);
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(info?.Name ?? GetType().Name);
            // Creates the .cfg with saveOnInit true and, without a BepInPlugin attribute, names
            // the log and file after the type, whereas BepInEx passes false here and reads the
            // plugin's metadata.
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (info?.GUID ?? GetType().FullName) + ".cfg"), true);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }
        public abstract void Load();
        public virtual bool Unload() => false;
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public sealed class ManualLogSource
    {
        /// <summary>Para onde vão as linhas (o anfitrião e os testes podem ler também).</summary>
        public static event Action<string> Linha;
        public ManualLogSource(string nome) { SourceName = nome; }
        public string SourceName { get; }

        /// <summary>
        /// Prints each line to standard output and hands it to Linha, whereas the BepInEx source
        /// only raises its log event for the listeners the loader registered.
        /// </summary>
        public void Log(LogLevel nivel, object dado)
        {
            var linha = $"[{nivel,-7}:{SourceName}] {dado}";
            System.Console.WriteLine(linha);
            Linha?.Invoke(linha);
        }
        public void LogInfo(object d) => Log(LogLevel.Info, d);
        public void LogWarning(object d) => Log(LogLevel.Warning, d);
        public void LogError(object d) => Log(LogLevel.Error, d);
        public void LogMessage(object d) => Log(LogLevel.Message, d);
        public void LogDebug(object d) => Log(LogLevel.Debug, d);
        public void LogFatal(object d) => Log(LogLevel.Fatal, d);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        /// <summary>
        /// Section and key are taken as given, whereas BepInEx rejects ones holding characters such
        /// as '=', brackets or line breaks, which would break the file format.
        /// </summary>
        public ConfigDefinition(string secao, string chave) { Section = secao; Key = chave; }
        public string Section { get; }
        public string Key { get; }
        public override string ToString() => $"{Section}.{Key}";
    }

    public class ConfigDescription
    {
        public ConfigDescription(string texto, AcceptableValueBase aceitos = null, params object[] tags) { Description = texto; AcceptableValues = aceitos; Tags = tags; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object v);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// Nothing checks that min is below max, a case the BepInEx constructor throws on.
        /// </summary>
        public AcceptableValueRange(T min, T max) { MinValue = min; MaxValue = max; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object v) => MinValue.CompareTo(v) > 0 ? MinValue : MaxValue.CompareTo(v) < 0 ? MaxValue : v;
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile arquivo, ConfigDefinition def, Type tipo, object padrao, ConfigDescription desc)
        { ConfigFile = arquivo; Definition = def; SettingType = tipo; DefaultValue = padrao; Description = desc ?? new ConfigDescription(""); }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() => ConfigFile.Escrever(BoxedValue);
        public void SetSerializedValue(string s) { if (ConfigFile.Ler(s, SettingType, out var v)) BoxedValue = v; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _valor;
        internal ConfigEntry(ConfigFile arquivo, ConfigDefinition def, T padrao, ConfigDescription desc)
            : base(arquivo, def, typeof(T), padrao, desc) { _valor = padrao; }

        public event EventHandler SettingChanged;
        public new T DefaultValue => (T)base.DefaultValue;
        public T Value
        {
            get => _valor;
            set
            {
                if (Description.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (Equals(_valor, value)) return;
                _valor = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.Mudou(this);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase e) { ChangedSetting = e; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    /// <summary>Um .cfg de verdade: seções, "# descrição" e "Chave = valor".</summary>
    public sealed class ConfigFile
    {
        readonly Dictionary<(string, string), ConfigEntryBase> _entradas = new();
        readonly Dictionary<(string, string), string> _doArquivo = new();

        public ConfigFile(string caminho, bool salvarAoCriar)
        {
            ConfigFilePath = caminho;
            if (File.Exists(caminho))
            {
                string secao = "";
                foreach (var bruta in File.ReadAllLines(caminho))
                {
                    var l = bruta.Trim();
                    if (l.StartsWith("[") && l.EndsWith("]")) secao = l[1..^1];
                    else if (l.Length > 0 && !l.StartsWith("#") && l.Contains('='))
                    {
                        int i = l.IndexOf('=');
                        _doArquivo[(secao, l[..i].Trim())] = l[(i + 1)..].Trim();
                    }
                }
            }
            // Saves even when the file already exists, rewriting it at once, whereas BepInEx
            // reloads an existing file and saves on init only when there is none.
            if (salvarAoCriar) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public IEnumerable<ConfigDefinition> Keys => _entradas.Values.Select(e => e.Definition);

        public ConfigEntry<T> Bind<T>(string secao, string chave, T padrao, string descricao)
            => Bind(secao, chave, padrao, new ConfigDescription(descricao));
        public ConfigEntry<T> Bind<T>(ConfigDefinition def, T padrao, ConfigDescription desc = null)
            => Bind(def.Section, def.Key, padrao, desc);
        public ConfigEntry<T> Bind<T>(string secao, string chave, T padrao, ConfigDescription desc = null)
        {
            if (_entradas.TryGetValue((secao, chave), out var ja)) return (ConfigEntry<T>)ja;
            var e = new ConfigEntry<T>(this, new ConfigDefinition(secao, chave), padrao, desc);
            _entradas[(secao, chave)] = e;
            if (_doArquivo.TryGetValue((secao, chave), out var texto) && Ler(texto, typeof(T), out var v))
            {
                bool salvar = SaveOnConfigSet; SaveOnConfigSet = false;
                e.Value = (T)v;
                SaveOnConfigSet = salvar;
            }
            // Saves on every new bind regardless of SaveOnConfigSet, which BepInEx checks first.
            Save();
            return e;
        }

        public bool TryGetEntry<T>(string secao, string chave, out ConfigEntry<T> e)
        {
            e = _entradas.TryGetValue((secao, chave), out var b) ? b as ConfigEntry<T> : null;
            return e != null;
        }

        internal void Mudou(ConfigEntryBase e)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(e));
            if (SaveOnConfigSet) Save();
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            var linhas = new List<string>();
            var porSecao = _entradas.Values.GroupBy(e => e.Definition.Section).ToDictionary(g => g.Key, g => g.ToList());
            foreach (var (secao, chave) in _doArquivo.Keys)
                if (!porSecao.ContainsKey(secao)) porSecao[secao] = new List<ConfigEntryBase>();
            foreach (var (secao, entradas) in porSecao.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                linhas.Add($"[{secao}]");
                foreach (var e in entradas)
                {
                    linhas.Add("");
                    foreach (var d in (e.Description.Description ?? "").Split('\n')) linhas.Add("## " + d.TrimEnd());
                    linhas.Add($"# Setting type: {e.SettingType.Name}");
                    linhas.Add($"# Default value: {Escrever(e.DefaultValue)}");
                    linhas.Add($"{e.Definition.Key} = {e.GetSerializedValue()}");
                }
                // O que o arquivo tem e ninguém pediu (ainda) fica guardado.
                foreach (var ((s, k), v) in _doArquivo)
                    if (s == secao && !_entradas.ContainsKey((s, k))) linhas.Add($"{k} = {v}");
                linhas.Add("");
            }
            File.WriteAllLines(ConfigFilePath, linhas);
        }

        internal static string Escrever(object v) => v switch
        {
            null => "",
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            double d => d.ToString("R", CultureInfo.InvariantCulture),
            IFormattable x => x.ToString(null, CultureInfo.InvariantCulture),
            _ => v.ToString().Replace("\n", "\\n"),
        };

        internal static bool Ler(string s, Type t, out object v)
        {
            try
            {
                if (t == typeof(string)) v = s.Replace("\\n", "\n");
                else if (t.IsEnum) v = Enum.Parse(t, s, true);
                else v = TypeDescriptor.GetConverter(t).ConvertFromInvariantString(s);
                return true;
            }
            catch { v = null; return false; }
        }
    }
}
