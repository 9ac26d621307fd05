namespace ReactiveScore;

// Shapes the Safety axis by a factor.
public interface ISafetyShaping
{
    /// <summary>
    /// A factor on Safety; nothing here bounds its range.
    /// </summary>
    double Factor();   // 1 = unshaped
}
