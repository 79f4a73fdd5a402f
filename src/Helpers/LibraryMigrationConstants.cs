/*
 * Holds the fixed strings used during library data migration: bracketed source table names, type
 * codes, values beginning with "--", BM_-prefixed codes, and metadata field names.
 */
namespace GALREVAN.SLibrary.Business.Helpers;

public class LibraryMigrationConstants
{
    /// <summary>
    /// The square brackets are part of each value, so these names can be placed directly into SQL
    /// text.
    /// </summary>
    public const string TableNode = "[VirtualFolders]";
    public const string TableBib = "[Bib]";
    public const string TableSubFieldValue = "[SubField_Value]";
    public const string TableUsers = "[Users]";
    public const string TableLineItems = "[BaseOrderLineItems]";
    public const string TableBibCollection = "[Bib_Collection]";
    public const string TableStore = "[Store]";

    public const string FilenetArchiveType = "filenet-archive-type";
    public const string ReaderCardType = "reader-card";

    /// <summary>
    /// Each of these values begins with "--".
    /// </summary>
    public const string MigrationRecord = "--record";
    public const string MigrationVariant = "--variant";
    public const string MigrationMetaClass = "--metaclass";
    public const string MigrationRecordCollection = "--collection";
    public const string MigrationResPartner = "--partner";
    public const string MigrationStockQuant = "--quant";

    /// <summary>
    /// These are plain string constants, and the identifier texts are kept exactly as written.
    /// </summary>
    public const string SYSTEMID01 = "SYSTEM_ID_01";
    public const string SYSTEMID02 = "SYSTEM_ID_02";
    public const string SYSTEMID03 = "SYSTEM_ID_03";
    public const string SYSTEMID04 = "SYSTEM_ID_04";
    public const string Warehouse = "warehouse";
    public const string BaiTrich = "BM_BAI_TRICH";
    public const string BaoTapChi = "BM_BAO_TAP_CHI";
    public const string Sach = "BM_SACH";
    /// <summary>
    /// These match field names by exact string, so a change in case or spelling breaks the match.
    /// </summary>
    public const string Birthday = "Birthday";
    public const string Gender = "Gender";
    public const string GroupType = "GroupType";
    public const string CreatedOnDate = "CreatedOnDate";
    public const string DepartmentGroup = "DepartmentGroup";
    public const string Nation = "Nation";
    public const string CardStatus = "CardStatus";
    public const string WarehousePermissionDetails = "WarehousePermissionDetails";
    public const string ToDate = "ToDate";
    public const string UserGroup = "user-group";
}
