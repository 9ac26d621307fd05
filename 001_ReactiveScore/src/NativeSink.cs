using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Ascent.Audio;
using Ascent.Engine;
using HarmonyLib;
using Godot;

namespace ReactiveScore;

/// <summary>
/// The real sink. Runtime-created AudioStreamPlayers parented under
/// GameRoot.MainNode. Two of them for crossfades between the beds.
///
/// Drive the LINEAR amplitude and convert to dB once, at the end; anything
/// at or below 0.0001 is sent as -80 dB.
///
/// Killing the native player: prefixes on PlayNextTrack() and StartCombatTrack()
/// return false while the sink is engaged. A swallowed PlayNextTrack() leaves the
/// native rotation stopped, which is why Disengage() re-issues it once.
/// </summary>
public sealed class NativeSink : IMusicSink
{
    /// <summary>
    /// Private members of MusicPlayer, read by reflection; a renamed member leaves these null and
    /// the calls that use them throw inside the try blocks of Engage() and Disengage().
    /// </summary>
    private static readonly FieldInfo FPlayer = AccessTools.Field(typeof(MusicPlayer), "player");
    private static readonly FieldInfo FCombat = AccessTools.Field(typeof(MusicPlayer), "combatPlayer");
    private static readonly MethodInfo MStopTimer = AccessTools.Method(typeof(MusicPlayer), "StopTimer");
    private static readonly MethodInfo MPlayNext = AccessTools.Method(typeof(MusicPlayer), "PlayNextTrack");
    private static readonly Type TTransition = AccessTools.Inner(typeof(MusicPlayer), "Transition");

    private readonly ScoreConfig _cfg;
    private readonly Dictionary<string, AudioStreamOggVorbis> _streams =
        new(StringComparer.Ordinal);
    private readonly Dictionary<string, double> _loopOffset = new(StringComparer.Ordinal);

    private Node _root;
    /// <summary>
    /// Two players alternate roles: the incoming one is always 1 - _active, so a crossfade never
    /// restarts the stream that is fading out.
    /// </summary>
    private readonly AudioStreamPlayer[] _bed = new AudioStreamPlayer[2];
    private readonly float[] _gain = new float[2];       // target linear gain when audible
    private readonly double[] _alpha = new double[2];    // current crossfade weight
    private readonly double[] _rate = new double[2];     // d(alpha)/dt, signed
    private readonly string[] _bedId = new string[2];    // engine decision id
    private readonly string[] _streamId = new string[2]; // resource id actually playing (take or song)
    private readonly bool[] _isSong = new bool[2];
    /// <summary>
    /// -1 means nothing is playing; every index into the per-player arrays is guarded by _active
    /// &gt;= 0.
    /// </summary>
    private int _active = -1;

    // Bed takes: beds with recorded alternates play them in turn, each take played
    // once per cycle through its list. A bed with one take plays as before.
    private readonly Dictionary<string, string[]> _takes = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _nextTake = new(StringComparer.Ordinal);
    /// <summary>
    /// Seeded from the tick count so the song order differs between boots.
    /// </summary>
    private readonly Playlist _songs = new(shuffle: true, System.Environment.TickCount);
    private readonly Dictionary<string, string> _songLabels = new(StringComparer.Ordinal);
    private readonly System.Random _rng = new();
    /// <summary>The bed songs play between. The default is this mod's built-in bed.</summary>
    public string SongBedId = "Bed_Calm";
    /// <summary>One-shot from outside (a hotkey, <c>score next-song</c>): advance to a song at the next bed
    /// take rather than waiting on the timer.</summary>
    private bool _songNext;
    /// <summary>Whether songs are mixed into the rotation of <see cref="SongBedId"/>.</summary>
    public bool SongsEnabled = true;
    /// <summary>
    /// Probability, 0 to 1, that a take boundary of the song bed turns into a song instead of the
    /// next take.
    /// </summary>
    public double SongChance = 0.5;
    public string SongBus = "Radio";
    /// <summary>Set once a stream has handed over to the next one, so a stream swaps only once
    /// however many ends land in the overlap window.</summary>
    private readonly bool[] _advanced = new bool[2];
    /// <summary>
    /// Seconds before a stream's end at which the next one starts fading in; streams no longer than
    /// twice this are never swapped early.
    /// </summary>
    public double OverlapSeconds = 8.0;

    private AudioStreamPlayer _stinger;
    private double _duckDb;
    /// <summary>
    /// Current duck factor, moved toward _duckLinear or 1.0 each tick rather than jumped.
    /// </summary>
    private double _duckCur = 1.0;
    private double _duckLinear = 1.0;
    private double _duckUntil = -1.0;
    private double _clock;

    // Overall gain applied on top of every bed.
    public float MasterGain = 1.0f;
    private readonly Dictionary<string, AudioStream> _external = new(StringComparer.Ordinal);

    /// <summary>
    /// Static because the Harmony prefixes are static and have no instance to write to.
    /// </summary>
    private static bool _swallowed;        // a native PlayNextTrack was suppressed this engagement

    public NativeSink(ScoreConfig cfg) => _cfg = cfg;

    /// <summary>Set between Engage() and Disengage(); while set, the prefixes suppress the native
    /// PlayNextTrack() and StartCombatTrack().</summary>
    public static bool Engaged { get; private set; }

    public bool SongPlaying => _active >= 0 && _isSong[_active];

    public string? CurrentSong => SongPlaying ? Label(_streamId[_active]) : null;

    public int SongCount => _songs.Count;

    /// <summary>Raised when the active bed ends on its own and has no take or song to move on to.</summary>
    public event Action<string>? ActiveFinished;

    public static void Patch(Harmony h)
    {
        var playNext = AccessTools.Method(typeof(MusicPlayer), "PlayNextTrack");
        var startCombat = AccessTools.Method(typeof(MusicPlayer), "StartCombatTrack");
        h.Patch(playNext, new HarmonyMethod(typeof(NativeSink), nameof(PlayNextTrackPrefix)));
        h.Patch(startCombat, new HarmonyMethod(typeof(NativeSink), nameof(StartCombatTrackPrefix)));
        Log.Info($"seam: prefixes on MusicPlayer.PlayNextTrack + StartCombatTrack (found {playNext != null}/{startCombat != null})");
    }

    /// <summary>
    /// Returning false skips the original method, so the native rotation picks nothing while
    /// engaged.
    /// </summary>
    public static bool PlayNextTrackPrefix()
    {
        if (!Engaged) return true;
        _swallowed = true;
        Log.Info("seam: native PlayNextTrack swallowed");
        return false;
    }

    public static bool StartCombatTrackPrefix() => !Engaged;

    public void LoadTracks(IEnumerable<KeyValuePair<string, string>> tracks, ISet<string> loopIds, IDictionary<string, double> loopOffsets)
    {
        int ok = 0;
        // Offsets are stored before loading so Load() can apply them to each new stream.
        foreach (var lo in loopOffsets) _loopOffset[lo.Key] = lo.Value;
        foreach (var t in tracks) if (Load(t.Key, t.Value, loopIds.Contains(t.Key))) ok++;
        Log.Info($"assets: {ok} streams loaded");
    }

    private bool Load(string id, string path, bool loop)
    {
        if (!File.Exists(path)) { Log.Warn($"assets: missing {path}"); return false; }
        try
        {
            var s = AudioStreamOggVorbis.LoadFromFile(path);
            if (s == null) { Log.Warn($"assets: LoadFromFile returned null for {id}"); return false; }
            s.Loop = loop;
            if (_loopOffset.TryGetValue(id, out var lo)) s.LoopOffset = lo;
            _streams[id] = s;
            return true;
        }
        catch (Exception ex) { Log.Error($"assets: {id}", ex); return false; }
    }

    /// <summary>
    /// Takes per bed: a bed id (or a song id) mapped to every file that can play it, primary first. PlayBed picks
    /// take <c>n % count</c> and advances <c>n</c> per cycle, so takes play in order and evenly. A bed with one
    /// take plays exactly as it did before.
    /// Ids with no loaded stream are dropped, so a render always gets a playable list.
    /// </summary>
    public void SetTakes(IDictionary<string, List<string>> takes)
    {
        _takes.Clear();
        _nextTake.Clear();
        foreach (var kv in takes)
        {
            // Takes whose file failed to load are filtered out here, so NextTake() never returns
            // an id that Resolve() cannot find.
            var live = kv.Value.FindAll(id => _streams.ContainsKey(id));
            if (live.Count == 0) { Log.Warn($"takes: no stream loaded for any take of {kv.Key}"); continue; }
            _takes[kv.Key] = live.ToArray();
            // Starts the cycle at a random entry; with three takes the first played is take 0, 1
            // or 2, then the order continues from there.
            _nextTake[kv.Key] = _rng.Next(live.Count);  // a different entry of the cycle on every boot
        }
        Log.Info($"takes: {_takes.Count} beds play their takes in turn ({string.Join(", ", ListTakes())})");
    }

    private IEnumerable<string> ListTakes()
    {
        foreach (var kv in _takes) yield return $"{kv.Key}x{kv.Value.Length}";
    }

    /// <summary>
    /// Songs: streams loaded without looping, labels kept for display, and the loaded ids handed to the playlist.
    /// </summary>
    public void LoadSongs(IEnumerable<KeyValuePair<string, string>> songs, IDictionary<string, string> labels)
    {
        var ids = new List<string>();
        foreach (var s in songs)
            if (Load(s.Key, s.Value, false))
                ids.Add(s.Key);
        foreach (var l in labels)
            _songLabels[l.Key] = l.Value;
        // Song streams load without looping so they end and hand over instead of repeating.
        _songs.Load(ids);
        Log.Info($"songs: {ids.Count} loaded, playing on bus {SongBus} between {SongBedId} takes");
    }

    /// <summary>
    /// Force a song at the next bed take (hotkey / <c>score next-song</c>). If the active stream is a take of
    /// the song bed it advances now; otherwise the request waits for the next take.
    /// </summary>
    public void SongNow()
    {
        _songNext = true;
        // Only a take of the song bed can advance at once; a song already playing or another bed
        // keeps the request pending in _songNext.
        if (_active >= 0 && _bedId[_active] == SongBedId && !_isSong[_active])
            Advance(_active);
    }

    /// <summary>Dev only: jump the active stream to <paramref name="secondsLeft"/> from its end, to try the
    /// handover without waiting out a whole track.</summary>
    public void SeekNearEnd(double secondsLeft)
    {
        if (_active < 0) return;
        var p = _bed[_active];
        if (p.Stream == null) return;
        double len = p.Stream.GetLength();
        // Tracks shorter than secondsLeft are left where they are.
        if (len > secondsLeft) p.Seek((float)(len - secondsLeft));
        Log.Info($"dev: {_streamId[_active]} jumped to {len - secondsLeft:0.0} s of {len:0.0}");
    }

    /// <summary>An externally supplied stream, playable by id like the loaded ones.</summary>
    public void RegisterStream(string id, AudioStream stream) => _external[id] = stream;
    public void ClearExternal() => _external.Clear();

    private AudioStream? Resolve(string id) =>
        _streams.TryGetValue(id, out var own) ? own
        : _external.TryGetValue(id, out var ext) ? ext
        : null;

    /// <summary>The loaded stream for an id, or null.</summary>
    public AudioStreamOggVorbis? GetStream(string id) =>
        _streams.TryGetValue(id, out var s) ? s : null;

    public void SetLoopOffset(string id, double seconds)
    {
        _loopOffset[id] = seconds;
        if (_streams.TryGetValue(id, out var s)) s.LoopOffset = seconds;
    }

    private void EnsureNodes()
    {
        // Nodes are created once and reused across engagements; Disengage() stops them but never
        // frees them.
        if (_root != null) return;
        _root = new Node { Name = "Reactive Score" };
        GameRoot.MainNode.AddChild(_root);

        for (int i = 0; i < 2; i++)
        {
            _bed[i] = new AudioStreamPlayer { Name = "Bed " + (i == 0 ? "A" : "B"), Bus = "Music", VolumeDb = -80f };
            _root.AddChild(_bed[i]);
            int idx = i;
            _bed[i].Finished += () =>
            {
                var p = _bed[idx];
                // A player already faded to silence, or one whose stream was cleared, is ignored.
                if (p.Stream == null || _alpha[idx] <= 0.0) return;
                // A take or a song that ended before the tick handed it over: move on to the next one
                // rather than letting it repeat.
                var ogg = p.Stream as AudioStreamOggVorbis;
                // Looping streams restart from the top here as well, in case Finished fires on
                // one.
                if (ogg != null && ogg.Loop) p.Play(0);
                else if (idx != _active) { /* already crossfading out; the tick retires it */ }
                else if (_isSong[idx] || (_bedId[idx] != null && _takes.ContainsKey(_bedId[idx]))) Advance(idx);
                else ActiveFinished?.Invoke(_bedId[idx]);
            };
        }

        _stinger = new AudioStreamPlayer { Name = "Stinger", Bus = "Music", VolumeDb = 0f };
        _root.AddChild(_stinger);
        // A stinger that ends early releases the duck within a second.
        _stinger.Finished += () => _duckUntil = Math.Min(_duckUntil, _clock + 1.0);

        Log.Info("nodes: Reactive Score/{Bed A, Bed B, Stinger} on bus Music under GameRoot.MainNode");
    }

    /// <summary>Silence native audio before the first beat. Stop those players.</summary>
    public void Engage()
    {
        EnsureNodes();
        // Set before stopping the native players so a PlayNextTrack fired during the stop is
        // already swallowed.
        Engaged = true;
        _swallowed = false;
        try
        {
            var mp = MusicPlayer.Instance;
            if (mp != null)
            {
                // The timer is stopped first so it cannot queue another native track once the
                // players are silent.
                MStopTimer?.Invoke(mp, null);
                var player = (AudioStreamPlayer)FPlayer.GetValue(mp);
                var combat = (AudioStreamPlayer)FCombat.GetValue(mp);
                bool wasPlaying = player != null && player.Playing;
                player?.Stop();
                combat?.Stop();
                Log.Info($"engage: native player stopped (was playing={wasPlaying})");
            }
        }
        catch (Exception ex) { Log.Error("engage: stopping the native player", ex); }
    }

    /// <summary>Stop our beds and hand the music back to the native rotation.</summary>
    public void Disengage()
    {
        Engaged = false;
        for (int i = 0; i < 2; i++)
        {
            var p = _bed[i];
            if (p != null)
            {
                // Bus is reset because a song may have left the player on SongBus.
                p.Stop(); p.Stream = null; p.Bus = "Music";
            }
            _alpha[i] = 0; _rate[i] = 0; _bedId[i] = null; _streamId[i] = null; _isSong[i] = false;
        }
        _active = -1;
        _stinger?.Stop();
        _duckLinear = 1.0; _duckUntil = -1.0;
        bool had = _swallowed;
        _swallowed = false;

        try
        {
            var mp = MusicPlayer.Instance;
            var player = mp != null ? (AudioStreamPlayer)FPlayer.GetValue(mp) : null;
            // The native rotation is re-issued only when it is silent, so a track it already
            // started is not cut off.
            if (player != null && player.Playing)
            {
                Log.Info("disengage: native rotation already playing, left alone");
                return;
            }
            if (mp != null)
            {
                // Transition value 0 is passed as the enum member named Immediate.
                MPlayNext.Invoke(mp, new[] { Enum.ToObject(TTransition, 0) });   // Immediate
                Log.Info($"disengage: re-issued native PlayNextTrack(Immediate) ({(had ? "a pick was swallowed" : "we had stopped it")}); " +
                         $"native player playing={(player != null && player.Playing)} stream={player?.Stream?.ResourceName ?? "-"}");
            }
        }
        catch (Exception ex) { Log.Error("disengage: re-issue", ex); }
    }

    public void PlayBed(string bedId, float targetGain, float fadeSeconds)
    {
        EnsureNodes();
        // The same decision id never restarts a playing bed, even when its next take would differ;
        // one that ended (a playlist track picked again) starts over.
        if (_active >= 0 && _bedId[_active] == bedId && _bed[_active].Playing)
        {
            // Same decision: no restart. Gain can still move if the config was reloaded.
            _gain[_active] = targetGain;
            return;
        }
        // NextTake advances the cycle before the resolve check, so a take that cannot be resolved
        // is skipped on the next call.
        string streamId = NextTake(bedId);
        if (Resolve(streamId) == null)
        {
            Log.Warn($"PlayBed: no stream for {streamId}");
            return;
        }
        int outgoing = _active;
        Start(bedId, streamId, song: false, targetGain, fadeSeconds);
        Log.Info($"PlayBed {bedId}{(streamId != bedId ? $" ({streamId})" : "")} gain={targetGain:0.00} in={fadeSeconds:0.0}s" +
                 (outgoing >= 0 ? $" out({_streamId[outgoing]})={_cfg.FadeOutSeconds}s" : ""));
    }

    /// <summary>The take this bed plays next: the next entry of its cycle. A song, or a bed that was never
    /// registered with takes, is its own take.</summary>
    private string NextTake(string? bedId)
    {
        if (bedId == null || !_takes.TryGetValue(bedId, out var cycle)) return bedId!;
        int n = _nextTake[bedId] % cycle.Length;
        _nextTake[bedId] = n + 1;
        return cycle[n];
    }

    /// <paramref name="fadeOut"/>, when positive, replaces the configured fade-out of the outgoing bed.
    private void Start(string bedId, string streamId, bool song, float gain, float fadeIn, double fadeOut = -1.0)
    {
        // The first start uses slot 0; after that the free slot is the one opposite the active
        // one.
        int incoming = _active < 0 ? 0 : 1 - _active;
        int outgoing = _active;
        var p = _bed[incoming];
        // Stopping first clears whatever the incoming slot last played, which may still be fading
        // out.
        p.Stop();
        p.Stream = Resolve(streamId);
        p.Bus = song ? SongBus : "Music";
        _bedId[incoming] = bedId;
        _streamId[incoming] = streamId;
        _isSong[incoming] = song;
        _gain[incoming] = gain;
        _advanced[incoming] = false;
        _alpha[incoming] = 0;
        // A fade-in of zero or less gives an infinite rate, which Tick() reads as an instant jump
        // to full weight.
        _rate[incoming] = fadeIn > 0 ? 1.0 / fadeIn : double.PositiveInfinity;
        p.VolumeDb = -80f;
        p.Play(0);

        if (outgoing >= 0)
            _rate[outgoing] = -(1.0 / Math.Max(0.05, fadeOut > 0 ? fadeOut : _cfg.FadeOutSeconds));

        _active = incoming;
    }

    /// <summary>Advance past an ended stream: another take of the same bed, or a song. Each playing stream swaps
    /// once (the overlap means two ends can land in one window).</summary>
    private void Advance(int ended)
    {
        // Both the early swap in Tick() and the Finished handler call this; the flag makes the
        // second call a no-op.
        if (_advanced[ended]) return;
        _advanced[ended] = true;
        string bedId = _bedId[ended];
        float gain = _gain[ended];
        // A song never follows a song directly; once a song ends, the bed's next take comes back.
        if (bedId == SongBedId && SongsEnabled && _songs.Count > 0 && !_isSong[ended] &&
            (_songNext || _rng.NextDouble() < SongChance))
        {
            _songNext = false;
            string song = _songs.Next();
            // The song fades in over OverlapSeconds and the outgoing take fades out over the same
            // time, giving a symmetric crossfade.
            Start(bedId, song, song: true, gain, (float)OverlapSeconds, OverlapSeconds);
            Log.Info($"rotation: song {Label(song)} ({song}) on bus {SongBus}");
            SongStarted?.Invoke(song);
            return;
        }
        string take = NextTake(bedId);
        Start(bedId, take, song: false, gain, (float)OverlapSeconds, OverlapSeconds);
        Log.Info($"rotation: {bedId} next take {take}");
    }

    /// <summary>Fired when a song actually starts, with the song's id.</summary>
    public event Action<string>? SongStarted;

    private string Label(string id) => id != null && _songLabels.TryGetValue(id, out var l) ? l : id;

    public void FireStinger(string stingerId, float duckDb, float duckSeconds)
    {
        EnsureNodes();
        if (!_streams.TryGetValue(stingerId, out var s))
        {
            Log.Warn($"FireStinger: no stream for {stingerId}");
            return;
        }
        _stinger.Stop();
        _stinger.Stream = s;
        _stinger.Play(0);
        _duckDb = duckDb;
        // Converts dB to amplitude: a duck of 6 dB gives about 0.501, and 20 dB gives 0.1.
        _duckLinear = Math.Pow(10.0, -duckDb / 20.0);   // linear gain of -duckDb
        _duckUntil = _clock + duckSeconds;
        Log.Info($"FireStinger {stingerId} duck={duckDb}dB/{duckSeconds:0.0}s");
    }

    public void Tick(double frameDelta)
    {
        if (_root == null) return;
        _clock += frameDelta;

        // Duck envelope: snap down, recover. One factor on every bed's linear gain.
        double target = _clock < _duckUntil ? _duckLinear : 1.0;
        // Rate 4 per second brings full gain down to 0.4 in about 0.15 s; 0.67 per second climbs
        // the same distance in about 0.9 s, and from 0 in 1.5 s.
        double speed = frameDelta * (target < _duckCur ? 4.0 : 0.67);   // 0.15s down, 1.5s up
        _duckCur = target < _duckCur ? Math.Max(target, _duckCur - speed)
                                     : Math.Min(target, _duckCur + speed);

        // A song, or a bed with takes: swap OverlapSeconds before the stream ends, so the next one
        // fades in under the tail of this one.
        if (_active >= 0 && !_advanced[_active] && _bed[_active] != null && _bed[_active].Playing && _rate[_active] >= 0.0 &&
            (_isSong[_active] || (_bedId[_active] != null && _takes.ContainsKey(_bedId[_active]))))
        {
            var p = _bed[_active];
            double len = p.Stream != null ? p.Stream.GetLength() : 0.0;
            // A 30 s track with an 8 s overlap advances once 8 s or less remain.
            if (len > OverlapSeconds * 2 && len - p.GetPlaybackPosition() <= OverlapSeconds)
                Advance(_active);
        }

        for (int i = 0; i < 2; i++)
        {
            var p = _bed[i];
            if (p == null || p.Stream == null) continue;

            if (_rate[i] != 0.0)
            {
                _alpha[i] = double.IsInfinity(_rate[i]) ? 1.0
                          : Math.Max(0.0, Math.Min(1.0, _alpha[i] + _rate[i] * frameDelta));
                if (_alpha[i] >= 1.0 && _rate[i] > 0.0) _rate[i] = 0.0;
                // A stream fully faded out is stopped and cleared, so this slot is free and
                // skipped on later ticks.
                if (_alpha[i] <= 0.0 && _rate[i] < 0.0) { _rate[i] = 0.0; p.Stop(); p.Stream = null; _bedId[i] = null; continue; }
            }

            // Linear product, dB once at the end.
            double lin = _gain[i] * _alpha[i] * _duckCur * MasterGain;
            // Gains at or below 0.0001 (-80 dB) are floored to -80 dB instead of approaching
            // negative infinity.
            p.VolumeDb = lin <= 0.0001 ? -80f : Mathf.LinearToDb((float)lin);
        }
    }

    public string Describe() =>
        $"sink: engaged={Engaged} active={(_active >= 0 ? $"{_bedId[_active]}/{_streamId[_active]}{(_isSong[_active] ? $" SONG '{Label(_streamId[_active])}' bus={SongBus}" : "")} a={_alpha[_active]:0.00}" : "-")}" +
        $"{(_active >= 0 && _bedId[1 - _active] != null ? $" fading={_streamId[1 - _active]} a={_alpha[1 - _active]:0.00}" : "")} " +
        $"songs={_songs.Count}{(SongsEnabled ? "" : " (off)")} duck={(_clock < _duckUntil ? $"{_duckDb}dB" : "off")}";
}
