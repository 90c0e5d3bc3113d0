/*
 * One Entity Framework Core context holds sets for the approval matrix, requests, per-level
 * actions, delegations, change history, user-role mappings and departments.
 */
using HIS.DBConnect.Entities.ApprovalModule;
using HIS.DBConnect.Entities.CommonModule;
using HIS.DBConnect.Entities.UserModule;
using HIS.DBConnect.Entities.WorkflowModule;
using Microsoft.EntityFrameworkCore;

namespace HIS.DBConnect;

/// <summary>
/// The HIS data context; the caller picks the database provider through the options.
/// </summary>
public class HISDBConnect : DbContext
{
    /// <summary>
    /// The options come from the caller, so the example and the tests bind the context to an open
    /// in-memory SQLite connection.
    /// </summary>
    public HISDBConnect(DbContextOptions<HISDBConnect> options) : base(options)
    {
    }

    /// <summary>
    /// Each set property calls Set&lt;T&gt;() on every read instead of holding a field, so none of
    /// them can be null.
    /// </summary>
    public DbSet<DataApprovalMatrixMaster> DataApprovalMatrixMaster => Set<DataApprovalMatrixMaster>();

    public DbSet<DataApprovalRequestMaster> DataApprovalRequestMaster => Set<DataApprovalRequestMaster>();

    public DbSet<DataApprovalTriagingMaster> DataApprovalTriagingMaster => Set<DataApprovalTriagingMaster>();

    public DbSet<DataApprovalDelegationMaster> DataApprovalDelegationMaster => Set<DataApprovalDelegationMaster>();

    public DbSet<HIS_MasterHistory> HIS_MasterHistory => Set<HIS_MasterHistory>();

    public DbSet<CustomUserRolesMapping> CustomUserRolesMappings => Set<CustomUserRolesMapping>();

    public DbSet<DepartmentMaster> DepartmentMaster => Set<DepartmentMaster>();
}
