// Stand-in for the GALREVAN Framework platform module (not the real one): base entity, ACL and status types.
namespace GALREVAN.Framework.Entities
{
    /// <summary>Base of the platform's entities: an id and the audit columns.</summary>
    public class BaseEntity
    {
        public Guid Id { get; set; }
        public Guid? CreatedByUserId { get; set; }
        public DateTime? CreatedOnDate { get; set; }
        public Guid? LastModifiedByUserId { get; set; }
        public DateTime? LastModifiedOnDate { get; set; }

        public void CreateTracking(Guid userId)
        {
            CreatedByUserId = userId;
            CreatedOnDate = DateTime.Now;
            UpdateTracking(userId);
        }

        public void UpdateTracking(Guid userId)
        {
            LastModifiedByUserId = userId;
            LastModifiedOnDate = DateTime.Now;
        }
    }

    /// <summary>Access list of one object.</summary>
    public class ACLObject
    {
        public string? ObjectId { get; set; }
        public List<ACLItem> ACLItems { get; set; } = new();
    }

    public class ACLItem
    {
        public string? ObjectId { get; set; }
        public string? ObjectName { get; set; }
        public string? ObjectCode { get; set; }
        public GALREVAN.Framework.Entities.Enums.AccessType AccessType { get; set; }
        public GALREVAN.Framework.Entities.Enums.ObjectType ObjectType { get; set; }
    }
}

namespace GALREVAN.Framework.Entities.Enums
{
    public enum StatusEnum
    {
        Draft = 0,
        Publish = 1,
        UnPublish = 2,
    }

    public enum AccessType
    {
        None = 0,
        Content = 1,
        Full = 2,
    }

    public enum ObjectType
    {
        User = 0,
        Role = 1,
        Group = 2,
    }
}
