using System;
using Godot;
using Ascent.Engine;

namespace ReactiveScore;

/// The song decaying on the engine's own doom gauge, on its own bus: as the gauge climbs the
/// music gets a low-pass muffle, a distortion grind and a wow flutter in pitch, and past a high
/// doom level The Clock periodically ticks through it.
public sealed class SongDecay
{
    /// Routing-only bus: no effect anybody else inherits, created on first Init if absent.
    public const string Bus = "Radio";

    /// How often (seconds of play) The Clock may tick through the song once doom passes the
    /// overlay threshold. A periodic reminder, not a wallpaper. Tunable.
    public double ClockOverlayEverySeconds = 90;
    /// <summary>
    /// Applied only when the overlay player is first created; later changes don't reach an existing
    /// player.
    /// </summary>
    public float ClockOverlayDb = -10f;

    private int _busIdx = -1;
    private AudioEffectLowPassFilter _lowPass;
    private AudioEffectDistortion _distortion;
    private AudioEffectPitchShift _pitch;
    private bool _effectsOn;
    private AudioStreamPlayer _overlay;
    private AudioStreamOggVorbis _clock;
    /// <summary>
    /// Starting at negative infinity makes the first eligible tick fire at once, since _t minus it
    /// is always at least the interval.
    /// </summary>
    private double _t, _lastOverlay = double.NegativeInfinity;

    public double K { get; private set; }

    public void Init()
    {
        try
        {
            if (AudioServer.GetBusIndex(Bus) < 0)
            {
                AudioServer.AddBus();
                // AddBus appends, so the new bus is the last index.
                _busIdx = AudioServer.BusCount - 1;
                AudioServer.SetBusName(_busIdx, Bus);
                // Sending into Music keeps the music volume in charge of the decayed sound.
                AudioServer.SetBusSend(_busIdx, "Music");
            }
            else _busIdx = AudioServer.GetBusIndex(Bus);
            // Effects are added only to an empty bus. An existing bus must hold low-pass,
            // distortion and pitch at slots 0, 1 and 2, in that order.
            if (AudioServer.GetBusEffectCount(_busIdx) == 0)
            {
                _lowPass = new AudioEffectLowPassFilter { CutoffHz = 20000 };
                _distortion = new AudioEffectDistortion { Drive = 0 };
                _pitch = new AudioEffectPitchShift { PitchScale = 1 };
                AudioServer.AddBusEffect(_busIdx, _lowPass);
                AudioServer.AddBusEffect(_busIdx, _distortion);
                AudioServer.AddBusEffect(_busIdx, _pitch);
            }
            else
            {
                // A slot of another type gives null here, and Tick then does nothing.
                _lowPass = AudioServer.GetBusEffect(_busIdx, 0) as AudioEffectLowPassFilter;
                _distortion = AudioServer.GetBusEffect(_busIdx, 1) as AudioEffectDistortion;
                _pitch = AudioServer.GetBusEffect(_busIdx, 2) as AudioEffectPitchShift;
            }
            // Start clean: effects off until doom says otherwise.
            for (int i = 0; i < AudioServer.GetBusEffectCount(_busIdx); i++)
                AudioServer.SetBusEffectEnabled(_busIdx, i, false);
            Log.Info($"decay: bus {Bus} idx={_busIdx} send={AudioServer.GetBusSend(_busIdx)} effects={AudioServer.GetBusEffectCount(_busIdx)} (disabled)");
        }
        catch (Exception e) { Log.Error("decay: Init", e); }
    }

    /// Hand over the clock clip; the overlay plays it through the decaying bus.
    public void SetClockStinger(AudioStreamOggVorbis clock) => _clock = clock;

    /// Drive it every frame; the engine's own gauge is the input.
    public void Tick(double frameDelta, double k, bool songPlaying)
    {
        // Time advances even when the bus isn't ready, so the flutter phase and the overlay
        // interval follow total play time.
        _t += frameDelta;
        K = Math.Max(0, Math.Min(1, k));
        if (_busIdx < 0 || _lowPass == null || _distortion == null || _pitch == null) return;
        // Effects on across the whole curve so doom feels gradual; a quiet floor so the
        // opening of a run is the pure track.
        bool on = K > 0.05;
        // Effects are toggled only on a change, not every frame.
        if (on != _effectsOn)
        {
            _effectsOn = on;
            for (int i = 0; i < 3; i++) AudioServer.SetBusEffectEnabled(_busIdx, i, on);
            Log.Info($"decay: effects {(on ? "ENABLED" : "disabled")} (doom clock {K:0.00})");
        }
        if (!on) return;
        float frac = (float)K;
        // Example: K 0.5 gives k² 0.25, so cutoff = 20000 - 19100 × 0.25 = 15225 Hz; K 1 gives 900
        // Hz.
        _lowPass.CutoffHz = Mathf.Lerp(20000, 900, frac * frac);   // muffled, quadratic
        _distortion.Drive = 0.6f * frac;                         // cassette fatigue
        // At K 1 the pitch swings between 0.94 and 1.06, one cycle every 2π/0.7 ≈ 9 seconds.
        _pitch.PitchScale = 1f - 0.06f * frac * (float)Math.Sin(_t * 0.7); // wow flutter
        // The Clock over the song - periodically, and only at high doom.
        if (K > 0.7 && songPlaying && _clock != null && _t - _lastOverlay >= ClockOverlayEverySeconds)
        {
            // The interval counts from this attempt.
            _lastOverlay = _t;
            // One player is created lazily and reused. Its bus routes the clock through the same
            // effects.
            if (_overlay == null)
            {
                _overlay = new AudioStreamPlayer { Name = "Song Decay Overlay", Bus = Bus, VolumeDb = ClockOverlayDb };
                GameRoot.MainNode.AddChild(_overlay);
            }
            _overlay.Stream = _clock;
            _overlay.Play();
            Log.Info($"decay: The Clock bleeds through the song (doom clock {K:0.00})");
        }
    }

    public string Describe()
    {
        if (_busIdx < 0 || _lowPass == null || _distortion == null || _pitch == null) return "decay: (no bus)";
        return $"decay: doom clock={K:0.00} fx={(_effectsOn ? "on" : "off")} cutoff={_lowPass.CutoffHz:0}Hz drive={_distortion.Drive:0.00} pitch={_pitch.PitchScale:0.000}";
    }
}
