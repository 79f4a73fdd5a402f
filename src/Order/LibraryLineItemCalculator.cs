/*
 * Enriches an order line item with catalogue details about the book it refers to. After the base
 * calculator has run, it looks the book up by code and, failing that, by primary key. When the
 * book is found, it copies the book's name, id, image, author, document type, collection,
 * publication details and physical description into the line item's metadata content list.
 * ListMetadataValueExtensions2 provides the case-insensitive field lookup used on the book's
 * metadata lists.
 */
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Framework.Entities.Metadata.Extensions;
using GALREVAN.FileManagementService.Business;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Entities.Interfaces;

namespace GALREVAN.SLibrary.Business.Order;

public class LibraryLineItemCalculator: DefaultLineItemCalculator, ILineItemCalculator
{
    private readonly INodeService _nodeService;
    public LibraryLineItemCalculator(INodeService nodeService)
    {
        _nodeService = nodeService;
    }
    /// <summary>
    /// The base recalculation runs first, so the values written below are applied on top of its
    /// result. When no book is found, the method returns early and the line item keeps only the
    /// base result.
    /// </summary>
    public override async Task RecalculateLineItem(ILineItem lineItem)
    {
        await base.RecalculateLineItem(lineItem);
        // The code lookup is tried first. A GUID-shaped ItemId is tried as a primary key only when
        // the code lookup returns null, so a code that happens to look like a GUID still resolves
        // by code.
        var bookItem = await _nodeService.FindByCodeAsync(lineItem.ApplicationId, lineItem.ItemId);
        if (bookItem == null && Guid.TryParse(lineItem.ItemId, out var itemPrimaryKey))
        {
            bookItem = await _nodeService.FindAsync(lineItem.ApplicationId, itemPrimaryKey);
        }

        if (bookItem == null)
        {
            return;
        }

        lineItem.ItemName = bookItem.Name;

        // Creating the list here lets every later SetMetadataValue and Add call work even when the
        // line item arrived with no metadata content.
        lineItem.MetadataContentObjs ??= new List<MetadataValue>();
        lineItem.MetadataContentObjs.SetMetadataValue("bookId", bookItem.Id.ToString());

        var imageUrl = bookItem.ImageUrl;
        if (!string.IsNullOrEmpty(imageUrl))
        {
            lineItem.MetadataContentObjs.SetMetadataValue("imageUrl", imageUrl);
        }

        var author100 = bookItem.MetadataContentObj.GetMetadataValueObj("100a")?.FieldValues; // Tac gia
        var author110 = bookItem.MetadataContentObj.GetMetadataValueObj("110a")?.FieldValues; // Co quan tac gia
        var author110b = bookItem.MetadataContentObj.GetMetadataValueObj("110b")?.FieldValues; // Danh hieu tac gia
        // The author parts are joined with "; " only when both the text so far and the next part
        // are non-blank. For example, 100a "A", an absent 110a and 110b "B" give "A; B". An absent
        // part appends nothing, because concatenating a null string adds no text.
        if (author100 == null) { author100 = ""; }
        string author = author100;
        if (!string.IsNullOrWhiteSpace(author) && !string.IsNullOrWhiteSpace(author110))
        {
            author += "; ";
        }
        author += author110;
        if (!string.IsNullOrWhiteSpace(author) && !string.IsNullOrWhiteSpace(author110b))
        {
            author += "; ";
        }
        author += author110b;
        lineItem.MetadataContentObjs.SetMetadataValue("tentacgia", author ?? "");

        var archiveTypeId = bookItem.MetadataObj.GetMetadataValueObj("ArchiveTypeId");
        if (archiveTypeId != null)
        {
            // Both the stored value and its display text are copied. This entry is added whenever
            // the field exists, even if its value is empty, whereas the collection entry below
            // also requires a non-empty value.
            lineItem.MetadataContentObjs.Add(new MetadataValue("loaitailieu", archiveTypeId.FieldValues)
            {
                FieldValueTexts = archiveTypeId.FieldValueTexts
            });
        }

        var recordCollectionId = bookItem.MetadataObj.GetMetadataValueObj("RecordCollectionId");
        if (recordCollectionId != null && !string.IsNullOrEmpty(recordCollectionId.FieldValues))
        {
            var lineItemRecordCollectionId = new MetadataValue("bosuutap", recordCollectionId.FieldValues)
            {
                FieldValueTexts = recordCollectionId.FieldValueTexts
            };
            // Only the first selection value of the collection field is kept. When the field has
            // no selections, FieldSelectionValues is left as it was on the new MetadataValue.
            var fieldValueObj = bookItem.MetadataObj.GetMetadataValueObj("RecordCollectionId")?.FieldSelectionValues.FirstOrDefault();
            if (fieldValueObj != null)
            {
                lineItemRecordCollectionId.FieldSelectionValues = new List<MetaKeyValue> { fieldValueObj };
            }

            lineItem.MetadataContentObjs.Add(lineItemRecordCollectionId);
        }

        // Thong tin xuat ban
        var thongtinxuatban = string.Empty;
        // The publication text is built from 260b, 260a and 260c in that order. The lead word is
        // capitalised when a part comes first and lower-case after "; ". For example, only 260a
        // "X" gives "Nơi xuất bản X", while 260b "Y" plus 260a "X" gives "Nhà xuất bản Y; nơi xuất
        // bản X".
        var volumeNumberYear = bookItem.MetadataContentObj.GetMetadataValueObj("260b");
        if (volumeNumberYear != null && !string.IsNullOrEmpty(volumeNumberYear.FieldValues))
        {
            thongtinxuatban += $"Nhà xuất bản " + volumeNumberYear.FieldValues;
        }

        var publicationPlace = bookItem.MetadataContentObj.GetMetadataValueObj("260a");
        if (publicationPlace != null && !string.IsNullOrEmpty(publicationPlace.FieldValues))
        {
            if (!string.IsNullOrEmpty(thongtinxuatban))
            {
                thongtinxuatban += $"; nơi";
            }
            else
            {
                thongtinxuatban += $"Nơi";
            }
            thongtinxuatban += $" xuất bản " + publicationPlace.FieldValues;
        }

        var volumeNumberDate = bookItem.MetadataContentObj.GetMetadataValueObj("260c");
        if (volumeNumberDate != null && !string.IsNullOrEmpty(volumeNumberDate.FieldValues))
        {
            if (!string.IsNullOrEmpty(thongtinxuatban))
            {
                thongtinxuatban += $"; năm";
            }
            else
            {
                thongtinxuatban += $"Năm";
            }
            thongtinxuatban += $" xuất bản " + volumeNumberDate.FieldValues;
        }

        // The publication entry is added even when the text is empty. Value and display text are
        // the same string.
        lineItem.MetadataContentObjs.Add(new MetadataValue("thongtinxuatban", thongtinxuatban)
        {
            FieldValueTexts = thongtinxuatban
        });

        // Tinhchatvatly
        var tinhchatvatly = string.Empty;
        // The parts are appended in the order 300a, 300c, 300b. The two later parts always carry a
        // leading "; ", whether or not earlier text exists. The resulting entry is added even when
        // it is empty.
        var numberOfPages = bookItem.MetadataContentObj.GetMetadataValueObj("300a");
        if (numberOfPages != null && !string.IsNullOrEmpty(numberOfPages.FieldValues))
        {
            tinhchatvatly += $"Số trang " + numberOfPages.FieldValues;
        }

        var content = bookItem.MetadataContentObj.GetMetadataValueObj("300c");
        if (content != null && !string.IsNullOrEmpty(content.FieldValues))
        {
            tinhchatvatly += $"; Kích thước " + content.FieldValues;
        }

        var physicalAttributes = bookItem.MetadataContentObj.GetMetadataValueObj("300b");
        if (physicalAttributes != null && !string.IsNullOrEmpty(physicalAttributes.FieldValues))
        {
            tinhchatvatly += $"; Các chi tiết vật lý khác " + physicalAttributes.FieldValues;
        }
        lineItem.MetadataContentObjs.Add(new MetadataValue("motavatly", tinhchatvatly)
        {
            FieldValueTexts = tinhchatvatly
        });
    }
}

public static class ListMetadataValueExtensions2
{
    /// <summary>
    /// Returns null for a null list. Otherwise it returns the first field whose name matches
    /// ignoring case, so later fields with the same name are never reached.
    /// </summary>
    public static MetaField? GetMetadataValueObj(this List<MetaField> metaFields, string fieldName)
    {
        if (metaFields == null)
        {
            return null;
        }

        return metaFields.FirstOrDefault(x => x.FieldName.Equals(fieldName, StringComparison.OrdinalIgnoreCase));
    }
}
