/*
 * Reads and writes the password policy stored for each application through the EF Core context.
 * Reads filter by application id only. Both writes stamp tracking fields with the actor and save
 * at once, so callers never call SaveChanges themselves.
 */
using Microsoft.EntityFrameworkCore;
using GALREVAN.SLibrary.Entities.Sercurity;
using GALREVAN.SLibrary.DB;

namespace GALREVAN.SLibrary.Business.SercurityServices;

public class PasswordPolicyRepository: IPasswordPolicyRepository
{
    private readonly SLibraryDbContext _dbContext;

    public PasswordPolicyRepository(SLibraryDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    /// <inheritdoc/>
    public async Task<PasswordPolicy?> GetByApplicationIdAsync(Guid applicationId, Guid actorId, CancellationToken cancellationToken = default)
    {
        // Returns the first row whose ApplicationId matches, or null when none exists; the service
        // relies on null to choose between creating and updating.
        return await _dbContext.PasswordPolicies
            .FirstOrDefaultAsync(p => p.ApplicationId == applicationId, cancellationToken);
    }

    /// <inheritdoc/>
    public async Task<bool> ExistsByApplicationIdAsync(Guid applicationId, Guid actorId, CancellationToken cancellationToken = default)
    {
        return await _dbContext.PasswordPolicies
            .AnyAsync(p => p.ApplicationId == applicationId, cancellationToken);
    }

    /// <inheritdoc/>
    public async Task AddAsync(Guid applicationId,PasswordPolicy passwordPolicy, Guid actorId, CancellationToken cancellationToken = default)
    {

        try
        {
            // A caller-supplied Id is kept; only an empty Id gets a fresh GUID.
            if (passwordPolicy.Id == Guid.Empty)
            {
                passwordPolicy.Id = Guid.NewGuid();
            }

            // The applicationId argument overwrites whatever ApplicationId the entity already
            // carried.
            passwordPolicy.ApplicationId = applicationId;
            // A new row gets both creation and modification tracking from the same actor.
            passwordPolicy.CreateTracking(actorId);
            passwordPolicy.UpdateTracking(actorId);

            await _dbContext.PasswordPolicies.AddAsync(passwordPolicy, cancellationToken);
            // Saves immediately, so the insert is committed when this call returns.
            await _dbContext.SaveChangesAsync(cancellationToken);
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <inheritdoc/>
    public void Update(PasswordPolicy passwordPolicy, Guid actorId)
    {
        // Unlike AddAsync, this path is synchronous and calls SaveChanges, not SaveChangesAsync.
        passwordPolicy.UpdateTracking(actorId);
        _dbContext.PasswordPolicies.Update(passwordPolicy);
        _dbContext.SaveChanges();
    }
}
