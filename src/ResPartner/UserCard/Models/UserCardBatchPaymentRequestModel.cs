/*
 * Carries a batch of payments, each pairing a Guid id with a decimal payment amount; the item list
 * starts empty.
 */
namespace GALREVAN.SLibrary.Business.ResPartner.UserCard.Models
{
    public class UserCardBatchPaymentRequestModel
    {
        public List<UserCardPaymentItemModel> Items { get; set; } = new();
    }

    public class UserCardPaymentItemModel
    {
        public Guid Id { get; set; }
        public decimal PaymentAmount { get; set; }
    }
}
