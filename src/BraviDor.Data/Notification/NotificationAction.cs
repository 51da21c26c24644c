namespace BraviDor.Data.Notification;

public interface INotificationAction
{
    Guid Id { get; }

    string Title { get; }

    string Message { get; }

    DateTime Date { get; }

    bool IsRead { get; set; }
}

/// <summary>A notification for the users of an environment, kept in notifications/{id}.xml.</summary>
public class NotificationAction : INotificationAction
{
    public Guid Id { get; set; }

    public string Title { get; set; }

    public string Message { get; set; }

    public DateTime Date { get; set; }

    public bool IsRead { get; set; }
}
