namespace BraviDor.Data.Managers.Models;

/// <summary>A media (installation sources) with its revisions, kept in media/{id}/media.xml.</summary>
public class MediaInfo
{
    public Guid Id { get; set; }

    public string Vendor { get; set; }

    public string Name { get; set; }

    public string Language { get; set; }

    public string Version { get; set; }

    public List<MediaRevision> Revisions { get; set; } = new();
}

public class MediaRevision
{
    public Guid MediaId { get; set; }

    /// <summary>
    /// Numbered from 1 within a media; a deleted revision's number is not reused.
    /// </summary>
    public int RevisionNo { get; set; }
}
