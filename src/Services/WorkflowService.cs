/*
 * Runs a multi-level approval workflow over master records. CreateAsync, UpdateAsync and
 * DeleteAsync stamp and lock the record through reflection, write a HIS_MasterHistory snapshot and
 * open a Pending request, all inside one retried transaction. ApproveAsync and RejectAsync first
 * pass CanApproveAsync, which matches the caller against active matrix configs from the current
 * level upward by user, role or delegation. Approval hands the request to ApprovalEngine, while
 * rejection reverts the record's flags itself; GetLatestState(s)Async report the newest request
 * per record.
 */
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using HIS.DBConnect;
using HIS.DBConnect.Entities.ApprovalModule;
using HIS.DBConnect.Entities.UserModule;
using HIS.DBConnect.Entities.WorkflowModule;
using HIS.Workflow.Engines;
using HIS.Workflow.Helpers;
using HIS.Workflow.Interfaces;
using HIS.Workflow.Models.DTO;
using Microsoft.EntityFrameworkCore;

namespace HIS.Workflow.Services;

public class WorkflowService : IWorkflowService
{
    private readonly HISDBConnect _context;
    private readonly ApprovalEngine _engine;

    /// <summary>
    /// The engine shares this context, so whatever it tracks is persisted by this service's
    /// SaveChangesAsync calls.
    /// </summary>
    public WorkflowService(HISDBConnect context)
    {
        _context = context;
        _engine = new ApprovalEngine(context);
    }

    /// <summary>
    /// Opens a request at level 1 with Pending status and the engine's level count for tableName.
    /// It saves at once, so when called from CreateAsync, UpdateAsync or DeleteAsync it runs inside
    /// their open transaction.
    /// </summary>
    public async Task<Guid> CreateRequestAsync(
        string tableName,
        Guid recordId,
        string requestType,
        Guid tenantId,
        Guid entityId,
        Guid requestedBy)
    {
        var totalLevel = await _engine.GetTotalLevelsAsync(tableName);

        var workflow = new DataApprovalRequestMaster
        {
            Id = Guid.NewGuid(),
            TableName = tableName,
            RecordId = recordId,
            RequestType = requestType,
            CurrentLevel = 1,
            TotalLevel = totalLevel,
            Status = WorkflowHelper.PendingText,
            RequestedBy = requestedBy,
            RequestedOn = DateTime.UtcNow,
            TenantId = tenantId,
            EntityId = entityId,
            CreatedBy = requestedBy,
            CreatedOn = DateTime.UtcNow,
            IsActive = true,
            IsDelete = false
        };

        _context.DataApprovalRequestMaster.Add(workflow);
        await _context.SaveChangesAsync();

        return workflow.Id;
    }

    /// <summary>
    /// True only for an existing Pending request (case-insensitive) where the approver matches some
    /// config at or above CurrentLevel, checked lowest level first by user, then role, then
    /// delegation. An approver configured at level 3 may therefore act at level 1.
    /// </summary>
    public async Task<bool> CanApproveAsync(Guid workflowId, Guid approverId)
    {
        var w = await _context.DataApprovalRequestMaster
            .FirstOrDefaultAsync(x => x.Id == workflowId);
        if (w == null) return false;
        if (!string.Equals(w.Status, WorkflowHelper.PendingText, StringComparison.OrdinalIgnoreCase)) return false;

        var configs = await GetEligibleLevelConfigsAsync(w);
        if (configs == null || configs.Count == 0) return false;

        foreach (var config in configs)
        {
            if (IsDirectUserApprover(config, approverId)) return true;
            if (await IsRoleApproverAsync(config, approverId)) return true;
            if (await IsDelegatedApproverAsync(config, approverId)) return true;
        }

        return false;
    }

    public async Task ApproveAsync(Guid workflowId, Guid approverId)
    {
        var workflow = await _context.DataApprovalRequestMaster
            .FirstOrDefaultAsync(x => x.Id == workflowId)
            ?? throw new Exception("Workflow not found");

        // The request is loaded first so a missing id throws "Workflow not found" rather than the
        // authorization error.
        if (!await CanApproveAsync(workflowId, approverId))
            throw new UnauthorizedAccessException("You are not authorized to approve this workflow level.");

        // The approver's configured level may differ from request CurrentLevel.
        // If approver config is higher, the workflow must jump levels and autoapprove intermediate ones.
        var approverConfigLevel = await GetApproverConfiguredLevelAsync(workflow, approverId);
        // This lookup and CanApproveAsync run the same checks over the same configs, so null
        // arises only if the configs change between the two queries.
        if (approverConfigLevel == null)
            throw new UnauthorizedAccessException("Approver level not found.");

        // Log approval for the current level
        _context.DataApprovalTriagingMaster.Add(new DataApprovalTriagingMaster
        {
            Id = Guid.NewGuid(),
            WorkflowRequestId = workflowId,
            LevelNo = workflow.CurrentLevel,
            ApprovedBy = approverId,
            ApprovedOn = DateTime.UtcNow,
            Status = WorkflowHelper.ApprovedText
        });

        // If the approver's config level is higher than current, auto-approve intermediate levels
        if (approverConfigLevel.Value > workflow.CurrentLevel)
        {
            // Example: CurrentLevel 1 with the approver first matched at level 3 logs level 1
            // Approved, levels 2 and 3 AutoApproved, and CurrentLevel becomes 3.
            for (var lvl = workflow.CurrentLevel + 1; lvl <= approverConfigLevel.Value; lvl++)
            {
                _context.DataApprovalTriagingMaster.Add(new DataApprovalTriagingMaster
                {
                    Id = Guid.NewGuid(),
                    WorkflowRequestId = workflowId,
                    LevelNo = lvl,
                    ApprovedBy = approverId,
                    ApprovedOn = DateTime.UtcNow,
                    Status = "AutoApproved"
                });
            }

            // Jump current level to the approver's position before ProcessApprovalAsync
            workflow.CurrentLevel = approverConfigLevel.Value;
        }

        // The engine gets CurrentLevel already moved; the triaging rows and any engine changes
        // commit in the single save below.
        await _engine.ProcessApprovalAsync(workflow);
        await _context.SaveChangesAsync();
    }

    public async Task RejectAsync(Guid workflowId, Guid approverId, string remarks)
    {
        var workflow = await _context.DataApprovalRequestMaster
            .FirstOrDefaultAsync(x => x.Id == workflowId)
            ?? throw new Exception("Workflow not found");

        // Rejection uses the approval check, so any approver eligible at or above the current
        // level may reject.
        if (!await CanApproveAsync(workflowId, approverId))
            throw new UnauthorizedAccessException("You are not authorized to reject this workflow level.");

        // Rejected ends the request: CanApproveAsync accepts only Pending, and
        // GetLatestState(s)Async then report it unlocked.
        workflow.Status = WorkflowHelper.RejectedText;

        _context.DataApprovalTriagingMaster.Add(new DataApprovalTriagingMaster
        {
            Id = Guid.NewGuid(),
            WorkflowRequestId = workflowId,
            LevelNo = workflow.CurrentLevel,
            ApprovedBy = approverId,
            ApprovedOn = DateTime.UtcNow,
            Status = WorkflowHelper.RejectedText,
            Remarks = remarks
        });

        // TableName holds the entity class name set by CreateAsync, UpdateAsync or DeleteAsync;
        // only CommonModule types in HIS.DBConnect resolve, otherwise the request is rejected with
        // the record left untouched.
        var entityType = Type.GetType($"HIS.DBConnect.Entities.CommonModule.{workflow.TableName}, HIS.DBConnect");

        if (entityType != null)
        {
            // RecordId is looked up as the primary key; a missing row yields null and the flag
            // changes are skipped.
            var entity = await _context.FindAsync(entityType, workflow.RecordId);

            if (entity != null)
            {
                // Each property is set only if the type declares it, so entities lacking some
                // fields are still handled; WorkflowStatus receives the Rejected enum value cast
                // to byte.
                entity.GetType().GetProperty("WorkflowStatus")
                    ?.SetValue(entity, (byte)WorkflowHelper.Rejected);

                entity.GetType().GetProperty("IsLocked")
                    ?.SetValue(entity, false);

                entity.GetType().GetProperty("UnderUserApporval")
                    ?.SetValue(entity, null);

                entity.GetType().GetProperty("ModifyBy")
                    ?.SetValue(entity, approverId);

                entity.GetType().GetProperty("ModifyOn")
                    ?.SetValue(entity, DateTime.UtcNow);

                // Handle rejection for new created records — soft delete them
                if (string.Equals(workflow.RequestType, "Create", StringComparison.OrdinalIgnoreCase))
                {
                    // Only Create rejections are soft-deleted; rejected Update or Delete requests
                    // leave the record active and just unlocked.
                    entity.GetType().GetProperty("IsActive")
                        ?.SetValue(entity, false);

                    entity.GetType().GetProperty("IsDelete")
                        ?.SetValue(entity, true);
                }
            }
        }

        await _context.SaveChangesAsync();
    }

    // Active level configs from the current pending level upwards.
    private async Task<List<DataApprovalMatrixMaster>> GetEligibleLevelConfigsAsync(DataApprovalRequestMaster workflow)
        => await _context.DataApprovalMatrixMaster
                    .Where(x =>
                        x.TableName == workflow.TableName &&
                        x.LevelNo >= workflow.CurrentLevel &&
                        x.IsActive == true &&
                        x.TenantId == workflow.TenantId &&
                        x.EntityId == workflow.EntityId)
                    .OrderBy(x => x.LevelNo)
                    .ToListAsync();

    // First eligible level at which the approver matches a user, role or delegation config.
    private async Task<int?> GetApproverConfiguredLevelAsync(DataApprovalRequestMaster workflow, Guid approverId)
    {
        // Ordered ascending, so the lowest match wins: at level 1, a role match at level 3 and a
        // user match at level 4 returns 3.
        var configs = await GetEligibleLevelConfigsAsync(workflow);
        foreach (var config in configs)
        {
            if (IsDirectUserApprover(config, approverId)) return config.LevelNo;
            if (await IsRoleApproverAsync(config, approverId)) return config.LevelNo;
            if (await IsDelegatedApproverAsync(config, approverId)) return config.LevelNo;
        }

        return null;
    }

    private bool IsDirectUserApprover(DataApprovalMatrixMaster config, Guid approverId)
        => config.UserId.HasValue && config.UserId.Value == approverId;

    private async Task<bool> IsRoleApproverAsync(DataApprovalMatrixMaster config, Guid approverId)
    {
        if (!config.RoleId.HasValue) return false;
        // The role mapping must be active, not deleted and scoped to the config's own tenant and
        // entity.
        return await _context.CustomUserRolesMappings.AnyAsync(x =>
            x.UserId == approverId &&
            x.RoleId == config.RoleId.Value &&
            x.IsActive == true &&
            x.IsDelete == false &&
            x.TenantId == config.TenantId &&
            x.EntityId == config.EntityId);
    }

    /// <summary>
    /// Applies only to user-based configs: the approver counts if the configured user has an active
    /// delegation to them covering now in UTC, both ends inclusive.
    /// </summary>
    private async Task<bool> IsDelegatedApproverAsync(DataApprovalMatrixMaster config, Guid approverId)
    {
        if (!config.UserId.HasValue) return false;
        var now = DateTime.UtcNow;
        return await _context.DataApprovalDelegationMaster.AnyAsync(x =>
            x.FromUserId == config.UserId.Value &&
            x.ToUserId == approverId &&
            x.IsActive == true &&
            x.StartDate <= now &&
            x.EndDate >= now &&
            x.TenantId == config.TenantId &&
            x.EntityId == config.EntityId);
    }

    /// <summary>
    /// Inserts a new entity already locked for approval, with Create history and a request, all or
    /// nothing. TEntity must expose Guid Id, TenantId and EntityId or the reads after the first
    /// save throw.
    /// </summary>
    public async Task<Guid> CreateAsync<TEntity>(TEntity entity, Guid requestedBy) where TEntity : class
    {
        // Under a retrying execution strategy an explicit transaction must run inside ExecuteAsync
        // so a transient failure replays the whole delegate.
        var strategy = _context.Database.CreateExecutionStrategy();

        return await strategy.ExecuteAsync(async () =>
        {
            await using var trx = await _context.Database.BeginTransactionAsync();

            var entityType = typeof(TEntity);

            // Any Id the caller set is overwritten with a fresh Guid.
            entityType.GetProperty("Id")?.SetValue(entity, Guid.NewGuid());
            entityType.GetProperty("CreatedBy")?.SetValue(entity, requestedBy);
            entityType.GetProperty("CreatedOn")?.SetValue(entity, DateTime.UtcNow);
            entityType.GetProperty("IsActive")?.SetValue(entity, true);
            entityType.GetProperty("IsDelete")?.SetValue(entity, false);
            entityType.GetProperty("IsLocked")?.SetValue(entity, true);
            entityType.GetProperty("UnderUserApporval")?.SetValue(entity, requestedBy.ToString());
            entityType.GetProperty("VersionNumber")?.SetValue(entity, 1L);

            _context.Set<TEntity>().Add(entity);
            await _context.SaveChangesAsync();

            var id = (Guid)entityType.GetProperty("Id")!.GetValue(entity)!;
            var tenantId = (Guid)entityType.GetProperty("TenantId")!.GetValue(entity)!;
            var entityId = (Guid)entityType.GetProperty("EntityId")!.GetValue(entity)!;
            var version = Convert.ToInt64(entityType.GetProperty("VersionNumber")!.GetValue(entity)!);

            // NewData is the entity serialized after insert, including its generated Id and audit
            // fields; OldData is null for a create.
            AddHistory(entityType.Name, id, "Create", null,
                JsonSerializer.Serialize(entity), version,
                requestedBy, tenantId, entityId);

            await _context.SaveChangesAsync();

            await CreateRequestAsync(entityType.Name, id, "Create", tenantId, entityId, requestedBy);

            await trx.CommitAsync();
            return id;
        });
    }

    /// <summary>
    /// updatedEntity is only serialized here; existingEntity is locked and an Update request
    /// opened, so the change waits on approval.
    /// </summary>
    public async Task UpdateAsync<TEntity>(
        TEntity existingEntity,
        TEntity updatedEntity,
        Guid requestedBy) where TEntity : class
    {
        ArgumentNullException.ThrowIfNull(existingEntity);
        ArgumentNullException.ThrowIfNull(updatedEntity);

        var strategy = _context.Database.CreateExecutionStrategy();

        await strategy.ExecuteAsync(async () =>
        {
            await using var trx = await _context.Database.BeginTransactionAsync();

            var entityType = typeof(TEntity);

            var id = WorkflowReflectionCache.Require<Guid>(existingEntity, "Id");
            var tenantId = WorkflowReflectionCache.Require<Guid>(existingEntity, "TenantId");
            var entityId = WorkflowReflectionCache.Require<Guid>(existingEntity, "EntityId");
            // Missing or null VersionNumber counts as 1. History gets currentVersion + 1: version
            // 3 records 4, null records 2; the entity's VersionNumber is not changed.
            var currentVersion = WorkflowReflectionCache
                .Get<long?>(existingEntity, "VersionNumber").GetValueOrDefault(1L);

            var isLocked = WorkflowReflectionCache
                .Get(existingEntity, "IsLocked") as bool? ?? false;

            // A record with IsLocked true cannot be queued again; RejectAsync is one path that
            // clears the flag.
            if (isLocked)
                throw new InvalidOperationException($"{entityType.Name} is already under workflow approval.");

            // Both snapshots are taken before the lock and audit fields are set, so OldData shows
            // the record as it was.
            var oldData = JsonSerializer.Serialize(existingEntity);
            var newData = JsonSerializer.Serialize(updatedEntity);

            WorkflowReflectionCache.Set(existingEntity, "IsLocked", true);
            WorkflowReflectionCache.Set(existingEntity, "UnderUserApporval", requestedBy.ToString());
            WorkflowReflectionCache.Set(existingEntity, "ModifyBy", requestedBy);
            WorkflowReflectionCache.Set(existingEntity, "ModifyOn", DateTime.UtcNow);

            AddHistory(entityType.Name, id, "Update", oldData, newData,
                currentVersion + 1, requestedBy, tenantId, entityId);

            await _context.SaveChangesAsync();

            await CreateRequestAsync(entityType.Name, id, "Update", tenantId, entityId, requestedBy);

            await trx.CommitAsync();
        });
    }

    public async Task DeleteAsync<TEntity>(TEntity entity, Guid requestedBy) where TEntity : class
    {
        var strategy = _context.Database.CreateExecutionStrategy();

        await strategy.ExecuteAsync(async () =>
        {
            await using var trx = await _context.Database.BeginTransactionAsync();

            var entityType = typeof(TEntity);

            // A missing IsLocked property or a null value counts as unlocked.
            if ((bool?)entityType.GetProperty("IsLocked")?.GetValue(entity) ?? false)
                throw new InvalidOperationException($"{entityType.Name} is already under workflow approval.");

            var id = (Guid)entityType.GetProperty("Id")!.GetValue(entity)!;
            var tenantId = (Guid)entityType.GetProperty("TenantId")!.GetValue(entity)!;
            var entityId = (Guid)entityType.GetProperty("EntityId")!.GetValue(entity)!;

            // A null VersionNumber converts to 0; unlike UpdateAsync, history keeps the current
            // version without incrementing.
            var currentVersion = Convert.ToInt64(entityType.GetProperty("VersionNumber")!.GetValue(entity));

            entityType.GetProperty("IsLocked")?.SetValue(entity, true);
            entityType.GetProperty("UnderUserApporval")?.SetValue(entity, requestedBy.ToString());
            entityType.GetProperty("ModifyBy")?.SetValue(entity, requestedBy);
            entityType.GetProperty("ModifyOn")?.SetValue(entity, DateTime.UtcNow);

            // Serialized after the lock and ModifyBy/ModifyOn fields are set, so OldData already
            // shows IsLocked true; NewData is null because the row is not removed here.
            AddHistory(entityType.Name, id, "Delete",
                JsonSerializer.Serialize(entity), null,
                currentVersion, requestedBy, tenantId, entityId);

            await _context.SaveChangesAsync();

            await CreateRequestAsync(entityType.Name, id, "Delete", tenantId, entityId, requestedBy);

            await trx.CommitAsync();
        });
    }

    private void AddHistory(
        string tableName, Guid recordId, string actionType,
        string? oldData, string? newData, long versionNumber,
        Guid requestedBy, Guid tenantId, Guid entityId)
    {
        var history = new HIS_MasterHistory
        {
            Id = Guid.NewGuid(),
            TableName = tableName,
            RecordId = recordId,
            ActionType = actionType,
            OldData = oldData,
            NewData = newData,
            VersionNumber = versionNumber,
            RequestedBy = requestedBy,
            RequestedOn = DateTime.UtcNow,
            TenantId = tenantId,
            EntityId = entityId
        };

        _context.HIS_MasterHistory.Add(history);
    }

    /// <summary>
    /// Picks the request with the latest RequestedOn. With none, the default DTO comes back: null
    /// id, Status "Approved", levels 0, unlocked.
    /// </summary>
    public async Task<WorkflowStateDTO> GetLatestStateAsync(string tableName, Guid recordId)
    {
        var w = await _context.DataApprovalRequestMaster
            .Where(x => x.TableName == tableName && x.RecordId == recordId)
            .OrderByDescending(x => x.RequestedOn)
            .FirstOrDefaultAsync();

        if (w == null) return new WorkflowStateDTO();

        // IsLocked follows the request status, true only while Pending, not the entity's own
        // IsLocked field.
        return new WorkflowStateDTO
        {
            WorkflowRequestId = w.Id,
            Status = w.Status,
            CurrentLevel = w.CurrentLevel,
            TotalLevel = w.TotalLevel,
            IsLocked = string.Equals(w.Status, WorkflowHelper.PendingText, StringComparison.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// Records without any request are absent from the result rather than mapped to a default DTO.
    /// Grouping by RecordId keeps the dictionary keys unique.
    /// </summary>
    public async Task<Dictionary<Guid, WorkflowStateDTO>> GetLatestStatesAsync(
        string tableName, IEnumerable<Guid> recordIds)
    {
        var ids = recordIds.ToList();
        var requests = await _context.DataApprovalRequestMaster
            .Where(x => x.TableName == tableName && ids.Contains(x.RecordId))
            .GroupBy(x => x.RecordId)
            .Select(g => g.OrderByDescending(x => x.RequestedOn).First())
            .ToListAsync();

        return requests.ToDictionary(
            w => w.RecordId,
            w => new WorkflowStateDTO
            {
                WorkflowRequestId = w.Id,
                Status = w.Status,
                CurrentLevel = w.CurrentLevel,
                TotalLevel = w.TotalLevel,
                IsLocked = string.Equals(w.Status, WorkflowHelper.PendingText, StringComparison.OrdinalIgnoreCase)
            });
    }
}
