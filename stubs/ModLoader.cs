// Stand-in for the RenriMex mod loader: the context a mod's Init gets (settings, commands, one event bus,
// save data), the WorldStateBroker where mods publish capabilities, and the native capability map that
// the loader publishes from the active world's weather.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Ascent.Worlds;

namespace RenriMex.ModLoader
{
    public interface IRenriMexModContext
    {
        void Init(ModContext ctx);
    }

    public sealed class ModSetting
    {
        internal string[] Choices;
        internal Action Changed;
        public string Key { get; internal set; }
        public string Label { get; internal set; }
        public double Number { get; internal set; }
        public int Index => (int)Number;
        public int Int => (int)Math.Round(Number);
        public bool Bool => Number != 0;
        public override string ToString() => Choices != null ? Choices[Index] : Number.ToString(CultureInfo.InvariantCulture);
    }

    public sealed class SaveDataLoad
    {
        public bool Existed { get; internal set; }
        public string Data { get; internal set; }
    }

    public sealed class ModContext
    {
        public const string NativeRegistryKey = "renrimex.native.capabilities";
        readonly Dictionary<string, List<Action<object>>> _bus = new Dictionary<string, List<Action<object>>>();
        Func<string> _save;
        Action<SaveDataLoad> _load;

        public ModContext(string modId)
        {
            ModId = modId;
            PublishNativeCapabilities();
        }

        public string ModId { get; }
        public List<ModSetting> Settings { get; } = new List<ModSetting>();
        /// <summary>Player and dev commands by label.</summary>
        public Dictionary<string, Action> Commands { get; } = new Dictionary<string, Action>();

        ModSetting Add(string key, string label, double value, Action changed, string[] choices = null)
        {
            var s = new ModSetting { Key = key, Label = label, Number = value, Changed = changed, Choices = choices };
            Settings.Add(s);
            return s;
        }

        public ModSetting AddChoice(string key, string label, string[] choices, int defaultIndex, string description, Action changed) =>
            Add(key, label, defaultIndex, changed, choices);
        public ModSetting AddToggle(string key, string label, bool defaultValue, string description, Action changed) =>
            Add(key, label, defaultValue ? 1 : 0, changed);
        public ModSetting AddSlider(string key, string label, double min, double max, double defaultValue, bool wholeNumbers, string description, Action changed) =>
            Add(key, label, defaultValue, changed);

        public void AddPlayerCommand(string category, string label, Action run) => Commands[label] = run;
        public void AddDevCommand(string label, Action run) => Commands[label] = run;

        public void Subscribe(string eventName, Action<object> handler)
        {
            if (!_bus.TryGetValue(eventName, out var list)) _bus[eventName] = list = new List<Action<object>>();
            list.Add(handler);
        }

        public void Emit(string eventName, object payload)
        {
            if (_bus.TryGetValue(eventName, out var list)) foreach (var h in list.ToArray()) h(payload);
        }

        public void RegisterSaveData(int version, Func<string> save, Action<SaveDataLoad> load) { _save = save; _load = load; }

        /// <summary>Host: the player sets a value (a choice by index or text, a toggle by true/false or 1/0);
        /// the callback runs when the value changes.</summary>
        public void Set(string key, string value)
        {
            var s = Settings.First(x => x.Key == key);
            int choice = s.Choices == null ? -1 : Array.FindIndex(s.Choices, c => c.Equals(value, StringComparison.OrdinalIgnoreCase));
            double v = choice >= 0 ? choice : bool.TryParse(value, out bool b) ? (b ? 1 : 0) : double.Parse(value, CultureInfo.InvariantCulture);
            if (v == s.Number) return;
            s.Number = v;
            s.Changed?.Invoke();
        }

        /// <summary>Host: runs a command by its label.</summary>
        public void Run(string label) => Commands[label]();

        /// <summary>Host: the mod's save data as the game stores it with a save.</summary>
        public string Save() => _save?.Invoke();

        /// <summary>Host: a save is loaded; null means the save holds no data for this mod.</summary>
        public void Load(string data) => _load?.Invoke(new SaveDataLoad { Existed = data != null, Data = data });

        static void PublishNativeCapabilities()
        {
            var registry = AppDomain.CurrentDomain.GetData(NativeRegistryKey) as Hashtable;
            if (registry == null) AppDomain.CurrentDomain.SetData(NativeRegistryKey, registry = new Hashtable());
            lock (registry) registry["renrimex.world/weather@1"] = (Func<object>)(() =>
            {
                var w = World.Active?.Weather;
                return w == null ? null : new Dictionary<string, object> { ["Severe"] = w.Severe, ["SevereStrength"] = w.SevereStrength, ["Ash"] = w.Ash };
            });
        }
    }

    public readonly struct CapabilityId
    {
        public CapabilityId(string name, int version) { Name = name; Version = version; }
        public string Name { get; }
        public int Version { get; }
        public override string ToString() => Name + "@" + Version;
    }

    public sealed class WorldStateBroker
    {
        readonly Dictionary<CapabilityId, Type> _types = new Dictionary<CapabilityId, Type>();
        readonly Dictionary<CapabilityId, object> _state = new Dictionary<CapabilityId, object>();

        public static WorldStateBroker Instance { get; internal set; } = new WorldStateBroker();

        public IReadOnlyList<CapabilityId> RegisteredCapabilities() => _types.Keys.ToList();
        public bool TryGetPayloadType(CapabilityId id, out Type payloadType) => _types.TryGetValue(id, out payloadType);

        public T Query<T>(CapabilityId id) where T : class => _state.TryGetValue(id, out var p) ? p as T : null;

        /// <summary>A providing mod declares its capability and payload type.</summary>
        public void Register<T>(CapabilityId id) where T : class => _types[id] = typeof(T);

        /// <summary>A providing mod publishes its current state.</summary>
        public void Publish<T>(CapabilityId id, T payload) where T : class
        {
            if (!_types.ContainsKey(id)) throw new InvalidOperationException(id + " is not registered");
            _state[id] = payload;
        }
    }
}
