// Stand-in for the GALREVAN Dictionary platform module (not the real one): system parameters, stored and seeded from configuration.
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using GALREVAN.Dictionary.DB;
using GALREVAN.Dictionary.Entities;
using GALREVAN.Dictionary.SystemParameters.Business;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace GALREVAN.Dictionary.Entities
{
    /// <summary>A system parameter: of one application, or of every application when ApplicationId is null.</summary>
    [Table("SysParams")]
    public class SysParam
    {
        [Key]
        public Guid Id { get; set; }
        public Guid? ApplicationId { get; set; }
        [MaxLength(256)]
        public string Key { get; set; } = string.Empty;
        public string? Value { get; set; }
        public DateTime? CreatedOnDate { get; set; }
    }
}

namespace GALREVAN.Dictionary.DB
{
    public class DictionaryStandInDbContext : DbContext
    {
        public DictionaryStandInDbContext(DbContextOptions<DictionaryStandInDbContext> options) : base(options) { }

        public DbSet<SysParam> SysParams => Set<SysParam>();
    }
}

namespace GALREVAN.Dictionary.SystemParameters.Business
{
    public interface ISysParamRepository
    {
        /// <summary>
        /// The parameter of that key (compared ignoring case): the application's own, else the one
        /// of every application; null when neither is stored nor configured.
        /// </summary>
        Task<SysParam?> FindByKeyAsync(Guid applicationId, string key);
    }

    /// <summary>
    /// Reads the SysParams table. A key stored nowhere but present in the configuration section
    /// "SystemParameters" (e.g. "SystemParameters:SESSION_WORKING_TIME_MINUTES": "30") is stored
    /// then, as a parameter of every application, and returned.
    /// </summary>
    public class SysParamRepository : ISysParamRepository
    {
        public const string SectionName = "SystemParameters";

        private readonly DictionaryStandInDbContext _db;
        private readonly IConfiguration _configuration;

        public SysParamRepository(DictionaryStandInDbContext db, IConfiguration configuration)
        {
            _db = db;
            _configuration = configuration;
        }

        public async Task<SysParam?> FindByKeyAsync(Guid applicationId, string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return null;
            var name = key.Trim().ToLower();
            var stored = await _db.SysParams.AsNoTracking()
                .Where(x => x.Key.ToLower() == name && (x.ApplicationId == applicationId || x.ApplicationId == null))
                .OrderBy(x => x.ApplicationId == null)
                .FirstOrDefaultAsync();
            if (stored != null) return stored;

            var configured = _configuration.GetSection(SectionName)[key.Trim()];
            if (configured == null) return null;
            var seeded = new SysParam { Id = Guid.NewGuid(), Key = key.Trim(), Value = configured, CreatedOnDate = DateTime.Now };
            _db.SysParams.Add(seeded);
            await _db.SaveChangesAsync();
            return seeded;
        }
    }

    public static class DictionaryStandInExtensions
    {
        /// <summary>The system parameter store; values come from the table, seeded from the "SystemParameters" section.</summary>
        public static IServiceCollection AddDictionaryStandIn(this IServiceCollection services)
        {
            services.AddDbContext<DictionaryStandInDbContext>();
            services.TryAddScoped<ISysParamRepository, SysParamRepository>();
            return services;
        }
    }
}
