using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;
using GALREVAN.SLibrary.Entities.Model;

namespace GALREVAN.SLibrary.Entities;

/// <summary>
/// The library's figures for one month: loans, registrations, books due soon, and the counts by
/// reader group and by kind of material. The three count lists are stored as JSON.
/// </summary>
[Table("ETLLibraryStatisticc")]
public class ETLLibraryStatisticc
{
    public Guid Id { get; set; }
    public Guid ApplicationId { get; set; }
    public int Month { get; set; }
    public int Year { get; set; }
    public int BorrowedForDay { get; set; }
    public int RegisterIndividual { get; set; }
    public int RegisterPendingBorrow { get; set; }
    public int BooksDueWithin7Days { get; set; }

    public string? ReaderCountJson { get; set; }
    public string? BooksCountJson { get; set; }
    public string? BorrowedBooksCountJson { get; set; }

    /// <summary>
    /// New readers by reader group; kept in ReaderCountJson.
    /// </summary>
    [NotMapped]
    public List<LibraryCountModel> ReaderCountObjs
    {
        get => Read(ReaderCountJson);
        set => ReaderCountJson = Write(value);
    }

    /// <summary>
    /// Catalogue records by archive type; kept in BooksCountJson.
    /// </summary>
    [NotMapped]
    public List<LibraryCountModel> BooksCountObjs
    {
        get => Read(BooksCountJson);
        set => BooksCountJson = Write(value);
    }

    /// <summary>
    /// Borrowed items by archive type; kept in BorrowedBooksCountJson.
    /// </summary>
    [NotMapped]
    public List<LibraryCountModel> BorrowedBooksCountObjs
    {
        get => Read(BorrowedBooksCountJson);
        set => BorrowedBooksCountJson = Write(value);
    }

    private static List<LibraryCountModel> Read(string? json) =>
        string.IsNullOrWhiteSpace(json) ? new List<LibraryCountModel>() : JsonSerializer.Deserialize<List<LibraryCountModel>>(json) ?? new List<LibraryCountModel>();

    private static string? Write(List<LibraryCountModel>? values) =>
        values == null ? null : JsonSerializer.Serialize(values);
}
