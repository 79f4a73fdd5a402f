/*
 * Supplies building blocks for migrating library records into metadata-driven nodes. It builds
 * preset MetaField and ACL objects, gives fixed column lists for selecting from source tables, and
 * adds extension methods that update a MetaField in a list, looked up by FieldName, or add one. It
 * also has small helpers for cutting strings, parsing dates and formatting byte sizes. The update
 * methods find only the first field with a given name, and they create a field only when told to.
 */
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Enums;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Framework.Entities.Metadata.Enums;

namespace GALREVAN.SLibrary.Business.Helpers;

public static class LibraryMigrationHelper
{

    /// <summary>
    /// Each call returns a new object, so a caller can change it without affecting other records.
    /// </summary>
    public static MetaField IsDigitized()
    {
        return new MetaField()
        {
            FieldName = "Is_Digitized",
            FieldValues = "false"
        };
    }

    /// <summary>
    /// Builds an ACL for nodeId with one item that gives Content access to the fixed anonymous user
    /// object.
    /// </summary>
    public static ACLObject AnonymousAcl(string nodeId)
    {
        return new ACLObject
        {
            ObjectId = nodeId,
            ACLItems = new List<ACLItem>()
            {
               new ACLItem() {
                               ObjectId = "a1238cb8-3f0b-f432-6b72-4474635d3883", //AnnoymousUserId
                               ObjectName = "anonymous",
                               AccessType = AccessType.Content,
                               ObjectType = ObjectType.User,
                               ObjectCode = "anonymous"
               }
            }
        };

    }

    /// <summary>
    /// Builds a Choice field with one option, and that option's Key and Value match the field's
    /// FieldValueTexts and FieldValues.
    /// </summary>
    public static MetaField FondId()
    {
        return new MetaField()
        {
            FieldName = "FondId",
            FieldValueTexts = "Sample Reading Hall",
            FieldValues = "4c75bfac-5b8d-4dbb-95ff-372167f589f7",
            FieldType = MetafieldTypeEnum.Choice,
            FieldSelectionValues = new List<MetaKeyValue>()
            {
                new MetaKeyValue()
                {
                    Code = "PLT01",
                    Key = "Sample Reading Hall",
                    Order = 0,
                    Value = "4c75bfac-5b8d-4dbb-95ff-372167f589f7"
                }
            }
        };
    }



    /// <summary>
    /// Returns only the column list, with commas leading each line; the SELECT and FROM clauses
    /// must come from the caller.
    /// </summary>
    public static string BuildUsersSelectAllColumns()
    {
        return @"
[ID]
      ,[Admin]
      ,[LoginName]
      ,[CardNo]
      ,[IcNo]
      ,[PassSec]
      ,[BirthDate]
      ,[Sex]
      ,[FullName]
      ,[UserTypeId]
      ,[FromDate]
      ,[ToDate]
      ,[Class]
      ,[Department]
      ,[OrgName]
      ,[Email]
      ,[Tel]
      ,[Address]
      ,[DepositMoney]
      ,[Status]
      ,[ThesisPer]
      ,[ThesisSub]
      ,[Degree]
      ,[Prof]
      ,[Note]
      ,[Nationality]
      ,[Year]
      ,[LogSystem]
      ,[Active]
      ,[CreatedDate]
      ,[Store_Id]
      ,[LibCode]
      ,[LevelPermission]
      ,[UserClassId]
";
    }

    public static string BuildBibSelectAllColumns()
    {
        return @"
[ID]
      ,[BibIndex]
      ,[BibIndexAutor]
      ,[Title]
      ,[Title_UnSigned]
      ,[Titl_Sort]
      ,[Author]
      ,[Author_UnSigned]
      ,[Auth_Sort]
      ,[PublishYear]
      ,[Publisher]
      ,[PublishPlace]
      ,[Summary]
      ,[Summary_UnSigned]
      ,[Class]
      ,[Cutter]
      ,[Isbn]
      ,[Keyword]
      ,[Keyword_UnSigned]
      ,[Subject]
      ,[Subject_UnSigned]
      ,[Isbd]
      ,[Aacr2]
      ,[Lock]
      ,[Bib_Type_Id]
      ,[Bib_Status_Id]
      ,[CreatedDate]
      ,[CollectionIds]
      ,[RegIds]
      ,[BibInfo]
      ,[Parent_Id]
      ,[LibCode]
      ,[XmlData]
      ,[XmlDataUnsigned]
      ,[Price]
      ,[Photo]
      ,[DId]
";
    }

    /// <summary>
    /// The column list has no newline before its first column, unlike the Users and Bib lists.
    /// </summary>
    public static string BuildSelectAllColumns()
    {
        return @"[Id]
,[ApplicationId]
,[Type]
,[Code]
,[Name]
,[ParentId]
,[Description]
,[SortOrder]
,[Status]
,[Content]
,[ImageUrl]
,[MappedId]
,[MappedPath]
,[MetaContentType]
,[IsPublish]
,[PublishOnDate]
,[PublishStartDate]
,[PublishEndDate]
,[NodeType]
,[OwnerId]
,[ObjectId]
,[ObjectType]
,[RelatedObjectIds]
,[RelatedRoleCode]
,[LabelsJson]
,[IsSearchable]
,[RelatedFileId]
,[FileMetadata]
,[CompleteCode]
,[CompleteName]
,[CompletePath]
,[MappedInfoJson]
,[MetadataJson]
,[MetadataContentJson]
,[c_left]
,[c_right]
,[c_level]
,[IsDeleted]
,[CreatedByUserId]
,[LastModifiedByUserId]
,[LastModifiedOnDate]
,[CreatedOnDate]
,[WorkflowState]
,[WorkflowStatus]";
    }

    /// <summary>
    /// Like the other column lists, this has no SELECT or FROM and is meant to be inserted into a
    /// larger query.
    /// </summary>
    public static string BuildSubFieldValueSelectAllColumns()
    {
        return @"[ID]
      ,[Field_Id]
      ,[SubField]
      ,[ValueData]
      ,[Bib_Id]
      ,[Field]
      ,[SubFieldIndex]
      ,[LibCode]";
    }
    public static void UpdateValueMetaField(this List<MetaField> metaFields, string fieldName, string fieldValues, string fieldValueTexts)
        => SaveValueMetaField(metaFields, id: Guid.NewGuid(), fieldName: fieldName, fieldValues: fieldValues, fieldValueTexts: fieldValueTexts,
            MetafieldTypeEnum.AutoGeneratedText, new List<MetaKeyValue>(), hasCreated: false);

    /// <summary>
    /// Same update-only behaviour as the overload above, but the caller chooses the field type and
    /// the selection values.
    /// </summary>
    public static void UpdateValueMetaField(this List<MetaField> metaFields, string fieldName, string fieldValues, string fieldValueTexts, MetafieldTypeEnum metaFieldTypeEnum, List<MetaKeyValue> metaKeyValues)
        => SaveValueMetaField(metaFields, id: Guid.NewGuid(), fieldName: fieldName, fieldValues: fieldValues, fieldValueTexts: fieldValueTexts,
            metaFieldTypeEnum, metaKeyValues, hasCreated: false);

    /// <summary>
    /// Does nothing for an empty fieldName, and adds a new field only when hasCreated is true.
    /// Every listed property is overwritten, including Id and ParentId, so an existing field takes
    /// the given id.
    /// </summary>
    public static void SaveMetaField(this List<MetaField> metaFields, Guid id,
           Guid? parentId,
           string fieldName,
           string? fieldValues,
           string? fieldValueTexts,
           string displayName,
           string? fieldDisplayName,
           MetafieldTypeEnum metaFieldTypeEnum,
           bool allowNulls,
           bool allowSearch,
           bool allowToModify,
           bool allowToView,
           int sortOrder,
           bool hasCreated)
    {
        if (string.IsNullOrEmpty(fieldName))
            return;

        var metaField = metaFields.FirstOrDefault(x => x.FieldName == fieldName);
        if (metaField == null && hasCreated)
        {
            metaField = new MetaField();
            metaFields.Add(metaField);
        }

        if (metaField == null)
            return;

        metaField.Id = id;
        metaField.ParentId = parentId;
        metaField.FieldName = fieldName;
        // Null values are stored as empty strings.
        metaField.FieldValues = fieldValues ?? string.Empty;
        metaField.FieldValueTexts = fieldValueTexts ?? string.Empty;
        metaField.DisplayName = displayName;
        metaField.FieldDisplayName = fieldDisplayName;
        metaField.FieldType = metaFieldTypeEnum;
        metaField.AllowNulls = allowNulls;
        metaField.AllowSearch = allowSearch;
        metaField.AllowToModify = allowToModify;
        metaField.AllowToView = allowToView;
        metaField.SortOrder = sortOrder;
    }

    /// <summary>
    /// When a new field is created, only the id, name, values, value texts and type are passed to
    /// the constructor. The update path below also replaces FieldSelectionValues and leaves the
    /// field's Id unchanged.
    /// </summary>
    public static void SaveValueMetaField(this List<MetaField> metaFields, Guid id,
            string fieldName, string? fieldValues, string? fieldValueTexts,
           MetafieldTypeEnum metaFieldTypeEnum, List<MetaKeyValue> metaKeyValues, bool hasCreated)
    {
        if (string.IsNullOrEmpty(fieldName))
            return;

        var metaField = metaFields.FirstOrDefault(x => x.FieldName == fieldName);
        if (metaField == null && hasCreated)
        {
            metaFields.Add(new MetaField(id, fieldName, fieldValues, fieldValueTexts, metaFieldTypeEnum));
            return;
        }

        if (metaField == null)
            return;

        //update
        metaField.FieldValues = fieldValues ?? string.Empty;
        metaField.FieldValueTexts = fieldValueTexts ?? string.Empty;
        metaField.FieldSelectionValues = metaKeyValues;
        metaField.FieldType = metaFieldTypeEnum;
    }

    public static void SaveChildrenMetaField(this List<MetaField> metaFields,
             string fieldParentName, string fieldName, string? displayName,
             string fieldValues, string? fieldValueTexts, int sortOrder)
    {
        // First throws InvalidOperationException if no field has fieldParentName, and this lookup
        // runs before the empty-fieldName check.
        var metaFieldParent = metaFields.First(x => x.FieldName == fieldParentName);
        if (string.IsNullOrEmpty(fieldName))
            return;

        var metaField = metaFields.FirstOrDefault(x => x.FieldName == fieldName);
        // An existing field with this name keeps its parent, display name and sort order; only its
        // values are replaced.
        if (metaField != null)
        {
            metaField.FieldValues = fieldValues ?? string.Empty;
            metaField.FieldValueTexts = fieldValueTexts ?? string.Empty;
            return;
        }

        var metaChild = new MetaField()
        {
            Id = Guid.NewGuid(),
            ParentId = metaFieldParent.Id,
            AllowSearch = true,
            AllowToView = true,
            AllowToModify = true,
            AllowNulls = true,
            FieldType = MetafieldTypeEnum.AutoGeneratedText,
            SortOrder = sortOrder,
            FieldName = fieldName,
            DisplayName = displayName,
            FieldValues = fieldValues ?? string.Empty,
            FieldValueTexts = fieldValueTexts ?? string.Empty
        };

        metaFields.Add(metaChild);
    }


    /// <summary>
    /// Example: "abcdef" with 4 gives "abcd"; a string of 4 or fewer characters is returned
    /// unchanged.
    /// </summary>
    public static string MaxLength(this string value, int lengthMax)
    => value.Length >= lengthMax ? value[..lengthMax] : value;

    /// <summary>
    /// The exact day-first format is tried first, so such strings read day-first whatever the
    /// current culture's order. Anything else uses culture-dependent general parsing, and null or
    /// unparseable input gives null.
    /// </summary>
    public static DateTime? GetDateTime(string? stringDateTime)
    {
        DateTime? result = null;
        // Check if input is valid
        DateTime parsedDateTime;
        if (DateTime.TryParseExact(stringDateTime,
            "dd/MM/yyyy", null, System.Globalization.DateTimeStyles.None, out parsedDateTime))
        {
            result = parsedDateTime; // Format: 22/01/1955
        }
        else
        {
            if (DateTime.TryParse(stringDateTime, out var dateTime))
            {
                result = dateTime; // Format: 01/01/2025 10:22:54
            }
        }
        return result;
    }
    /// <summary>
    /// Divides by 1024 until the value is under 1024 or the unit reaches TB. Example: 1536 becomes
    /// 1.5, shown as "1.5 KB".
    /// </summary>
    public static string ConvertBytesToFileSize(long bytes)
    {
        string[] sizes = { "B", "KB", "MB", "GB", "TB" };
        double size = bytes;
        int order = 0;
        while (size >= 1024 && order < sizes.Length - 1)
        {
            order++;
            size = size / 1024;
        }

        // The format keeps at most two decimals and uses the current culture's decimal separator.
        return $"{size:0.##} {sizes[order]}";
    }
}
