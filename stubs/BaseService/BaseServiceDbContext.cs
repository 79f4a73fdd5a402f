// Stand-in for the GALREVAN BaseService platform module (not the real one): its DbContext (contacts and sequences).
using GALREVAN.BaseService.Entities;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.BaseService.DB
{
    /// <summary>The platform's base tables: ResPartner and Sequence. The provider comes from the host.</summary>
    public class BaseServiceDbContext : DbContext
    {
        public BaseServiceDbContext(DbContextOptions<BaseServiceDbContext> options) : base(options) { }

        public DbSet<ResPartnerEntity> ResPartners => Set<ResPartnerEntity>();
        public DbSet<Sequence> Sequences => Set<Sequence>();

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<ResPartnerEntity>();
            modelBuilder.Entity<Sequence>().HasIndex(x => new { x.ApplicationId, x.Code }).IsUnique();
        }
    }
}
