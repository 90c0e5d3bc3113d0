/*
 * Builds an in-memory SQLite database and seeds a two-level matrix for DepartmentMaster, a role
 * mapping and a delegation. It then takes one department through the workflow: a create approved
 * by a delegate and a role holder, an update that refuses an outsider before two approvals, and a
 * delete that is rejected. After each step it prints the newest request's state beside the
 * in-memory record's fields, and at the end it prints the batch lookup.
 */
using HIS.DBConnect;
using HIS.DBConnect.Entities.ApprovalModule;
using HIS.DBConnect.Entities.CommonModule;
using HIS.DBConnect.Entities.UserModule;
using HIS.Workflow.Services;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

// One SQLite database in memory, kept open for the run.
using var connection = new SqliteConnection("Data Source=:memory:");
connection.Open();
using var db = new HISDBConnect(new DbContextOptionsBuilder<HISDBConnect>().UseSqlite(connection).Options);
// EnsureCreated builds the tables from the model, and it must run before the seed rows are added.
db.Database.EnsureCreated();

var tenantId = Guid.NewGuid();
var entityId = Guid.NewGuid();
var clerk = Guid.NewGuid();
var headNurse = Guid.NewGuid();
var deputy = Guid.NewGuid();
var manager = Guid.NewGuid();
var outsider = Guid.NewGuid();
var managerRole = Guid.NewGuid();
// The workflow and the matrix rows both identify the table by the entity's class name.
var table = nameof(DepartmentMaster);

// Level 1: the head nurse, whose deputy holds a delegation for today; level 2: the manager role.
db.DataApprovalMatrixMaster.AddRange(
    new DataApprovalMatrixMaster { Id = Guid.NewGuid(), TableName = table, LevelNo = 1, UserId = headNurse, IsActive = true, TenantId = tenantId, EntityId = entityId },
    new DataApprovalMatrixMaster { Id = Guid.NewGuid(), TableName = table, LevelNo = 2, RoleId = managerRole, IsActive = true, TenantId = tenantId, EntityId = entityId });
// This mapping is how the manager, whose Guid is not in the matrix, qualifies for level 2.
db.CustomUserRolesMappings.Add(new CustomUserRolesMapping
{
    Id = Guid.NewGuid(), UserId = manager, RoleId = managerRole, IsActive = true, TenantId = tenantId, EntityId = entityId
});
db.DataApprovalDelegationMaster.Add(new DataApprovalDelegationMaster
{
    Id = Guid.NewGuid(), FromUserId = headNurse, ToUserId = deputy, IsActive = true,
    StartDate = DateTime.UtcNow.AddDays(-1), EndDate = DateTime.UtcNow.AddDays(1), TenantId = tenantId, EntityId = entityId
});
// The seed is saved before the service reads the matrix.
db.SaveChanges();

var workflow = new WorkflowService(db);
// The Id is left empty; Show later reads department.Id, so the create must set it on this same
// object.
var department = new DepartmentMaster { Name = "Cardiology", TenantId = tenantId, EntityId = entityId };

// Returns the newest request's id, or Guid.Empty when the record has no request.
async Task<Guid> Show(string step)
{
    var state = await workflow.GetLatestStateAsync(table, department.Id);
    Console.WriteLine($"{step}: request {state.Status}, level {state.CurrentLevel} of {state.TotalLevel}, locked {state.IsLocked}; " +
        $"record '{department.Name}', IsLocked {department.IsLocked}, version {department.VersionNumber}, IsActive {department.IsActive}");
    return state.WorkflowRequestId ?? Guid.Empty;
}

// CreateAsync runs first and its result goes into the label, so Show then finds the new request.
var request = await Show("Created " + await workflow.CreateAsync(department, clerk));
await workflow.ApproveAsync(request, deputy);
await Show("Approved at level 1 by the delegate");
await workflow.ApproveAsync(request, manager);
await Show("Approved at level 2 by the role holder");

// The staged copy keeps the live Id and carries only the new name.
var staged = new DepartmentMaster { Id = department.Id, Name = "Cardiology and Vascular", TenantId = tenantId, EntityId = entityId, IsActive = true };
await workflow.UpdateAsync(department, staged, clerk);
request = await Show("Update staged");
try
{
    // The outsider appears in no matrix row, role or delegation, so the service throws.
    await workflow.ApproveAsync(request, outsider);
}
catch (UnauthorizedAccessException e)
{
    Console.WriteLine("Refused for an approver not configured: " + e.Message);
}
// The refusal leaves the request pending at level 1, so the head nurse and then the manager finish
// it.
await workflow.ApproveAsync(request, headNurse);
await workflow.ApproveAsync(request, manager);
await Show("Update approved");

await workflow.DeleteAsync(department, clerk);
request = await Show("Delete requested");
await workflow.RejectAsync(request, headNurse, "Department still has admitted patients");
await Show("Delete rejected");

// The result is a dictionary keyed by record id, and each pair is deconstructed into id and state.
foreach (var (id, state) in await workflow.GetLatestStatesAsync(table, [department.Id]))
    Console.WriteLine($"Latest state of {id}: {state.Status}, level {state.CurrentLevel} of {state.TotalLevel}, locked {state.IsLocked}");
