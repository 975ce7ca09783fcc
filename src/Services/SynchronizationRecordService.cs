using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.MailChimp.Domain;
using Nop.Data;

namespace MelveVo.Plugin.Misc.MailChimp.Services
{
    /// <summary>
    /// Represents the MailChimp synchronization record service implementation
    /// </summary>
    public class SynchronizationRecordService : ISynchronizationRecordService
    {
        #region Fields

        private const int _batchSize = 500;
        private readonly IRepository<MailChimpSynchronizationRecord> _synchronizationRecordRepository;

        #endregion Fields

        #region Ctor

        public SynchronizationRecordService(IRepository<MailChimpSynchronizationRecord> synchronizationRecordRepository)
        {
            _synchronizationRecordRepository = synchronizationRecordRepository;
        }

        #endregion Ctor

        #region Methods

        /// <summary>
        /// Get synchronization records
        /// </summary>
        /// <param name="entityType">Synchronization entity type</param>
        /// <param name="operationTypes">Synchronization operation types</param>
        /// <returns>Synchronization records</returns>
        public virtual async Task<IList<MailChimpSynchronizationRecord>> GetRecordsAsync(EntityType entityType,
            params OperationType[] operationTypes)
        {
            var entityTypeId = (int)entityType;
            var query = _synchronizationRecordRepository.Table.Where(record => record.EntityTypeId == entityTypeId);

            if (operationTypes?.Length == 1)
            {
                var operationTypeId = (int)operationTypes[0];
                query = query.Where(record => record.OperationTypeId == operationTypeId);
            }
            else if (operationTypes?.Length > 1)
            {
                var operationTypeIds = operationTypes.Select(type => (int)type).ToArray();
                query = query.Where(record => operationTypeIds.Contains(record.OperationTypeId));
            }

            return await query
                .OrderBy(record => record.Id)
                .ToListAsync();
        }

        /// <summary>
        /// Create or update synchronization record
        /// </summary>
        /// <param name="entityType">Synchronization entity type</param>
        /// <param name="entityId">Entity identifier</param>
        /// <param name="operationType">Operation type</param>
        /// <param name="email">Email (customer email or email of customer from new order)</param>
        /// <param name="productId">Product identifier</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public virtual async Task CreateOrUpdateRecordAsync(EntityType entityType, int entityId, OperationType operationType, string email = null, int productId = 0)
        {
            var entityTypeId = (int)entityType;
            var query = _synchronizationRecordRepository.Table.Where(record => record.EntityTypeId == entityTypeId);

            if (entityId <= 0)
                query = query.Where(record => record.EntityId == 0 && record.Email == email);
            else
                query = query.Where(record => record.EntityId == entityId);

            var record = await query.FirstOrDefaultAsync();

            if (record is null)
                await _synchronizationRecordRepository.InsertAsync(new MailChimpSynchronizationRecord
                {
                    EntityType = entityType,
                    EntityId = entityId,
                    OperationType = operationType,
                    Email = email,
                    ProductId = productId
                }, false);
            else
                switch (record.OperationType)
                {
                    case OperationType.Create:
                    {
                        //create and delete, remove the record
                        if (operationType == OperationType.Delete)
                            await _synchronizationRecordRepository.DeleteAsync(record, false);

                        break;
                    }

                    case OperationType.Update:
                    {
                        if (operationType == OperationType.Delete)
                        {
                            //update and delete, use delete operation and the new email
                            record.OperationType = OperationType.Delete;
                            record.Email = email ?? record.Email;
                            if (productId > 0)
                                record.ProductId = productId;

                            await _synchronizationRecordRepository.UpdateAsync(record, false);
                        }

                        break;
                    }

                    case OperationType.Delete:
                    {
                        if (operationType == OperationType.Create)
                        {
                            //delete and create, use update operation to update data at Mailchimp
                            record.OperationType = OperationType.Update;
                            await _synchronizationRecordRepository.UpdateAsync(record, false);
                        }

                        break;
                    }
                }
        }

        /// <summary>
        /// Creates sync records by existing ones 
        /// </summary>
        /// <param name="records">List of syncronization records</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public virtual async Task InsertRecordsAsync(IList<MailChimpSynchronizationRecord> records)
        {
            ArgumentNullException.ThrowIfNull(records, nameof(records));
            if (records.Count == 0)
                return;
            await _synchronizationRecordRepository.InsertAsync(records, false);
        }

        /// <summary>
        /// Delete synchronization records
        /// </summary>
        /// <param name="recordIds">Synchronization record identifiers</param>
        public virtual async Task DeleteRecordsAsync(IEnumerable<int> recordIds)
        {
            ArgumentNullException.ThrowIfNull(recordIds, nameof(recordIds));

            foreach (var ids in recordIds.Distinct().Chunk(_batchSize))
                await _synchronizationRecordRepository.DeleteAsync(record => ids.Contains(record.Id));
        }

        /// <summary>
        /// Delete 'Update/Insert' synchronization records
        /// </summary>
        public virtual async Task ClearUpsertRecordsAsync()
        {
            var deleteTypeId = (int)OperationType.Delete;
            var batchTypeId = (int)EntityType.Batch;

            await _synchronizationRecordRepository.DeleteAsync(record =>
                record.OperationTypeId != deleteTypeId &&
                record.EntityTypeId != batchTypeId);
        }

        /// <summary>
        /// Creates batch sync records by existing ones
        /// </summary>
        /// <param name="batchIds">List of batch IDs</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public virtual async Task InsertBatchIdsAsync(IEnumerable<string> batchIds)
        {
            ArgumentNullException.ThrowIfNull(batchIds, nameof(batchIds));

            var records = batchIds.Where(batchId => !string.IsNullOrEmpty(batchId))
                .Distinct()
                .Select(batchId => new MailChimpSynchronizationRecord
                {
                    EntityType = EntityType.Batch,
                    OperationType = OperationType.Read,
                    Email = batchId
                }).ToList();

            await InsertRecordsAsync(records);
        }

        /// <summary>
        /// Get batch IDs
        /// </summary>
        /// <returns>List of batch IDs</returns>
        public virtual async Task<IList<string>> GetBatchIdsAsync()
        {
            return await _synchronizationRecordRepository.Table
                .Where(record => record.EntityTypeId == (int)EntityType.Batch)
                .OrderBy(record => record.Id)
                .Select(record => record.Email).ToListAsync();
        }

        /// <summary>
        /// Check whether batch is pending
        /// </summary>
        /// <param name="batchId">Batch identifier</param>
        /// <returns>Result</returns>
        public virtual async Task<bool> IsBatchPendingAsync(string batchId)
        {
            if (string.IsNullOrEmpty(batchId))
                return false;

            var batchTypeId = (int)EntityType.Batch;

            return await _synchronizationRecordRepository.Table.AnyAsync(record =>
                record.EntityTypeId == batchTypeId && record.Email == batchId);
        }

        /// <summary>
        /// Delete the saved batch identifier
        /// </summary>
        /// <param name="batchId">Batch identifier</param>
        /// <returns>True if the batch identifier was deleted; otheerwise false</returns>
        public virtual async Task<bool> DeleteBatchIdAsync(string batchId)
        {
            if (string.IsNullOrEmpty(batchId))
                return false;

            var batchTypeId = (int)EntityType.Batch;

            var result = await _synchronizationRecordRepository.DeleteAsync(record =>
                record.EntityTypeId == batchTypeId && record.Email == batchId);

            //return true if anything was removed
            return result > 0;
        }

        #endregion Methods
    }
}
