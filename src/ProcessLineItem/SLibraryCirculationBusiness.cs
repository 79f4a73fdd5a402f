/*
 * Defines the request model for a circulation command on line items and a read-only renewal
 * summary per line item. GetTargetExtendDate turns ExtendDate into a calendar date. UTC values are
 * first moved into the zone that ResolveApplicationTimeZone finds. CanRenew compares the renewal
 * count with an optional cap.
 */
using System;
using System.Collections.Generic;

namespace GALREVAN.SLibrary.Business.ProcessLineItem
{
    public class CommandLineItemModel
    {
        /// <summary>
        /// The command defaults to "return" when the caller does not set it.
        /// </summary>
        public string Command { get; set; } = "return";
        public DateTime? ExtendDate { get; set; }
        public Guid? CirculationPolicyId { get; set; }
        public List<string>? ItemIds { get; set; }
        public List<Guid>? LineItemIds { get; set; }

        public Guid? ReceivingLibraryId { get; set; }
        public string? ReceivingLibraryName { get; set; }
        public string? ReceivingWarehouseId { get; set; }
        public string? ReceivingWarehouseCode { get; set; }
        public string? ReceivingWarehouseName { get; set; }
        public string? ConditionStatus { get; set; }
        public string? Note { get; set; }

        /// <summary>
        /// Only a value whose Kind is Utc is converted; Local or Unspecified values keep their own
        /// clock date. The time of day is always dropped. For example, 20:00 UTC is 03:00 the next
        /// day in a UTC+7 zone, so the next day's date is returned.
        /// </summary>
        public DateTime? GetTargetExtendDate(TimeZoneInfo? timeZone = null)
        {
            if (!ExtendDate.HasValue)
            {
                return null;
            }

            var extendDate = ExtendDate.Value;
            if (extendDate.Kind == DateTimeKind.Utc)
            {
                // A zone passed by the caller wins; otherwise the zone is looked up again on every
                // call.
                var appTimeZone = timeZone ?? ResolveApplicationTimeZone();
                return TimeZoneInfo.ConvertTimeFromUtc(extendDate, appTimeZone).Date;
            }

            return extendDate.Date;
        }

        /// <summary>
        /// Tries the IANA id first, then the Windows id for the same zone, since which id a host
        /// accepts depends on the platform. If both lookups throw, the server's local zone is
        /// returned.
        /// </summary>
        public static TimeZoneInfo ResolveApplicationTimeZone()
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById("Asia/Ho_Chi_Minh");
            }
            catch
            {
                // Fallback
            }

            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById("SE Asia Standard Time");
            }
            catch
            {
                // Fallback
            }

            return TimeZoneInfo.Local;
        }
    }

    public sealed class RenewalInfoModel
    {
        public Guid LineItemId { get; set; }
        public string OrderNumber { get; set; } = string.Empty;
        public string ReaderCode { get; set; } = string.Empty;
        public string ReaderName { get; set; } = string.Empty;
        public string ItemId { get; set; } = string.Empty;
        public string ItemName { get; set; } = string.Empty;
        public DateTime? CurrentDueDate { get; set; }
        public int RenewalCount { get; set; }
        public int? MaxRenewalCount { get; set; }
        public string PolicyName { get; set; } = string.Empty;
        /// <summary>
        /// With no cap, renewal is always allowed; with a cap of 3, counts 0 to 2 can renew and 3
        /// cannot.
        /// </summary>
        public bool CanRenew => !MaxRenewalCount.HasValue || RenewalCount < MaxRenewalCount.Value;
    }
}
