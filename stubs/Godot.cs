// Stand-in for the Godot engine: one SceneTree stepped by the host on a simulated clock, audio players
// whose playback follows that clock (no sound device), and the audio server's buses and effects.
using System;
using System.Collections.Generic;
using System.IO;

namespace Godot
{
    public static class Engine
    {
        internal static SceneTree Tree = new SceneTree();
        public static SceneTree GetMainLoop() => Tree;
    }

    public sealed class SceneTree
    {
        /// <summary>
        /// Every frame here lasts exactly this long, so simulated time is deterministic; in Godot a
        /// frame's length follows real time and varies.
        /// </summary>
        public const ulong FrameUsec = 16667;   // 60 frames per simulated second
        public event Action ProcessFrame;

        /// <summary>Host: one frame. The clock moves, playback follows it, then ProcessFrame runs.</summary>
        public void Step()
        {
            Time.Usec += FrameUsec;
            foreach (var p in AudioStreamPlayer.All.ToArray()) p.Advance(FrameUsec / 1e6);
            ProcessFrame?.Invoke();
        }

        /// <summary>Host: as many frames as the simulated seconds take.</summary>
        public void Run(double seconds)
        {
            for (long n = (long)(seconds * 1e6 / FrameUsec); n > 0; n--) Step();
        }
    }

    public static class Time
    {
        internal static ulong Usec;
        /// <summary>
        /// Gives the simulated clock that Step advances, unlike Godot, where GetTicksUsec reads
        /// real time since the engine started.
        /// </summary>
        public static ulong GetTicksUsec() => Usec;
    }

    public static class GD
    {
        public static void Print(string what) => Console.WriteLine(what);
    }

    public static class Mathf
    {
        public static float LinearToDb(float linear) => (float)(20.0 * Math.Log10(linear));
        public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
    }

    public struct Vector3 { public float X, Y, Z; public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; } }

    public struct Vector3I
    {
        public int X, Y, Z;
        public Vector3I(int x, int y, int z) { X = x; Y = y; Z = z; }
        public override string ToString() => $"({X}, {Y}, {Z})";
    }

    public class Node
    {
        public string Name { get; set; }
        public List<Node> Children { get; } = new List<Node>();
        /// <summary>
        /// Only appends: the child gets no parent and the same node can be added twice, whereas
        /// Godot rejects adding a node that already has a parent.
        /// </summary>
        public void AddChild(Node child) => Children.Add(child);
    }

    /// <summary>A stream of a known length; the engine's own decoders are not needed to time it.</summary>
    public class AudioStream
    {
        internal double Length;
        public string ResourceName { get; set; } = "";
        public bool Loop { get; set; }
        public double LoopOffset { get; set; }
        public double GetLength() => Length;

        /// <summary>Reads the length with the given reader; a file that is not valid audio gives null.</summary>
        internal static T Read<T>(string path, Func<string, double> seconds) where T : AudioStream, new()
        {
            try
            {
                double len = seconds(path);
                return len > 0 ? new T { Length = len, ResourceName = Path.GetFileName(path) } : null;
            }
            catch (Exception) { return null; }
        }
    }

    public sealed class AudioStreamOggVorbis : AudioStream
    {
        public static AudioStreamOggVorbis LoadFromFile(string path) =>
            Read<AudioStreamOggVorbis>(path, p => { using var r = new NVorbis.VorbisReader(p); return r.TotalTime.TotalSeconds; });
    }

    public sealed class AudioStreamMP3 : AudioStream
    {
        public static AudioStreamMP3 LoadFromFile(string path) =>
            Read<AudioStreamMP3>(path, p => { using var r = new NLayer.MpegFile(p); return r.Duration.TotalSeconds; });
    }

    public sealed class AudioStreamWav : AudioStream
    {
        /// <summary>The length from the RIFF header: the data chunk's size over the fmt chunk's byte rate.</summary>
        public static AudioStreamWav LoadFromFile(string path) => Read<AudioStreamWav>(path, p =>
        {
            using var r = new BinaryReader(File.OpenRead(p));
            if (new string(r.ReadChars(4)) != "RIFF") return 0;
            r.ReadInt32();
            if (new string(r.ReadChars(4)) != "WAVE") return 0;
            int byteRate = 0;
            while (r.BaseStream.Position + 8 <= r.BaseStream.Length)
            {
                string id = new string(r.ReadChars(4));
                int size = r.ReadInt32();
                if (id == "data") return byteRate > 0 ? (double)size / byteRate : 0;
                long next = r.BaseStream.Position + size + (size & 1);
                if (id == "fmt ") { r.ReadBytes(8); byteRate = r.ReadInt32(); }
                r.BaseStream.Position = next;
            }
            return 0;
        });
    }

    public sealed class AudioStreamPlayer : Node
    {
        internal static readonly List<AudioStreamPlayer> All = new List<AudioStreamPlayer>();
        AudioStream _stream;
        double _position;

        /// <summary>
        /// Every player constructed joins All and advances on each Step, even one never added to
        /// the tree; in Godot a player outside the scene tree does not play.
        /// </summary>
        public AudioStreamPlayer() => All.Add(this);

        public string Bus { get; set; } = "Master";
        public float VolumeDb { get; set; }
        public bool Playing { get; private set; }
        public event Action Finished;

        /// <summary>Setting another stream stops the one playing.</summary>
        public AudioStream Stream { get => _stream; set { _stream = value; Playing = false; _position = 0; } }

        public void Play(float fromPosition = 0) { if (_stream == null) return; _position = fromPosition; Playing = true; }
        public void Stop() { Playing = false; _position = 0; }
        public void Seek(float position) => _position = position;
        public double GetPlaybackPosition() => _position;

        internal void Advance(double seconds)
        {
            if (!Playing || _stream == null) return;
            _position += seconds;
            double len = _stream.GetLength();
            if (_position < len) return;
            if (_stream.Loop) { _position = Math.Min(_stream.LoopOffset + (_position - len), len); return; }
            _position = len;
            Playing = false;
            Finished?.Invoke();
        }
    }

    public class AudioEffect { }
    public sealed class AudioEffectLowPassFilter : AudioEffect { public float CutoffHz { get; set; } = 2000; }
    public sealed class AudioEffectDistortion : AudioEffect { public float Drive { get; set; } }
    public sealed class AudioEffectPitchShift : AudioEffect { public float PitchScale { get; set; } = 1; }

    public static class AudioServer
    {
        sealed class Bus
        {
            public string Name, Send = "";
            public readonly List<AudioEffect> Effects = new List<AudioEffect>();
            public readonly List<bool> Enabled = new List<bool>();
        }

        static readonly List<Bus> Buses = new List<Bus>();

        internal static void Reset()
        {
            Buses.Clear();
            Buses.Add(new Bus { Name = "Master" });
            Buses.Add(new Bus { Name = "Music", Send = "Master" });
        }

        static AudioServer() => Reset();

        public static int BusCount => Buses.Count;
        public static int GetBusIndex(string name) => Buses.FindIndex(b => b.Name == name);
        public static void AddBus() => Buses.Add(new Bus { Name = "New Bus", Send = "Master" });
        public static void SetBusName(int bus, string name) => Buses[bus].Name = name;
        public static void SetBusSend(int bus, string send) => Buses[bus].Send = send;
        public static string GetBusSend(int bus) => Buses[bus].Send;
        public static int GetBusEffectCount(int bus) => Buses[bus].Effects.Count;
        public static void AddBusEffect(int bus, AudioEffect effect) { Buses[bus].Effects.Add(effect); Buses[bus].Enabled.Add(true); }
        public static AudioEffect GetBusEffect(int bus, int effect) => Buses[bus].Effects[effect];
        public static void SetBusEffectEnabled(int bus, int effect, bool enabled) => Buses[bus].Enabled[effect] = enabled;
        public static bool IsBusEffectEnabled(int bus, int effect) => Buses[bus].Enabled[effect];
    }
}
