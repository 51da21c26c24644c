using System.Xml.Serialization;
using BraviDor.Data.Types;
using BraviDor.Data.Types.Import;

namespace BraviDor.Data;

/// <summary>An environment with everything it holds, as read from the central share.</summary>
public class Environment : IAMObject
{
    public Guid Id { get; set; }

    public string Name { get; set; }

    public string Prefix { get; set; }

    /// <summary>Folder of the environment on the central share.</summary>
    public string Path { get; set; }

    public Credentials ServiceAccount { get; set; }

    public List<Package> Packages { get; set; } = new();

    public List<Plugin> Plugins { get; set; } = new();

    /// <summary>Global variables; each has the id of its package or plugin as ParentId.</summary>
    public List<Variable> Variables { get; set; } = new();

    public List<Collection> Collections { get; set; } = new();

    public List<Layer> Layers { get; set; } = new();

    public List<PackageCategory> PackageCategories { get; set; } = new();

    public List<Computer> Computers { get; set; } = new();

    public List<EventMap> EventMap { get; set; } = new();

    public List<UserTargetedLayer> UserTargetedLayers { get; set; } = new();

    public List<ActionItemTemplate> ActionItemTemplates { get; set; } = new();

    public List<Filter> Filters { get; set; } = new();

    /// <summary>Gets the category, then each of its parents up to the root.</summary>
    public List<PackageCategory> GetPackageCategoryWithParents(Guid packageCategoryId)
    {
        var categories = new List<PackageCategory>();
        var category = PackageCategories.FirstOrDefault(c => c.Id == packageCategoryId);
        while (category != null && !categories.Contains(category))
        {
            categories.Add(category);
            category = PackageCategories.FirstOrDefault(c => c.Id == category.ParentId);
        }

        return categories;
    }

    public string GetImportedFilePath(ImportedFile file) => GetImportedPath(file);

    public string GetImportedFolderPath(ImportedFolder folder) => GetImportedPath(folder);

    /// <summary>Imported files and folders lie in the Files folder of their package.</summary>
    private string GetImportedPath(ImportedFileSystemObject fsObject) =>
        System.IO.Path.Combine(Path, "config", "packages", fsObject.PackageId.ToString(), "Files", $"{fsObject.Id}_{fsObject.Name}");
}
