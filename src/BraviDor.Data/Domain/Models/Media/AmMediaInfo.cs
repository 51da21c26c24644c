namespace BraviDor.Data.Domain.Models.Media;

/// <summary>A media (installation sources) and its revisions.</summary>
public class AmMediaInfo
{
    private AmMediaInfo()
    {
    }

    public Guid EnvironmentId { get; private set; }

    public Guid Id { get; set; }

    public string Vendor { get; set; }

    public string Name { get; set; }

    public string Language { get; set; }

    public string Version { get; set; }

    public List<AmMediaRevision> Revisions { get; set; } = new();

    /// <summary>Revisions to remove on the next update.</summary>
    public List<AmMediaRevision> DeletedRevisions { get; set; } = new();

    public static AmMediaInfo NewAmMediaInfo(Guid environmentId) => new() { EnvironmentId = environmentId };
}

public class AmMediaRevision
{
    public Guid MediaId { get; set; }

    public int RevisionNo { get; set; }

    /// <summary>The content to store as this revision; empty for a stored revision.</summary>
    public AmRevisionContents RevisionContents { get; set; } = new();

    public bool IsNew { get; private set; } = true;

    /// <summary>Marks the revision as stored: it has no content left to store.</summary>
    public void MarkOld() => (IsNew, RevisionContents) = (false, new AmRevisionContents());
}

public class AmRevisionContents
{
    /// <summary>Path of the file or folder to store.</summary>
    public string Path { get; set; }

    public string GetContent() => Path;
}
