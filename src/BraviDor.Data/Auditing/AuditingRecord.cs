namespace BraviDor.Data.Auditing;

public enum ChangeType
{
    Added,
    Modified,
    Deleted
}

/// <summary>One change of an object of the environment: who changed what, and when.</summary>
public class AuditingRecord
{
    public Guid ObjectId { get; set; }

    public string ObjectName { get; set; }

    public string ObjectType { get; set; }

    public ChangeType ChangeType { get; set; }

    public string User { get; set; }

    public DateTime Date { get; set; }
}
