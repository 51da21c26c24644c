using BraviDor.Data.Dashboard;
using BraviDor.Data.Maintenance;
using BraviDor.Data.Managers.Models;
using BraviDor.Data.XmlPersistor.Utilities.Media;

namespace BraviDor.Data;

public partial class DataManager
{
    #region Dashboard

    public DashboardComputer ReadComputerStatus(Guid computerId) => throw new NotImplementedException();

    public DashboardComputer ReadComputerStatusOpmtimized(Guid computerId) => throw new NotImplementedException();

    public List<DashboardComputerParamaterData> ReadComputerMetrics(Guid computerId) => throw new NotImplementedException();

    public KeyValuePair<string, DashboardComputerParamaterData> ReadComputerStatusMetricFile(string xmlPath) => throw new NotImplementedException();

    #endregion

    #region Maintenance

    public MaintenanceStatus ReadComputerMaintenanceStatus(Guid collectionId, Guid computerId) => throw new NotImplementedException();

    public MaintenanceStatus ReadCollectionMaintenanceStatus(Guid collectionId) => throw new NotImplementedException();

    public void ResetMaintenance(Guid collectionId) => throw new NotImplementedException();

    #endregion

    #region Media

    public MediaPathResolver MediaPathResolver => new(AMFileShare);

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

    public string GetMediaFolder(MediaInfo mediaInfo, string pathToRevision, bool create) => throw new NotImplementedException();

    public string GetRevisionFolder(Guid mediaId, int revisionNo) => throw new NotImplementedException();

    public void DeleteMedia(MediaInfo mediaInfo) => throw new NotImplementedException();

    public void AddMediaSynchronous(MediaInfo mediaInfo, string contentPath, bool addRevision = true) => throw new NotImplementedException();

    public void AddRevisionSynchronous(Guid mediaId, string contentPath) => throw new NotImplementedException();

    public void UpdateMedia(MediaInfo mediaInfo) => throw new NotImplementedException();

    public void DeleteRevision(MediaInfo mediaInfo, int revisionNo) => throw new NotImplementedException();

    public string GetPackageMediaRevisionPath(MediaRevision revision) => throw new NotImplementedException();

    #endregion
}
