using System;
using System.Collections.Generic;

namespace ReactiveScore;

/// <summary>
/// Ordered rotation over string ids, with optional shuffle that reshuffles at every wrap.
/// Pure logic: testable without a game, no engine references.
/// </summary>
public sealed class Playlist
{
    private readonly List<string> _ids = new();
    private readonly List<int> _order = new();
    /// <summary>
    /// _pos indexes _order, and _order holds indexes into _ids; _ids never changes order.
    /// </summary>
    private int _pos = -1;   // index within _order; -1 = nothing played yet
    private bool _shuffle;
    private int _seed;

    public int Count => _ids.Count;
    public bool Shuffle
    {
        get => _shuffle;
        set { if (_shuffle != value) { _shuffle = value; Reorder(keepCurrent: true); } }
    }

    /// <summary>The id currently at the cursor, or null if nothing has been played yet.</summary>
    public string? Current => _pos is >= 0 && _pos < _order.Count ? _ids[_order[_pos]] : null;

    public Playlist(bool shuffle, int seed)
    {
        _shuffle = shuffle;
        _seed = seed;
    }

    /// <summary>Replace the id set. The current song stays current if it is still loaded.</summary>
    public void Load(IEnumerable<string> ids)
    {
        // The current id is kept across reloads and found again by value, since its index can
        // shift.
        string? keep = Current;
        _ids.Clear();
        _ids.AddRange(ids);
        Reorder(keepCurrent: false);
        if (keep != null)
        {
            int i = _ids.IndexOf(keep);
            // A song no longer present leaves _pos at -1, so the next call starts the new order
            // from the top.
            if (i >= 0) _pos = _order.IndexOf(i);
        }
    }

    /// <summary>
    /// Advance to the next song and return its id, or null if the playlist is empty.
    /// The first call plays the first song; wrapping reshuffles when Shuffle is on.
    /// </summary>
    public string? Next()
    {
        // An empty playlist resets the cursor and returns null on every call.
        if (_order.Count == 0) { _pos = -1; return null; }
        string? last = Current;
        _pos++;
        if (_pos >= _order.Count)
        {
            // A linear congruential step gives a new seed, so each wrap shuffles differently; int
            // overflow wraps silently outside a checked context. A new shuffled order never opens
            // with the id that closed the last one, so a skip always moves on.
            if (_shuffle)
            {
                _seed = _seed * 1103515245 + 12345; Reorder(keepCurrent: false);
                if (_order.Count > 1 && _ids[_order[0]] == last) (_order[0], _order[1]) = (_order[1], _order[0]);
            }
            _pos = 0;
        }
        return Current;
    }

    private void Reorder(bool keepCurrent)
    {
        // Identity between reorders is the id at the cursor, not its position.
        string? keep = keepCurrent ? Current : null;
        _order.Clear();
        for (int i = 0; i < _ids.Count; i++) _order.Add(i);
        if (_shuffle)
        {
            var rng = new Random(_seed);
            // Fisher–Yates shuffle: each position swaps with a random one at or below it, giving
            // every order equal chance.
            for (int i = _order.Count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                (_order[i], _order[j]) = (_order[j], _order[i]);
            }
        }
        _pos = -1;
        if (keep != null)
        {
            int i = _ids.IndexOf(keep);
            if (i >= 0) _pos = _order.IndexOf(i);
        }
    }
}
