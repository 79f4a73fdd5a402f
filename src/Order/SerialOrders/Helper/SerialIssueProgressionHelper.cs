/*
 * Enforces one-at-a-time progression through a serial order's issues. Initial selection keeps only
 * the first issue to receive plus the skipped ones. Each confirmation must target the single issue
 * still Expected and end in a final status. The next issue is then chosen from the calculated
 * schedule. Further helpers filter issues for display and convert statuses to order statuses and
 * back from stored metadata.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GALREVAN.OrderService.Entities.Enums;
using GALREVAN.SLibrary.Business.Order.SerialOrders.Enum;
using GALREVAN.SLibrary.Business.Order.SerialOrders.Model;

namespace GALREVAN.SLibrary.Business.Order.SerialOrders.Helper;

public static class SerialIssueProgressionHelper
{
    /// <summary>
    /// Expected is absent, so a confirmation can never leave an issue pending.
    /// </summary>
    private static readonly IReadOnlySet<SerialIssueStatus> AllowedFinalStatuses = new HashSet<SerialIssueStatus>
    {
        SerialIssueStatus.Arrived,
        SerialIssueStatus.Late,
        SerialIssueStatus.Missing,
        SerialIssueStatus.NotIssued
    };

    /// <summary>
    /// Keeps every skipped prediction plus only the lowest-ordinal non-skipped one; e.g. ordinals 1
    /// (skipped), 2, 3, 4 yield 1 and 2. Throws when the input is empty or every prediction is
    /// skipped.
    /// </summary>
    public static IReadOnlyCollection<SerialPredictionItemModel> SelectInitialProgression(
        IReadOnlyCollection<SerialPredictionItemModel> predictions)
    {
        ArgumentNullException.ThrowIfNull(predictions);

        var firstExpected = predictions
            .Where(issue => !issue.IsSkipped)
            .OrderBy(issue => issue.IssueOrdinal)
            .FirstOrDefault()
            ?? throw new InvalidOperationException("Phải có ít nhất một kỳ được phép phát hành.");

        return predictions
            .Where(issue => issue.IsSkipped || issue.IssueOrdinal == firstExpected.IssueOrdinal)
            .OrderBy(issue => issue.IssueOrdinal)
            .ToArray();
    }

    /// <summary>
    /// Requires exactly one Expected issue among the persisted ones, so zero or several both throw.
    /// That issue's id, order, form and issue code must all match the request; the code comparison
    /// ignores case.
    /// </summary>
    public static SerialPredictionItemModel ValidateCurrentIssue(
        IReadOnlyCollection<SerialPredictionItemModel> persistedIssues,
        SerialIssueConfirmRequest request)
    {
        ArgumentNullException.ThrowIfNull(persistedIssues);
        ArgumentNullException.ThrowIfNull(request);

        var expected = persistedIssues
            .Where(issue => issue.Status == SerialIssueStatus.Expected)
            .OrderBy(issue => issue.IssueOrdinal)
            .ToArray();
        if (expected.Length == 0)
        {
            throw new InvalidOperationException("Không có kỳ phát hành nào đang chờ xử lý.");
        }

        if (expected.Length > 1)
        {
            throw new InvalidOperationException("Dữ liệu kỳ phát hành không hợp lệ: có nhiều hơn một kỳ đang chờ xử lý.");
        }

        var current = expected[0];
        if (current.Id != request.IssueId
            || current.OrderId != request.OrderId
            || current.OrderFormId != request.OrderFormId
            || !string.Equals(current.IssueCode, request.IssueCode, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Kỳ {request.IssueCode} không phải kỳ đang chờ xử lý.");
        }

        return current;
    }

    public static void ValidateFinalStatus(SerialIssueStatus status)
    {
        if (!AllowedFinalStatuses.Contains(status))
        {
            throw new ArgumentException("Trạng thái xử lý kỳ phát hành không hợp lệ.", nameof(status));
        }
    }

    /// <summary>
    /// Returns the lowest-ordinal calculated issue that follows the current one and is within
    /// quantityValue. It must not fall after the subscription end date, and it must be neither
    /// skipped nor already persisted; otherwise the result is null. Example: current 2, quantity 5,
    /// persisted {1, 2}, calculated 1 to 6 with 3 skipped gives 4.
    /// </summary>
    public static SerialPredictionItemModel? ResolveNextIssue(
        IReadOnlyCollection<SerialPredictionItemModel> calculatedIssues,
        IReadOnlyCollection<SerialPredictionItemModel> persistedIssues,
        SerialPredictionItemModel currentIssue,
        int quantityValue,
        DateTime? subscriptionEndDate)
    {
        var persistedOrdinals = persistedIssues.Select(issue => issue.IssueOrdinal).ToHashSet();
        // Only the date part of the end date is used, so an issue published on the end day still
        // qualifies whatever the time.
        var endDate = subscriptionEndDate.HasValue
            ? DateOnly.FromDateTime(subscriptionEndDate.Value)
            : (DateOnly?)null;

        return calculatedIssues
            .Where(issue => issue.IssueOrdinal > currentIssue.IssueOrdinal)
            .Where(issue => issue.IssueOrdinal <= quantityValue)
            .Where(issue => !endDate.HasValue || issue.PublicationDate <= endDate.Value)
            .Where(issue => !issue.IsSkipped)
            .Where(issue => !persistedOrdinals.Contains(issue.IssueOrdinal))
            .OrderBy(issue => issue.IssueOrdinal)
            .FirstOrDefault();
    }

    /// <summary>
    /// Tracked issues are always kept; other issues must fall inside the subscription window, with
    /// both bounds inclusive and a missing bound treated as open.
    /// </summary>
    public static IReadOnlyCollection<SerialPredictionItemModel> SelectVisibleIssues(
        IReadOnlyCollection<SerialPredictionItemModel> issues,
        DateTime? subscriptionStartDate,
        DateTime? subscriptionEndDate)
    {
        ArgumentNullException.ThrowIfNull(issues);

        DateOnly? startDate = subscriptionStartDate.HasValue
            ? DateOnly.FromDateTime(subscriptionStartDate.Value)
            : null;
        DateOnly? endDate = subscriptionEndDate.HasValue
            ? DateOnly.FromDateTime(subscriptionEndDate.Value)
            : null;

        return issues
            .Where(issue =>
                issue.IsTracked
                || ((!startDate.HasValue || issue.PublicationDate >= startDate.Value)
                    && (!endDate.HasValue || issue.PublicationDate <= endDate.Value)))
            .OrderBy(issue => issue.IssueOrdinal)
            .ToArray();
    }

    /// <summary>
    /// Arrived and Late both become ExpireAlert, so the order status cannot tell them apart; the
    /// IssueStatus metadata keeps the difference.
    /// </summary>
    public static OrderStatusEnum ToOrderStatus(SerialIssueStatus status)
    {
        return status switch
        {
            SerialIssueStatus.Expected => OrderStatusEnum.Expected,
            SerialIssueStatus.Arrived or SerialIssueStatus.Late => OrderStatusEnum.ExpireAlert,
            SerialIssueStatus.Missing => OrderStatusEnum.Missing,
            SerialIssueStatus.NotIssued => OrderStatusEnum.SkippedIntentional,
            _ => throw new ArgumentOutOfRangeException(nameof(status), status, "Unsupported serial issue status.")
        };
    }

    /// <summary>
    /// The numeric code must be a defined value. The name is also checked with IsDefined because
    /// Enum.TryParse accepts numeric strings and can return undefined values. When neither
    /// resolves, IsSkipped selects NotIssued or Expected.
    /// </summary>
    public static SerialIssueStatus ParseStatus(string? statusCode, string? statusName, bool isSkipped)
    {
        if (int.TryParse(statusCode, out var numericCode) && System.Enum.IsDefined(typeof(SerialIssueStatus), numericCode))
        {
            return (SerialIssueStatus)numericCode;
        }

        if (System.Enum.TryParse<SerialIssueStatus>(statusName, ignoreCase: true, out var parsedStatus)
            && System.Enum.IsDefined(typeof(SerialIssueStatus), parsedStatus))
        {
            return parsedStatus;
        }

        return isSkipped ? SerialIssueStatus.NotIssued : SerialIssueStatus.Expected;
    }
}
