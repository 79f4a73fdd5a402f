// Stand-in for the GALREVAN Identity platform module (not the real one): its tables on the shared database.
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Entities;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.Identity.DB
{
    /// <summary>Users, external logins, roles, rights and their maps. Registered with no provider: the host chooses it.</summary>
    public class IdentityStandInDbContext : DbContext
    {
        public IdentityStandInDbContext(DbContextOptions<IdentityStandInDbContext> options) : base(options) { }

        public DbSet<IdmUser> IdmUsers => Set<IdmUser>();
        public DbSet<AspNetUserLogin> AspNetUserLogins => Set<AspNetUserLogin>();
        public DbSet<IdmRole> IdmRoles => Set<IdmRole>();
        public DbSet<IdmRight> IdmRights => Set<IdmRight>();
        public DbSet<IdmUserMapRole> IdmUserMapRoles => Set<IdmUserMapRole>();
        public DbSet<IdmRoleMapRight> IdmRoleMapRights => Set<IdmRoleMapRight>();
    }
}
