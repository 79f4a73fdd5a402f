/*
 * Pairs a rendered sequence string with the subscription state behind it.
 */
using GALREVAN.SLibrary.Business.Subscriptions.Model;

namespace GALREVAN.SLibrary.Business.NumberingPatterns.Model;

public sealed record SequenceResult(string Sequence, SubscriptionState State);
