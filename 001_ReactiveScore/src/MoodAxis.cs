namespace ReactiveScore;

// The score's vocabulary, in mood-axis form.
public enum MoodAxis
{
    /// <summary>
    /// WeatherSource accepts only Ash and Dread among these axes.
    /// </summary>
    Safety,
    Violence,
    Dread,
    Loss,
    Hope,
    Ash,
    Machine,
}
