/*
 * Defines a report service with only an empty parameterless constructor.
 */
using GALREVAN.SLibrary.Entities;

namespace GALREVAN.SLibrary.Business
{
    public class LibraryReportService : ILibraryReportService
    {
        public LibraryReportService(
        )
        {
        }
    }
}
