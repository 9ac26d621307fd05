namespace ReactiveScore;

/// <summary>
/// A hand-set value for one axis; reads nothing while Value is null.
/// </summary>
public sealed class DevKnob : IMoodSource
{
    public double? Value;

    public DevKnob(MoodAxis axis)
    {
        Axis = axis;
    }

    public MoodAxis Axis { get; }

    /// <summary>
    /// Returns false while Value is null, so the axis takes no reading from this source.
    /// </summary>
    public bool TryRead(out double t)
    {
        t = Value.GetValueOrDefault();
        return Value.HasValue;
    }
}
