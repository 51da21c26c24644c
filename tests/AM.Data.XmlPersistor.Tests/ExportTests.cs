/*
 * Exercises exporting packages, layers and collections to zip archives and importing them into
 * other environments on the same share. Archives go to the AmTemp area under a chosen name. Most
 * import calls take that name, while ReadImportManifest and ImportRemoteExport can also take the
 * full temp path. Results are checked through share.Reread of the target environment, and progress
 * through RecordingProgress reports.
 */
using File = System.IO.File;
using BraviDor.Data.Domain.Actions.Import;
using BraviDor.Data.Exceptions;

namespace AM.Data.XmlPersistor.Tests;

public class ExportTests
{
    /// <summary>
    /// Exports the object with false and writes the returned bytes to a temp file under a new Guid
    /// name. Only the name is returned, because the import calls take a file name.
    /// </summary>
    private static async Task<string> ExportToTemp(EnvironmentXmlRepository repo, Guid id)
    {
        var name = $"{Guid.NewGuid()}.zip";
        await File.WriteAllBytesAsync(AmTemp.NewTempFile(name), await repo.ExportAMData(id, false));
        return name;
    }

    [Fact]
    public async Task APackageIsExportedAndImportedWithItsFilesAndVariablesLeavingExcludedFilesOut()
    {
        using var share = new TestShare();
        var sourceId = share.AddEnvironment("Test");
        var targetId = share.AddEnvironment("Production");
        var package = CopyTests.AddPackageWithFile(share.Open(sourceId), sourceId);
        var name = await ExportToTemp(share.Open(sourceId), package.Id);
        var target = share.Open(targetId);

        var manifest = target.ReadImportManifest(AmTemp.NewTempFile(name));
        var progress = new RecordingProgress();
        // icon.png is excluded, so the package comes back with its variables and file but with an
        // empty icon.
        await target.ImportPackage(new ImportActionCommonData { FileName = name, ExcludedFileNames = { "icon.png" } }, manifest, progress, CancellationToken.None);

        var targetRead = share.Reread(targetId);
        var read = targetRead.GetPackage(package.Id);
        Assert.Equal(("Office", 1, 1), (read.Name, read.GlobalVariables.Count, read.PrivateVariables.Count));
        Assert.True(File.Exists(targetRead.GetImportedFilePath(CopyTests.FileOf(read))));
        Assert.True(read.Icon.IsEmpty);
        // The last progress report reaches 100 percent.
        Assert.Equal(100, progress.Reports.Last().Percentage);
    }

    [Fact]
    public async Task LayersAndCollectionsComeBackWithTheirPackages()
    {
        using var share = new TestShare();
        var sourceId = share.AddEnvironment("Test");
        var source = share.Open(sourceId);
        var package = PackageTests.NewPackage(sourceId, "Office");
        source.AddPackage(package);
        var layer = TestShare.AddLayer(source, sourceId, "Base", package);
        var collection = TestShare.AddCollection(source, sourceId, "Sales", default, layer);
        var layerArchive = await ExportToTemp(source, layer.Id);
        var progress = new RecordingProgress();
        // This overload takes a progress sink, a token and an archive name. Its result serves as
        // the archive's file name for the imports below.
        var collectionArchive = await source.ExportAMData(collection.Id, true, progress, CancellationToken.None, $"{Guid.NewGuid()}.zip");
        Assert.Equal(100, progress.Reports.Last().Percentage);

        var layerTargetId = share.AddEnvironment("Acceptance");
        // The layer import lists the layer and package ids to bring in, and in the target the
        // package ends up linked to the layer.
        await share.Open(layerTargetId).ImportLayer(new ImportActionCommonData { FileName = layerArchive }, new List<string> { layer.Id.ToString() },
            new List<string> { package.Id.ToString() }, null, CancellationToken.None);
        Assert.Equal(package.Id, share.Reread(layerTargetId).GetLayer(layer.Id).LayerPackages.Single().Package.Id);

        var collectionTargetId = share.AddEnvironment("Production");
        var target = share.Open(collectionTargetId);
        var manifest = target.ReadImportManifest(new AmImportInfo { FileName = collectionArchive });
        await target.ImportCollection(new ImportActionCommonData { FileName = collectionArchive }, manifest, null, CancellationToken.None);
        Assert.Equal(layer.Id, share.Reread(collectionTargetId).GetCollection(collection.Id).CollectionLayers.Single().Layer.Id);

        var remoteTargetId = share.AddEnvironment("Remote");
        // ImportRemoteExport takes the full temp path of the same collection archive.
        await share.Open(remoteTargetId).ImportRemoteExport(AmTemp.NewTempFile(collectionArchive), null, CancellationToken.None);
        Assert.Equal("Sales", share.Reread(remoteTargetId).GetCollection(collection.Id).Name);
    }

    [Fact]
    public async Task AnExportStopsWhenCancelledAndRefusesAnUnknownId()
    {
        using var share = new TestShare();
        var id = share.AddEnvironment();
        var repo = share.Open(id);
        var package = PackageTests.NewPackage(id, "Office");
        repo.AddPackage(package);

        using var cancellation = new CancellationTokenSource();
        var progress = new RecordingProgress { OnReport = cancellation.Cancel };

        // A first export without cancellation succeeds under the name "cancelled.zip". The second
        // cancels from its first progress report, so exactly one report is seen and no archive
        // file is left under that name.
        await repo.ExportAMData(package.Id, false, null, CancellationToken.None, "cancelled.zip");
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => repo.ExportAMData(package.Id, false, progress, cancellation.Token, "cancelled.zip"));
        Assert.Single(progress.Reports);
        Assert.False(File.Exists(AmTemp.NewTempFile("cancelled.zip")));
        // An id that matches no object throws ObjectNotFoundException.
        await Assert.ThrowsAsync<ObjectNotFoundException>(() => repo.ExportAMData(Guid.NewGuid(), false));
    }

    [Fact]
    public async Task MoveFilesTaskMovesATemporaryFileToItsDestination()
    {
        using var share = new TestShare();
        var repo = share.Open(share.AddEnvironment());
        var name = $"{Guid.NewGuid()}.txt";
        File.WriteAllText(AmTemp.NewTempFile(name), "data");
        ProgressInfo reported = null;

        // The file is named relative to the temp area and moved to the share root. The last value
        // the callback receives has Percentage 100.
        await repo.MoveFilesTask(name, share.Path, p => reported = p, CancellationToken.None);

        Assert.Equal("data", File.ReadAllText(Path.Combine(share.Path, name)));
        Assert.False(File.Exists(AmTemp.NewTempFile(name)));
        Assert.Equal(100, reported.Percentage);
    }
}
