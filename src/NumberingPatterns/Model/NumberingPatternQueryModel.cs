/*
 * Pagination request extended with an optional Label value for pattern queries.
 */
using GALREVAN.Framework.Common;

namespace GALREVAN.SLibrary.Business.NumberingPatterns.Model;

public class NumberingPatternQueryModel : PaginationRequest
{
    public string? Label { get; set; }
}
