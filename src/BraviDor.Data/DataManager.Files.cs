using AM.Data.Manager.Environments;
using BraviDor.Data.BusinessObjects.Mapper;
using BraviDor.Data.Threading;
using BraviDor.Data.Types;
using BraviDor.Data.Types.Import;
using BraviDor.Data.XmlPersistor.Utilities;

namespace BraviDor.Data;

public partial class DataManager
{
    #region Imported files

    /// <summary>Copies a file into the Files folder of a package; refuses an extension that the filter does not allow.</summary>
    public ImportedFile ImportFile(string sourcePath, string extensionFilter, Guid packageId, Guid fileId)
    {
        var extension = Path.GetExtension(sourcePath);
        var allowed = (extensionFilter ?? string.Empty).Split(';', ',', '|').Select(f => f.Trim().TrimStart('*')).ToList();
        if (!allowed.Any(f => f is "" or "." or ".*" || string.Equals(f, extension, StringComparison.OrdinalIgnoreCase)))
        {
            throw new ArgumentException($"The extension {extension} is not allowed by the filter {extensionFilter}.");
        }

        var importedFile = new ImportedFile { Id = fileId, Name = Path.GetFileName(sourcePath), PackageId = packageId };
        CopyImported(sourcePath, importedFile);
        return importedFile;
    }

    public ImportedFolder ImportFolder(string sourcePath, Guid packageId, Guid folderId)
    {
        var importedFolder = new ImportedFolder { Id = folderId, Name = Path.GetFileName(Path.TrimEndingDirectorySeparator(sourcePath)), PackageId = packageId };
        CopyImported(sourcePath, importedFolder);
        return importedFolder;
    }

    public void DeleteImportedFile(ImportedFile importedFile) => FileUtilities.DeleteFile(Environment.GetImportedFilePath(importedFile));

    public void DeleteImportedFolder(ImportedFolder importedFolder) => FileUtilities.DeleteDirectory(Environment.GetImportedFolderPath(importedFolder));

    /// <summary>Copies the imported files and folders of an action item into the target package and points its variables at the copies.</summary>
    public void ReplaceImportedVariables(ActionItem actionItem, Guid targetPackageId)
    {
        foreach (var variable in actionItem.Variables.Where(v => v.Value is ImportedFileSystemObject o && o.PackageId != targetPackageId))
        {
            var source = (ImportedFileSystemObject)variable.Value;
            var copy = source is ImportedFile ? new ImportedFile() : (ImportedFileSystemObject)new ImportedFolder();
            (copy.Id, copy.Name, copy.PackageId) = (source.Id, source.Name, targetPackageId);
            CopyImported(GetImportedPath(source), copy);
            variable.Value = copy;
        }
    }

    private string GetImportedPath(ImportedFileSystemObject fsObject) =>
        fsObject is ImportedFile file ? Environment.GetImportedFilePath(file) : Environment.GetImportedFolderPath((ImportedFolder)fsObject);

    private void CopyImported(string sourcePath, ImportedFileSystemObject target)
    {
        var targetPath = GetImportedPath(target);
        if (target is ImportedFolder)
        {
            EnvironmentDataManager.CopyDirectoryDeep(sourcePath, targetPath);
        }
        else if (sourcePath != targetPath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
            System.IO.File.Copy(sourcePath, targetPath, true);
        }
    }

    #endregion

    #region Copies

    /// <summary>Copies a layer under a new id and name; the copy holds the same packages.</summary>
    public Task CopyLayer(Layer layer, string nameOfCopy, Guid idOfCopy)
    {
        var copy = CopyEntity(layer);
        (copy.Id, copy.Name, copy.Version) = (idOfCopy, nameOfCopy, new AMVersion(0, Environment.Prefix));
        InsertLayer(copy);
        return Task.CompletedTask;
    }

    /// <summary>Copies a collection under a new id and name, parent and event map; the copy holds the same layers and packages.</summary>
    public Task CopyCollection(Collection collection, string nameOfCopy, Guid idOfCopy, Guid parentId, Guid eventMapId)
    {
        var copy = CopyEntity(collection);
        (copy.Id, copy.Name, copy.ParentId, copy.EventMapId) = (idOfCopy, nameOfCopy, parentId, eventMapId);
        copy.Version = new AMVersion(0, Environment.Prefix);
        InsertCollection(copy);
        return Task.CompletedTask;
    }

    /// <summary>Copies a package with its files, action items and variables under a new id and name, in the given category.</summary>
    public void CopyPackage(Package package, PackageCategory packageCategory, string nameOfCopy, Guid idOfCopy)
    {
        var original = Environment.Packages.First(p => p.Id == package.Id);
        var copy = CopyEntity(original);
        (copy.Id, copy.Name, copy.Path, copy.Version) = (idOfCopy, nameOfCopy, null, new AMVersion(0, Environment.Prefix));
        copy.PackageCategory = Environment.PackageCategories.FirstOrDefault(c => c.Id == packageCategory?.Id);
        EnvironmentDataManager.CopyDirectoryDeep(original.Path, Path.Combine(ConfigPath, "packages", idOfCopy.ToString()));

        TakeOwnership(copy);
        InsertPackage(copy);
        EditActionItems(idOfCopy);

        foreach (var variable in Environment.Variables.Where(v => v.ParentId == original.Id).ToList())
        {
            var variableCopy = CopyEntity(variable);
            variableCopy.ParentId = idOfCopy;
            Environment.Variables.Add(variableCopy);
        }

        WriteGlobalVariables();
    }

    /// <summary>Copies a package, layer or collection of the environment under a new id and name.</summary>
    public void CopyAmObject(IAMObject amObject, string nameOfCopy, Guid idOfCopy, params object[] parameters)
    {
        switch (ExportUtilities.GetObjectToExport(amObject.Id, this))
        {
            case Package package:
                CopyPackage(package, package.PackageCategory, nameOfCopy, idOfCopy);
                break;
            case Layer layer:
                CopyLayer(layer, nameOfCopy, idOfCopy).Wait();
                break;
            case Collection collection:
                CopyCollection(collection, nameOfCopy, idOfCopy, collection.ParentId, collection.EventMapId).Wait();
                break;
        }
    }

    public async Task CopyAmObjecTask(IAMObject amObject, string nameOfCopy, Guid idOfCopy, AMProgress amProgress, CancellationToken cancellationToken, params object[] parameters)
    {
        await Task.Run(() => CopyAmObject(amObject, nameOfCopy, idOfCopy, parameters), cancellationToken);
        amProgress?.Report(new ProgressInfo { Percentage = 100, Message = $"{amObject.Name} copied to {nameOfCopy}." });
    }

    /// <summary>
    /// Reads the action items that were copied into the AI folder of a package of the environment and copies
    /// the imported folders that they name from beside the AI folder they were copied from.
    /// </summary>
    public void PerformFileOperationsSynchronously(string sourcePath, string targetPath)
    {
        var package = Environment.Packages.FirstOrDefault(p => Path.GetFullPath(GetActionItemsPath(p)) == Path.GetFullPath(targetPath));
        if (package == null)
        {
            return;
        }

        ReadActionItems(package.Id);
        foreach (var folder in package.ActionSets.SelectMany(s => s.ActionItems).SelectMany(a => a.Variables).Select(v => v.Value).OfType<ImportedFolder>())
        {
            var folderPath = GetImportedPath(folder);
            var originPath = Path.Combine(sourcePath, Path.GetRelativePath(targetPath, folderPath));
            if (Directory.Exists(originPath))
            {
                EnvironmentDataManager.CopyDirectoryDeep(originPath, folderPath);
            }
        }
    }

    /// <summary>Makes the package the parent of its private variables and gives its action items their own copies of the files they import.</summary>
    private void TakeOwnership(Package package)
    {
        package.PrivateVariables.ForEach(v => v.ParentId = package.Id);
        package.ActionSets.SelectMany(s => s.ActionItems).ToList().ForEach(a => ReplaceImportedVariables(a, package.Id));
    }

    private static T CopyEntity<T>(T original) where T : new()
    {
        var copy = new T();
        ObjectMapper.From(original).To(copy);
        return copy;
    }

    #endregion
}
