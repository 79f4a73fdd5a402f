namespace GALREVAN.SLibrary.Business.Order.SerialOrders.Helper
{
    /// <summary>
    /// Stable metadata field names used by serial issue CRUD and reader APIs.
    ///
    /// The DTO wrapper layer relies on these names when it builds issue rows from
    /// GALREVAN_FMP01 nodes. Keeping them together prevents small API constants such as
    /// IssueOrdinal and IssueLabel from being copied and drifting across call sites.
    /// </summary>
    internal static class SerialIssueMetadataFields
    {
        /// <summary>
        /// These strings are metadata keys read back from stored nodes, so renaming one leaves
        /// existing rows unread.
        /// </summary>
        public const string IssueOrdinal = "IssueOrdinal";
        public const string IssueLabel = "IssueLabel";
        public const string IssueCode = "IssueCode";
        public const string PlannedDate = "PlannedDate";
        public const string ActualPublishDate = "ActualPublishDate";
        public const string IssueStatus = "IssueStatus";
        /// <summary>
        /// The status is kept both as IssueStatus and as a code field.
        /// </summary>
        public const string IssueStatusCode = "IssueStatusCode";
        public const string IsSkipped = "IsSkipped";
        public const string Notes = "Notes";
    }
}
