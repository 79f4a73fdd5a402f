/*
 * Declares session storage: a nullable lookup by session id, a user's active sessions for a given
 * user agent, and an add that takes the actor id and returns a UserSession. Every call except
 * SaveChangesAsync takes the application id.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GALREVAN.SLibrary.Entities.Sercurity;

namespace GALREVAN.SLibrary.Business.SercurityServices.UserSessionService;

public interface IUserSessionRepository
{
    Task<UserSession?> GetByIdAsync(Guid applicationId, Guid sessionId, CancellationToken cancellationToken = default);
    Task<List<UserSession>> GetActiveSessionsAsync(Guid applicationId, Guid userId, string userAgent, CancellationToken cancellationToken = default);
    Task<UserSession> AddAsync(Guid applicationId, UserSession session, Guid actorId, CancellationToken cancellationToken = default);
    Task SaveChangesAsync(CancellationToken cancellationToken = default);
}
