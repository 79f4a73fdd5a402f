/*
 * Reads and writes UserSession rows through the EF Core context, with every lookup filtered by
 * application id so sessions of another application are never matched. AddAsync fills in identity,
 * application and audit data on a new session and saves it immediately. Callers that change
 * sessions returned by the lookups persist those changes with SaveChangesAsync, which flushes
 * everything pending on the shared context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using GALREVAN.SLibrary.DB;
using GALREVAN.SLibrary.Entities.Sercurity;

namespace GALREVAN.SLibrary.Business.SercurityServices.UserSessionService;
/// <summary>
/// Repository cho UserSession.
/// Toàn bộ query dùng EF/LINQ để tái sử dụng cache plan và dễ bảo trì.
/// </summary>
public sealed class UserSessionRepository : IUserSessionRepository
{
    private readonly SLibraryDbContext _dbContext;

    public UserSessionRepository(SLibraryDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public Task<UserSession?> GetByIdAsync(
        Guid applicationId,
        Guid sessionId,
        CancellationToken cancellationToken = default)
    {
        // Both application id and session id must match, so a valid session id paired with the
        // wrong application yields null.
        return _dbContext.UserSessions
            .FirstOrDefaultAsync(
                session => session.ApplicationId == applicationId && session.Id == sessionId,
                cancellationToken);
    }

    public Task<List<UserSession>> GetActiveSessionsAsync(
        Guid applicationId,
        Guid userId,
        string userAgent,
        CancellationToken cancellationToken = default)
    {
        // User agent is compared by exact equality, and an empty list is returned when nothing
        // matches.
        return _dbContext.UserSessions
            .Where(
                session => session.ApplicationId == applicationId
                           && session.UserId == userId
                           && session.UserAgent == userAgent
                           && session.IsActive)
            .ToListAsync(cancellationToken);
    }

    public async Task<UserSession> AddAsync(
        Guid applicationId,
        UserSession session,
        Guid actorId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // A caller-supplied id is kept; only an empty one is replaced.
            if (session.Id == Guid.Empty)
            {
                session.Id = Guid.NewGuid();
            }

            // The application id from the parameter always wins over any value already set on the
            // session.
            session.ApplicationId = applicationId;
            session.CreateTracking(actorId);
            session.UpdateTracking(actorId);

            _dbContext.UserSessions.Add(session);
            // This saves every pending change on the context, not only the new session.
            await _dbContext.SaveChangesAsync();
            return session;
        }
        catch (System.Exception)
        {
            throw;
        }
    }

    public async Task SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
