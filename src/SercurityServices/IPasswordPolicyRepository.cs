/*
 * Declares persistence for an application's password policy: a nullable fetch, an existence check,
 * add, and update. Every member takes the actor id, including the reads, and Update is synchronous
 * with no return value.
 */
using GALREVAN.SLibrary.Entities.Sercurity;

namespace GALREVAN.SLibrary.Business.SercurityServices;

public interface IPasswordPolicyRepository
{
    Task<PasswordPolicy?> GetByApplicationIdAsync(
        Guid applicationId,
        Guid actorId,
        CancellationToken cancellationToken = default);

    Task<bool> ExistsByApplicationIdAsync(
        Guid applicationId,
        Guid actorId,
        CancellationToken cancellationToken = default);

    Task AddAsync(
        Guid applicationId,
        PasswordPolicy passwordPolicy,
        Guid actorId,
        CancellationToken cancellationToken = default);

    void Update(
        PasswordPolicy passwordPolicy,
        Guid actorId);
}
