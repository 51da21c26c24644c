using BraviDor.Data.Dashboard;
using BraviDor.Data.Maintenance;
using BraviDor.Data.Managers.Models;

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

    public MediaInfo ReadMediaInfo(string mediaInfoXmlDir, bool readRevisions) => throw new NotImplementedException();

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
