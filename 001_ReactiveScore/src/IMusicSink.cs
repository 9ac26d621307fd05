namespace ReactiveScore;

// The seam between the mood mixer and whatever plays the music. FireStinger's ducking is
// accounted by the sink, not by every caller.
public interface IMusicSink
{
    void Engage();
    void Disengage();

    // The settled reaction to the current mood. targetGain is linear.
    void PlayBed(string bedId, float targetGain, float fadeSeconds);
    /// <summary>
    /// duckDb is in decibels, unlike PlayBed's linear gain.
    /// </summary>
    void FireStinger(string stingerId, float duckDb, float duckSeconds);
    void Tick(double frameDelta);
}
