namespace GALREVAN.SLibrary.Entities.Model;

/// <summary>
/// Selects the statistics of one month of a year; Month 0 means the whole year.
/// </summary>
public class ETLLibraryStatisticcQueryModel
{
    public int Month { get; set; }
    public int Year { get; set; }
}
