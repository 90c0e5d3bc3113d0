namespace HIS.Workflow.Helpers
{
    /// <summary>
    /// Workflow approval status values.
    /// Stored as a byte in the database — do NOT change existing values.
    /// </summary>
    public enum WorkflowStatusEnum : byte
    {
        /// <summary>Record is saved but not yet submitted for approval.</summary>
        Draft    = 0,

        /// <summary>Record is submitted and awaiting approver action.</summary>
        Pending  = 1,

        /// <summary>Record has been approved by all levels and is live in the system.</summary>
        Approved = 2,

        /// <summary>Record was rejected by an approver.</summary>
        Rejected = 3
    }
}
