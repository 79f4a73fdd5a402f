/*
 * String constants for the serial subscription order and term types, the serial issue meta content
 * type, and the issue unit.
 */
namespace GALREVAN.SLibrary.Business.Order.SerialOrders.Helper
{
    public static class SerialOrderConstants
    {
        public const string SubscriptionOrderType = "serial-subscription";
        public const string SubscriptionTermType = "serial-subscription-term";
        public const string SerialIssueMetaContentType = "serial-issue";
        /// <summary>
        /// Same text as SerialOrderQuantityTypes.Issue, but it is kept as a separate constant.
        /// </summary>
        public const string IssueUnit = "issue";
    }
}
