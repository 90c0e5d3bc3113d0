/*
 * Holds a department's name, audit and soft-delete fields, and the fields the workflow changes: a
 * lock, the pending requester as text, a version counter, a status byte and the approval level
 * reached.
 */
namespace HIS.DBConnect.Entities.CommonModule;

/// <summary>
/// A master record governed by the approval workflow.
/// </summary>
public class DepartmentMaster
{
    public Guid Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public Guid TenantId { get; set; }

    public Guid EntityId { get; set; }

    public Guid CreatedBy { get; set; }

    public DateTime CreatedOn { get; set; }

    public Guid? ModifyBy { get; set; }

    public DateTime? ModifyOn { get; set; }

    public bool IsActive { get; set; }

    public bool IsDelete { get; set; }

    public bool IsLocked { get; set; }

    public string? UnderUserApporval { get; set; }

    public long VersionNumber { get; set; }

    /// <summary>
    /// Holds a WorkflowStatusEnum value cast to byte.
    /// </summary>
    public byte WorkflowStatus { get; set; }

    public int ApprovalLevel { get; set; }
}
