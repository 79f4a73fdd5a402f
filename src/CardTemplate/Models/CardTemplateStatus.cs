/*
 * Explicit values 0, 1 and 2 keep stored numbers stable if members are reordered.
 */
namespace GALREVAN.SLibrary.Business.CardTemplate.Models;

public enum CardTemplateStatus
{
    Draft = 0,
    Published = 1,
    Archived = 2
}
