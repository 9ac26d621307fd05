using System;
using System.Collections.Generic;
using System.IO;
using Godot;

namespace ReactiveScore;

/// <summary>
/// "My music" - play the player's own tracks in place of the canned cues, and
/// cycle them end to end.
/// </summary>
/// <remarks>
/// Files come from the given folder (.ogg/.mp3/.wav), loaded with Godot's own
/// importers. Each track plays once with looping switched off; when the sink
/// reports the active track finished, the next one starts (Advance).
/// Track order comes from the Playlist.
/// </remarks>
public sealed class Jukebox
{
    public const float Gain = 0.9f;
    public const float Fade = 1.5f;   // soften each change

    private readonly NativeSink _sink;
    private readonly Playlist _list;
    private readonly Dictionary<string, string> _files = new Dictionary<string, string>(StringComparer.Ordinal);
    private bool _running;

    public Jukebox(NativeSink sink, string folder, bool shuffle)
    {
        _sink = sink;
        Folder = folder;
        // Seeded from the tick count, so each session can shuffle into a different order.
        _list = new Playlist(shuffle, Environment.TickCount);
        // Only this jukebox's own ids advance the list; other sounds ending on the sink, or any
        // end after Stop, are ignored.
        _sink.ActiveFinished += id => { if (_running && _files.ContainsKey(id)) Advance(); };
    }

    public string Folder { get; }
    public int Count { get { return _list.Count; } }
    public bool Shuffle { get { return _list.Shuffle; } set { _list.Shuffle = value; } }
    public bool Running { get { return _running; } }
    public string Current { get { return _list.Current; } }
    public int Plays { get; private set; }

    public int Rescan()
    {
        try
        {
            // Creating the folder first lets the player find it even before any music is added.
            Directory.CreateDirectory(Folder);
            // a note in the folder so the player knows where to put files
            string readme = Path.Combine(Folder, "README.txt");
            // Written once; an existing README is left as the player may have edited it.
            if (!File.Exists(readme)) File.WriteAllText(readme,
                "Reactive Score - your own music\r\n\r\n" +
                "Drop .ogg, .mp3 or .wav files in this folder, then in the game choose\r\n" +
                "ESC > Mod Settings > Reactive Score > Music mode > My playlist.\r\n" +
                "The list is re-read when you switch mode or use the 'Rescan my playlist' command.\r\n");

            List<string> ids = new List<string>();
            // Clearing here drops ids for files that were removed since the last scan.
            _files.Clear();
            string[] paths = Directory.GetFiles(Folder);
            // Sorting gives a stable order independent of how the file system lists entries.
            Array.Sort(paths, StringComparer.OrdinalIgnoreCase);
            foreach (string p in paths)
            {
                string ext = Path.GetExtension(p).ToLowerInvariant();
                // The extension was lowered just above, so ".OGG" and ".ogg" are treated alike.
                if (ext != ".ogg" && ext != ".mp3" && ext != ".wav") continue;
                // The prefix keeps playlist ids apart from other stream ids registered on the same
                // sink.
                string id = "playlist:" + Path.GetFileName(p);
                ids.Add(id);
                _files[id] = p;
            }
            _list.Load(ids);
            Log.Info("jukebox: " + ids.Count + " track(s) in " + Folder);
            // Any failure in the scan logs and reports zero tracks.
            return ids.Count;
        }
        catch (Exception e) { Log.Error("jukebox: rescan", e); return 0; }
    }

    /// <summary>
    /// Start cycling the playlist. If it is empty it is read now, so switching a
    /// running game over to My music plays the moment there is something to play.
    /// </summary>
    public void Start()
    {
        // A second Start would otherwise begin another track on top of the one playing.
        if (_running) return;
        _running = true;
        // Scanning only when empty keeps a playing list untouched; new files need Rescan.
        if (_list.Count == 0) Rescan();
        Advance();
    }

    public void Stop() { _running = false; }

    public void Skip() { if (_running) Advance(); }

    private void Advance(int tried = 0)
    {
        string id = _list.Next();
        // Empty list: Advance only logs, and playing resumes on the next Start or Skip.
        if (id == null) { Log.Info("jukebox: nothing to play - drop files in " + Folder); return; }
        if (!_files.TryGetValue(id, out string path)) return;

        AudioStream stream = Load(path);
        // A file that will not load is skipped to the next track, only while there is another not
        // yet tried.
        if (stream == null) { Log.Warn("jukebox: could not load " + path); if (tried + 1 < _list.Count) Advance(tried + 1); return; }

        // The stream is registered under its id before PlayBed asks the sink to play that id.
        _sink.RegisterStream(id, stream);
        _sink.PlayBed(id, Gain, Fade);
        Plays++;
        Log.Info("jukebox: playing " + Path.GetFileName(path));
    }

    /// <summary>Loads with the Godot importer that matches the extension.</summary>
    private static AudioStream Load(string path)
    {
        try
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".ogg":
                    AudioStreamOggVorbis ogg = AudioStreamOggVorbis.LoadFromFile(path);
                    // Looping is switched off, otherwise the sink would never report the track
                    // finished.
                    if (ogg != null) ogg.Loop = false;   // a track must end so the next one starts
                    return ogg;
                case ".mp3":
                    AudioStreamMP3 mp3 = AudioStreamMP3.LoadFromFile(path);
                    if (mp3 != null) mp3.Loop = false;
                    return mp3;
                case ".wav":
                    // WAV streams are returned as loaded; no loop setting is changed here.
                    return AudioStreamWav.LoadFromFile(path);
            }
        }
        catch (Exception e) { Log.Error("jukebox: load " + path, e); }
        // Unknown extensions and load errors both yield null, which Advance treats as unplayable.
        return null;
    }
}
