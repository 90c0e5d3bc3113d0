/*
 * Exposes the workflow statuses both as enum values and as the text stored on request rows.
 */
namespace HIS.Workflow.Helpers;

public static class WorkflowHelper
{
    /// <summary>
    /// Final once current reaches total: 3 of 3 is final, 2 of 3 is not, and 4 of 3 also counts.
    /// </summary>
    public static bool IsFinalLevel(int current, int total) => current >= total;

    public static WorkflowStatusEnum Pending => WorkflowStatusEnum.Pending;
    public static WorkflowStatusEnum Approved => WorkflowStatusEnum.Approved;
    public static WorkflowStatusEnum Rejected => WorkflowStatusEnum.Rejected;

    public static string PendingText => WorkflowStatusEnum.Pending.ToString();
    public static string ApprovedText => WorkflowStatusEnum.Approved.ToString();
    public static string RejectedText => WorkflowStatusEnum.Rejected.ToString();
}
