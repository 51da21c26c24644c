/*
 * Keeps the layers, collections, package categories, computers and user targeted layers of the
 * environment, each stored as one <id>.xml in its own config folder. Adds, edits and deletes go
 * through the generic Save, Edit and Delete helpers. These change the list in Environment, relink
 * references, write or delete the file and add an auditing record, in that order. Layers and
 * collections carry a version, which InitialVersion starts and EditLayer can raise. Collections
 * are checked for cycles in their parent chain and for duplicate names before AddCollection stores
 * them.
 */
using BraviDor.Data.Auditing;
using BraviDor.Data.Exceptions;
using BraviDor.Data.Types;

namespace BraviDor.Data;

public partial class DataManager
{
    #region Layers

    /// <summary>True when no layer holds the name; for an edit, one may (the layer itself).</summary>
    public bool ValidateLayerName(string layerName, bool isNew) =>
        Environment.Layers.Count(l => l.Name == layerName) <= (isNew ? 0 : 1);

    /// <summary>
    /// AddLayer and the one-argument InsertLayer behave the same way, both audited as Added.
    /// </summary>
    public void AddLayer(Layer layer) => InsertLayer(layer, ChangeType.Added);

    public void InsertLayer(Layer layer) => InsertLayer(layer, ChangeType.Added);

    public void InsertLayer(Layer layer, ChangeType changeType)
    {
        layer.Version = InitialVersion(layer.Version);
        Save(Environment.Layers, "layers", layer, changeType);
    }

    public void EditLayer(Guid layerId, bool updateVersion)
    {
        // Find throws ObjectNotFoundException for an unknown id. The caller changes the stored
        // layer itself, and this method only versions and writes it.
        var layer = Find(Environment.Layers, layerId);
        layer.Version.Prefix ??= Environment.Prefix;
        // With updateVersion, version 5 is stored as 6. The prefix is filled in only when missing.
        if (updateVersion)
        {
            layer.Version.VersionNumber++;
        }

        Save(Environment.Layers, "layers", layer, ChangeType.Modified);
    }

    /// <summary>Deletes the layer and takes it out of the collections that hold it.</summary>
    public void DeleteLayer(Guid layerId)
    {
        // The RemoveAll inside Where edits every collection and keeps those that lost an entry, so
        // only their files are rewritten. ToList forces this to run before the layer itself is
        // removed.
        var holders = Environment.Collections.Where(c => c.Layers.RemoveAll(cl => cl.LayerId == layerId) > 0).ToList();
        holders.ForEach(c => WriteObject("collections", c.Id, c));
        Delete(Environment.Layers, "layers", layerId);
    }

    #endregion

    #region Collections

    /// <summary>
    /// Throws when the collection would be its own ancestor or another collection holds its name;
    /// a refused collection of the environment is read back from its file first.
    /// </summary>
    public void ValidateCollection(Collection collection, bool isNew)
    {
        // The loop walks up from the parent through the environment's collections. It stops at
        // Guid.Empty, at a parent not in the list (its ParentId counts as Empty), or when
        // visited.Add fails on a repeated id, so a cycle elsewhere can't loop forever. For C with
        // parent A, where A's parent is B and B's parent is C, the ids visited are A, B, then C,
        // which matches and is refused.
        var visited = new HashSet<Guid>();
        for (var parentId = collection.ParentId; parentId != Guid.Empty && visited.Add(parentId);
             parentId = Environment.Collections.FirstOrDefault(c => c.Id == parentId)?.ParentId ?? Guid.Empty)
        {
            if (parentId == collection.Id)
            {
                RefuseCollection(collection, $"The collection {collection.Name} can't be its own ancestor.");
            }
        }

        // A new collection is refused for any equal name. An edit is refused only when a different
        // id has the name. The == comparison is case-sensitive.
        if (Environment.Collections.Any(c => c.Name == collection.Name && (isNew || c.Id != collection.Id)))
        {
            RefuseCollection(collection, $"A collection named {collection.Name} already exists.");
        }
    }

    private void RefuseCollection(Collection collection, string message)
    {
        // The list entry is replaced by its file's contents only when the collection is in the
        // list and its file exists; this drops in-memory edits made before validation. The
        // exception is thrown either way.
        var index = Environment.Collections.IndexOf(collection);
        var path = GetObjectPath("collections", collection.Id);
        if (index >= 0 && System.IO.File.Exists(path))
        {
            Environment.Collections[index] = FileUtilities.ReadXml<Collection>(path);
            // The list now holds a new instance, so the references pointing at the old one are
            // resolved again.
            LinkReferences();
        }

        throw new InvalidOperationException(message);
    }

    public void AddCollection(Collection collection)
    {
        // Validation runs before the collection is stored in the list or on disk.
        ValidateCollection(collection, true);
        InsertCollection(collection, ChangeType.Added);
    }

    /// <summary>
    /// Unlike AddCollection, InsertCollection does not validate.
    /// </summary>
    public void InsertCollection(Collection collection) => InsertCollection(collection, ChangeType.Added);

    public void InsertCollection(Collection collection, ChangeType changeType)
    {
        collection.Version = InitialVersion(collection.Version);
        Save(Environment.Collections, "collections", collection, changeType);
    }

    /// <summary>
    /// Edit rewrites the stored instance found by id, without validation or a version change.
    /// </summary>
    public void EditCollection(Guid collectionId) => Edit(Environment.Collections, "collections", collectionId);

    public void DeleteCollection(Guid collectionId) => Delete(Environment.Collections, "collections", collectionId);

    #endregion

    #region Package categories

    /// <summary>
    /// Categories carry no version, unlike layers and collections.
    /// </summary>
    public void AddPackageCategory(PackageCategory packageCategory) => InsertPackageCategory(packageCategory);

    public void InsertPackageCategory(PackageCategory packageCategory) =>
        Save(Environment.PackageCategories, "categories", packageCategory, ChangeType.Added);

    public void EditPackageCategory(Guid packageCategoryId) => Edit(Environment.PackageCategories, "categories", packageCategoryId);

    public void DeletePackageCategory(Guid packageCategoryId) => Delete(Environment.PackageCategories, "categories", packageCategoryId);

    /// <summary>
    /// Configuration categories are handled by the package category methods and share the
    /// categories folder.
    /// </summary>
    public void EditConfigurationCategory(Guid categoryId) => EditPackageCategory(categoryId);

    public void DeleteConfigurationCategory(Guid categoryId) => DeletePackageCategory(categoryId);

    #endregion

    #region Computers and user targeted layers

    /// <summary>
    /// Computers and user targeted layers are stored as they are, with no version.
    /// </summary>
    public void AddComputer(Computer computer) => Save(Environment.Computers, "computers", computer, ChangeType.Added);

    public void EditComputer(Guid computerId) => Edit(Environment.Computers, "computers", computerId);

    public void DeleteComputer(Guid computerId) => Delete(Environment.Computers, "computers", computerId);

    public void AddUserTargetedLayer(UserTargetedLayer userTargetedLayer) =>
        Save(Environment.UserTargetedLayers, "usertargetedlayers", userTargetedLayer, ChangeType.Added);

    public void EditUserTargetedLayer(Guid userTargetedLayerId) => Edit(Environment.UserTargetedLayers, "usertargetedlayers", userTargetedLayerId);

    public void DeleteUserTargetedLayer(Guid userTargetedLayerId) => Delete(Environment.UserTargetedLayers, "usertargetedlayers", userTargetedLayerId);

    #endregion

    #region Helpers

    /// <summary>Starts a version that has none set at 0 with the environment's prefix.</summary>
    private AMVersion InitialVersion(AMVersion version)
    {
        // A version that has a prefix is kept unchanged, number included. Without a prefix, both
        // fields are reset, so a version 7 with no prefix becomes 0 with the environment's prefix.
        version ??= new AMVersion();
        if (version.Prefix == null)
        {
            (version.VersionNumber, version.Prefix) = (0, Environment.Prefix);
        }

        return version;
    }

    /// <summary>
    /// Throws ObjectNotFoundException naming the type, e.g. "No Layer exists with id …".
    /// </summary>
    private static T Find<T>(List<T> list, Guid id) where T : IAMObject =>
        list.FirstOrDefault(o => o.Id == id) ?? throw new ObjectNotFoundException($"No {typeof(T).Name} exists with id {id}");

    /// <summary>Adds the object, or replaces the one of its id, links the references, writes its file and audits the change.</summary>
    private void Save<T>(List<T> list, string folder, T item, ChangeType changeType) where T : IAMObject
    {
        // Matching by id makes Save insert or replace: a new id is appended, and a known one is
        // replaced in place, keeping its position.
        var index = list.FindIndex(o => o.Id == item.Id);
        if (index < 0)
        {
            list.Add(item);
        }
        else
        {
            list[index] = item;
        }

        // Linking runs before the write, so entries of a layer or collection that point at missing
        // objects are dropped from it before its file is written.
        LinkReferences();
        WriteObject(folder, item.Id, item);
        Audit(item, changeType);
    }

    private void Edit<T>(List<T> list, string folder, Guid id) where T : IAMObject =>
        Save(list, folder, Find(list, id), ChangeType.Modified);

    /// <summary>Removes the object and its file, links the references and audits; nothing happens for an unknown id.</summary>
    private void Delete<T>(List<T> list, string folder, Guid id) where T : IAMObject
    {
        // An unknown id returns without deleting a file or adding an audit record.
        var item = list.FirstOrDefault(o => o.Id == id);
        if (item == null)
        {
            return;
        }

        list.Remove(item);
        // Removes config/<folder>/<id>.xml.
        DeleteObject(folder, id);
        LinkReferences();
        Audit(item, ChangeType.Deleted);
    }

    #endregion
}
