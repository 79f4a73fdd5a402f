/*
 * Tests the card-template, circulation-policy, reader-group and acquisition-order services through
 * ReaderDesk, asserting on their JSON answers and on the messages of refused (400) calls. Many
 * request values carry leading or trailing spaces to prove that the services trim them before
 * storing or comparing. The validation tests finish with a List or GetById call to show that the
 * refused requests left nothing behind. Two helpers build acquisition payloads and create plain
 * reader cards, whose ids feed the group tests. Groups and policies rely on codes and type ids
 * that are unique to each test, because all tests share one fixture.
 */
using Newtonsoft.Json.Linq;

namespace GALREVAN.SLibrary.Business.Tests.Readers;

/// <summary>Card templates (RDR10), circulation policies (RDR11), reader groups (RDR12), book acquisition orders (RDR14).</summary>
public class ReaderRecordTests : IClassFixture<HostFixture>
{
    /// <summary>
    /// Service names passed to ReaderDesk for each record kind.
    /// </summary>
    private const string Templates = "ICardTemplateService", Policies = "ICirculationPolicyService", Groups = "IUserCardGroupService", Acquisitions = "IBookAcquisitionOrderService";

    private readonly HostFixture _host;
    public ReaderRecordTests(HostFixture host) => _host = host;

    [Fact]
    public async Task CardTemplateGoesFromDraftToPublishedAndBack_AndArchivedStaysArchived()
    {
        var desk = await ReaderDesk.OpenAsync(_host);
        // Name " Student card " is stored trimmed. A new template starts at status 0 and version
        // 0. With no size given, the width defaults to 85.6 mm.
        var draft = await desk.OkAsync(Templates, "Save", new { applicationId = desk.App, model = new { name = " Student card ", designJson = "{\"front\":[]}" } });
        var id = draft["TemplateId"]!.ToString();
        Assert.Equal(("Student card", 0, 0), (Name: (string)draft["Name"]!, Status: (int)draft["Status"]!, Version: (int)draft["Version"]!));
        Assert.Equal(85.6m, (decimal)draft["WidthMm"]!);

        // Saving with a templateId edits that template in place, replacing its size and adding a
        // back design.
        var edited = await desk.OkAsync(Templates, "Save", new { applicationId = desk.App, templateId = id, model = new { name = "Student card v2", widthMm = 90, heightMm = 60, designJson = "{}", backDesignJson = "{\"back\":1}" } });
        Assert.Equal((90m, "{\"back\":1}"), ((decimal)edited["WidthMm"]!, (string?)edited["BackDesignJson"]));

        // Publishing sets status 1, raises the version to 1 and stamps the publish date.
        var published = await desk.OkAsync(Templates, "Publish", new { applicationId = desk.App, templateId = id });
        Assert.Equal((1, 1), ((int)published["Status"]!, (int)published["Version"]!));
        Assert.NotNull((DateTime?)published["PublishedOnDate"]);
        // Publishing an already published template keeps the version at 1, so only a move from
        // draft to published counts.
        Assert.Equal(1, (int)(await desk.OkAsync(Templates, "Publish", new { applicationId = desk.App, templateId = id }))["Version"]!);
        Assert.Equal(0, (int)(await desk.OkAsync(Templates, "Unpublish", new { applicationId = desk.App, templateId = id }))["Status"]!);
        // After unpublishing to status 0, publishing again raises the version to 2.
        Assert.Equal(2, (int)(await desk.OkAsync(Templates, "Publish", new { applicationId = desk.App, templateId = id }))["Version"]!);

        // Archiving sets status 2, which Publish then refuses. Unpublish does not fail on it but
        // leaves the status at 2.
        Assert.Equal(2, (int)(await desk.OkAsync(Templates, "Archive", new { applicationId = desk.App, templateId = id }))["Status"]!);
        Assert.Equal("An archived card template cannot be published.", await desk.FailAsync(Templates, "Publish", new { applicationId = desk.App, templateId = id }));
        Assert.Equal(2, (int)(await desk.OkAsync(Templates, "Unpublish", new { applicationId = desk.App, templateId = id }))["Status"]!);
        // The name from the last edit survives all the status changes.
        Assert.Equal("Student card v2", (string?)(await desk.OkAsync(Templates, "GetById", new { applicationId = desk.App, templateId = id }))["Name"]);
        Assert.Contains(await desk.OkAsync(Templates, "List", new { applicationId = desk.App }), x => (string?)x["TemplateId"] == id);
    }

    [Fact]
    public async Task TemplateNeedsANameASizeAndAJsonObjectDesign()
    {
        var desk = await ReaderDesk.OpenAsync(_host);
        // Every case below is a create, because no templateId is sent.
        Task<string> Refused(object model) => desk.FailAsync(Templates, "Save", new { applicationId = desk.App, model });

        Assert.Equal("Card template name is required.", await Refused(new { name = " ", designJson = "{}" }));
        // Only the height is zero and the width is left to its default, which still fails the size
        // rule.
        Assert.Equal("Card template dimensions must be greater than zero.", await Refused(new { name = "T", heightMm = 0, designJson = "{}" }));
        Assert.Equal("Card template design is required.", await Refused(new { name = "T" }));
        // A JSON array is valid JSON but is refused, because the front design must be an object.
        Assert.Equal("Card template design must be a JSON object.", await Refused(new { name = "T", designJson = "[1]" }));
        // The back design only has to be valid JSON; a cut-off object fails.
        Assert.Equal("BackDesignJson must be valid JSON.", await Refused(new { name = "T", designJson = "{}", backDesignJson = "{" }));
        // A templateId that matches no template is refused, not treated as a new template.
        Assert.Equal("Card template was not found.", await desk.FailAsync(Templates, "Save", new { applicationId = desk.App, templateId = Guid.NewGuid(), model = new { name = "T", designJson = "{}" } }));
    }

    [Fact]
    public async Task ActiveTemplateIsFoundByIdOrName_ElseTheNewestPublished()
    {
        var desk = await ReaderDesk.OpenAsync(_host);
        // The first two templates are published in the order saved, so "newer" is later both by
        // creation and by publish.
        var older = (await desk.OkAsync(Templates, "Save", new { applicationId = desk.App, model = new { name = "Active older", designJson = "{}" } }))["TemplateId"]!.ToString();
        var newer = (await desk.OkAsync(Templates, "Save", new { applicationId = desk.App, model = new { name = "Active newer", designJson = "{}" } }))["TemplateId"]!.ToString();
        var draft = (await desk.OkAsync(Templates, "Save", new { applicationId = desk.App, model = new { name = "Active draft", designJson = "{}" } }))["TemplateId"]!.ToString();
        await desk.OkAsync(Templates, "Publish", new { applicationId = desk.App, templateId = older });
        await desk.OkAsync(Templates, "Publish", new { applicationId = desk.App, templateId = newer });

        async Task<string?> Active(string? templateIdOrName) =>
            (string?)(await desk.OkAsync(Templates, "GetActiveTemplate", new { applicationId = desk.App, templateIdOrName }))["TemplateId"];

        // A lookup by id returns the template even while it is still a draft.
        Assert.Equal(draft, await Active(draft));
        Assert.Equal(older, await Active("Active older"));
        // With no id or name, the lookup falls back to the latest published template, which skips
        // the draft saved after it.
        Assert.Equal(newer, await Active(null));
        // An unknown name is not an error; it takes the same fallback as null.
        Assert.Equal(newer, await Active("No such template"));
    }

    [Fact]
    public async Task CirculationPolicyIsCreatedListedUpdatedAndDeleted()
    {
        var desk = await ReaderDesk.OpenAsync(_host);
        // Code, name and group type are stored trimmed, and the fractional fine 2000.5 is kept
        // exactly.
        var created = await desk.OkAsync(Policies, "Create", new { applicationId = desk.App, model = new { code = " CP-1 ", name = " Students, books ", groupTypeId = " grp-student ", archiveTypeId = "arc-book", maxBorrowDocument = 5, maxLoanTerm = 14, fine = 2000.5m, discountRecord = 10m, isActive = true } });
        var id = created["Id"]!.ToString();
        Assert.Equal(("CP-1", "Students, books", "grp-student"), ((string)created["Code"]!, (string)created["Name"]!, (string)created["GroupTypeId"]!));

        var listed = await desk.OkAsync(Policies, "List", new { applicationId = desk.App, query = new { groupTypeId = "grp-student" } });
        // The count of 1 relies on "grp-student" being used by no other test.
        Assert.Equal(1, (int)listed["TotalRecords"]!);
        Assert.Equal(2000.5m, (decimal)listed["Data"]![0]!["Fine"]!);

        // The update switches the policy off, so the isActive=true listing after it finds nothing
        // for this group.
        var updated = await desk.OkAsync(Policies, "Update", new { applicationId = desk.App, id, model = new { code = "CP-1", name = "Students", groupTypeId = "grp-student", archiveTypeId = "arc-book", maxLoanTerm = 21, isActive = false } });
        Assert.Equal((21, false), ((int)updated["MaxLoanTerm"]!, (bool)updated["IsActive"]!));
        Assert.NotNull((DateTime?)updated["UpdatedOnDate"]);
        Assert.Equal(0, (int)(await desk.OkAsync(Policies, "List", new { applicationId = desk.App, query = new { groupTypeId = "grp-student", isActive = true } }))["TotalRecords"]!);

        await desk.OkAsync(Policies, "Delete", new { applicationId = desk.App, id });
        // After the delete, GetById is refused with the not-found message.
        Assert.Equal("Circulation policy was not found.", await desk.FailAsync(Policies, "GetById", new { applicationId = desk.App, id }));
    }

    [Fact]
    public async Task PolicyIsUniquePerReaderAndArchiveType_AndItsLimitsAreChecked()
    {
        var desk = await ReaderDesk.OpenAsync(_host);
        var id = (await desk.OkAsync(Policies, "Create", new { applicationId = desk.App, model = new { code = "CP-U1", name = "Unique", groupTypeId = "grp-u", archiveTypeId = "arc-u" } }))["Id"]!.ToString();
        Task<string> Refused(object model) => desk.FailAsync(Policies, "Create", new { applicationId = desk.App, model });

        // The group and archive type ids are padded differently from the stored policy and still
        // collide, so they are trimmed before the pair is compared.
        Assert.Equal("A circulation policy already exists for this reader type and archive type.", await Refused(new { code = "CP-U2", name = "Same pair", groupTypeId = " grp-u", archiveTypeId = "arc-u " }));
        // Updating the existing policy with its own pair is allowed, so the uniqueness check
        // leaves out the record being updated.
        await desk.OkAsync(Policies, "Update", new { applicationId = desk.App, id, model = new { code = "CP-U1", name = "Unique, renamed", groupTypeId = "grp-u", archiveTypeId = "arc-u" } });
        Assert.Equal("Circulation policy code is required.", await Refused(new { name = "No code", groupTypeId = "grp-v", archiveTypeId = "arc-v" }));
        Assert.Equal("Archive type is required.", await Refused(new { code = "CP-V", name = "No archive", groupTypeId = "grp-v" }));
        Assert.Equal("MaxLoanTerm must be greater than or equal to zero.", await Refused(new { code = "CP-V", name = "Negative", groupTypeId = "grp-v", archiveTypeId = "arc-v", maxLoanTerm = -1 }));
        // 100.5 is just over the 0–100 range allowed for the discount.
        Assert.Equal("DiscountRecord must be between 0 and 100.", await Refused(new { code = "CP-V", name = "Discount", groupTypeId = "grp-v", archiveTypeId = "arc-v", discountRecord = 100.5m }));
        // None of the refused grp-v creates was stored.
        Assert.Equal(0, (int)(await desk.OkAsync(Policies, "List", new { applicationId = desk.App, query = new { groupTypeId = "grp-v" } }))["TotalRecords"]!);
    }

    [Fact]
    public async Task ReaderGroupIsCreatedWithMembersChangedAndDeleted()
    {
        var desk = await ReaderDesk.OpenAsync(_host);
        var a = await CardAsync(desk, "GRP-A");
        var b = await CardAsync(desk, "GRP-B");
        var c = await CardAsync(desk, "GRP-C");

        // Card a is listed twice but counted once, giving 2 readers.
        var group = await desk.OkAsync(Groups, "Create", new { applicationId = desk.App, model = new { code = " GRP-1 ", name = "Evening readers", userCardIds = new[] { a, b, a } } });
        var id = group["Id"]!.ToString();
        Assert.Equal(("GRP-1", 2), ((string)group["Code"]!, (int)group["ReaderCount"]!));

        // b is already a member, so adding c and b raises the count only to 3.
        Assert.Equal(3, (int)(await desk.OkAsync(Groups, "AddMembers", new { applicationId = desk.App, id, model = new { userCardIds = new[] { c, b } } }))["ReaderCount"]!);
        var removed = await desk.OkAsync(Groups, "RemoveMembers", new { applicationId = desk.App, id, model = new { userCardIds = new[] { a } } });
        // The remaining member ids come back sorted by Guid order, which is why the expected list
        // is ordered the same way.
        Assert.Equal(new[] { b, c }.OrderBy(x => Guid.Parse(x)), removed["UserCardIds"]!.Select(x => x.ToString()));

        // An update without userCardIds keeps the members (count stays 2), while the next one with
        // an empty array removes them all.
        var renamed = await desk.OkAsync(Groups, "Update", new { applicationId = desk.App, id, model = new { code = "GRP-1", name = "Late readers" } });
        Assert.Equal(("Late readers", 2), ((string)renamed["Name"]!, (int)renamed["ReaderCount"]!));
        Assert.Equal(0, (int)(await desk.OkAsync(Groups, "Update", new { applicationId = desk.App, id, model = new { code = "GRP-1", name = "Late readers", userCardIds = Array.Empty<Guid>() } }))["ReaderCount"]!);

        // The keyword matches part of the group name.
        var listed = await desk.OkAsync(Groups, "List", new { applicationId = desk.App, query = new { searchKeyword = "Late" } });
        Assert.Equal(id, (string?)Assert.Single(listed["Data"]!)["Id"]);
        await desk.OkAsync(Groups, "Delete", new { applicationId = desk.App, ids = new[] { id } });
        Assert.Equal("Reader group was not found.", await desk.FailAsync(Groups, "GetById", new { applicationId = desk.App, id }));
    }

    [Fact]
    public async Task GroupCodesAreUnique_MembersAreLiveCards_AndDeleteIsAllOrNothing()
    {
        var desk = await ReaderDesk.OpenAsync(_host);
        var card = await CardAsync(desk, "GRP-LIVE");
        var gone = await CardAsync(desk, "GRP-GONE");
        // This card is deleted so that it counts as a gone card for the membership checks.
        await desk.OkAsync("IUserCardServices", "Delete", new { appId = desk.App, ids = new[] { gone } });
        var supplier = (await desk.OkAsync("IResPartnerService", "Save", new { applicationId = desk.App, resPartner = new { type = "supplier", code = "GRP-SUP", name = "Supplier" } }))["Id"]!.ToString();
        var id = (await desk.OkAsync(Groups, "Create", new { applicationId = desk.App, model = new { code = "GRP-U", name = "Unique", userCardIds = new[] { card } } }))["Id"]!.ToString();

        // "grp-u " differs from "GRP-U" only in case and a trailing space, so codes are trimmed
        // and compared case-insensitively.
        Assert.Equal("Reader group code already exists in this application.", await desk.FailAsync(Groups, "Create", new { applicationId = desk.App, model = new { code = "grp-u ", name = "Twin" } }));
        const string notCards = "One or more reader cards do not exist in this application or have been deleted.";
        Assert.Equal(notCards, await desk.FailAsync(Groups, "AddMembers", new { applicationId = desk.App, id, model = new { userCardIds = new[] { gone } } }));
        // A supplier partner is not a reader card and fails the same membership check as a deleted
        // card.
        Assert.Equal(notCards, await desk.FailAsync(Groups, "Create", new { applicationId = desk.App, model = new { code = "GRP-V", name = "Suppliers", userCardIds = new[] { supplier } } }));
        // An empty id list is refused with the message that also sets a limit of 1000 ids per
        // request.
        Assert.Equal("Supply valid IDs, with at most 1000 IDs per request.", await desk.FailAsync(Groups, "AddMembers", new { applicationId = desk.App, id, model = new { userCardIds = Array.Empty<Guid>() } }));

        // One unknown id fails the whole delete, and the next line shows the existing group still
        // has its 1 member.
        Assert.Equal("One or more reader groups were not found.", await desk.FailAsync(Groups, "Delete", new { applicationId = desk.App, ids = new[] { Guid.Parse(id), Guid.NewGuid() } }));
        Assert.Equal(1, (int)(await desk.OkAsync(Groups, "GetById", new { applicationId = desk.App, id }))["ReaderCount"]!);
    }

    [Fact]
    public async Task AcquisitionOrderIsCreatedListedByDateUpdatedAndDeleted()
    {
        var desk = await ReaderDesk.OpenAsync(_host);
        var library = Guid.NewGuid();
        // The code is stored trimmed, and the time of day is dropped from the entry date.
        var march = await desk.OkAsync(Acquisitions, "Create", new { applicationId = desk.App, model = Order(" BA-MAR ", new DateTime(2025, 3, 10, 15, 30, 0), library, titles: 3, copies: 9, amount: 1250000.75m) });
        var may = await desk.OkAsync(Acquisitions, "Create", new { applicationId = desk.App, model = Order("BA-MAY", new DateTime(2025, 5, 2), library, titles: 1, copies: 1, amount: 0m) });
        Assert.Equal(("BA-MAR", new DateTime(2025, 3, 10)), ((string)march["Code"]!, (DateTime)march["EntryDate"]!));

        // fromDate is 23:00 on the March order's entry day, yet the order is listed, so the range
        // is compared by whole days. The May order falls after toDate.
        var spring = await desk.OkAsync(Acquisitions, "List", new { applicationId = desk.App, query = new { libraryId = library, fromDate = new DateTime(2025, 3, 10, 23, 0, 0), toDate = new DateTime(2025, 4, 30) } });
        Assert.Equal("BA-MAR", (string?)Assert.Single(spring["Data"]!)["Code"]);
        Assert.Equal(2, (int)(await desk.OkAsync(Acquisitions, "List", new { applicationId = desk.App, query = new { libraryId = library } }))["TotalRecords"]!);

        var supplier = Guid.NewGuid();
        // The supplier name is stored trimmed, and the supplierId filter below then finds only
        // this order.
        var updated = await desk.OkAsync(Acquisitions, "Update", new { applicationId = desk.App, id = march["Id"], model = new { code = "BA-MAR", name = "March order", entryDate = new DateTime(2025, 3, 11), libraryId = library, libraryName = "Central", supplierId = supplier, supplierName = " Fahasa ", titleCount = 3, copyCount = 10, totalAmount = 1300000m } });
        Assert.Equal(("Fahasa", 10), ((string)updated["SupplierName"]!, (int)updated["CopyCount"]!));
        Assert.Equal("BA-MAR", (string?)Assert.Single((await desk.OkAsync(Acquisitions, "List", new { applicationId = desk.App, query = new { supplierId = supplier } }))["Data"]!)["Code"]);

        // Delete takes a single id here and an ids list below.
        await desk.OkAsync(Acquisitions, "Delete", new { applicationId = desk.App, id = may["Id"] });
        // Unlike group delete, an unknown id in the list does not stop the known order from being
        // deleted.
        await desk.OkAsync(Acquisitions, "Delete", new { applicationId = desk.App, ids = new[] { march["Id"], Guid.NewGuid() } });
        Assert.Equal(0, (int)(await desk.OkAsync(Acquisitions, "List", new { applicationId = desk.App, query = new { libraryId = library } }))["TotalRecords"]!);
        // Get on a deleted order is refused with the service's not-found message.
        Assert.Equal("Không tìm thấy đơn sách.", await desk.FailAsync(Acquisitions, "Get", new { applicationId = desk.App, id = may["Id"] }));
    }

    [Fact]
    public async Task AcquisitionOrderCodesAreUnique_AndItsCountsAmountSupplierAndDatesAreChecked()
    {
        var desk = await ReaderDesk.OpenAsync(_host);
        var library = Guid.NewGuid();
        await desk.OkAsync(Acquisitions, "Create", new { applicationId = desk.App, model = Order("BA-DUP", DateTime.Today, library, 1, 1, 1m) });
        Task<string> Refused(object model) => desk.FailAsync(Acquisitions, "Create", new { applicationId = desk.App, model });

        // The padded code still clashes with BA-DUP, so codes are trimmed before the uniqueness
        // check.
        Assert.Equal("Số đơn đã tồn tại.", await Refused(Order(" BA-DUP ", DateTime.Today, library, 1, 1, 1m)));
        // 2 copies for 3 titles is refused, because copies may not be fewer than titles.
        Assert.Equal("Số bản sách phải lớn hơn hoặc bằng số đầu sách.", await Refused(Order("BA-R1", DateTime.Today, library, 3, 2, 1m)));
        // 10.005 has three decimal places, one more than allowed.
        Assert.Equal("Tổng tiền phải lớn hơn hoặc bằng 0 và có tối đa 2 chữ số thập phân.", await Refused(Order("BA-R2", DateTime.Today, library, 1, 1, 10.005m)));
        Assert.Equal("Số đầu sách không được để trống.", await Refused(new { code = "BA-R3", name = "No counts", entryDate = DateTime.Today, libraryId = library, libraryName = "Central", copyCount = 1, totalAmount = 1m }));
        // A supplierId sent without a supplier name is refused.
        Assert.Equal("Nhà cung cấp không hợp lệ.", await Refused(new { code = "BA-R4", name = "Nameless supplier", entryDate = DateTime.Today, libraryId = library, libraryName = "Central", supplierId = Guid.NewGuid(), titleCount = 1, copyCount = 1, totalAmount = 1m }));
        // The date-order rule is checked on List as well, where fromDate after toDate is refused.
        Assert.Equal("Ngày bắt đầu phải nhỏ hơn hoặc bằng ngày kết thúc.", await desk.FailAsync(Acquisitions, "List", new { applicationId = desk.App, query = new { fromDate = DateTime.Today, toDate = DateTime.Today.AddDays(-1) } }));
        // Only the first BA-DUP order exists for this library; no refused create was saved.
        Assert.Equal(1, (int)(await desk.OkAsync(Acquisitions, "List", new { applicationId = desk.App, query = new { libraryId = library } }))["TotalRecords"]!);
    }

    /// <summary>
    /// Builds an acquisition payload. The name uses the trimmed code, so a padded code still gets a
    /// plain name.
    /// </summary>
    private static object Order(string code, DateTime entryDate, Guid library, int titles, int copies, decimal amount) =>
        new { code, name = "Order " + code.Trim(), entryDate, libraryId = library, libraryName = "Central", titleCount = titles, copyCount = copies, totalAmount = amount };

    /// <summary>
    /// Saves a minimal reader card with the given code and returns its id for use as a group
    /// member.
    /// </summary>
    private static async Task<string> CardAsync(ReaderDesk desk, string code) =>
        (await desk.SaveCardAsync(new { code, name = "Reader " + code }))["Id"]!.ToString();
}
