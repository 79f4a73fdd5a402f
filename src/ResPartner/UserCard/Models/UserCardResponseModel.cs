/*
 * A response shape for a user card in which most fields beyond the basic columns are computed from
 * the MetadataContentObjs list on every read. Scalar properties parse the metadata text into Guid,
 * DateTime, int, bool or decimal with TryParse and yield null when parsing fails. The JSON-valued
 * fields are deserialized into typed list models. Birthday and AccountUserName can be set directly
 * and fall back to metadata while unset. MetadataContentObjs itself is excluded from
 * System.Text.Json output, so serialized data exposes the metadata only through the computed
 * properties.
 */
using GALREVAN.Framework.Entities.Metadata;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GALREVAN.SLibrary.Business.ResPartner.UserCard.Models
{
    public class UserCardResponseModel
    {
        public Guid? Id { get; set; }
        public string? Code { get; set; }
        public string? Name { get; set; }
        public Guid? UserId { get; set; }
        public string? ImageUrl { get; set; }
        public string? Description { get; set; }
        public string? Street { get; set; }
        public string? Street2 { get; set; }
        public string? PhoneNumber { get; set; }
        public string? Email { get; set; }
        public DateTime? Date { get; set; }
        public DateTime? CreatedOnDate { get; set; }
        /// <summary>
        /// A missing or non-numeric value gives null; for example, "23" gives 23.
        /// </summary>
        public int? CardStatus => int.TryParse(MetadataContentObjs.GetMetaFieldValue("CardStatus"), out var value) ? value : null;
        /// <summary>
        /// Always returns an ObjectT with only Id filled, and Id is null when the text is not a
        /// Guid.
        /// </summary>
        public ObjectT DepartmentGroup => new ObjectT { Id = Guid.TryParse(MetadataContentObjs.GetMetaFieldValue("DepartmentGroup"), out var value) ? value : null };
        public ObjectT Gender => new ObjectT { Name = MetadataContentObjs.GetMetaFieldValue("Gender") };
        private DateTime? _birthday;
        public DateTime? Birthday
        {
            get
            {
                // A set value wins over metadata, and setting null brings back the metadata
                // fallback.
                if (_birthday != null) return _birthday;
                return DateTime.TryParse(MetadataContentObjs?.GetMetaFieldValue("Birthday"), out var value) ? value : null;
            }
            set { _birthday = value; }
        }
        /// <summary>
        /// Id and Name come from two separate metadata fields, NationId and Nation.
        /// </summary>
        public ObjectT Nation => new ObjectT
        {
            Id = Guid.TryParse(MetadataContentObjs.GetMetaFieldValue("NationId"), out var nationId)
                    ? nationId : null,
            Name = MetadataContentObjs.GetMetaFieldValue("Nation")
        };
        public string? Identification => MetadataContentObjs.GetMetaFieldValue("Identification");
        public DateTime? IdentifiDate => DateTime.TryParse(MetadataContentObjs.GetMetaFieldValue("IdentifiDate"), out var value) ? value : null;
        /// <summary>
        /// Both parts come from the single GroupType field: Id from its value and Name from its
        /// display text.
        /// </summary>
        public ObjectT GroupType => new ObjectT
        {
            Id = Guid.TryParse(MetadataContentObjs.GetMetaFieldValue("GroupType"), out var nationId)
                        ? nationId : null,
            Name = MetadataContentObjs.GetMetaFieldValueTexts("GroupType")
        };
        public string? EducationLevel => MetadataContentObjs.GetMetaFieldValue("EducationLevel");
        public string? Job => MetadataContentObjs.GetMetaFieldValue("Job");
        /// <summary>
        /// Unlike the other ObjectT properties, this one returns null when ReaderCardTypeId is
        /// blank. A non-Guid value still produces an object, with a null Id, and Code is the
        /// PrefixValue of the first matching MetaField.
        /// </summary>
        public ObjectT? ReaderCardType
        {
            get
            {
                var readerCardTypeId = MetadataContentObjs.GetMetaFieldValue("ReaderCardTypeId");
                if (string.IsNullOrWhiteSpace(readerCardTypeId))
                {
                    return null;
                }

                return new ObjectT
                {
                    Id = Guid.TryParse(readerCardTypeId, out var id) ? id : null,
                    Name = MetadataContentObjs.GetMetaFieldValueTexts("ReaderCardTypeId"),
                    Code = MetadataContentObjs.FirstOrDefault(m => m.FieldName == "ReaderCardTypeId")?.PrefixValue
                };
            }
        }
        /// <summary>
        /// Name holds the raw CardCreateType value, and Content holds its display text.
        /// </summary>
        public ObjectT CardCreateType => new ObjectT { Name = MetadataContentObjs.GetMetaFieldValue("CardCreateType"), Content = MetadataContentObjs.GetMetaFieldValueTexts("CardCreateType") };
        public DateTime? RenewalDate => DateTime.TryParse(MetadataContentObjs.GetMetaFieldValue("RenewalDate"), out var value) ? value : null;
        /// <summary>
        /// Gives null rather than false when the value is missing or unparseable.
        /// </summary>
        public bool? AllowAutoRenew => bool.TryParse(MetadataContentObjs.GetMetaFieldValue("AllowAutoRenew"), out var value) ? value : null;
        private string? _accountUserName;
        public string? AccountUserName
        {
            get
            {
                // An explicitly set non-null value wins, and metadata is read only while the field
                // is unset.
                return _accountUserName ?? MetadataContentObjs?.GetMetaFieldValue("AccountUserName");
            }
            set
            {
                _accountUserName = value;
            }
        }

        /// <summary>
        /// Object of User
        /// </summary>
        public ObjectT? User { get; set; }

        // Account Creation Fee (Isolated via Metadata)
        public decimal? AccountCreationFee => decimal.TryParse(MetadataContentObjs.GetMetaFieldValue("AccountCreationFee"), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : null;
        public string? AccountCreationFeeStatus => MetadataContentObjs.GetMetaFieldValue("AccountCreationFeeStatus");
        public bool? IsAccountCreationFeePaid
        {
            get
            {
                // With a blank status, payment is inferred from the fee: a fee of 0 gives true, 50
                // gives false, and no fee gives null. Otherwise only the exact strings "paid", "Đã
                // thanh toán" or "true" count as paid, so "Paid" gives false.
                var status = MetadataContentObjs.GetMetaFieldValue("AccountCreationFeeStatus");
                if (string.IsNullOrWhiteSpace(status))
                {
                    return AccountCreationFee.HasValue ? AccountCreationFee.Value == 0 : null;
                }

                return status == "paid" || status == "Đã thanh toán" || status == "true";
            }
        }

        public List<WarehousePermissionDetailModel> WarehousePermissionDetails =>
            GetMetadataList<WarehousePermissionDetailModel>("WarehousePermissionDetails");

        public List<HistoryLimitDetailModel> HistoryLimitDetails =>
            GetMetadataList<HistoryLimitDetailModel>("HistoryLimitDetails");

        /// <summary>
        /// Missing or blank metadata gives an empty list. JSON property names are matched
        /// case-insensitively, and malformed JSON or a literal null also gives an empty list, so
        /// the result is never null.
        /// </summary>
        private List<T> GetMetadataList<T>(string fieldName)
        {
            var rawValue = MetadataContentObjs?.GetMetaFieldValue(fieldName);
            if (string.IsNullOrWhiteSpace(rawValue))
            {
                return new List<T>();
            }

            try
            {
                return JsonSerializer.Deserialize<List<T>>(rawValue, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                }) ?? new List<T>();
            }
            catch (JsonException)
            {
                return new List<T>();
            }
        }

        /// <summary>
        /// Hidden from JSON output; it still defaults to an empty list, so reads work before any
        /// metadata is assigned.
        /// </summary>
        [JsonIgnore]
        public List<MetaField> MetadataContentObjs
        {
            get;
            set;
        } = new List<MetaField>();
    }

    /// <summary>
    /// A shared holder whose filled fields depend on the property that builds it.
    /// </summary>
    public class ObjectT
    {
        public Guid? Id { get; set; }
        public string? Name { get; set; }
        public string? Code { get; set; }
        public string? Content { get; set; }
    }

    /// <summary>
    /// The element shape parsed from the WarehousePermissionDetails JSON metadata.
    /// </summary>
    public class WarehousePermissionDetailModel
    {
        public Guid? Warehouse { get; set; }
        public string? WarehouseCode { get; set; }
        public string? WarehouseName { get; set; }
        public string? Comment { get; set; }
    }

    /// <summary>
    /// The element shape parsed from the HistoryLimitDetails JSON metadata.
    /// </summary>
    public class HistoryLimitDetailModel
    {
        public int? LimitNum { get; set; }
        public DateTime? ExpiredDate { get; set; }
        public DateTime? LimitDate { get; set; }
        public string? Description { get; set; }
        public DateTime? RenewalDate { get; set; }
    }
}
