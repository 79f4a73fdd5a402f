// Stand-in for the GALREVAN BaseService platform module (not the real one): numbering sequences, counted per application and code.
using GALREVAN.BaseService.Business.Sequence.Models;
using GALREVAN.BaseService.DB;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.BaseService.Business.Sequence.Models
{
    /// <summary>A value drawn from (or previewed on) a sequence; Value is null when no such sequence exists.</summary>
    public class NextSequenceModel
    {
        public string? Value { get; set; }
    }
}

namespace GALREVAN.BaseService.Business.Sequence
{
    public interface ISequenceService
    {
        /// <summary>
        /// The next value of the application's active sequence of that code (codes compare
        /// case-insensitively); with increase the value is taken and the counter moves on, without
        /// it the value is only previewed. A missing sequence gives a null Value.
        /// </summary>
        Task<NextSequenceModel> GetNextSequenceByCode(Guid applicationId, string code, bool increase);

        /// <summary>Creates or updates the application's sequence of that code, then gives its next value as GetNextSequenceByCode does.</summary>
        Task<NextSequenceModel> SaveAsync(Guid applicationId, Entities.Sequence sequence, bool increase);
    }

    public class SequenceService : ISequenceService
    {
        private readonly BaseServiceDbContext _db;

        public SequenceService(BaseServiceDbContext db) => _db = db;

        public async Task<NextSequenceModel> GetNextSequenceByCode(Guid applicationId, string code, bool increase)
        {
            while (true)
            {
                var sequence = await _db.Sequences.AsNoTracking()
                    .FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Code == code && x.IsActive);
                if (sequence == null) return new NextSequenceModel();
                var value = Format(sequence);
                if (!increase) return value;
                // Takes the number only if no one else took it meanwhile; otherwise reads again.
                var next = sequence.NumberNext + Math.Max(sequence.NumberIncrement, 1);
                var taken = await _db.Sequences
                    .Where(x => x.Id == sequence.Id && x.NumberNext == sequence.NumberNext)
                    .ExecuteUpdateAsync(s => s.SetProperty(x => x.NumberNext, next));
                if (taken == 1) return value;
            }
        }

        public async Task<NextSequenceModel> SaveAsync(Guid applicationId, Entities.Sequence sequence, bool increase)
        {
            var stored = await _db.Sequences.FirstOrDefaultAsync(x => x.ApplicationId == applicationId
                && (x.Id == sequence.Id || x.Code == sequence.Code));
            if (stored == null)
            {
                sequence.Id = sequence.Id == Guid.Empty ? Guid.NewGuid() : sequence.Id;
                sequence.ApplicationId = applicationId;
                if (sequence.NumberNext < 1) sequence.NumberNext = 1;
                sequence.CreatedOnDate = DateTime.Now;
                _db.Sequences.Add(sequence);
            }
            else
            {
                stored.Code = sequence.Code;
                stored.Name = sequence.Name;
                stored.Prefix = sequence.Prefix;
                stored.Padding = sequence.Padding;
                stored.NumberIncrement = sequence.NumberIncrement;
                stored.Implementation = sequence.Implementation;
                stored.IsActive = sequence.IsActive;
                stored.LastModifiedOnDate = DateTime.Now;
            }
            await _db.SaveChangesAsync();
            _db.ChangeTracker.Clear();
            return await GetNextSequenceByCode(applicationId, sequence.Code, increase);
        }

        private static NextSequenceModel Format(Entities.Sequence sequence) => new()
        {
            Value = (sequence.Prefix ?? string.Empty) + sequence.NumberNext.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(Math.Max(sequence.Padding, 0), '0'),
        };
    }
}
