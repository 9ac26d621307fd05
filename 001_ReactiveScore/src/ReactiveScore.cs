using System;
using Ascent.Engine;
using Godot;

namespace ReactiveScore
{
    /// <summary>The doom countdown applied to the song: a low-pass/distortion/pitch FX bus gated
    /// on the doom clock, plus a clock stinger bleeding through near the end.</summary>
    public sealed class SongDecay
    {
        public const string Bus = "Radio";
        public double ClockOverlayEverySeconds = 90.0;
        public float ClockOverlayDb = -10f;

        public double K { get; private set; }

        int _busIdx = -1;
        AudioEffectLowPassFilter? _lowPass;
        AudioEffectDistortion? _distortion;
        AudioEffectPitchShift? _pitch;
        bool _effectsOn;
        AudioStreamPlayer? _overlay;
        /// <summary>
        /// Starting at negative infinity lets the first stinger fire as soon as K passes 0.7,
        /// without waiting a full interval.
        /// </summary>
        double _lastOverlay = double.NegativeInfinity;
        AudioStreamOggVorbis? _clock;
        double _t;

        public void Init()
        {
            try
            {
                if (AudioServer.GetBusIndex(Bus) < 0)
                {
                    AudioServer.AddBus();                      // appended at index BusCount-1
                    _busIdx = AudioServer.BusCount - 1;
                    AudioServer.SetBusName(_busIdx, Bus);
                    AudioServer.SetBusSend(_busIdx, "Music");  // the source's bus - it IS the song
                }
                else _busIdx = AudioServer.GetBusIndex(Bus);

                if (AudioServer.GetBusEffectCount(_busIdx) == 0)
                {
                    _lowPass = new AudioEffectLowPassFilter { CutoffHz = 20000f };
                    _distortion = new AudioEffectDistortion { Drive = 0f };
                    _pitch = new AudioEffectPitchShift { PitchScale = 1f };
                    AudioServer.AddBusEffect(_busIdx, _lowPass);
                    AudioServer.AddBusEffect(_busIdx, _distortion);
                    AudioServer.AddBusEffect(_busIdx, _pitch);
                }
                else
                {
                    // A reused bus is assumed to hold low-pass, distortion and pitch in slots 0 to
                    // 2; any other layout leaves a field null and Tick then does nothing.
                    _lowPass = AudioServer.GetBusEffect(_busIdx, 0) as AudioEffectLowPassFilter;
                    _distortion = AudioServer.GetBusEffect(_busIdx, 1) as AudioEffectDistortion;
                    _pitch = AudioServer.GetBusEffect(_busIdx, 2) as AudioEffectPitchShift;
                }
                // All effects start disabled whether the bus was just built or reused, which
                // matches _effectsOn starting false.
                for (var i = 0; i < AudioServer.GetBusEffectCount(_busIdx); i++)
                    AudioServer.SetBusEffectEnabled(_busIdx, i, false); // gentle: clean until the clock says die

                Log.Info($"decay: bus {Bus} idx={_busIdx} send={AudioServer.GetBusSend(_busIdx)} effects={AudioServer.GetBusEffectCount(_busIdx)} (disabled)");
            }
            catch (Exception e) { Log.Error("decay: Init", e); }
        }

        public void SetClockStinger(AudioStreamOggVorbis clock) => _clock = clock;

        public void Tick(double frameDelta, double k, bool songPlaying)
        {
            _t += frameDelta;
            // K is clamped to 0..1, so a doom value outside that range cannot push the cutoff,
            // drive or pitch past their end points.
            K = Math.Max(0.0, Math.Min(1.0, k));
            // Time and K still advance when setup failed, so Describe stays current while the bus
            // is never touched.
            if (_busIdx < 0 || _lowPass == null || _distortion == null || _pitch == null) return;

            // Effects switch on only above K 0.05, and the bus is only written when that state
            // flips.
            bool wanted = K > 0.05;
            if (wanted != _effectsOn)
            {
                _effectsOn = wanted;
                // Only the first three effects are toggled, the ones this class expects to own.
                for (var i = 0; i < 3; i++) AudioServer.SetBusEffectEnabled(_busIdx, i, wanted);
                Log.Info($"decay: effects {(wanted ? "ENABLED" : "disabled")} (doom clock {K:0.00})");
            }
            if (!wanted) return;

            var frac = (float)K;
            // Cutoff follows K squared, so muffling starts slowly and steepens near the end: K=0.5
            // gives 20000-19100*0.25, about 15225 Hz, and K=1 reaches 900 Hz.
            _lowPass.CutoffHz = Godot.Mathf.Lerp(20000f, 900f, frac * frac);
            _distortion.Drive = 0.6f * frac;
            // Pitch wobbles by at most 6% below 1.0 at full doom, on a sine of roughly 9 seconds
            // (2π/0.7), so it never rises above the original pitch.
            _pitch.PitchScale = 1f - 0.06f * frac * (float)Math.Sin(_t * 0.7); // drift down, wow

            // Near the end, The Clock itself bleeds through the score.
            if (K > 0.7 && songPlaying && _clock != null && _t - _lastOverlay >= ClockOverlayEverySeconds)
            {
                // The interval timer restarts here, so the next stinger comes
                // ClockOverlayEverySeconds later even if the song stops in between.
                _lastOverlay = _t;
                if (_overlay == null)
                {
                    // The overlay plays on the decay bus, so the stinger is muffled and distorted
                    // along with the song.
                    _overlay = new AudioStreamPlayer { Name = "Song Decay Overlay", Bus = Bus, VolumeDb = ClockOverlayDb };
                    GameRoot.MainNode.AddChild(_overlay);
                }
                _overlay.Stream = _clock;
                _overlay.Play();
                Log.Info($"decay: The Clock bleeds through the song (doom clock {K:0.00})");
            }
        }

        public string Describe()
            => _busIdx < 0 || _lowPass == null || _distortion == null || _pitch == null
                ? "decay: (no bus)"
                : $"decay: doom clock={K:0.00} fx={(_effectsOn ? "on" : "off")} cutoff={_lowPass.CutoffHz:0}Hz drive={_distortion!.Drive:0.00} pitch={_pitch!.PitchScale:0.000}";
    }

    public enum MoodAxis { Safety, Violence, Dread, Loss, Hope, Ash, Machine }

    /// <summary>An axis of the score the state decides.</summary>
    public interface IMoodSource
    {
        /// <summary>Which axis this source drives.</summary>
        MoodAxis Axis { get; }
        /// <summary>Fill target (0..1) for the axis. Returns false to not vote this frame.</summary>
        bool TryRead(out double target);
    }

    /// <summary>Damps cosmetic voting when the safety net thinks the player needs certainty.</summary>
    public interface ISafetyShaping
    {
        /// <summary>Multiplier applied to cosmetic stem targets (not authored dramatic skips).</summary>
        double Factor();
    }

    /// <summary>The backend seam for music playback: says how the engine plays beds and
    /// stingers.</summary>
    public interface IMusicSink
    {
        void Engage();
        void Disengage();
        void PlayBed(string bedId, float targetGain, float fadeSeconds);
        void FireStinger(string stingerId, float duckDb, float duckSeconds);
        void Tick(double frameDelta);
    }
}
