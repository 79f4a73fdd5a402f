/*
 * Checks published feedback for clashes before the base save runs. A published feedback clashes
 * when another published feedback by the same creator has the same RegisterTime and
 * RegisterLocation. Each feedback in the batch is checked in turn against what the repository
 * returns. The first clash throws ArgumentException("DuplicateReadingSession"), and then no part
 * of the batch reaches base.SaveAsync. Feedback that is not published, or that lacks either value,
 * passes without a query.
 */
using GALREVAN.BaseFeedback.Business;
using GALREVAN.BaseService.Entities;
using GALREVAN.BaseFeedback.Business.Models;
using GALREVAN.Metadata.Models.Query;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Metadata.Extensions;
using GALREVAN.BaseContact.Business;

namespace GALREVAN.SLibrary.Business.Feedback;

public class LibraryFeedbackService : FeedbackService, IFeedbackService
{
    /// <summary>
    /// This is the same repository passed to the base class. It is kept here so the override can
    /// run its own query before saving.
    /// </summary>
    private readonly IFeedbackRepository _basefeedbackRepository;
    public LibraryFeedbackService(IFeedbackRepository baseFeedbackRepository)
        : base(baseFeedbackRepository)
    {
        _basefeedbackRepository = baseFeedbackRepository;
    }

    public override async Task<IEnumerable<FeedbackEntity>> SaveAsync(Guid applicationId, IEnumerable<FeedbackEntity> feedbacks, Guid actorId)
    {
        foreach (var feedback in feedbacks)
        {
            // Only feedback being saved as Publish is checked. Other statuses are never compared.
            if (feedback.StatusObj == Framework.Entities.Enums.StatusEnum.Publish)
            {
                var registerTime = feedback.GetMetadataValue("RegisterTime");
                var registerLocation = feedback.GetMetadataValue("RegisterLocation");

                // Both metadata values must be non-empty for the check to run. If either one is
                // missing, the feedback goes straight to the save.
                if (!string.IsNullOrEmpty(registerTime) && !string.IsNullOrEmpty(registerLocation))
                {
                    // A single large page lists all of the creator's feedback matching this time
                    // and location; a feedback that names no creator is saved under the actor.
                    var querry = new FeedbackQueryModel
                    {
                        CurrentPage = 1,
                        PageSize = 9999,
                        CreatedByUserId = feedback.CreatedByUserId ?? actorId,
                        MetaDataQueries = new List<MetadataFilterQuery>
                        {
                            new MetadataFilterQuery
                            {
                                CombineOperators = "AND",
                                LinkCombineOperators = "AND",
                                Filters = new List<MetadataFilterObject>
                                {
                                    new MetadataFilterObject
                                    {
                                        LinkCombineOperators = "OR",
                                        FieldName = "RegisterTime",
                                        Compare = new List<CompareModel>
                                        {
                                            new CompareModel
                                            {
                                                FieldValues = registerTime,
                                                FieldOperator = "EQ",
                                                DataType = "TEXT"
                                            }
                                        }
                                    },
                                    new MetadataFilterObject
                                    {
                                        LinkCombineOperators = "OR",
                                        FieldName = "RegisterLocation",
                                        Compare = new List<CompareModel>
                                        {
                                            new CompareModel
                                            {
                                                FieldValues = registerLocation,
                                                FieldOperator = "EQ",
                                                DataType = "TEXT"
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    };
                    var verifyFeedback = await _basefeedbackRepository.ListAllAsync(applicationId, querry);

                    // The feedback's own Id is excluded, so re-saving a published feedback does
                    // not clash with its stored copy. Only other published rows count, and a null
                    // result counts as no clash.
                    if (verifyFeedback != null && verifyFeedback.Where(x => x.Id != feedback.Id).Any(x => x.StatusObj == Framework.Entities.Enums.StatusEnum.Publish))
                    {
                        throw new ArgumentException("DuplicateReadingSession");
                    }
                }
            }
        }

        // This point is reached only after every feedback in the batch has passed the check.
        return await base.SaveAsync(applicationId, feedbacks, actorId);
    }
}
