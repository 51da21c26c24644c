namespace BraviDor.Data.Maintenance;

/// <summary>Maintenance state of a collection or computer, written by the AM agents.</summary>
public class MaintenanceStatus
{
    public string Status { get; set; }

    public string Message { get; set; }

    public DateTime Date { get; set; }
}
