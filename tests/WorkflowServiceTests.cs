/*
 * Runs the approval workflow against an in-memory SQLite database, with a matrix for
 * DepartmentMaster seeded before each test. Each test drives the service through create, update,
 * delete, approve or reject. It then reads the outcome through Fresh, a second context on the same
 * connection, so the checks see saved rows rather than objects tracked by the service's context.
 * The helpers build a pending or a fully approved department. The fully approved one needs a
 * single approval by level 3's user, because approving above the current level auto-approves the
 * levels skipped.
 */
using System.Text.Json;
using HIS.DBConnect;
using HIS.DBConnect.Entities.ApprovalModule;
using HIS.DBConnect.Entities.CommonModule;
using HIS.DBConnect.Entities.UserModule;
using HIS.Workflow.Engines;
using HIS.Workflow.Helpers;
using HIS.Workflow.Services;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace HIS.Workflow.Tests;

/// <summary>
/// Levels of DepartmentMaster: 1 a user (with a delegate now and one whose window has passed),
/// 2 a role, 3 a user, and an inactive level 4.
/// </summary>
public sealed class WorkflowServiceTests : IDisposable
{
    /// <summary>
    /// Matrix rows and requests name the table by the entity's class name.
    /// </summary>
    private const string Table = nameof(DepartmentMaster);

    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own Guids and its own
    /// seed.
    /// </summary>
    private readonly Guid _tenant = Guid.NewGuid(), _entity = Guid.NewGuid(), _clerk = Guid.NewGuid(),
        _level1 = Guid.NewGuid(), _roleHolder = Guid.NewGuid(), _level3 = Guid.NewGuid(),
        _deputy = Guid.NewGuid(), _lateDeputy = Guid.NewGuid(), _outsider = Guid.NewGuid();

    /// <summary>
    /// The in-memory database exists only while this connection stays open, and every context from
    /// Fresh shares it.
    /// </summary>
    private readonly SqliteConnection _connection = new("Data Source=:memory:");
    private readonly HISDBConnect _db;
    private readonly WorkflowService _workflow;

    /// <summary>
    /// Seeds active levels 1 to 3 and an inactive level 4 whose user is _outsider, one role mapping
    /// for _roleHolder at level 2, and two delegations from _level1. One delegation covers now and
    /// the other ended a day ago.
    /// </summary>
    public WorkflowServiceTests()
    {
        _connection.Open();
        _db = Fresh();
        _db.Database.EnsureCreated();
        var role = Guid.NewGuid();
        _db.DataApprovalMatrixMaster.AddRange(
            Level(1, _level1, null, true), Level(2, null, role, true), Level(3, _level3, null, true), Level(4, _outsider, null, false));
        _db.CustomUserRolesMappings.Add(new CustomUserRolesMapping
        {
            Id = Guid.NewGuid(), UserId = _roleHolder, RoleId = role, IsActive = true, TenantId = _tenant, EntityId = _entity
        });
        _db.DataApprovalDelegationMaster.AddRange(Delegation(_deputy, -1, 1), Delegation(_lateDeputy, -3, -1));
        _db.SaveChanges();
        // The service works through _db, so seed changes saved through _db are what it reads next.
        _workflow = new WorkflowService(_db);
    }

    /// <summary>
    /// The connection is disposed last, which drops the in-memory database.
    /// </summary>
    public void Dispose()
    {
        _db.Dispose();
        _connection.Dispose();
    }

    /// <summary>
    /// A new context starts with an empty change tracker, so its queries read what was actually
    /// saved.
    /// </summary>
    private HISDBConnect Fresh() => new(new DbContextOptionsBuilder<HISDBConnect>().UseSqlite(_connection).Options);

    private DataApprovalMatrixMaster Level(int level, Guid? user, Guid? role, bool active) => new()
    {
        Id = Guid.NewGuid(), TableName = Table, LevelNo = level, UserId = user, RoleId = role, IsActive = active,
        TenantId = _tenant, EntityId = _entity
    };

    /// <summary>
    /// The offsets are days from now: (-1, 1) covers the present and (-3, -1) ended a day ago.
    /// Every delegation is from _level1.
    /// </summary>
    private DataApprovalDelegationMaster Delegation(Guid to, int startDays, int endDays) => new()
    {
        Id = Guid.NewGuid(), FromUserId = _level1, ToUserId = to, IsActive = true, TenantId = _tenant, EntityId = _entity,
        StartDate = DateTime.UtcNow.AddDays(startDays), EndDate = DateTime.UtcNow.AddDays(endDays)
    };

    /// <summary>
    /// Looks up the pending request by the Id the create set on the record.
    /// </summary>
    private async Task<(DepartmentMaster Record, Guid Request)> CreateDepartmentAsync(string name = "Cardiology")
    {
        var record = new DepartmentMaster { Name = name, TenantId = _tenant, EntityId = _entity };
        await _workflow.CreateAsync(record, _clerk);
        return (record, await RequestOfAsync(record));
    }

    /// <summary>
    /// The ! assumes a request exists; for a record with no request the id is null, as the
    /// GetLatestState test shows.
    /// </summary>
    private async Task<Guid> RequestOfAsync(DepartmentMaster record) =>
        (await _workflow.GetLatestStateAsync(Table, record.Id)).WorkflowRequestId!.Value;

    /// <summary>
    /// A single approval by _level3 completes every level. The result is an approved, unlocked
    /// record at version 2.
    /// </summary>
    private async Task<DepartmentMaster> ApprovedDepartmentAsync()
    {
        var (record, request) = await CreateDepartmentAsync();
        await _workflow.ApproveAsync(request, _level3);
        return record;
    }

    [Fact]
    public async Task CreateRequest_StoresPendingAtLevelOne_WithHighestActiveLevel()
    {
        var recordId = Guid.NewGuid();
        // TotalLevel comes out as 3, not 4, because level 4 is inactive.
        var id = await _workflow.CreateRequestAsync(Table, recordId, "Create", _tenant, _entity, _clerk);

        using var db = Fresh();
        var request = db.DataApprovalRequestMaster.Single(x => x.Id == id);
        Assert.Equal((recordId, "Pending", 1, 3), (request.RecordId, request.Status, request.CurrentLevel, request.TotalLevel));
        // A table with no matrix rows throws a plain Exception, and ThrowsAsync<Exception> matches
        // that exact type only.
        var error = await Assert.ThrowsAsync<Exception>(() =>
            _workflow.CreateRequestAsync("WardMaster", recordId, "Create", _tenant, _entity, _clerk));
        Assert.Equal("No workflow levels configured for table WardMaster", error.Message);
    }

    [Fact]
    public async Task CanApprove_MatrixUserRoleHolderAndDelegateInWindow_OnlyWhilePending()
    {
        var (_, request) = await CreateDepartmentAsync();

        // At level 1, the approvers of every active level qualify, and so does the delegate whose
        // window covers now. The expired delegate, the inactive level's user and an unknown
        // request are refused.
        Assert.True(await _workflow.CanApproveAsync(request, _level1));
        Assert.True(await _workflow.CanApproveAsync(request, _level3));
        Assert.True(await _workflow.CanApproveAsync(request, _roleHolder));
        Assert.True(await _workflow.CanApproveAsync(request, _deputy));
        Assert.False(await _workflow.CanApproveAsync(request, _lateDeputy));
        Assert.False(await _workflow.CanApproveAsync(request, _outsider));
        Assert.False(await _workflow.CanApproveAsync(Guid.NewGuid(), _level1));

        // The role holder's approval moves the request to level 3, so _level1 drops out and
        // _level3 still qualifies.
        await _workflow.ApproveAsync(request, _roleHolder);
        Assert.False(await _workflow.CanApproveAsync(request, _level1));
        Assert.True(await _workflow.CanApproveAsync(request, _level3));
        await _workflow.ApproveAsync(request, _level3);
        // Once the last level is approved, nobody can approve.
        Assert.False(await _workflow.CanApproveAsync(request, _level3));
    }

    [Fact]
    public async Task CanApprove_RoleMappingMustBeActiveNotDeletedAndOfTheSameTenant()
    {
        var (_, request) = await CreateDepartmentAsync();
        // Single holds because the constructor seeded exactly one mapping.
        var mapping = _db.CustomUserRolesMappings.Single();

        // Each step breaks one condition and restores the previous one, so each refusal comes from
        // that condition alone: inactive, then deleted, then another tenant.
        mapping.IsActive = false;
        _db.SaveChanges();
        Assert.False(await _workflow.CanApproveAsync(request, _roleHolder));
        (mapping.IsActive, mapping.IsDelete) = (true, true);
        _db.SaveChanges();
        Assert.False(await _workflow.CanApproveAsync(request, _roleHolder));
        (mapping.IsDelete, mapping.TenantId) = (false, Guid.NewGuid());
        _db.SaveChanges();
        Assert.False(await _workflow.CanApproveAsync(request, _roleHolder));
    }

    [Fact]
    public async Task Approve_MovesThroughTheLevels_AndCommitsTheRecordAtTheLast()
    {
        var (_, request) = await CreateDepartmentAsync();

        // The deputy acts for _level1, and the action row records the deputy as approver.
        await _workflow.ApproveAsync(request, _deputy);
        using (var db = Fresh())
        {
            var w = db.DataApprovalRequestMaster.Single(x => x.Id == request);
            Assert.Equal(("Pending", 2), (w.Status, w.CurrentLevel));
            var record = db.DepartmentMaster.Single();
            // The record's ApprovalLevel shows the completed level 1 while the request already
            // points at level 2.
            Assert.Equal((1, (byte)WorkflowStatusEnum.Pending, true), (record.ApprovalLevel, record.WorkflowStatus, record.IsLocked));
            var row = db.DataApprovalTriagingMaster.Single();
            Assert.Equal((request, 1, _deputy, "Approved"), (row.WorkflowRequestId, row.LevelNo, row.ApprovedBy, row.Status));
        }

        await _workflow.ApproveAsync(request, _roleHolder);
        await _workflow.ApproveAsync(request, _level3);
        using (var db = Fresh())
        {
            Assert.Equal("Approved", db.DataApprovalRequestMaster.Single(x => x.Id == request).Status);
            var record = db.DepartmentMaster.Single();
            // After three approvals the version is 2 (it was 1 at create), the lock and requester
            // text are cleared, and the record is active.
            Assert.Equal((3, (byte)WorkflowStatusEnum.Approved, false, null, 2L, true),
                (record.ApprovalLevel, record.WorkflowStatus, record.IsLocked, record.UnderUserApporval, record.VersionNumber, record.IsActive));
            Assert.Equal([1, 2, 3], db.DataApprovalTriagingMaster.Select(x => x.LevelNo).OrderBy(x => x).ToList());
        }

        // The engine saves the final approval of a request whose record is not found.
        var orphan = await _workflow.CreateRequestAsync(Table, Guid.NewGuid(), "Delete", _tenant, _entity, _clerk);
        using (var db = Fresh())
        {
            var w = db.DataApprovalRequestMaster.Single(x => x.Id == orphan);
            // Jumping CurrentLevel to TotalLevel makes the next call the final approval without
            // any earlier rows.
            w.CurrentLevel = w.TotalLevel;
            // The engine runs directly on a context that holds no department with this RecordId.
            await new ApprovalEngine(db).ProcessApprovalAsync(w);
        }
        using (var db = Fresh())
            Assert.Equal("Approved", db.DataApprovalRequestMaster.Single(x => x.Id == orphan).Status);
    }

    [Fact]
    public async Task Approve_ByAHigherLevelApprover_AutoApprovesTheSkippedLevels()
    {
        var (_, request) = await CreateDepartmentAsync();

        // _roleHolder belongs to level 2 but acts while the request is at level 1.
        await _workflow.ApproveAsync(request, _roleHolder);

        using var db = Fresh();
        var rows = db.DataApprovalTriagingMaster.OrderBy(x => x.LevelNo).Select(x => new { x.LevelNo, x.Status }).ToList();
        // The action is logged as Approved at level 1 and the skipped level 2 as AutoApproved;
        // anonymous types compare by value.
        Assert.Equal([new { LevelNo = 1, Status = "Approved" }, new { LevelNo = 2, Status = "AutoApproved" }], rows);
        // The request moves on to level 3 while the record's ApprovalLevel is 2.
        Assert.Equal(3, db.DataApprovalRequestMaster.Single().CurrentLevel);
        Assert.Equal(2, db.DepartmentMaster.Single().ApprovalLevel);
    }

    [Fact]
    public async Task ApproveAndReject_RefuseOutsidersAndClosedRequests()
    {
        var (_, request) = await CreateDepartmentAsync();

        // The inactive level's user and the expired delegate are both refused.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _workflow.ApproveAsync(request, _outsider));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _workflow.RejectAsync(request, _lateDeputy, "no"));
        await _workflow.RejectAsync(request, _level1, "Duplicate");
        // A rejected request cannot be approved, so only its rejection row is stored.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _workflow.ApproveAsync(request, _level3));

        var (_, approved) = await CreateDepartmentAsync("Neurology");
        await _workflow.ApproveAsync(approved, _level3);
        // A request that is already approved cannot be rejected either.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _workflow.RejectAsync(approved, _level3, "late"));

        using var db = Fresh();
        Assert.Equal(["Approved", "Rejected"], db.DataApprovalRequestMaster.OrderBy(x => x.Status).Select(x => x.Status).ToList());
        Assert.Single(db.DataApprovalTriagingMaster, x => x.WorkflowRequestId == request);
    }

    [Fact]
    public async Task Reject_UnlocksTheRecord_AndSoftDeletesARejectedCreate()
    {
        var (record, request) = await CreateDepartmentAsync();

        // The level 2 role holder rejects while the request is at level 1, and the row is logged
        // at level 1.
        await _workflow.RejectAsync(request, _roleHolder, "Duplicate of Cardiology Unit");

        using var db = Fresh();
        Assert.Equal("Rejected", db.DataApprovalRequestMaster.Single().Status);
        var row = db.DataApprovalTriagingMaster.Single();
        Assert.Equal((1, _roleHolder, "Rejected", "Duplicate of Cardiology Unit"), (row.LevelNo, row.ApprovedBy, row.Status, row.Remarks));
        var stored = db.DepartmentMaster.Single(x => x.Id == record.Id);
        // A rejected create leaves the record unlocked, inactive and soft-deleted, with ModifyBy
        // set to the rejecter.
        Assert.Equal((false, (byte)WorkflowStatusEnum.Rejected, null, _roleHolder, false, true),
            (stored.IsLocked, stored.WorkflowStatus, stored.UnderUserApporval, stored.ModifyBy, stored.IsActive, stored.IsDelete));
    }

    [Fact]
    public async Task Reject_OfAnUpdateOrDelete_KeepsTheRecordLive()
    {
        var record = await ApprovedDepartmentAsync();
        await _workflow.DeleteAsync(record, _clerk);

        // Rejecting the delete unlocks the record and leaves it active and not deleted.
        await _workflow.RejectAsync(await RequestOfAsync(record), _level1, "Still in use");

        using var db = Fresh();
        var stored = db.DepartmentMaster.Single();
        Assert.Equal((false, true, false), (stored.IsLocked, stored.IsActive, stored.IsDelete));
    }

    [Fact]
    public async Task Create_SavesTheLockedRecordWithHistoryAndAPendingRequest()
    {
        var record = new DepartmentMaster { Name = "Cardiology", TenantId = _tenant, EntityId = _entity };

        var id = await _workflow.CreateAsync(record, _clerk);

        using var db = Fresh();
        var stored = db.DepartmentMaster.Single();
        Assert.NotEqual(Guid.Empty, id);
        Assert.Equal((id, _clerk, true, false, true, _clerk.ToString(), 1L),
            (stored.Id, stored.CreatedBy, stored.IsActive, stored.IsDelete, stored.IsLocked, stored.UnderUserApporval, stored.VersionNumber));
        var history = db.HIS_MasterHistory.Single();
        Assert.Equal((Table, id, "Create", null, 1L), (history.TableName, history.RecordId, history.ActionType, history.OldData, history.VersionNumber));
        Assert.Equal("Cardiology", JsonSerializer.Deserialize<DepartmentMaster>(history.NewData!)!.Name);
        var request = db.DataApprovalRequestMaster.Single();
        Assert.Equal((id, "Create", "Pending", _clerk), (request.RecordId, request.RequestType, request.Status, request.RequestedBy));
    }

    [Fact]
    public async Task Create_OnATableWithNoActiveLevels_LeavesNothingBehind()
    {
        // ExecuteUpdate writes straight to the database, so every matrix row is inactive before
        // the create.
        _db.DataApprovalMatrixMaster.ExecuteUpdate(s => s.SetProperty(x => x.IsActive, false));

        await Assert.ThrowsAsync<Exception>(() =>
            _workflow.CreateAsync(new DepartmentMaster { Name = "Cardiology", TenantId = _tenant, EntityId = _entity }, _clerk));

        using var db = Fresh();
        // After the failure, none of the three tables holds a row.
        Assert.Empty(db.DepartmentMaster);
        Assert.Empty(db.HIS_MasterHistory);
        Assert.Empty(db.DataApprovalRequestMaster);
    }

    [Fact]
    public async Task Update_StagesTheChange_AndAppliesItOnlyAtFinalApproval()
    {
        var record = await ApprovedDepartmentAsync();
        // The staged copy shares the live Id and changes only the name.
        var staged = new DepartmentMaster { Id = record.Id, Name = "Cardiology and Vascular", TenantId = _tenant, EntityId = _entity, IsActive = true };

        await _workflow.UpdateAsync(record, staged, _clerk);

        using (var db = Fresh())
        {
            var live = db.DepartmentMaster.Single();
            // Until final approval the live row keeps its old name, but it is locked and names the
            // clerk as modifier.
            Assert.Equal(("Cardiology", true, _clerk), (live.Name, live.IsLocked, live.ModifyBy));
            var history = db.HIS_MasterHistory.Single(x => x.ActionType == "Update");
            // The approved record is at version 2, so the staged change is numbered 3, which the
            // live row takes at final approval.
            Assert.Equal(3L, history.VersionNumber);
            Assert.Equal("Cardiology", JsonSerializer.Deserialize<DepartmentMaster>(history.OldData!)!.Name);
            Assert.Equal("Cardiology and Vascular", JsonSerializer.Deserialize<DepartmentMaster>(history.NewData!)!.Name);
            Assert.Equal("Pending", db.DataApprovalRequestMaster.Single(x => x.RequestType == "Update").Status);
        }

        await _workflow.ApproveAsync(await RequestOfAsync(record), _level3);
        using (var db = Fresh())
        {
            var live = db.DepartmentMaster.Single();
            Assert.Equal(("Cardiology and Vascular", false, 3L), (live.Name, live.IsLocked, live.VersionNumber));
        }
    }

    [Fact]
    public async Task FinalCommit_OfAnUpdate_KeepsTheProtectedFields()
    {
        var record = await ApprovedDepartmentAsync();
        var created = (record.Id, record.CreatedBy, record.CreatedOn);
        // The staged copy changes every protected field, Id, owners, tenant, entity, lock and
        // workflow fields included, to show which ones the commit keeps.
        var staged = new DepartmentMaster
        {
            Id = Guid.NewGuid(), Name = "Renamed", TenantId = Guid.NewGuid(), EntityId = Guid.NewGuid(), CreatedBy = Guid.NewGuid(),
            CreatedOn = DateTime.UnixEpoch, IsActive = true, IsLocked = true, UnderUserApporval = "x", VersionNumber = 99,
            WorkflowStatus = (byte)WorkflowStatusEnum.Rejected, ApprovalLevel = 9
        };
        await _workflow.UpdateAsync(record, staged, _clerk);
        await _workflow.ApproveAsync(await RequestOfAsync(record), _level3);

        using var db = Fresh();
        var live = db.DepartmentMaster.Single();
        Assert.Equal("Renamed", live.Name);
        Assert.Equal(created, (live.Id, live.CreatedBy, live.CreatedOn));
        Assert.Equal((_tenant, _entity), (live.TenantId, live.EntityId));
        // The workflow fields come from the approval, not from the staged copy: unlocked, version
        // 3, Approved, level 3.
        Assert.Equal((false, null, 3L, (byte)WorkflowStatusEnum.Approved, 3),
            (live.IsLocked, live.UnderUserApporval, live.VersionNumber, live.WorkflowStatus, live.ApprovalLevel));
    }

    [Fact]
    public async Task Delete_LocksTheRecord_AndSoftDeletesItAtFinalApproval()
    {
        var record = await ApprovedDepartmentAsync();

        await _workflow.DeleteAsync(record, _clerk);

        using (var db = Fresh())
        {
            Assert.True(db.DepartmentMaster.Single().IsLocked);
            var history = db.HIS_MasterHistory.Single(x => x.ActionType == "Delete");
            // Delete history carries the current version 2 and no NewData, unlike the update's
            // history, which is numbered 3.
            Assert.Equal((2L, null), (history.VersionNumber, history.NewData));
            Assert.Equal("Pending", db.DataApprovalRequestMaster.Single(x => x.RequestType == "Delete").Status);
        }

        await _workflow.ApproveAsync(await RequestOfAsync(record), _level3);
        using (var db = Fresh())
        {
            var stored = db.DepartmentMaster.Single();
            // Final approval soft-deletes, deactivates and unlocks the record, and raises its
            // version to 3.
            Assert.Equal((true, false, false, 3L), (stored.IsDelete, stored.IsActive, stored.IsLocked, stored.VersionNumber));
        }
    }

    [Fact]
    public async Task UpdateAndDelete_RefuseALockedRecord()
    {
        // A just-created record is locked while its create request is pending.
        var (record, _) = await CreateDepartmentAsync();

        await Assert.ThrowsAsync<InvalidOperationException>(() => _workflow.UpdateAsync(record, new DepartmentMaster(), _clerk));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _workflow.DeleteAsync(record, _clerk));

        using var db = Fresh();
        // Both refusals happen before anything is written, so only the create's history and
        // request remain.
        Assert.Single(db.HIS_MasterHistory);
        Assert.Single(db.DataApprovalRequestMaster);
    }

    [Fact]
    public async Task GetLatestState_ReadsTheNewestRequest_OrApprovedWhenNone()
    {
        var record = await ApprovedDepartmentAsync();
        await _workflow.DeleteAsync(record, _clerk);

        var state = await _workflow.GetLatestStateAsync(Table, record.Id);
        var none = await _workflow.GetLatestStateAsync(Table, Guid.NewGuid());

        // The newest request is the pending delete at level 1 of 3, not the earlier approved
        // create.
        Assert.Equal(("Pending", 1, 3, true), (state.Status, state.CurrentLevel, state.TotalLevel, state.IsLocked));
        Assert.Equal(_db.DataApprovalRequestMaster.Single(x => x.RequestType == "Delete").Id, state.WorkflowRequestId);
        // A record with no request reads as approved and unlocked, with no request id.
        Assert.Equal(("Approved", false, null), (none.Status, none.IsLocked, none.WorkflowRequestId));
    }

    [Fact]
    public async Task GetLatestStates_GivesEachRecordWithARequestItsNewest()
    {
        var approved = await ApprovedDepartmentAsync();
        await _workflow.DeleteAsync(approved, _clerk);
        var (pending, _) = await CreateDepartmentAsync("Neurology");

        // The unknown id gets no entry, which leaves two in the dictionary.
        var states = await _workflow.GetLatestStatesAsync(Table, [approved.Id, pending.Id, Guid.NewGuid()]);

        Assert.Equal(2, states.Count);
        // The approved record's entry is its newer delete request.
        Assert.Equal(await RequestOfAsync(approved), states[approved.Id].WorkflowRequestId);
        Assert.Equal(("Pending", 1, true), (states[pending.Id].Status, states[pending.Id].CurrentLevel, states[pending.Id].IsLocked));
    }
}
