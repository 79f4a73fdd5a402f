namespace GALREVAN.SLibrary.Business.CollectionManager.Collections.Helper;

/// <summary>
/// Starts at 1, so the default 0 matches no collection type.
/// </summary>
public enum BookCollectionEnum
{   
    PersonalCollectionType = 1,       // Bộ sưu tập cá nhân
    PublicCollectionType = 2        // Bộ sưu tập dùng chung
}
