/*
 * Declares the approval request operations. These cover raising a request for a record by table
 * name and id, and checking or recording an approver's approve or reject action by workflow id.
 * They also provide generic create, update and delete entry points, where an update takes the
 * existing entity together with a staged copy.
 */
namespace HIS.Workflow.Interfaces
{
    public interface IWorkflowService
    {
        Task<Guid> CreateRequestAsync(
            string tableName,
            Guid recordId,
            string requestType,
            Guid tenantId,
            Guid entityId,
            Guid requestedBy);

        Task<bool> CanApproveAsync(Guid workflowId, Guid approverId);

        Task ApproveAsync(Guid workflowId, Guid approverId);

        Task RejectAsync(Guid workflowId, Guid approverId, string remarks);

        Task<Guid> CreateAsync<TEntity>(
            TEntity entity,
            Guid requestedBy)
            where TEntity : class;

        Task UpdateAsync<TEntity>(
            TEntity existingEntity,
            TEntity stagedEntity,
            Guid requestedBy)
            where TEntity : class;

        Task DeleteAsync<TEntity>(
            TEntity entity,
            Guid requestedBy)
            where TEntity : class;
    }
}
