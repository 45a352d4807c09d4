/*
 * Contract for the remote draft operations. Every method takes the API key as an argument instead
 * of storing it, and each also takes a cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using WelreNex.MikroKasa.PrireTra.Api;

namespace WelreNex.MikroKasa.PrireTra
{
    public interface IPrireTraClient
    {
        Task<PrireTraResponse<DuelAccountingDraft>> CreateDraftAsync(string apiKey, CreateDuelAccountingDraft draft, CancellationToken cancellationToken);

        Task<PrireTraResponse> SetAsCompletedAsync(string apiKey, Guid draftId, CancellationToken cancellationToken);

        Task<PrireTraResponse> ListDraftsAsync(string apiKey, int pageSize, CancellationToken cancellationToken);

        /// <summary>
        /// Takes a Guid while DuelAccountingDraft.Id is a string, so an id returned by
        /// CreateDraftAsync must be parsed first.
        /// </summary>
        Task<PrireTraResponse<DuelAccountingDraft>> GetDraftAsync(string apiKey, Guid draftId, CancellationToken cancellationToken);

        Task<PrireTraResponse> DeleteDraftAsync(string apiKey, Guid draftId, CancellationToken cancellationToken);
    }
}
