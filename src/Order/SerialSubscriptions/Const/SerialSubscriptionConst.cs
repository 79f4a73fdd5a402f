/*
 * String constants for the type labels of serial-subscription profiles, items and order forms,
 * plus a short prefix string for subscription order codes.
 */
using GALREVAN.ApplicationMng.Entities;

namespace GALREVAN.SLibrary.Business.Order.SerialSubscriptions.Const
{
    public class SerialSubscriptionConst
    {
        public const string SubscriptionOrderType = "serial-subscription-profile";
        public const string SubscriptionOrderPrefix = "DON-";
        public const string SubscriptionItemType = "serial-subscription-item";
        public const string SubscriptionOrderFormType = "serial-subscription-order-form";
    }
}
