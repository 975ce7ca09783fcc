/*
 * Stores the pending entity changes that incremental synchronization sends and the ids of posted
 * batches still awaiting their batch webhook.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.MailChimp.Domain;

namespace MelveVo.Plugin.Misc.MailChimp.Services
{
    /// <summary>
    /// Represents the MailChimp synchronization record service
    /// </summary>
    public interface ISynchronizationRecordService
    {
        Task<IList<MailChimpSynchronizationRecord>> GetRecordsAsync(EntityType entityType, params OperationType[] operationTypes);

        Task CreateOrUpdateRecordAsync(EntityType entityType, int entityId, OperationType operationType, string email = null, int productId = 0);

        Task InsertRecordsAsync(IList<MailChimpSynchronizationRecord> records);

        Task DeleteRecordsAsync(IEnumerable<int> recordIds);

        Task ClearUpsertRecordsAsync();

        Task InsertBatchIdsAsync(IEnumerable<string> batchIds);

        Task<IList<string>> GetBatchIdsAsync();

        /// <summary>
        /// HandleBatchWebhookAsync ignores a batch when this is false.
        /// </summary>
        Task<bool> IsBatchPendingAsync(string batchId);

        /// <summary>
        /// Called after a batch's results were logged, so a repeated webhook for it is ignored.
        /// </summary>
        Task<bool> DeleteBatchIdAsync(string batchId);
    }
}
