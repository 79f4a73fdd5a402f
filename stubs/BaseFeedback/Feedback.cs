// Stand-in for the GALREVAN BaseFeedback platform module (not the real one): feedback entity, context, repository and service.
using System.ComponentModel.DataAnnotations.Schema;
using GALREVAN.BaseFeedback.Business;
using GALREVAN.BaseFeedback.Business.Models;
using GALREVAN.BaseFeedback.DB;
using GALREVAN.BaseService.Entities;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Extensions;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Enums;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Metadata.Models.Query;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.BaseService.Entities
{
    /// <summary>A feedback (e.g. a reading-session registration) with its metadata fields.</summary>
    [Table("Feedback")]
    public class FeedbackEntity : BaseEntity
    {
        private string? _metadataJson;
        private List<MetaField>? _metadataObjs;

        public Guid ApplicationId { get; set; }
        public string? Type { get; set; }
        public string? Title { get; set; }
        public string? Content { get; set; }
        public int Status { get; set; }
        public bool IsDeleted { get; set; }

        [NotMapped]
        public StatusEnum StatusObj
        {
            get => (StatusEnum)Status;
            set => Status = (int)value;
        }

        /// <summary>The metadata fields as JSON; always the serialised form of MetadataContentObjs.</summary>
        public string? MetadataContent
        {
            get => _metadataObjs == null ? _metadataJson : MetadataJson.Serialize(_metadataObjs);
            set
            {
                _metadataJson = value;
                _metadataObjs = null;
            }
        }

        [NotMapped]
        public List<MetaField> MetadataContentObjs
        {
            get => _metadataObjs ??= MetadataJson.Parse(_metadataJson);
            set => _metadataObjs = value ?? new List<MetaField>();
        }

        /// <summary>The raw value of a metadata field (names compare case-insensitively), or null.</summary>
        public string? GetMetadataValue(string fieldName) =>
            MetadataContentObjs.FirstOrDefault(x => string.Equals(x.FieldName, fieldName, StringComparison.OrdinalIgnoreCase))?.FieldValues;
    }
}

namespace GALREVAN.BaseFeedback.Business.Models
{
    public class FeedbackQueryModel : PaginationRequest
    {
        public string? Type { get; set; }
        public Guid? CreatedByUserId { get; set; }
        public List<MetadataFilterQuery>? MetaDataQueries { get; set; }
    }
}

namespace GALREVAN.BaseFeedback.DB
{
    public class FeedbackDbContext : DbContext
    {
        public FeedbackDbContext(DbContextOptions<FeedbackDbContext> options) : base(options) { }

        public DbSet<FeedbackEntity> Feedbacks => Set<FeedbackEntity>();

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<FeedbackEntity>();
        }
    }
}

namespace GALREVAN.BaseFeedback.Business
{
    public interface IFeedbackRepository
    {
        Task<FeedbackEntity?> FindAsync(Guid applicationId, Guid id);

        /// <summary>The feedbacks that pass the query (Type, CreatedByUserId, FullTextSearch, MetaDataQueries), sorted and paged.</summary>
        Task<List<FeedbackEntity>> ListAllAsync(Guid applicationId, FeedbackQueryModel query);

        Task<Pagination<FeedbackEntity>> GetAllAsync(Guid applicationId, FeedbackQueryModel query);

        Task<List<FeedbackEntity>> SaveAsync(Guid applicationId, IEnumerable<FeedbackEntity> feedbacks);
    }

    public class FeedbackRepository : IFeedbackRepository
    {
        private readonly FeedbackDbContext _db;

        public FeedbackRepository(FeedbackDbContext db) => _db = db;

        public Task<FeedbackEntity?> FindAsync(Guid applicationId, Guid id) =>
            _db.Feedbacks.AsNoTracking().FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Id == id && !x.IsDeleted);

        public async Task<List<FeedbackEntity>> ListAllAsync(Guid applicationId, FeedbackQueryModel query) =>
            (await GetAllAsync(applicationId, query)).Content.ToList();

        public async Task<Pagination<FeedbackEntity>> GetAllAsync(Guid applicationId, FeedbackQueryModel query)
        {
            var page = Math.Max(query.CurrentPage ?? 1, 1);
            var size = Math.Max(query.PageSize ?? 20, 1);
            var source = _db.Feedbacks.AsNoTracking().Where(x => x.ApplicationId == applicationId && !x.IsDeleted);
            if (!string.IsNullOrWhiteSpace(query.Type)) source = source.Where(x => x.Type == query.Type);
            if (query.CreatedByUserId.HasValue) source = source.Where(x => x.CreatedByUserId == query.CreatedByUserId);
            // Metadata filters and the text search are evaluated on the loaded feedbacks.
            var text = query.FullTextSearch?.Trim();
            var matches = (await source.ToListAsync())
                .Where(x => string.IsNullOrEmpty(text) || new[] { x.Title, x.Content }.Any(v => v != null && v.Contains(text, StringComparison.OrdinalIgnoreCase)))
                .Where(x => MetadataFilterEvaluator.Matches(x.MetadataContentObjs, query.MetaDataQueries))
                .AsQueryable().ApplySorting(string.IsNullOrWhiteSpace(query.Sort) ? "-CreatedOnDate" : query.Sort).ToList();
            return new Pagination<FeedbackEntity>(matches.Skip((page - 1) * size).Take(size), matches.Count, page, size);
        }

        public async Task<List<FeedbackEntity>> SaveAsync(Guid applicationId, IEnumerable<FeedbackEntity> feedbacks)
        {
            var list = feedbacks.ToList();
            foreach (var feedback in list)
            {
                feedback.ApplicationId = applicationId;
                var stored = await _db.Feedbacks.FirstOrDefaultAsync(x => x.Id == feedback.Id);
                if (stored == null)
                {
                    _db.Feedbacks.Add(feedback);
                }
                else
                {
                    if (stored.ApplicationId != applicationId) throw new InvalidOperationException("FeedbackNotFound");
                    _db.Entry(stored).CurrentValues.SetValues(feedback);
                }
            }
            await _db.SaveChangesAsync();
            _db.ChangeTracker.Clear();
            return list;
        }
    }

    public interface IFeedbackService
    {
        Task<FeedbackEntity?> FindAsync(Guid applicationId, Guid id);

        Task<Pagination<FeedbackEntity>> GetAllAsync(Guid applicationId, FeedbackQueryModel query);

        Task<IEnumerable<FeedbackEntity>> SaveAsync(Guid applicationId, IEnumerable<FeedbackEntity> feedbacks, Guid actorId);
    }

    /// <summary>The feedback service; the product derives from it and overrides SaveAsync.</summary>
    public class FeedbackService : IFeedbackService
    {
        protected readonly IFeedbackRepository FeedbackRepository;

        public FeedbackService(IFeedbackRepository feedbackRepository) => FeedbackRepository = feedbackRepository;

        public virtual Task<FeedbackEntity?> FindAsync(Guid applicationId, Guid id) => FeedbackRepository.FindAsync(applicationId, id);

        public virtual Task<Pagination<FeedbackEntity>> GetAllAsync(Guid applicationId, FeedbackQueryModel query) =>
            FeedbackRepository.GetAllAsync(applicationId, query);

        /// <summary>Creates or updates the feedbacks; a new one is credited to actorId unless it names its creator.</summary>
        public virtual async Task<IEnumerable<FeedbackEntity>> SaveAsync(Guid applicationId, IEnumerable<FeedbackEntity> feedbacks, Guid actorId)
        {
            var list = feedbacks.ToList();
            foreach (var feedback in list)
            {
                var stored = feedback.Id == Guid.Empty ? null : await FeedbackRepository.FindAsync(applicationId, feedback.Id);
                if (stored == null)
                {
                    if (feedback.Id == Guid.Empty) feedback.Id = Guid.NewGuid();
                    feedback.CreatedByUserId ??= actorId;
                    feedback.CreatedOnDate = DateTime.Now;
                }
                else
                {
                    feedback.CreatedByUserId = stored.CreatedByUserId;
                    feedback.CreatedOnDate = stored.CreatedOnDate;
                }
                feedback.UpdateTracking(actorId);
            }
            return await FeedbackRepository.SaveAsync(applicationId, list);
        }
    }
}

namespace GALREVAN.BaseFeedback
{
    public static class FeedbackStandInExtensions
    {
        /// <summary>FeedbackDbContext (no provider: the host gives it one), IFeedbackRepository and IFeedbackService.</summary>
        public static IServiceCollection AddFeedbackStandIn(this IServiceCollection services)
        {
            services.AddDbContext<FeedbackDbContext>();
            services.AddScoped<IFeedbackRepository, FeedbackRepository>();
            services.AddScoped<IFeedbackService, FeedbackService>();
            return services;
        }
    }
}
