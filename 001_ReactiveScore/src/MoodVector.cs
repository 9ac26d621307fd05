/*
 * Stores one value for each of seven axes, each held in [0,1]. The indexer's setter clamps every
 * write, including those made by Of, and maps each axis to its own field. The named properties
 * return the same fields read-only, and an axis outside the seven throws on both get and set.
 * Distance walks the axes by casting 0 through Count-1 to MoodAxis.
 */
using System;

namespace ReactiveScore;

/// <summary>
/// The player-felt mood: seven axes, each clamped to [0,1].
/// </summary>
public struct MoodVector
{
    public const int Count = 7;

    private double _safety, _violence, _dread, _loss, _hope, _ash, _machine;

    public double this[MoodAxis axis]
    {
        get
        {
            switch (axis)
            {
                case MoodAxis.Safety:  return _safety;
                case MoodAxis.Violence: return _violence;
                case MoodAxis.Dread:   return _dread;
                case MoodAxis.Loss:    return _loss;
                case MoodAxis.Hope:    return _hope;
                case MoodAxis.Ash:     return _ash;
                case MoodAxis.Machine: return _machine;
                default: throw new ArgumentOutOfRangeException(nameof(axis));
            }
        }
        set
        {
            // Clamping before the switch means no stored field leaves [0,1]. For example, 1.4
            // stores 1 and -0.2 stores 0.
            value = Clamp01(value);
            switch (axis)
            {
                case MoodAxis.Safety:  _safety = value; break;
                case MoodAxis.Violence: _violence = value; break;
                case MoodAxis.Dread:   _dread = value; break;
                case MoodAxis.Loss:    _loss = value; break;
                case MoodAxis.Hope:    _hope = value; break;
                case MoodAxis.Ash:     _ash = value; break;
                case MoodAxis.Machine: _machine = value; break;
                default: throw new ArgumentOutOfRangeException(nameof(axis));
            }
        }
    }

    public double Safety  { get { return _safety; } }
    public double Violence { get { return _violence; } }
    public double Dread   { get { return _dread; } }
    public double Loss    { get { return _loss; } }
    public double Hope    { get { return _hope; } }
    public double Ash     { get { return _ash; } }
    public double Machine { get { return _machine; } }

    /// <summary>Builds from axis/value pairs: MoodVector.Of(MoodAxis.Violence, 1.0).</summary>
    public static MoodVector Of(params object[] axisValuePairs)
    {
        // An odd count would leave the last axis without a value, so it is rejected before any
        // axis is set.
        if (axisValuePairs.Length % 2 != 0) throw new ArgumentException("axis/value pairs");
        // Axes not named in the pairs stay 0.
        MoodVector v = default(MoodVector);
        // A repeated axis keeps its last value, because each pair overwrites through the clamping
        // setter.
        for (int i = 0; i < axisValuePairs.Length; i += 2)
            v[(MoodAxis)axisValuePairs[i]] = Convert.ToDouble(axisValuePairs[i + 1]);
        return v;
    }

    public static double Distance(MoodVector a, MoodVector b)
    {
        double sum = 0;
        // This is the Euclidean distance, so it ranges from 0 to sqrt(7). For example, vectors
        // that differ by 1 on two axes are sqrt(2), about 1.41, apart.
        for (int i = 0; i < Count; i++) { double d = a[(MoodAxis)i] - b[(MoodAxis)i]; sum += d * d; }
        return Math.Sqrt(sum);
    }

    /// <summary>
    /// A NaN fails both tests and is returned unchanged.
    /// </summary>
    public static double Clamp01(double x) { return x < 0 ? 0 : (x > 1 ? 1 : x); }

    public override string ToString()
    {
        return string.Format("(saf {0:0.00} vio {1:0.00} drd {2:0.00} los {3:0.00} hop {4:0.00} ash {5:0.00} mch {6:0.00})",
            _safety, _violence, _dread, _loss, _hope, _ash, _machine);
    }
}
