/*
 * Fills in an order line item from a library node after the base recalculation. The node is found
 * from the line item's ItemId, first as a code and then as a Guid. If neither lookup finds one,
 * the method returns without changes. Otherwise it sets the item name and rebuilds the line item's
 * metadata list from the node's two metadata collections, joining several content fields into
 * combined display strings. Node lookups go through the injected INodeService, and field lookups
 * use the case-insensitive GetMetadataValueObj extension.
 */
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Entities.Interfaces;

namespace GALREVAN.SLibrary.Business;

public class LibraryLineItemCalculator : DefaultLineItemCalculator, ILineItemCalculator
{
    private readonly INodeService _nodeService;

    public LibraryLineItemCalculator(INodeService nodeService)
    {
        _nodeService = nodeService;
    }

    public override async Task RecalculateLineItem(ILineItem lineItem)
    {
        // The base recalculation runs first, so the name and metadata written below are set after
        // it.
        await base.RecalculateLineItem(lineItem);

        // The code lookup is tried first. The Guid lookup runs only when that returns null and
        // ItemId parses as a Guid; otherwise literature stays null.
        var literature = await _nodeService.FindByCodeAsync(lineItem.ApplicationId, lineItem.ItemId) ?? (Guid.TryParse(lineItem.ItemId, out var guid)
                ? await _nodeService.FindAsync(lineItem.ApplicationId, guid)
                : null);
        if (literature == null) return;

        lineItem.ItemName = literature.Name;
        // A new list is assigned, so only the entries added from here on remain, with bookId
        // first.
        lineItem.MetadataContentObjs = [new MetadataValue("bookId", literature.Id.ToString())];

        var imageUrl = literature.ImageUrl;
        if (!string.IsNullOrEmpty(imageUrl))
        {
            lineItem.MetadataContentObjs.Add(new MetadataValue("imageUrl", imageUrl));
        }

        var tentacgia1 = literature.MetadataContentObj.GetMetadataValueObj("100a");
        var tentacgia2 = literature.MetadataContentObj.GetMetadataValueObj("110a")?.FieldValues;
        var tentacgia3 = literature.MetadataContentObj.GetMetadataValueObj("110b")?.FieldValues;
        var tentacgia = tentacgia1?.FieldValues;
        // A separator is added only when both sides have non-whitespace text. For example, 100a
        // "A", missing 110a and 110b "C" give "A; C". If all three are missing, null plus null
        // concatenates to an empty string.
        if (!string.IsNullOrWhiteSpace(tentacgia) && !string.IsNullOrWhiteSpace(tentacgia2)) tentacgia += "; ";
        tentacgia += tentacgia2;
        if (!string.IsNullOrWhiteSpace(tentacgia) && !string.IsNullOrWhiteSpace(tentacgia3)) tentacgia += "; ";
        tentacgia += tentacgia3;
        lineItem.MetadataContentObjs.Add(new MetadataValue("tentacgia", tentacgia ?? ""));
        // This field and RecordCollectionId are read from MetadataObj, not MetadataContentObj. The
        // entry is added whenever the field exists, even if its FieldValues is empty.
        var loaitailieu = literature.MetadataObj.GetMetadataValueObj("ArchiveTypeId");
        if (loaitailieu != null)
        {
            lineItem.MetadataContentObjs.Add(new MetadataValue("loaitailieu", loaitailieu.FieldValues) { FieldValueTexts = loaitailieu.FieldValueTexts });
        }

        var bosuutap = literature.MetadataObj.GetMetadataValueObj("RecordCollectionId");
        if (bosuutap != null && !string.IsNullOrEmpty(bosuutap.FieldValues))
        {
            var bosuutapLi = new MetadataValue("bosuutap", bosuutap.FieldValues) { FieldValueTexts = bosuutap.FieldValueTexts };
            var idx =
                literature.MetadataObj.GetMetadataValueObj("RecordCollectionId")?.FieldSelectionValues
                    .FirstOrDefault();
            if (idx != null)
            {
                // Only the first selection value is copied; with none, bosuutapLi keeps its
                // default selection values.
                bosuutapLi.FieldSelectionValues = [idx];
            }
            lineItem.MetadataContentObjs.Add(bosuutapLi);
        }

        // The first part present starts with a capital letter and later parts follow "; " in
        // lowercase. For example, only 260a "X" and 260c "Y" give "Nơi xuất bản X; năm xuất bản
        // Y".
        var thongtinxuatban = string.Empty;
        var noiXuatBan = literature.MetadataContentObj.GetMetadataValueObj("260b");
        if (noiXuatBan != null && !string.IsNullOrEmpty(noiXuatBan.FieldValues))
        {
            thongtinxuatban += $"Nhà xuất bản {noiXuatBan.FieldValues}";
        }
        var muc260a = literature.MetadataContentObj.GetMetadataValueObj("260a");
        if (muc260a != null && !string.IsNullOrEmpty(muc260a.FieldValues))
        {
            if (!string.IsNullOrEmpty(thongtinxuatban))
            {
                thongtinxuatban += "; nơi";
            }
            else
            {
                thongtinxuatban += "Nơi";
            }

            thongtinxuatban += $" xuất bản {muc260a.FieldValues}";
        }
        var nam260C = literature.MetadataContentObj.GetMetadataValueObj("260c");
        if (nam260C != null && !string.IsNullOrEmpty(nam260C.FieldValues))
        {
            if (!string.IsNullOrEmpty(thongtinxuatban))
            {
                thongtinxuatban += "; năm";
            }
            else
            {
                thongtinxuatban += "Năm";
            }

            thongtinxuatban += $" xuất bản {nam260C.FieldValues}";
        }
        // This entry is added even when empty, with the same string as value and display text.
        lineItem.MetadataContentObjs.Add(new MetadataValue("thongtinxuatban", thongtinxuatban) { FieldValueTexts = thongtinxuatban });

        // Parts are appended in the order 300a, 300c, 300b. For example, 300a "120" and 300c "24
        // cm" give "Số trang 120; Kích thước 24 cm".
        var motavatly = string.Empty;
        var mota300A = literature.MetadataContentObj.GetMetadataValueObj("300a");
        if (mota300A != null && !string.IsNullOrEmpty(mota300A.FieldValues))
        {
            motavatly += $"Số trang {mota300A.FieldValues}";
        }
        var mota300C = literature.MetadataContentObj.GetMetadataValueObj("300c");
        if (mota300C != null && !string.IsNullOrEmpty(mota300C.FieldValues))
        {

            motavatly += $"; Kích thước {mota300C.FieldValues}";
        }
        
        var mota300B = literature.MetadataContentObj.GetMetadataValueObj("300b");
        if (mota300B != null && !string.IsNullOrEmpty(mota300B.FieldValues))
        {

            motavatly += $"; Các chi tiết vật lý khác {mota300B.FieldValues}";
        }
        // Like thongtinxuatban, this entry is added even when the string is empty.
        lineItem.MetadataContentObjs.Add(new MetadataValue("motavatly", motavatly) { FieldValueTexts = motavatly });
    }
}
