namespace GALREVAN.SLibrary.Business.NumberingPatterns.Model;

/// <summary>
/// Current value of one rotating numbering token plus the 0-based position inside
/// the current repetition of that token.
/// </summary>
public sealed record CounterState(int Value = 0, int InnerLoop = 0);
