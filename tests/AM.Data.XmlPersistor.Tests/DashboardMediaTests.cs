/*
 * Exercises the environment repository's dashboard, maintenance and media storage against XML
 * files on a temporary share. Each test seeds files under paths built by TestShare, then opens a
 * repository with share.Open. It then checks what the read, update, reset and delete calls return
 * and what they leave on disk.
 */
using BraviDor.Data.Dashboard;
using BraviDor.Data.Domain.Models.Media;
using BraviDor.Data.Maintenance;
using BraviDor.Data.Managers.Models;

namespace AM.Data.XmlPersistor.Tests;

public class DashboardMediaTests
{
    /// <summary>
    /// Builds a revision whose only content is its source path. The tests pass either a single file
    /// or a whole folder here and later look for that content inside a numbered revision folder.
    /// </summary>
    private static AmMediaRevision Revision(string path) => new() { RevisionContents = { Path = path } };

    [Fact]
    public void DashboardReadsStatusAndMetricsAndNothingForAComputerWithNoStatusFile()
    {
        using var share = new TestShare();
        var id = share.AddEnvironment();
        var computerId = Guid.NewGuid();
        // A computer's dashboard data lives under monitoring/systems/<computer id>: status.xml
        // holds the computer record, and the metrics subfolder holds one XML file per parameter.
        var systems = share.EnvironmentFile(id, "monitoring", "systems", computerId.ToString());
        FileUtilities.WriteXml(Path.Combine(systems, "status.xml"), new DashboardComputer { Id = computerId, Status = "Ready" });
        var cpu = Path.Combine(systems, "metrics", "cpu.xml");
        FileUtilities.WriteXml(cpu, new DashboardComputerParamaterData { Value = "12" });
        var repo = share.Open(id);

        // The status read brings the metric files with it, so the single cpu.xml gives exactly one
        // metric, whose Value is "12".
        Assert.Equal("12", Assert.Single(repo.ReadComputerStatus(computerId).Metrics).Value);
        Assert.Equal("Ready", repo.ReadComputerStatusOptimized(computerId).Status);
        Assert.Single(repo.ReadComputerMetrics(computerId));
        // For .../metrics/cpu.xml the key is "cpu", the file name without its extension. For a
        // path with no file the call still returns an object, but its Key is null.
        Assert.Equal("cpu", repo.ReadComputerStatusParameter(cpu).Key);
        Assert.Null(repo.ReadComputerStatusParameter(cpu + ".gone").Key);
        // Two XML files were written for this environment, status.xml and cpu.xml, and the listing
        // counts both.
        Assert.Equal(2, repo.GetComputerStatusXmlFilePaths(id).Count);
        // A computer id with no status file gives null rather than an empty record.
        Assert.Null(repo.ReadComputerStatus(Guid.NewGuid()));
    }

    [Fact]
    public void MaintenanceReadsCollectionAndComputersAndResets()
    {
        using var share = new TestShare();
        var id = share.AddEnvironment();
        var (collectionId, computerId) = (Guid.NewGuid(), Guid.NewGuid());
        // The computer file ties the computer to the collection through CollectionId, so the
        // collection read below can list this computer's status.
        FileUtilities.WriteXml(share.ConfigFile(id, "computers", $"{computerId}.xml"), new Computer { Id = computerId, CollectionId = collectionId });
        // Maintenance status sits in maintenance/<collection id>, with collection.xml for the
        // collection and <computer id>.xml for each computer.
        var folder = share.EnvironmentFile(id, "maintenance", collectionId.ToString());
        FileUtilities.WriteXml(Path.Combine(folder, "collection.xml"), new MaintenanceStatus { Status = "Running" });
        FileUtilities.WriteXml(Path.Combine(folder, $"{computerId}.xml"), new MaintenanceStatus { Status = "Done" });
        var repo = share.Open(id);

        var status = repo.ReadCollectionMaintenanceStatus(collectionId);
        Assert.Equal("Running", status.MaintenanceStatus.Status);
        Assert.Equal("Done", Assert.Single(status.DashboardComputerStatusList).MaintenanceStatus.Status);
        // After the reset, the per-computer status reads as null.
        repo.ResetMaintenance(collectionId);
        Assert.Null(repo.ReadComputerMaintenanceStatus(collectionId, computerId));
    }

    [Fact]
    public void MediaAreAddedUpdatedReadAndDeleted()
    {
        using var share = new TestShare();
        var repo = share.Open(share.AddEnvironment());
        var file = Path.Combine(share.Path, "setup.msi");
        File.WriteAllText(file, "msi");
        // CreateDirectory returns src/sub, so Parent gives src, and the revision built from src
        // must carry the nested sub/a.txt along.
        var folder = Directory.CreateDirectory(Path.Combine(share.Path, "src", "sub")).Parent!.FullName;
        File.WriteAllText(Path.Combine(folder, "sub", "a.txt"), "a");
        // The media is added twice: first with no revisions, then with two. The repository numbers
        // those two 1 and 2 in list order, so the file becomes 1 and the folder becomes 2.
        var media = AmMediaInfo.NewAmMediaInfo(Guid.Empty);
        (media.Id, media.Name) = (Guid.NewGuid(), "Office");
        repo.AddMedia(media);
        media.Revisions.AddRange(new[] { Revision(file), Revision(folder) });
        repo.AddMedia(media);

        // A vendor change made through UpdateMedia keeps both revisions, as the ReadAllMedia check
        // shows.
        var stored = repo.GetMedia(media.Id);
        stored.Vendor = "MS";
        repo.UpdateMedia(stored);
        Assert.Equal(new[] { 1, 2 }, repo.ReadAllMedia().Single().Revisions.Select(r => r.RevisionNo));
        Assert.Equal("MS", repo.GetMedia(media.Id).Vendor);
        Assert.True(File.Exists(repo.GetImportedMediaXmlPath(media.Id)));
        // Read from the media folder with false, the info carries no revisions, even though two
        // are stored.
        Assert.Empty(repo.ReadMediaInfo(repo.GetMediaFolder(media, ""), false).Revisions);
        // Revision 1 came from a single file, so setup.msi sits directly in its folder. Revision 2
        // came from src, so its path holds src's content, sub/a.txt.
        Assert.True(File.Exists(Path.Combine(repo.GetRevisionFolder(media.Id, 1), "setup.msi")));
        Assert.True(File.Exists(Path.Combine(repo.GetPackageMediaRevisionPath(new MediaRevision { MediaId = media.Id, RevisionNo = 2 }), "sub", "a.txt")));

        // Once deleted, GetMedia returns null instead of throwing.
        repo.DeleteMedia(media.Id);
        Assert.Null(repo.GetMedia(media.Id));
    }

    [Fact]
    public void RevisionNumbersGoOnAfterADeletedRevision()
    {
        using var share = new TestShare();
        var repo = share.Open(share.AddEnvironment());
        var file = Path.Combine(share.Path, "setup.msi");
        File.WriteAllText(file, "msi");
        var media = AmMediaInfo.NewAmMediaInfo(Guid.Empty);
        media.Id = Guid.NewGuid();
        repo.AddMedia(media);
        media.Revisions.AddRange(new[] { Revision(file), Revision(file) });
        repo.AddMedia(media);

        var stored = repo.GetMedia(media.Id);
        // Revision 1 is moved to DeletedRevisions and a new revision is added. The new one is
        // numbered 3, after the highest remaining number 2, so number 1 is not reused.
        stored.DeletedRevisions.Add(stored.Revisions[0]);
        stored.Revisions.Add(Revision(file));
        repo.UpdateMedia(stored);
        // A second UpdateMedia with the same object leaves the numbers at 2 and 3.
        repo.UpdateMedia(stored);

        Assert.Equal(new[] { 2, 3 }, repo.GetMedia(media.Id).Revisions.Select(r => r.RevisionNo));
        // Revision 1's folder is removed from disk along with its record.
        Assert.False(Directory.Exists(repo.GetRevisionFolder(media.Id, 1)));
    }
}
