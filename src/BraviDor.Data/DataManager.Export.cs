/*
 * ExportData builds an ImportInfo manifest from the exported object and what it depends on,
 * gathers their files, and writes all of them to a zip. On the import side, the public methods
 * pick package and layer ids and call ImportArchive, which extracts the matching entries and then
 * reads each object into Environment. Global variables are held in Environment rather than in
 * package folders, so each one travels as an extra entry per package and is merged back on import.
 * MoveFilesTask moves a finished file to where the user asked.
 */
using System.IO.Compression;
using BraviDor.Data.Domain.Models;
using BraviDor.Data.Import;
using BraviDor.Data.Threading;

namespace BraviDor.Data;

/// <summary>
/// Export archives: a zip holding manifest.xml (what it holds), the config files of its packages, layers and
/// collections under the paths they have in an environment (each package with its globalvariables.xml), and media/ when asked.
/// </summary>
public partial class DataManager
{
    private const string ManifestName = "manifest.xml";
    /// <summary>
    /// This entry exists only inside archives; import deletes it once its variables are merged.
    /// </summary>
    private const string GlobalVariablesName = "globalvariables.xml";

    #region Export

    /// <summary>Writes the package, layer or collection and all it depends on to an archive.</summary>
    public void ExportData(object objectToExport, string targetPath, CancellationToken cancellationToken, bool includeMedia, AMProgress progress)
    {
        var manifest = new ImportInfo();
        if (objectToExport is Collection collection)
        {
            manifest.Collections.Add(collection);
            manifest.Layers.AddRange(collection.Layers.Select(l => l.Layer));
            // A collection brings its layers and packages; the packages of its layers are added
            // below.
            manifest.Packages.AddRange(collection.Packages.Select(p => new ImportPackage { Package = p.Package }));
        }

        if (objectToExport is Layer layer)
        {
            manifest.Layers.Add(layer);
        }

        if (objectToExport is Package package)
        {
            manifest.Packages.Add(new ImportPackage { Package = package });
        }

        // Packages that the object or its collection already listed are left out, so a package
        // named both by a collection and by one of its layers is not written twice.
        manifest.Packages.AddRange(manifest.Layers.SelectMany(l => l.Packages).Where(lp => manifest.Packages.All(p => p.Package.Id != lp.PackageId))
            .Select(lp => lp.Package).Distinct().Select(p => new ImportPackage { Package = p }));

        // Every file of each package folder goes in, the single file of each layer and collection,
        // and the media files only when asked and when the media folder exists.
        var files = manifest.Packages.SelectMany(p => Directory.GetFiles(p.Package.Path, "*", SearchOption.AllDirectories))
            .Concat(manifest.Layers.Select(l => GetObjectPath("layers", l.Id)))
            .Concat(manifest.Collections.Select(c => GetObjectPath("collections", c.Id)))
            .Concat(includeMedia && Directory.Exists(MediaPathResolver.MediaPath)
                ? Directory.GetFiles(MediaPathResolver.MediaPath, "*", SearchOption.AllDirectories)
                : Enumerable.Empty<string>())
            .ToList();

        // On any failure, cancellation included, the partial archive is deleted and the exception
        // is rethrown; the using scope closes the file before the catch runs.
        try
        {
            using var archive = new ZipArchive(System.IO.File.Create(targetPath), ZipArchiveMode.Create);
            // The manifest comes first so ReadImportManifest can find it without extracting
            // anything else.
            WriteEntry(archive, ManifestName, manifest);
            foreach (var exported in manifest.Packages.Select(p => p.Package))
            {
                // Writing this under the package's folder path lets the package prefix on import
                // pick it up with the rest of the package.
                WriteEntry(archive, $"config/packages/{exported.Id}/{GlobalVariablesName}", Environment.Variables.Where(v => v.ParentId == exported.Id).ToList());
            }

            for (var i = 0; i < files.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Files under EnvironmentPath are named relative to it, others relative to
                // AMFileShare, and backslashes become '/'. For example,
                // EnvironmentPath\config\layers\{id}.xml becomes config/layers/{id}.xml, the form
                // that ImportArchive's prefixes match.
                archive.CreateEntryFromFile(files[i], Path.GetRelativePath(files[i].StartsWith(EnvironmentPath) ? EnvironmentPath : AMFileShare, files[i]).Replace('\\', '/'));
                Report(progress, i + 1, files.Count, files[i]);
            }
        }
        catch
        {
            FileUtilities.DeleteFile(targetPath);
            throw;
        }
    }

    private static void WriteEntry<T>(ZipArchive archive, string name, T value)
    {
        using var stream = archive.CreateEntry(name).Open();
        new System.Xml.Serialization.XmlSerializer(typeof(T)).Serialize(stream, value);
    }

    /// <summary>
    /// Integer percentage; Max keeps a zero total from dividing by zero. With 1 of 3 files done
    /// this gives 33.
    /// </summary>
    private static void Report(AMProgress progress, int done, int total, string message) =>
        progress?.Report(new ProgressInfo { Percentage = done * 100 / Math.Max(total, 1), Message = Path.GetFileName(message) });

    #endregion

    #region Import

    public ImportInfo ReadImportManifest(string inputPath)
    {
        using var archive = ZipFile.OpenRead(inputPath);
        using var stream = archive.GetEntry(ManifestName).Open();
        return (ImportInfo)new System.Xml.Serialization.XmlSerializer(typeof(ImportInfo)).Deserialize(stream);
    }

    /// <summary>
    /// The file name is resolved inside the AM temporary folder.
    /// </summary>
    public ImportInfo ReadImportManifest(AmImportInfo importInfo) => ReadImportManifest(Path.Combine(AmTemp.GetTempPath(), importInfo.FileName));

    public Task ImportPackageAsync(string archivePath, List<string> excludedFileNames, string packageId, string packageCategoryId, AMProgress progress, CancellationToken cancellationToken, bool includeMedia, bool overwrite) =>
        Task.Run(() =>
        {
            // Only the one package is imported, with no layers and no collection.
            ImportArchive(archivePath, new[] { Guid.Parse(packageId) }, new List<Guid>(), null, excludedFileNames, progress, cancellationToken, includeMedia, overwrite);
            // If the package existed and overwrite was off, this is the existing package, and the
            // category still changes on it.
            var package = Environment.Packages.First(p => p.Id == Guid.Parse(packageId));
            if (Guid.TryParse(packageCategoryId, out var categoryId) && categoryId != Guid.Empty)
            {
                package.PackageCategory = null;
                package.PackageCategoryId = categoryId;
                // The PackageCategory setter resets PackageCategoryId to empty, so the id must be
                // set after it, as here.
                SavePackageToEnvironment(package, false, false);
            }
        }, cancellationToken);

    public Task ImportLayersAsync(string archivePath, List<string> layerIds, List<string> packageIds, List<string> excludedFileNames, AMProgress progress, CancellationToken cancellationToken, bool includeMedia, bool overwrite) =>
        Task.Run(() => ImportArchive(archivePath, packageIds.Select(Guid.Parse), layerIds.Select(Guid.Parse), null, excludedFileNames, progress, cancellationToken, includeMedia, overwrite), cancellationToken);

    /// <summary>Imports the collection under the parent given, with the layers and packages given (all of the archive when null).</summary>
    public Task ImportCollectionAsync(string archivePath, Guid collectionId, Guid parentId, List<string> layerIds, List<string> packageIds, List<string> excludedFileNames, AMProgress progress, CancellationToken cancellationToken, bool includeMedia, bool overwrite) =>
        Task.Run(() =>
        {
            // The collection comes from the manifest, not from an extracted file, so its ParentId
            // is set before ImportArchive inserts it. Null id lists mean everything the manifest
            // holds.
            var manifest = ReadImportManifest(archivePath);
            var collection = manifest.Collections.First(c => c.Id == collectionId);
            collection.ParentId = parentId;
            ImportArchive(archivePath, packageIds?.Select(Guid.Parse) ?? manifest.Packages.Select(p => p.Package.Id), layerIds?.Select(Guid.Parse) ?? manifest.Layers.Select(l => l.Id),
                collection, excludedFileNames, progress, cancellationToken, includeMedia, overwrite);
        }, cancellationToken);

    /// <summary>Imports all that an archive of another installation holds, media included.</summary>
    public Task ImportRemoteExport(string archivePath, AMProgress progress, CancellationToken cancellationToken) =>
        Task.Run(() =>
        {
            // Only the first collection of the archive is imported; media is included, overwrite
            // is on, and nothing is excluded.
            var manifest = ReadImportManifest(archivePath);
            ImportArchive(archivePath, manifest.Packages.Select(p => p.Package.Id), manifest.Layers.Select(l => l.Id), manifest.Collections.FirstOrDefault(),
                new List<string>(), progress, cancellationToken, true, true);
        }, cancellationToken);

    /// <summary>
    /// Extracts the chosen packages, layers and collection of an archive into the environment and reads them in;
    /// an object that exists already is kept unless overwrite is set.
    /// </summary>
    private void ImportArchive(string archivePath, IEnumerable<Guid> packageIds, IEnumerable<Guid> layerIds, Collection collection, List<string> excludedFileNames,
        AMProgress progress, CancellationToken cancellationToken, bool includeMedia, bool overwrite)
    {
        // Unless overwrite is set, ids already in the environment are skipped here, so their
        // entries are not extracted either.
        var packages = packageIds.Where(id => overwrite || Environment.Packages.All(p => p.Id != id)).ToList();
        var layers = layerIds.Where(id => overwrite || Environment.Layers.All(l => l.Id != id)).ToList();
        // A package matches its whole folder; a layer matches its single file. Collections have no
        // prefix.
        var prefixes = packages.Select(id => $"config/packages/{id}/").Concat(layers.Select(id => $"config/layers/{id}.xml")).ToList();

        using (var archive = ZipFile.OpenRead(archivePath))
        {
            // Exclusion compares only the last segment of an entry name, so an excluded name is
            // skipped in every folder.
            var entries = archive.Entries.Where(e => prefixes.Any(e.FullName.StartsWith) || includeMedia && e.FullName.StartsWith("media/"))
                .Where(e => excludedFileNames?.Contains(e.Name) != true).ToList();
            for (var i = 0; i < entries.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var root = entries[i].FullName.StartsWith("media/") ? AMFileShare : EnvironmentPath;
                var target = Path.GetFullPath(Path.Combine(root, entries[i].FullName));
                // The resolved path must stay within the folder of the prefix that matched. An
                // entry such as config/packages/{id}/../../x resolves outside it and stops the
                // import; files extracted up to that point stay.
                if (!target.StartsWith(Path.GetFullPath(Path.Combine(root, prefixes.Append("media/").First(entries[i].FullName.StartsWith)))))
                {
                    throw new IOException($"The archive entry {entries[i].FullName} lies outside the folder it belongs to.");
                }

                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // Existing files are overwritten.
                entries[i].ExtractToFile(target, true);
                Report(progress, i + 1, entries.Count, target);
            }
        }

        foreach (var id in packages)
        {
            var path = Path.Combine(ConfigPath, "packages", id.ToString());
            InsertPackage(FileUtilities.ReadXml<Package>(Path.Combine(path, "package.xml")));
            ReadActionItems(id);
            ReadPrivateVariables(id);
            var globalVariables = ReadList<Variable>(Path.Combine(path, GlobalVariablesName));
            // The package's old global variables are replaced by those of the archive; variables
            // of other parents are kept.
            Environment.Variables = Environment.Variables.Where(v => v.ParentId != id).Concat(globalVariables).ToList();
            LinkVariableFilters(globalVariables);
            WriteGlobalVariables();
            // A leftover file would be exported again as an ordinary file of the package folder,
            // beside the entry written from Environment.Variables.
            FileUtilities.DeleteFile(Path.Combine(path, GlobalVariablesName));
        }

        layers.ForEach(id => InsertLayer(FileUtilities.ReadXml<Layer>(GetObjectPath("layers", id))));
        // The collection follows the same rule: an existing one is replaced only with overwrite.
        if (collection != null && (overwrite || Environment.Collections.All(c => c.Id != collection.Id)))
        {
            InsertCollection(collection);
        }
    }

    #endregion

    /// <summary>Moves a file (of the AM temporary folder) into a folder or to a file path.</summary>
    public Task MoveFilesTask(string sourceFilePath, string destination, Action<ProgressInfo> handler, CancellationToken cancellationToken) =>
        Task.Run(() =>
        {
            // An existing folder receives the file under its own name; any other destination is
            // taken as the file path, and an existing file there is replaced.
            var target = Directory.Exists(destination) ? Path.Combine(destination, Path.GetFileName(sourceFilePath)) : destination;
            System.IO.File.Move(sourceFilePath, target, true);
            handler?.Invoke(new ProgressInfo { Percentage = 100, Message = target });
        }, cancellationToken);
}
