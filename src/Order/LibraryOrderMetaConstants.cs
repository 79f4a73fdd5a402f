/*
 * Defines the metadata key names used on library loan records as string constants. The class is
 * abstract and holds only constants, so it is referenced by name and never instantiated.
 */
namespace GALREVAN.SLibrary.Business.Order;

public abstract class LibraryOrderMetaConstants
{
    public const string CustomTermEndDate = "customTermEndDate";

    public const string NgayTra = "NgayTra";

    public const string RenewalCount = "RenewalCount";

    public const string RenewalOldDueDate = "RenewalOldDueDate";

    public const string IsReadOnSite = "IsReadOnSite";

    public const string DocTaiCho = "DocTaiCho";
}
