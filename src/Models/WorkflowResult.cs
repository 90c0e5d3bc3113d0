/*
 * Holds an approval step's outcome: final or rejected flags, status and message text, the level
 * out of the total, and the next approver's user or role.
 */
using System;

namespace HIS.Workflow.Models;

public class WorkflowResult
{
    public bool IsFinalApproval { get; set; }

    public string Status { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;

    public int CurrentLevel { get; set; }

    public int TotalLevel { get; set; }

    public Guid? NextApproverUserId { get; set; }

    public Guid? NextApproverRoleId { get; set; }

    public bool IsRejected { get; set; }
}
