/*
 * Computes a lead score result for one business; the call is synchronous.
 */
using GARNODOR.Core.Crm;
using GARNODOR.Core.Entities;

namespace GARNODOR.Services.Crm;

public interface ILeadScoringService
{
    LeadScoreResult Calculate(Business business);
}
