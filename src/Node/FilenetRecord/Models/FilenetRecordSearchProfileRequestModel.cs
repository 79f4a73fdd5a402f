/*
 * Input for one search-profile entry. AllowSearch defaults to true and MarcFields to an empty
 * list, so omitted values are not false or null.
 */
using System.Collections.Generic;

namespace GALREVAN.SLibrary.Business.Node.FilenetRecord.Models;

public sealed class FilenetRecordSearchProfileRequestModel
{
    public string DisplayName { get; set; }

    public int SortOrder { get; set; }

    public string FieldName { get; set; } = string.Empty;

    public bool AllowSearch { get; set; } = true;

    public List<string> MarcFields { get; set; } = new();
}
