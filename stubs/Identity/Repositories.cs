// Stand-in for the GALREVAN Identity platform module (not the real one): user, login, role and right stores on its DbContext.
using GALREVAN.ApplicationMng.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Identity.DB;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Entities;
using GALREVAN.Identity.Models.UserModels;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace GALREVAN.Identity.Business.Services
{
    public interface IUserRepository
    {
        Task<IdmUser?> FindAsync(Guid applicationId, Guid id);

        /// <summary>The user of that name (compared ignoring case), not deleted.</summary>
        Task<IdmUser?> FindByUsernameAsync(Guid applicationId, string username);

        Task<IdmUser?> FindByEmailAsync(Guid applicationId, string email);

        Task<List<IdmUser>> ListAsync(Guid applicationId, UserQueryModel query);

        /// <summary>Inserts a user with no stored row (an empty Id gets a new one), else updates the row; returns the user saved.</summary>
        Task<IdmUser> SaveAsync(Guid applicationId, IdmUser user, Guid actorId);

        Task<List<IdmUser>> SaveAsync(Guid applicationId, List<IdmUser> users, Guid actorId);
    }

    /// <summary>
    /// Reads come back untracked, so each caller holds its own copy; a save copies the caller's
    /// values onto the stored row. MetadataContentObjs and LabelsObjs travel as JSON columns.
    /// </summary>
    public class UserRepository : IUserRepository
    {
        private readonly IdentityStandInDbContext _db;

        public UserRepository(IdentityStandInDbContext db) => _db = db;

        private IQueryable<IdmUser> Users(Guid applicationId) =>
            _db.IdmUsers.AsNoTracking().Where(x => x.ApplicationId == applicationId && !x.IsDeleted);

        public async Task<IdmUser?> FindAsync(Guid applicationId, Guid id) =>
            Read(await Users(applicationId).FirstOrDefaultAsync(x => x.Id == id));

        public async Task<IdmUser?> FindByUsernameAsync(Guid applicationId, string username)
        {
            if (string.IsNullOrWhiteSpace(username)) return null;
            var name = username.Trim().ToLower();
            return Read(await Users(applicationId).FirstOrDefaultAsync(x => x.UserName.ToLower() == name));
        }

        public async Task<IdmUser?> FindByEmailAsync(Guid applicationId, string email)
        {
            if (string.IsNullOrWhiteSpace(email)) return null;
            var value = email.Trim().ToLower();
            return Read(await Users(applicationId).FirstOrDefaultAsync(x => x.Email != null && x.Email.ToLower() == value));
        }

        public async Task<List<IdmUser>> ListAsync(Guid applicationId, UserQueryModel query)
        {
            var deleted = query.IsDeleted ?? false;
            var users = _db.IdmUsers.AsNoTracking().Where(x => x.ApplicationId == applicationId && x.IsDeleted == deleted);
            if (query.IsActive.HasValue)
                users = query.IsActive.Value
                    ? users.Where(x => x.IsActive == true)
                    : users.Where(x => x.IsActive != true);
            if (query.UserTypes is { Count: > 0 })
            {
                var types = query.UserTypes.Select(t => (int?)(int)t).ToList();
                users = users.Where(x => types.Contains(x.Type ?? 0));
            }
            if (query.CreatedOnDateFrom.HasValue) users = users.Where(x => x.CreatedOnDate >= query.CreatedOnDateFrom);
            if (query.CreatedOnDateTo.HasValue) users = users.Where(x => x.CreatedOnDate <= query.CreatedOnDateTo);
            users = users.OrderBy(x => x.CreatedOnDate).ThenBy(x => x.UserName);
            if (query.PageSize is > 0)
                users = users.Skip((Math.Max(query.CurrentPage ?? 1, 1) - 1) * query.PageSize.Value).Take(query.PageSize.Value);
            var list = await users.ToListAsync();
            list.ForEach(x => Read(x));
            return list;
        }

        public async Task<IdmUser> SaveAsync(Guid applicationId, IdmUser user, Guid actorId)
        {
            await SaveOneAsync(applicationId, user, actorId);
            await _db.SaveChangesAsync();
            return user;
        }

        public async Task<List<IdmUser>> SaveAsync(Guid applicationId, List<IdmUser> users, Guid actorId)
        {
            foreach (var user in users) await SaveOneAsync(applicationId, user, actorId);
            await _db.SaveChangesAsync();
            return users;
        }

        private async Task SaveOneAsync(Guid applicationId, IdmUser user, Guid actorId)
        {
            user.MetadataContent = user.MetadataContentObjs == null ? null : JsonConvert.SerializeObject(user.MetadataContentObjs);
            user.Labels = user.LabelsObjs == null ? null : JsonConvert.SerializeObject(user.LabelsObjs);
            var stored = user.Id == Guid.Empty ? null : await _db.IdmUsers.FirstOrDefaultAsync(x => x.Id == user.Id);
            if (stored == null)
            {
                if (user.Id == Guid.Empty) user.Id = Guid.NewGuid();
                if (user.ApplicationId == Guid.Empty) user.ApplicationId = applicationId;
                user.IsActive ??= true;
                user.CreateTracking(actorId);
                _db.IdmUsers.Add(user);
                return;
            }
            user.CreatedByUserId ??= stored.CreatedByUserId;
            user.CreatedOnDate ??= stored.CreatedOnDate;
            user.ApplicationId = stored.ApplicationId;
            user.UpdateTracking(actorId);
            if (!ReferenceEquals(stored, user)) _db.Entry(stored).CurrentValues.SetValues(user);
        }

        private static IdmUser? Read(IdmUser? user)
        {
            if (user == null) return null;
            user.MetadataContentObjs = string.IsNullOrWhiteSpace(user.MetadataContent)
                ? null : JsonConvert.DeserializeObject<List<MetadataValue>>(user.MetadataContent);
            user.LabelsObjs = string.IsNullOrWhiteSpace(user.Labels)
                ? null : JsonConvert.DeserializeObject<List<string>>(user.Labels);
            return user;
        }
    }

    public interface IUserMapRoleService
    {
        /// <summary>Gives the user the roles (ids of roles of the application); roles it holds already are passed over.</summary>
        Task AddRolesToUserAsync(Guid applicationId, Guid userId, IEnumerable<Guid> roleIds, RequestUser actor);
    }

    public class UserMapRoleService : IUserMapRoleService
    {
        private readonly IdentityStandInDbContext _db;

        public UserMapRoleService(IdentityStandInDbContext db) => _db = db;

        public async Task AddRolesToUserAsync(Guid applicationId, Guid userId, IEnumerable<Guid> roleIds, RequestUser actor)
        {
            var ids = roleIds.Distinct().ToList();
            var known = await _db.IdmRoles.Where(x => x.ApplicationId == applicationId && ids.Contains(x.Id)).Select(x => x.Id).ToListAsync();
            var unknown = ids.Except(known).ToList();
            if (unknown.Count > 0) throw new ArgumentException($"RoleNotFound: {string.Join(", ", unknown)}");
            var held = await _db.IdmUserMapRoles.Where(x => x.ApplicationId == applicationId && x.UserId == userId).Select(x => x.RoleId).ToListAsync();
            foreach (var roleId in ids.Except(held))
                _db.IdmUserMapRoles.Add(new IdmUserMapRole
                {
                    Id = Guid.NewGuid(), ApplicationId = applicationId, UserId = userId, RoleId = roleId,
                    CreatedByUserId = actor.UserId, CreatedOnDate = DateTime.Now,
                });
            await _db.SaveChangesAsync();
        }
    }
}

namespace GALREVAN.Identity.Business.AspNetUserLogins
{
    public interface IAspNetUserLoginRepository
    {
        /// <summary>Stores the login, or updates the one with the same provider and key.</summary>
        Task<AspNetUserLogin> SaveAsync(AspNetUserLogin login, Guid actorId);
    }

    public class AspNetUserLoginRepository : IAspNetUserLoginRepository
    {
        private readonly IdentityStandInDbContext _db;

        public AspNetUserLoginRepository(IdentityStandInDbContext db) => _db = db;

        public async Task<AspNetUserLogin> SaveAsync(AspNetUserLogin login, Guid actorId)
        {
            var stored = await _db.AspNetUserLogins.FirstOrDefaultAsync(x => x.LoginProvider == login.LoginProvider && x.ProviderKey == login.ProviderKey);
            if (stored == null) _db.AspNetUserLogins.Add(login);
            else if (!ReferenceEquals(stored, login)) _db.Entry(stored).CurrentValues.SetValues(login);
            await _db.SaveChangesAsync();
            return login;
        }
    }
}

namespace GALREVAN.Identity.Business
{
    /// <summary>Which users may use an application.</summary>
    public interface IUserAppService
    {
        /// <summary>True for an active, not deleted user of that application.</summary>
        Task<bool> HasAccessAsync(Guid applicationId, Guid userId);
    }

    public class UserAppService : IUserAppService
    {
        private readonly IdentityStandInDbContext _db;

        public UserAppService(IdentityStandInDbContext db) => _db = db;

        public Task<bool> HasAccessAsync(Guid applicationId, Guid userId) =>
            _db.IdmUsers.AnyAsync(x => x.Id == userId && x.ApplicationId == applicationId && !x.IsDeleted && x.IsActive != false);
    }

    public interface IRoleService
    {
        /// <summary>The codes of the roles the user holds in the application.</summary>
        Task<List<string>> GetRoleCodesOfUserAsync(Guid applicationId, Guid userId);
    }

    public class RoleService : IRoleService
    {
        private readonly IdentityStandInDbContext _db;

        public RoleService(IdentityStandInDbContext db) => _db = db;

        public Task<List<string>> GetRoleCodesOfUserAsync(Guid applicationId, Guid userId) =>
            (from map in _db.IdmUserMapRoles
             join role in _db.IdmRoles on map.RoleId equals role.Id
             where map.ApplicationId == applicationId && map.UserId == userId
             select role.Code).Distinct().OrderBy(x => x).ToListAsync();
    }

    public interface IRightService
    {
        /// <summary>The codes of the rights the user's roles grant in the application.</summary>
        Task<List<string>> GetRightCodesOfUserAsync(Guid applicationId, Guid userId);
    }

    public class RightService : IRightService
    {
        private readonly IdentityStandInDbContext _db;

        public RightService(IdentityStandInDbContext db) => _db = db;

        public Task<List<string>> GetRightCodesOfUserAsync(Guid applicationId, Guid userId) =>
            (from map in _db.IdmUserMapRoles
             join right in _db.IdmRoleMapRights on map.RoleId equals right.RoleId
             where map.ApplicationId == applicationId && map.UserId == userId
             select right.RightCode).Distinct().OrderBy(x => x).ToListAsync();
    }

    /// <summary>The applications as the sign-in sees them (served by the ApplicationMng stand-in).</summary>
    public interface IApplicationService
    {
        /// <summary>The application of that code (compared ignoring case), or null.</summary>
        Task<SystemApplication?> FindByCodeAsync(string code);
    }
}
