namespace GALREVAN.SLibrary.Entities.Enum;

/// <summary>
/// How a numbering counter is shown: as the number itself, or as the name of the weekday, month
/// or season it counts.
/// </summary>
public enum NumberValueFormat
{
    Number = 0,
    WeekdayName = 1,
    WeekdayAbbreviation = 2,
    MonthName = 3,
    MonthAbbreviation = 4,
    SeasonName = 5,
    SeasonAbbreviation = 6
}
