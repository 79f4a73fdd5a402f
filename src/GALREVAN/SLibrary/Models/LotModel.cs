namespace GALREVAN.SLibrary.Models;

/// <summary>
/// How a run of copy codes is made: Prefix, then the running number padded with zeros to Padding
/// digits, then Suffix. The numbers start at NumberNext and go up by NumberIncrement.
/// </summary>
public class LotModel
{
    public string? Prefix { get; set; }
    public string? Suffix { get; set; }
    public int NumberNext { get; set; }
    public int NumberIncrement { get; set; } = 1;
    public int Padding { get; set; }
}
