/*
 * Serial schedule units, numbered from 1, so 0 names none.
 */
namespace GALREVAN.SLibrary.Entities.Enum;

public enum FrequencyUnit
{
    Day = 1,
    Week = 2,
    Month = 3,
    Year = 4
}
