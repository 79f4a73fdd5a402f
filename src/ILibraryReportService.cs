namespace GALREVAN.SLibrary.Business
{
    /// <summary>
    /// The library report service; LibraryReportService implements it with no members yet.
    /// </summary>
    public interface ILibraryReportService
    {
    }
}
