/*
 * Holds the fields of a user card request and mirrors many of them into MetadataContentObjs, a
 * list of MetaField name and value entries. CardStatus, Gender and Birthday read from that list
 * when their backing field is unset and write into it when assigned. CardCreateType, Nation and
 * NationId are write-only. NormalizeDetailMetadata is the bulk step. It copies the detail values
 * into the list, and for email, account user name, fee and fee status it also fills null
 * properties back from existing entries. It writes entries only for values that are set and
 * non-blank.
 */
using GALREVAN.Framework.Entities.Metadata;
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;
using System.Text.Json;

namespace GALREVAN.SLibrary.Business.ResPartner.UserCard.Models
{
    public class UserCardRequestModel
    {
        /// <summary>
        /// Backing fields for the metadata-backed properties: a set field wins over the stored
        /// entry of the same name, and _nation and _nationId are read only by
        /// NormalizeDetailMetadata.
        /// </summary>
        private ObjectT _nation;
        private Guid? _nationId;
        private DateTime? _birthday;
        private ObjectT _gender;
        private int? _cardStatus;

        public Guid? Id { get; set; }

        public string Code { get; set; }

        public string Name { get; set; }

        public Guid? UserId { get; set; }

        public DateTime? ExpiredDate { get; set; }

        public string? ImageUrl { get; set; }

        public string? Description { get; set; }

        public string? Street { get; set; }

        public string? Street2 { get; set; }

        public string? PhoneNumber { get; set; }

        public string? Email { get; set; }

        public DateTime? Date { get; set; }

        public DateTime? CreatedOnDate { get; set; }

        /// <summary>
        /// The getter uses the backing field first, else parses the CardStatus entry, so a missing
        /// or non-numeric entry such as "abc" gives null. The setter stores the value and writes
        /// its text, so 5 is written as "5".
        /// </summary>
        public int? CardStatus
        {
            get
            {
                if (_cardStatus.HasValue) return _cardStatus.Value;
                var value = MetadataContentObjs?.GetMetaFieldValue("CardStatus");
                return int.TryParse(value, out var status) ? status : null;
            }
            set
            {
                _cardStatus = value;
                MetadataContentObjs.SetMetaFieldValue("CardStatus", value?.ToString());
            }
        }

        public ObjectT DepartmentGroup { get; set; }

        [NotMapped]
        public ObjectT? Gender
        {
            get
            {
                // When no object was assigned, a fresh ObjectT is built that carries only the
                // stored name, so Id and Code are absent on that path.
                if (_gender != null) return _gender;
                var genderValue = MetadataContentObjs?.GetMetaFieldValue("Gender");
                if (string.IsNullOrWhiteSpace(genderValue)) return null;
                return new ObjectT()
                {
                    Name = MetadataContentObjs?.GetMetaFieldValue("Gender")
                };
            }
            set
            {
                // The object is always kept, but only a non-blank name reaches metadata; assigning
                // null leaves the old entry, and the getter then falls back to it.
                _gender = value;
                if (!string.IsNullOrWhiteSpace(value?.Name))
                    MetadataContentObjs.SetMetaFieldValue("Gender", value.Name);
            }
        }

        [NotMapped]
        public DateTime? Birthday
        {
            get
            {
                // The entry is parsed with DateTime.TryParse under the current culture, while the
                // setter writes the fixed yyyy-MM-dd form. As with Gender, assigning null leaves
                // the stored date for the getter to return.
                if (_birthday.HasValue) return _birthday;
                return DateTime.TryParse(MetadataContentObjs?.GetMetaFieldValue("Birthday"), out var value)
                    ? value
                    : null;
            }
            set
            {
                _birthday = value;
                if (value.HasValue)
                    MetadataContentObjs.SetMetaFieldValue("Birthday", value.Value.ToString("yyyy-MM-dd"));
            }
        }

        /// <summary>
        /// Write-only: the value is held until NormalizeDetailMetadata writes its name and id into
        /// metadata.
        /// </summary>
        [NotMapped]
        public ObjectT? Nation
        {
            set => _nation = value;
        }

        [NotMapped]
        public Guid? NationId
        {
            set => _nationId = value;
        }

        public string? Identification { get; set; }

        public DateTime? IdentifiDate { get; set; }

        public ObjectT? GroupType { get; set; }

        public string? EducationLevel { get; set; }

        public string? Job { get; set; }

        public ObjectT? ReaderCardType { get; set; }

        /// <summary>
        /// Write-only with no backing field: the name goes straight into the CardCreateType entry,
        /// and a null object passes a null name.
        /// </summary>
        public ObjectT? CardCreateType
        {
            set => MetadataContentObjs.SetMetaFieldValue("CardCreateType", value?.Name);
        }

        public DateTime? RenewalDate { get; set; }

        public bool? AllowAutoRenew { get; set; }

        public string? AccountUserName { get; set; }

        public decimal? AccountCreationFee { get; set; }

        public string? AccountCreationFeeStatus { get; set; }

        public bool? IsAccountCreationFeePaid { get; set; }

        public List<WarehousePermissionDetailModel>? WarehousePermissionDetails { get; set; }

        public List<HistoryLimitDetailModel>? HistoryLimitDetails { get; set; }

        /// <summary>
        /// Starts as an empty list; all the metadata-backed properties and NormalizeDetailMetadata
        /// read and write this one list.
        /// </summary>
        public List<MetaField> MetadataContentObjs { get; set; } = new();

        /// <summary>
        /// Runs its steps in a fixed order, and each step writes only when its value is set or
        /// non-blank. Where the method looks an entry up itself, it updates that entry in place
        /// instead of adding another, and it leaves unrelated entries untouched.
        /// </summary>
        public void NormalizeDetailMetadata()
        {
            // Object-valued fields go through SetMetadataObject; note that ReaderCardType is
            // stored under the key ReaderCardTypeId.
            SetMetadataObject("DepartmentGroup", DepartmentGroup);
            SetMetadataObject("GroupType", GroupType);
            SetMetadataObject("ReaderCardTypeId", ReaderCardType);

            if (_nation != null)
                MetadataContentObjs.SetMetaFieldValue("Nation", _nation.Name);
            // The assigned Nation object's Id wins; the NationId value is used when there is no
            // Nation object or its Id is null.
            var currentNationId = _nation?.Id ?? _nationId;
            if (currentNationId.HasValue)
                MetadataContentObjs.SetMetaFieldValue("NationId", currentNationId.Value.ToString());

            // Identification, IdentifiDate, EducationLevel and Job are written only when present,
            // so a blank value keeps any earlier entry as it was.
            if (!string.IsNullOrWhiteSpace(Identification))
                MetadataContentObjs.SetMetaFieldValue("Identification", Identification);

            if (IdentifiDate.HasValue)
                MetadataContentObjs.SetMetaFieldValue("IdentifiDate", IdentifiDate.Value.ToString("yyyy-MM-dd"));

            // Gender comes from the assigned object's name, else from the existing entry. The
            // lookup ignores case, and renaming the hit to Gender turns a key stored as gender
            // into this spelling.
            var currentGender = _gender?.Name ?? MetadataContentObjs.GetMetaFieldValue("Gender");
            if (!string.IsNullOrWhiteSpace(currentGender))
            {
                var genderField = MetadataContentObjs.FirstOrDefault(item => item.FieldName.Equals("Gender", StringComparison.OrdinalIgnoreCase));
                if (genderField == null)
                    MetadataContentObjs.Add(new MetaField("Gender", currentGender)
                    {
                        FieldValueTexts = currentGender
                    });
                else
                {
                    genderField.FieldName = "Gender";
                    genderField.FieldValues = currentGender;
                    genderField.FieldValueTexts = currentGender;
                }
            }

            // The Birthday getter already falls back to the parsed entry, so currentBirthday is
            // set whenever either source holds a readable date.
            var currentBirthday = _birthday ?? Birthday;
            if (!currentBirthday.HasValue && DateTime.TryParse(MetadataContentObjs.GetMetaFieldValue("Birthday"), out var currentBirthdayValue))
            {
                currentBirthday = currentBirthdayValue;
                _birthday = currentBirthdayValue;
            }

            if (currentBirthday.HasValue)
            {
                // The date is rewritten as yyyy-MM-dd, which drops any time part the parsed entry
                // carried. This lookup ignores case but keeps the existing key's spelling.
                var birthdayText = currentBirthday.Value.ToString("yyyy-MM-dd");
                var birthdayField = MetadataContentObjs.FirstOrDefault(item => item.FieldName.Equals("Birthday", StringComparison.OrdinalIgnoreCase));
                if (birthdayField == null)
                    MetadataContentObjs.Add(new MetaField("Birthday", birthdayText)
                    {
                        FieldValueTexts = birthdayText
                    });
                else
                {
                    birthdayField.FieldValues = birthdayText;
                    birthdayField.FieldValueTexts = birthdayText;
                }
            }

            if (!string.IsNullOrWhiteSpace(EducationLevel))
                MetadataContentObjs.SetMetaFieldValue("EducationLevel", EducationLevel);

            if (!string.IsNullOrWhiteSpace(Job))
                MetadataContentObjs.SetMetaFieldValue("Job", Job);

            // An empty but non-null Email stops the ?? fallback, so Email = "" writes nothing and
            // keeps any existing entry; a null Email is filled from the entry.
            var currentEmail = Email ?? MetadataContentObjs.GetMetaFieldValue("Email");
            if (!string.IsNullOrWhiteSpace(currentEmail))
            {
                Email = currentEmail;
                MetadataContentObjs.SetMetaFieldValue("Email", currentEmail);
            }

            // As with Email, a non-null property wins and a null one is filled from the entry. The
            // lookup below compares names exactly and is case-sensitive, unlike the Gender and
            // Birthday lookups.
            var currentAccountUserName = AccountUserName ?? MetadataContentObjs.GetMetaFieldValue("AccountUserName");
            if (!string.IsNullOrWhiteSpace(currentAccountUserName))
            {
                AccountUserName = currentAccountUserName;
                var accountUserNameField = MetadataContentObjs.FirstOrDefault(item => item.FieldName == "AccountUserName");
                if (accountUserNameField == null)
                    MetadataContentObjs.Add(new MetaField("AccountUserName", currentAccountUserName)
                    {
                        FieldValueTexts = currentAccountUserName
                    });
                else
                {
                    accountUserNameField.FieldValues = currentAccountUserName;
                    accountUserNameField.FieldValueTexts = currentAccountUserName;
                }
            }

            // The entry is parsed with NumberStyles.Any and the invariant culture, so "1,000"
            // reads as 1000. It is then written back with the 0.## format, giving "1000", while
            // 12.5 stays "12.5".
            var currentAccountFee = AccountCreationFee;
            if (!currentAccountFee.HasValue &&
                decimal.TryParse(
                    MetadataContentObjs.GetMetaFieldValue("AccountCreationFee"),
                    NumberStyles.Any,
                    CultureInfo.InvariantCulture,
                    out var accountFeeValue))
            {
                currentAccountFee = accountFeeValue;
            }

            if (currentAccountFee.HasValue)
            {
                AccountCreationFee = currentAccountFee;
                var accountFeeText = currentAccountFee.Value.ToString("0.##", CultureInfo.InvariantCulture);
                var accountFeeField = MetadataContentObjs.FirstOrDefault(item => item.FieldName == "AccountCreationFee");
                if (accountFeeField == null)
                    MetadataContentObjs.Add(new MetaField("AccountCreationFee", accountFeeText)
                    {
                        FieldValueTexts = accountFeeText
                    });
                else
                {
                    accountFeeField.FieldValues = accountFeeText;
                    accountFeeField.FieldValueTexts = accountFeeText;
                }
            }

            // The status is taken from the property first, then the entry, and last from the
            // IsAccountCreationFeePaid flag, mapped to paid or unpaid.
            var currentFeeStatus = AccountCreationFeeStatus ?? MetadataContentObjs.GetMetaFieldValue("AccountCreationFeeStatus");
            if (string.IsNullOrWhiteSpace(currentFeeStatus) && IsAccountCreationFeePaid.HasValue)
                currentFeeStatus = IsAccountCreationFeePaid.Value ? "paid" : "unpaid";

            if (!string.IsNullOrWhiteSpace(currentFeeStatus))
            {
                // Matching is exact and case-sensitive. paid, the paid display label and true
                // become paid; any other text, such as Paid or false, becomes unpaid. The stored
                // value is the code, the display text is the matching label, and both properties
                // are overwritten to agree with it.
                var normalizedFeeStatus = currentFeeStatus == "paid" || currentFeeStatus == "Đã thanh toán" || currentFeeStatus == "true" ? "paid" : "unpaid";
                var normalizedFeeStatusText = normalizedFeeStatus == "paid" ? "Đã thanh toán" : "Chưa thanh toán";
                AccountCreationFeeStatus = normalizedFeeStatus;
                IsAccountCreationFeePaid = normalizedFeeStatus == "paid";
                var feeStatusField = MetadataContentObjs.FirstOrDefault(item => item.FieldName == "AccountCreationFeeStatus");
                if (feeStatusField == null)
                    MetadataContentObjs.Add(new MetaField("AccountCreationFeeStatus", normalizedFeeStatus)
                    {
                        FieldValueTexts = normalizedFeeStatusText
                    });
                else
                {
                    feeStatusField.FieldValues = normalizedFeeStatus;
                    feeStatusField.FieldValueTexts = normalizedFeeStatusText;
                }
            }

            // RenewalDate keeps its time of day, unlike the date-only birthday and identification
            // date. AllowAutoRenew is written as lower-case true or false.
            if (RenewalDate.HasValue)
                MetadataContentObjs.SetMetaFieldValue("RenewalDate", RenewalDate.Value.ToString("yyyy-MM-dd HH:mm:ss"));

            if (AllowAutoRenew.HasValue)
                MetadataContentObjs.SetMetaFieldValue("AllowAutoRenew", AllowAutoRenew.Value ? "true" : "false");

            // Detail lists are stored as JSON with the default serializer options. An empty list
            // is written as [], while a null list leaves any entry alone.
            if (WarehousePermissionDetails != null)
                MetadataContentObjs.SetMetaFieldValue("WarehousePermissionDetails", JsonSerializer.Serialize(WarehousePermissionDetails));
            if (HistoryLimitDetails != null)
                MetadataContentObjs.SetMetaFieldValue("HistoryLimitDetails", JsonSerializer.Serialize(HistoryLimitDetails));

            // AccountUserName was already written above when non-blank; this writes it again.
            if (!string.IsNullOrWhiteSpace(AccountUserName))
            {
                MetadataContentObjs.SetMetaFieldValue("AccountUserName", AccountUserName);
            }

            // Uses the backing field directly, else parses the stored entry, which are the same
            // sources as the CardStatus getter.
            var currentCardStatus = _cardStatus ?? (int.TryParse(MetadataContentObjs.GetMetaFieldValue("CardStatus"), out var savedCardStatus)
                ? savedCardStatus
                : null);
            if (currentCardStatus.HasValue)
            {
                var statusText = currentCardStatus.Value.ToString();
                // 32, 27 and 23 each get their own display label, and any other number, including
                // 0, gets a fourth, default label. Only the text varies; the number is stored
                // unchanged.
                var statusName = currentCardStatus.Value == 32 ? "Kích hoạt"
                    : currentCardStatus.Value == 27 ? "Khóa"
                    : currentCardStatus.Value == 23 ? "Hết hạn"
                    : "Chưa kích hoạt";
                // Matches CardStatus or CrdStatus in any letter case and renames the hit to
                // CardStatus, so an entry under either key is updated instead of duplicated.
                var statusField = MetadataContentObjs.FirstOrDefault(item =>
                    item.FieldName.Equals("CardStatus", StringComparison.OrdinalIgnoreCase)
                    || item.FieldName.Equals("CrdStatus", StringComparison.OrdinalIgnoreCase));
                if (statusField == null)
                    MetadataContentObjs.Add(new MetaField("CardStatus", statusText)
                    {
                        FieldValueTexts = statusName
                    });
                else
                {
                    statusField.FieldName = "CardStatus";
                    statusField.FieldValues = statusText;
                    statusField.FieldValueTexts = statusName;
                }
            }
        }

        /// <summary>
        /// A null object is skipped. The value is the Id as text when present, else the Name, so an
        /// object with no Id and Name X stores X. In both branches the display text is the Name and
        /// the prefix is the Code, and the key match is exact.
        /// </summary>
        private void SetMetadataObject(string fieldName, ObjectT? value)
        {
            if (value == null) return;

            var metaField = MetadataContentObjs.FirstOrDefault(item => item.FieldName == fieldName);
            if (metaField == null)
            {
                metaField = new MetaField(fieldName, value.Id?.ToString() ?? value.Name);
                MetadataContentObjs.Add(metaField);
            }
            else
            {
                metaField.FieldValues = value.Id?.ToString() ?? value.Name;
            }

            metaField.FieldValueTexts = value.Name;
            metaField.PrefixValue = value.Code;
        }
    }
}
