using AM.Data.Manager.Environments;
using BraviDor.Data.Dashboard;
using BraviDor.Data.Exceptions;
using BraviDor.Data.Maintenance;
using BraviDor.Data.Managers.Models;
using BraviDor.Data.XmlPersistor.Utilities.Media;

namespace BraviDor.Data;

public partial class DataManager
{
    #region Dashboard

    private string GetMonitoringPath(Guid computerId) => Path.Combine(EnvironmentPath, "monitoring", "systems", computerId.ToString());

    /// <summary>The status the agent of the computer wrote, with its metrics; null when there is none.</summary>
    public DashboardComputer ReadComputerStatus(Guid computerId)
    {
        var computer = ReadComputerStatusOpmtimized(computerId);
        if (computer != null)
        {
            computer.Metrics = ReadComputerMetrics(computerId);
        }

        return computer;
    }

    /// <summary>The status the agent of the computer wrote, without reading its metrics; null when there is none.</summary>
    public DashboardComputer ReadComputerStatusOpmtimized(Guid computerId)
    {
        var path = Path.Combine(GetMonitoringPath(computerId), "status.xml");
        return System.IO.File.Exists(path) ? TryReadXml<DashboardComputer>(path) : null;
    }

    public List<DashboardComputerParamaterData> ReadComputerMetrics(Guid computerId)
    {
        var path = Path.Combine(GetMonitoringPath(computerId), "metrics");
        return Directory.Exists(path)
            ? Directory.GetFiles(path, "*.xml").OrderBy(f => f).Select(TryReadXml<DashboardComputerParamaterData>).Where(m => m != null).ToList()
            : new List<DashboardComputerParamaterData>();
    }

    /// <summary>The metric's name (the file name) and data; a missing or unreadable file throws an <see cref="IOException"/>.</summary>
    public KeyValuePair<string, DashboardComputerParamaterData> ReadComputerStatusMetricFile(string xmlPath)
    {
        try
        {
            return new(Path.GetFileNameWithoutExtension(xmlPath), FileUtilities.ReadXml<DashboardComputerParamaterData>(xmlPath));
        }
        catch (InvalidOperationException e)
        {
            throw new IOException($"The metric file {xmlPath} can't be read.", e);
        }
    }

    #endregion

    #region Maintenance

    private string GetMaintenancePath(Guid collectionId) => Path.Combine(EnvironmentPath, "maintenance", collectionId.ToString());

    private MaintenanceStatus ReadMaintenanceStatus(Guid collectionId, string name)
    {
        var path = Path.Combine(GetMaintenancePath(collectionId), $"{name}.xml");
        return System.IO.File.Exists(path) ? TryReadXml<MaintenanceStatus>(path) : null;
    }

    public MaintenanceStatus ReadComputerMaintenanceStatus(Guid collectionId, Guid computerId) => ReadMaintenanceStatus(collectionId, computerId.ToString());

    public MaintenanceStatus ReadCollectionMaintenanceStatus(Guid collectionId) => ReadMaintenanceStatus(collectionId, "collection");

    /// <summary>Deletes the maintenance files of the collection and its computers.</summary>
    public void ResetMaintenance(Guid collectionId)
    {
        FileUtilities.DeleteDirectory(GetMaintenancePath(collectionId));
    }

    #endregion

    #region Media

    public MediaPathResolver MediaPathResolver { get; }

    /// <summary>Reads every media of the installation, with its revisions.</summary>
    public List<MediaInfo> ReadMedia()
    {
        var mediaPath = MediaPathResolver.MediaPath;
        return !Directory.Exists(mediaPath)
            ? new List<MediaInfo>()
            : Directory.GetDirectories(mediaPath).Where(d => System.IO.File.Exists(Path.Combine(d, "media.xml")))
                .Select(d => ReadMediaInfo(d, true)).Where(m => m != null).ToList();
    }

    /// <summary>Reads the media.xml of a media folder; without its revisions unless asked.</summary>
    public MediaInfo ReadMediaInfo(string mediaInfoXmlDir, bool readRevisions)
    {
        var mediaInfo = TryReadXml<MediaInfo>(Path.Combine(mediaInfoXmlDir, "media.xml"));
        if (mediaInfo != null && !readRevisions)
        {
            mediaInfo.Revisions.Clear();
        }

        return mediaInfo;
    }

    private string GetMediaPath(Guid mediaId) => Path.Combine(MediaPathResolver.MediaPath, mediaId.ToString());

    private MediaInfo ReadStoredMedia(Guid mediaId) =>
        System.IO.File.Exists(MediaPathResolver.GetImportedMediaXmlPath(mediaId)) ? ReadMediaInfo(GetMediaPath(mediaId), true) : null;

    private void WriteMediaInfo(MediaInfo mediaInfo) => FileUtilities.WriteXml(MediaPathResolver.GetImportedMediaXmlPath(mediaInfo.Id), mediaInfo);

    /// <summary>The media's folder combined with <paramref name="pathToRevision"/>, created when asked.</summary>
    public string GetMediaFolder(MediaInfo mediaInfo, string pathToRevision, bool create)
    {
        var path = Path.Combine(GetMediaPath(mediaInfo.Id), pathToRevision ?? "");
        if (create)
        {
            Directory.CreateDirectory(path);
        }

        return path;
    }

    public string GetRevisionFolder(Guid mediaId, int revisionNo) => Path.Combine(GetMediaPath(mediaId), revisionNo.ToString());

    public void DeleteMedia(MediaInfo mediaInfo) => FileUtilities.DeleteDirectory(GetMediaPath(mediaInfo.Id));

    /// <summary>Writes the media and, when asked and there is content, adds that content as a new revision.</summary>
    public void AddMediaSynchronous(MediaInfo mediaInfo, string contentPath, bool addRevision = true)
    {
        UpdateMedia(mediaInfo);
        if (addRevision && !string.IsNullOrEmpty(contentPath))
        {
            AddRevisionSynchronous(mediaInfo.Id, contentPath);
        }
    }

    /// <summary>
    /// Copies a file, or a folder's contents, into a new revision of the media, numbered after its highest one.
    /// An empty content path is a stored revision: nothing is added.
    /// </summary>
    public void AddRevisionSynchronous(Guid mediaId, string contentPath)
    {
        if (string.IsNullOrEmpty(contentPath))
        {
            return;
        }

        var mediaInfo = ReadStoredMedia(mediaId) ?? throw new ObjectNotFoundException($"Media with id {mediaId} doesn't exist.");
        if (!System.IO.File.Exists(contentPath) && !Directory.Exists(contentPath))
        {
            throw new FileNotFoundException("The content of the revision doesn't exist.", contentPath);
        }

        var revision = new MediaRevision { MediaId = mediaId, RevisionNo = mediaInfo.Revisions.Select(r => r.RevisionNo).DefaultIfEmpty().Max() + 1 };
        var folder = GetPackageMediaRevisionPath(revision);
        if (Directory.Exists(contentPath))
        {
            EnvironmentDataManager.CopyDirectoryDeep(contentPath, folder);
        }
        else
        {
            Directory.CreateDirectory(folder);
            System.IO.File.Copy(contentPath, Path.Combine(folder, Path.GetFileName(contentPath)), true);
        }

        mediaInfo.Revisions.Add(revision);
        WriteMediaInfo(mediaInfo);
    }

    /// <summary>Writes the fields of the media; its revisions are the stored ones (new ones are added by <see cref="AddRevisionSynchronous"/>).</summary>
    public void UpdateMedia(MediaInfo mediaInfo) =>
        WriteMediaInfo(new MediaInfo
        {
            Id = mediaInfo.Id, Vendor = mediaInfo.Vendor, Name = mediaInfo.Name, Language = mediaInfo.Language, Version = mediaInfo.Version,
            Revisions = ReadStoredMedia(mediaInfo.Id)?.Revisions ?? new List<MediaRevision>()
        });

    /// <summary>Removes the revision's folder and the revision from media.xml.</summary>
    public void DeleteRevision(MediaInfo mediaInfo, int revisionNo)
    {
        FileUtilities.DeleteDirectory(GetRevisionFolder(mediaInfo.Id, revisionNo));
        var stored = ReadStoredMedia(mediaInfo.Id);
        if (stored != null && stored.Revisions.RemoveAll(r => r.RevisionNo == revisionNo) > 0)
        {
            WriteMediaInfo(stored);
        }
    }

    public string GetPackageMediaRevisionPath(MediaRevision revision) => GetRevisionFolder(revision.MediaId, revision.RevisionNo);

    #endregion
}
