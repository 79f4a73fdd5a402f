/*
 * Pairs a date with a subscription state in one positional record.
 */
using GALREVAN.SLibrary.Business.Subscriptions.Model;

namespace GALREVAN.SLibrary.Business.FrequencyDefinitions.Model;

public sealed record NextDateResult(DateOnly Date, SubscriptionState State);
