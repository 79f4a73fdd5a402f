/*
 * Defines init-only response shapes for a photo import: batch counts and timestamps, one record
 * per file with its status and optional error, and a validation result pairing a batch with its
 * file records. Strings default to empty and the detail list to an empty list, so unset members
 * read as empty instead of null.
 */
namespace GALREVAN.SLibrary.Business.ResPartner.UserCard.PhotoImport.Models
{
    public sealed class UserCardPhotoImportBatchResponse
    {
        public Guid Id { get; init; }
        public string FileName { get; init; } = string.Empty;
        public string Status { get; init; } = string.Empty;
        public int Total { get; init; }
        public int Processed { get; init; }
        public int Success { get; init; }
        public int Failed { get; init; }
        public DateTime CreatedDate { get; init; }
        public DateTime? StartedDate { get; init; }
        public DateTime? CompletedDate { get; init; }
    }

    public sealed class UserCardPhotoImportDetailResponse
    {
        public Guid Id { get; init; }
        public Guid BatchId { get; init; }
        /// <summary>
        /// ReaderId may be absent, while ReaderCode always holds a string, empty by default.
        /// </summary>
        public Guid? ReaderId { get; init; }
        public string ReaderCode { get; init; } = string.Empty;
        public string FileName { get; init; } = string.Empty;
        public long FileSize { get; init; }
        public string Status { get; init; } = string.Empty;
        public string? ErrorCode { get; init; }
        public string? ErrorMessage { get; init; }
        public DateTime CreatedDate { get; init; }
    }

    public sealed class UserCardPhotoImportValidationResponse
    {
        public UserCardPhotoImportBatchResponse Batch { get; init; } = new();
        /// <summary>
        /// [] is a collection expression giving an empty read-only list.
        /// </summary>
        public IReadOnlyList<UserCardPhotoImportDetailResponse> Details { get; init; } = [];
    }
}
