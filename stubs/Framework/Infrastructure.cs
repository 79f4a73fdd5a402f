// Stand-in for the GALREVAN Framework platform module (not the real one): DB, Hangfire and one-time-password helpers.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Hangfire.Client;
using Hangfire.Common;
using Hangfire.Server;
using Newtonsoft.Json;

namespace GALREVAN.Framework.DB
{
    /// <summary>Chooses the connection string of a platform repository (the shared database here).</summary>
    public interface IDbConnectionStringResolver
    {
    }

    public class DbConnectionStringResolver : IDbConnectionStringResolver
    {
    }
}

namespace GALREVAN.Framework.Hangfire
{
    /// <summary>
    /// Keeps a job from being queued again while the same job (type, method and arguments) is
    /// still waiting or running: the second one is not created.
    /// </summary>
    public class DisableMultipleQueuedItemsFilterAttribute : JobFilterAttribute, IClientFilter, IServerFilter
    {
        private static readonly ConcurrentDictionary<string, byte> Pending = new();

        public void OnCreating(CreatingContext context)
        {
            if (!Pending.TryAdd(Fingerprint(context.Job), 0)) context.Canceled = true;
        }

        public void OnCreated(CreatedContext context)
        {
            if (context.Exception != null) Pending.TryRemove(Fingerprint(context.Job), out _);
        }

        public void OnPerforming(PerformingContext context) { }

        public void OnPerformed(PerformedContext context) => Pending.TryRemove(Fingerprint(context.BackgroundJob.Job), out _);

        private static string Fingerprint(Job job) =>
            $"{job.Type.FullName}.{job.Method.Name}({JsonConvert.SerializeObject(job.Args)})";
    }
}

namespace GALREVAN.Framework.OneTimePassword
{
    public static class TimeBasedOneTimePassword
    {
        /// <summary>A random 160-bit secret, Base32-encoded as authenticator apps take it.</summary>
        public static string GenerateSecretKey()
        {
            const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
            var bytes = RandomNumberGenerator.GetBytes(20);
            var result = new char[32];
            for (var i = 0; i < 32; i++)
            {
                var bit = i * 5;
                var value = ((bytes[bit / 8] << 8) | (bit / 8 + 1 < bytes.Length ? bytes[bit / 8 + 1] : 0)) >> (11 - bit % 8) & 31;
                result[i] = alphabet[value];
            }
            return new string(result);
        }
    }
}
