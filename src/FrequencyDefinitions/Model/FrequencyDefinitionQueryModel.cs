/*
 * Adds an optional Description text filter to the standard paging request.
 */
using GALREVAN.Framework.Common;

namespace GALREVAN.SLibrary.Business.FrequencyDefinitions.Model;

public class FrequencyDefinitionQueryModel : PaginationRequest
{
    public string? Description { get; set; }
}
