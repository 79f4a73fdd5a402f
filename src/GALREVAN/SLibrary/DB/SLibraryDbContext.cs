/*
 * Gives EF Core one typed entry point per library table: cards, circulation, collections, serial
 * numbering, statistics, password security and reader finance. The options come from the caller.
 * Each set is read through Set<T>(), so table and column names come from the attributes on the
 * entity classes.
 */
using Microsoft.EntityFrameworkCore;
using GALREVAN.SLibrary.Entities;
using GALREVAN.SLibrary.Entities.ReaderFinance;
using GALREVAN.SLibrary.Entities.Sercurity;

namespace GALREVAN.SLibrary.DB;

/// <summary>
/// The library's own database. Tables and columns are mapped on the entities; the reader-finance
/// and variant-batch tables match the scripts that ReaderFinanceService and VariantBatchService
/// run on SQL Server.
/// </summary>
public class SLibraryDbContext : DbContext
{
    /// <summary>
    /// The provider and connection arrive wholly in options; the context adds no configuration of
    /// its own.
    /// </summary>
    public SLibraryDbContext(DbContextOptions<SLibraryDbContext> options) : base(options)
    {
    }

    /// <summary>
    /// These are get-only properties that call Set&lt;T&gt;() on each read. EF Core still finds
    /// them when it builds the model, so adding an entity to the context takes one such line.
    /// </summary>
    public DbSet<CardTemplate> CardTemplates => Set<CardTemplate>();
    public DbSet<CirculationPolicy> CirculationPolicies => Set<CirculationPolicy>();
    public DbSet<UserCardGroup> UserCardGroups => Set<UserCardGroup>();
    public DbSet<UserCardGroupMember> UserCardGroupMembers => Set<UserCardGroupMember>();
    public DbSet<ReaderAttendanceLog> ReaderAttendanceLogs => Set<ReaderAttendanceLog>();
    public DbSet<BookAcquisitionOrder> BookAcquisitionOrders => Set<BookAcquisitionOrder>();
    public DbSet<ReaderPhotoImportBatch> ReaderPhotoImportBatches => Set<ReaderPhotoImportBatch>();
    public DbSet<ReaderPhotoImportDetail> ReaderPhotoImportDetails => Set<ReaderPhotoImportDetail>();

    public DbSet<CollectionEntity> Collections => Set<CollectionEntity>();
    public DbSet<CollectionsMapNodesEntity> CollectionsMapNodes => Set<CollectionsMapNodesEntity>();
    public DbSet<NumberingPattern> NumberingPatterns => Set<NumberingPattern>();
    public DbSet<FrequencyDefinition> FrequencyDefinitions => Set<FrequencyDefinition>();
    public DbSet<VariantBatchJob> VariantBatchJobs => Set<VariantBatchJob>();
    /// <summary>
    /// Named exactly like its entity and table, spelling included, unlike the plural names of the
    /// other sets.
    /// </summary>
    public DbSet<ETLLibraryStatisticc> ETLLibraryStatisticc => Set<ETLLibraryStatisticc>();

    public DbSet<PasswordPolicy> PasswordPolicies => Set<PasswordPolicy>();
    public DbSet<PasswordBlacklist> PasswordBlacklists => Set<PasswordBlacklist>();
    public DbSet<UserPasswordHistory> UserPasswordHistories => Set<UserPasswordHistory>();
    public DbSet<UserSession> UserSessions => Set<UserSession>();

    /// <summary>
    /// The reader-finance entities refer to each other only through Guid columns such as InvoiceId
    /// and DepositAccountId, with no navigation properties. Related rows are therefore read through
    /// separate queries on these sets.
    /// </summary>
    public DbSet<ReaderPaymentType> ReaderPaymentTypes => Set<ReaderPaymentType>();
    public DbSet<ReaderPaymentInvoice> ReaderPaymentInvoices => Set<ReaderPaymentInvoice>();
    public DbSet<ReaderPaymentTransaction> ReaderPaymentTransactions => Set<ReaderPaymentTransaction>();
    public DbSet<ReaderPaymentAdjustment> ReaderPaymentAdjustments => Set<ReaderPaymentAdjustment>();
    public DbSet<ReaderPaymentLostBookDetail> ReaderPaymentLostBookDetails => Set<ReaderPaymentLostBookDetail>();
    public DbSet<ReaderDepositAccount> ReaderDepositAccounts => Set<ReaderDepositAccount>();
    public DbSet<ReaderDepositTransaction> ReaderDepositTransactions => Set<ReaderDepositTransaction>();
}
