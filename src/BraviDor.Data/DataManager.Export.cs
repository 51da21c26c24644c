using BraviDor.Data.Domain.Models;
using BraviDor.Data.Import;
using BraviDor.Data.Threading;

namespace BraviDor.Data;

public partial class DataManager
{
    #region Export and import

    public void ExportData(object objectToExport, string targetPath, CancellationToken cancellationToken, bool includeMedia, AMProgress progress) => throw new NotImplementedException();

    public ImportInfo ReadImportManifest(string inputPath) => throw new NotImplementedException();

    public ImportInfo ReadImportManifest(AmImportInfo importInfo) => throw new NotImplementedException();

    public Task ImportPackageAsync(string archivePath, List<string> excludedFileNames, string packageId, string packageCategoryId, AMProgress progress, CancellationToken cancellationToken, bool includeMedia, bool overwrite) => throw new NotImplementedException();

    public Task ImportLayersAsync(string archivePath, List<string> layerIds, List<string> packageIds, List<string> excludedFileNames, AMProgress progress, CancellationToken cancellationToken, bool includeMedia, bool overwrite) => throw new NotImplementedException();

    public Task ImportCollectionAsync(string archivePath, Guid collectionId, Guid parentId, List<string> layerIds, List<string> packageIds, List<string> excludedFileNames, AMProgress progress, CancellationToken cancellationToken, bool includeMedia, bool overwrite) => throw new NotImplementedException();

    public Task ImportRemoteExport(string archivePath, AMProgress progress, CancellationToken cancellationToken) => throw new NotImplementedException();

    public Task MoveFilesTask(string sourceFilePath, string destination, Action<ProgressInfo> handler, CancellationToken cancellationToken) => throw new NotImplementedException();

    #endregion
}
