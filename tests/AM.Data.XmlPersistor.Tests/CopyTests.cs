/*
 * Tests how the XML repository imports files and folders into packages, and how duplicating,
 * copying and cloning packages, layers and collections carries those imported files along. Each
 * test opens a TestShare with a using, adds an environment and opens a repository on it.
 * AddPackageWithFile builds the shared fixture: a package whose first action item holds an
 * imported file and an imported folder. Most checks run on a fresh read through Reread, so they
 * show what was written to the share. The File alias keeps System.IO.File apart from the File type
 * in BraviDor.Data.Types.
 */
using File = System.IO.File;
using BraviDor.Data.BusinessObjects.Cloning;
using BraviDor.Data.Types;
using BraviDor.Data.Types.Import;

namespace AM.Data.XmlPersistor.Tests;

public class CopyTests
{
    /// <summary>Adds a package whose action item holds a file imported from the temporary folder.</summary>
    internal static AmPackage AddPackageWithFile(EnvironmentXmlRepository repo, Guid environmentId, string name = "Office")
    {
        var package = PackageTests.NewPackage(environmentId, name);
        repo.AddPackage(package);
        // The file is written to the AM temporary folder, and ImportFile below is given only its
        // bare name.
        File.WriteAllText(AmTemp.NewTempFile("setup.txt"), "setup");
        // CreateDirectory also makes the Drivers parent, and Drivers is the folder imported, so
        // the import holds an x64 subfolder with b.sys.
        var folder = Directory.CreateDirectory(AmTemp.NewTempFile("Drivers/x64")).Parent!.FullName;
        File.WriteAllText(Path.Combine(folder, "x64", "b.sys"), "b");
        package = repo.GetPackage(package.Id);
        // The file comes first and the folder second, so the file is Variables[0], which FileOf
        // reads, and the folder is Variables[1], which the tests read.
        foreach (var value in new object[] { repo.ImportFile("setup.txt", "*.txt;*.msi", package.Id, Guid.NewGuid()), repo.ImportFolder(folder, package.Id, Guid.NewGuid()) })
        {
            // Both variables are named Setup, and Type is the runtime type of the imported object,
            // ImportedFile or ImportedFolder.
            var variable = AmVariable.NewAmVariable(environmentId);
            (variable.Id, variable.Name, variable.Value, variable.Type) = (Guid.NewGuid(), "Setup", value, value.GetType());
            package.AllActionSets[0].ActionItems[0].Variables.Add(variable);
        }

        // Saving writes the new variables, and the package is read back so callers get its stored
        // form.
        repo.UpdatePackage(package);
        return repo.GetPackage(package.Id);
    }

    /// <summary>
    /// The cast throws if the first variable of the first action item doesn't hold an ImportedFile.
    /// </summary>
    internal static ImportedFile FileOf(AmPackage package) => (ImportedFile)package.AllActionSets[0].ActionItems[0].Variables[0].Value;

    [Fact]
    public void FilesAreImportedThroughTheirExtensionFilterAndDeleted()
    {
        using var share = new TestShare();
        var repo = share.Open(share.AddEnvironment());
        var packageId = Guid.NewGuid();
        // packageId is never added as a package, and importing still works with only the id.
        File.WriteAllText(AmTemp.NewTempFile("readme.pdf"), "pdf");

        // The *.txt filter doesn't match readme.pdf, so the import throws; the next call's filter,
        // in description|pattern form, matches.
        Assert.Throws<ArgumentException>(() => repo.ImportFile("readme.pdf", "*.txt", packageId, Guid.NewGuid()));
        var file = repo.ImportFile("readme.pdf", "Documents (*.pdf)|*.pdf", packageId, Guid.NewGuid());

        Assert.Equal("pdf", File.ReadAllText(repo.GetImportedFileSystemObjectPath(file)));
        // For a stored file, both path calls agree; once the file is deleted,
        // GetImportedFileOrFolderPath gives an empty string.
        Assert.Equal(repo.GetImportedFilePath(file), repo.GetImportedFileOrFolderPath(file));
        repo.DeleteImportedFile(file);
        Assert.Equal(string.Empty, repo.GetImportedFileOrFolderPath(file));
    }

    [Fact]
    public void DroppingAnActionItemDeletesItsImportedFileAndReplacingPointsAtACopy()
    {
        using var share = new TestShare();
        var id = share.AddEnvironment();
        var repo = share.Open(id);
        var package = AddPackageWithFile(repo, id);
        var targetId = Guid.NewGuid();
        var originalFile = FileOf(package);
        var folder = package.AllActionSets[0].ActionItems[0].Variables[1].Value;
        Assert.True(File.Exists(Path.Combine(repo.GetImportedFileOrFolderPath(folder), "x64", "b.sys")));
        var actionItem = package.AllActionSets[0].ActionItems[0];
        // The action item's variables are pointed at copies made under targetId, and the copied
        // file keeps the content "setup".
        repo.ReplaceImportedVariables(actionItem, targetId);
        var copy = (ImportedFile)actionItem.Variables[0].Value;
        Assert.Equal(targetId, copy.PackageId);
        Assert.Equal("setup", File.ReadAllText(repo.GetImportedFilePath(copy)));

        var original = repo.GetPackage(package.Id);
        original.AllActionSets[0].ActionItems.Clear();
        repo.UpdatePackage(original);
        // Saving the original without action items deletes its imported file and folder, while the
        // copy under targetId stays.
        Assert.Equal((false, ""), (File.Exists(repo.GetImportedFilePath(originalFile)), repo.GetImportedFileOrFolderPath(folder)));
        Assert.True(File.Exists(repo.GetImportedFilePath(copy)));
    }

    [Fact]
    public async Task PackagesLayersAndCollectionsAreCopiedAndDuplicated()
    {
        using var share = new TestShare();
        var id = share.AddEnvironment();
        var repo = share.Open(id);
        var package = AddPackageWithFile(repo, id);
        var layer = TestShare.AddLayer(repo, id, "Base", package);
        var collection = TestShare.AddCollection(repo, id, "Sales", default, layer);
        // The filter is on the package's one global variable, so the duplicate has a filter to
        // carry.
        repo.AddSettingFilter(package.Id, new AmVariableFilter { Id = Guid.NewGuid(), Variable = package.GlobalVariables[0], FilterExpression = "(os)" });

        // DuplicatePackage names the result "Office (1)", while CopyAmObject takes the new name
        // and id from the caller.
        var duplicate = repo.DuplicatePackage(package);
        var copyId = Guid.NewGuid();
        repo.CopyAmObject(package, "Office copy", copyId);
        repo.CopyAmObject(layer, "Base copy", Guid.NewGuid());
        var progress = new RecordingProgress();
        await repo.CopyAmObjectTask(collection, "Sales copy", Guid.NewGuid(), new AMProgress(progress), CancellationToken.None);
        // A single progress report, at 100, is expected from the collection copy.
        Assert.Equal(100, progress.Reports.Single().Percentage);

        var read = share.Reread(id);
        Assert.Equal("Office (1)", duplicate.Name);
        var duplicateVariable = Assert.Single(duplicate.GlobalVariables);
        // The duplicate's filter points back at the duplicate's own variable object.
        Assert.Same(duplicateVariable, Assert.Single(duplicateVariable.VariableFilters).Variable);
        foreach (var copy in new[] { read.GetPackage(duplicate.Id), read.GetPackage(copyId) })
        {
            // Each copy's imported file is moved under the copy's own package id and keeps the
            // content "setup".
            Assert.Equal(copy.Id, FileOf(copy).PackageId);
            Assert.Equal("setup", File.ReadAllText(read.GetImportedFilePath(FileOf(copy))));
            Assert.Single(copy.GlobalVariables);
        }

        // Copies of a layer or a collection still refer to the same package or layer, not to
        // copies of it.
        Assert.Equal(package.Id, read.GetAllLayers().Single(l => l.Name == "Base copy").LayerPackages.Single().Package.Id);
        Assert.Equal(layer.Id, read.GetAllCollections().Single(c => c.Name == "Sales copy").CollectionLayers.Single().Layer.Id);
    }

    [Fact]
    public void LocalClonesApplyTheCallersChangesAndAFailedOneLeavesNothingBehind()
    {
        using var share = new TestShare();
        var id = share.AddEnvironment();
        var repo = share.Open(id);
        var package = AddPackageWithFile(repo, id);
        var layer = TestShare.AddLayer(repo, id, "Base", package);

        var clone = package.Clone();
        (clone.Id, clone.Name, clone.CloneDetails) = (Guid.NewGuid(), "Office clone", new CloneDetails { IsClone = true, OriginalObject = package });
        repo.AddPackage(clone);
        var layerClone = AmLayer.NewLayer(id);
        (layerClone.Id, layerClone.Name, layerClone.CloneDetails) = (Guid.NewGuid(), "Base clone", new CloneDetails { IsClone = true, OriginalObject = layer });
        repo.AddLayer(layerClone);

        // Adding the clones leaves the original at version 1.
        Assert.Equal(1, repo.GetPackage(package.Id).Version.VersionNumber);
        var edited = repo.GetPackage(clone.Id);
        edited.PrivateVariables[0].Value = "changed";
        edited.AllActionSets[0].ActionItems.Clear();
        // Changing a private variable on the clone and dropping its action items leaves the
        // original's value and imported file as they were.
        repo.UpdatePackage(edited);
        var read = share.Reread(id);
        var original = read.GetPackage(package.Id);
        Assert.Equal(("Secret value", true), (original.PrivateVariables[0].Value, File.Exists(read.GetImportedFilePath(FileOf(original)))));
        Assert.Equal("Office clone", read.GetPackage(clone.Id).Name);
        Assert.Equal("Base clone", read.GetLayer(layerClone.Id).Name);

        var failing = package.Clone();
        (failing.Id, failing.CloneDetails) = (Guid.NewGuid(), new CloneDetails { IsClone = true, OriginalObject = package });
        // A Uri value makes AddPackage throw, and the checks below show that neither the package
        // nor its config folder is left.
        failing.PrivateVariables[0].Value = new Uri("file:///not/serializable");
        Assert.ThrowsAny<InvalidOperationException>(() => repo.AddPackage(failing));
        Assert.Null(share.Reread(id).GetPackage(failing.Id));
        Assert.False(Directory.Exists(share.ConfigFile(id, "packages", failing.Id.ToString())));
    }

    [Fact]
    public void AForeignPackageCloneBringsItsFilesActionItemsAndVariables()
    {
        using var share = new TestShare();
        var originId = share.AddEnvironment("Test");
        var targetId = share.AddEnvironment("Production");
        var package = AddPackageWithFile(share.Open(originId), originId);
        package.CloneDetails = new CloneDetails { IsClone = true, IsForeignClone = true, OriginalObject = package, OriginEnvironment = new AMObject(originId, "Test") };

        // The clone, marked foreign from the Test environment, keeps its id in Production and
        // brings its file, folder and both variables.
        share.Open(targetId).AddPackage(package);

        var read = share.Reread(targetId);
        var clone = read.GetPackage(package.Id);
        Assert.Equal("setup", File.ReadAllText(read.GetImportedFilePath(FileOf(clone))));
        Assert.True(File.Exists(Path.Combine(read.GetImportedFileOrFolderPath(clone.AllActionSets[0].ActionItems[0].Variables[1].Value), "x64", "b.sys")));
        Assert.Equal((1, 1), (clone.GlobalVariables.Count, clone.PrivateVariables.Count));
    }
}
