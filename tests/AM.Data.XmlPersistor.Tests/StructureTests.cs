/*
 * Tests of the environment XML repository that build a fresh share on disk, change layers,
 * collections, package categories, computers, user-targeted layers and event maps through a
 * registered repository, then read them back through an independent repository to check what was
 * persisted. Packages, event maps, templates, locks and media are written straight to disk before
 * Open, so the repository finds them when it loads. The helpers that add layers and collections go
 * through the field set by Open, so each test calls Open before using them.
 */
using System.Drawing;
using BraviDor.Data.Auditing;
using BraviDor.Data.Domain.Models.Media;
using BraviDor.Data.FileLocking;
using BraviDor.Data.Managers.Models;

namespace AM.Data.XmlPersistor.Tests;

public sealed class StructureTests : IDisposable
{
    private readonly TestShare _share = new();
    private readonly Guid _env;
    /// <summary>
    /// Set by Open; AddLayer and AddCollection use it, so they fail if called before Open.
    /// </summary>
    private EnvironmentXmlRepository _repo;

    public StructureTests() => _env = _share.AddEnvironment();

    public void Dispose() => _share.Dispose();

    private EnvironmentXmlRepository Open() => _repo = _share.Open(_env);

    private EnvironmentXmlRepository Reread() => _share.Reread(_env);

    private void Write<T>(T value, params string[] parts) => FileUtilities.WriteXml(_share.EnvironmentFile(_env, parts), value);

    /// <summary>
    /// Writes the package file directly under config/packages/{id}/package.xml; callers do this
    /// before Open so the repository loads the package along with the rest of the environment.
    /// </summary>
    private Guid Pkg(string name, Guid categoryId = default)
    {
        var id = Guid.NewGuid();
        Write(new Package { Id = id, Name = name, PackageCategoryId = categoryId }, "config", "packages", $"{id}", "package.xml");
        return id;
    }

    private AmLayer AddLayer(string name, Guid packageId) => TestShare.AddLayer(_repo, _env, name, _repo.GetPackage(packageId));

    private AmCollection AddCollection(string name, Guid parentId = default, params AmLayer[] layers) =>
        TestShare.AddCollection(_repo, _env, name, parentId, layers);

    [Fact]
    public void Layers()
    {
        var pid = Pkg("Office");
        var repo = Open();
        var layer = AddLayer("Base", pid);
        // The test expects "Base" to pass validation with the flag false and fail with it true,
        // once a layer of that name exists.
        Assert.Equal((true, false), (repo.ValidateLayerName("Base", false), repo.ValidateLayerName("Base", true)));
        layer.Name = "Core";
        repo.UpdateLayer(layer);
        repo.UpdateLayer(layer);
        // Re-inserting the stored layer with ChangeType.Modified adds a third Modified audit
        // record after the two updates.
        repo.InsertLayer(repo.GetLayer(layer.Id), ChangeType.Modified);
        var collection = AddCollection("Desktops", default, layer);

        var read = Reread().GetLayer(layer.Id);
        // The prefix "T" comes from the default prefix AddEnvironment writes into the environment
        // header.
        Assert.Equal(("Core", 2, "T", "Office"), (read.Name, read.Version.VersionNumber, read.Version.Prefix, read.LayerPackages[0].Package.Name));
        // GetLayer must hand out an object whose changes do not reach the stored layer: after
        // setting 42 here, the next assertion still expects version 2.
        repo.GetLayer(layer.Id).Version.VersionNumber = 42;
        Assert.Equal(("Core", 2, 1), (repo.GetLayerLightweight(layer.Id).Name, repo.GetLayer(layer.Id).Version.VersionNumber, repo.GetAllLayersLightweight().Count()));
        repo.DeleteLayer(layer.Id);
        // Deleting a layer must also remove it from every collection that referenced it, as the
        // reread collection's empty layer list shows.
        Assert.Equal((0, 0), (Reread().GetLayerCount(), Reread().GetCollection(collection.Id).CollectionLayers.Count));
        var audit = repo.ReadAuditingRecords().Where(r => r.ObjectType == "Layer").Select(r => r.ChangeType);
        Assert.Equal("Added Modified Modified Modified Deleted", string.Join(" ", audit));
    }

    [Fact]
    public void CollectionsAndTheirRefusals()
    {
        var pid = Pkg("Office");
        var repo = Open();
        var parent = AddCollection("All");
        var child = AddCollection("Desktops", parent.Id, AddLayer("Base", pid));
        child.CollectionPackages.Add(new() { Package = repo.GetPackage(pid) });
        child.EventMapId = Guid.NewGuid();
        repo.UpdateCollection(child);

        var read = Reread().GetCollection(child.Id);
        Assert.Equal(("Base", "Office"), (read.CollectionLayers[0].Layer.Name, read.CollectionPackages[0].Package.Name));
        // Only the child has this event map id, so exactly one collection comes back, and its
        // lightweight Parent is still resolved to the "All" collection.
        Assert.Equal("All", Assert.Single(Reread().GetAllCollectionsLightweight(child.EventMapId)).Parent.Name);
        parent.ParentId = child.Id;
        // Making the parent a child of its own child would form a cycle, so the update is refused
        // and the parent keeps no parent.
        Assert.Throws<InvalidOperationException>(() => repo.UpdateCollection(parent));
        Assert.Null(repo.GetCollectionLightweight(parent.Id).Parent);
        // A second collection named "Desktops" is refused even at the top level, where the first
        // one sits under "All".
        Assert.Throws<InvalidOperationException>(() => AddCollection("Desktops"));
        repo.InsertCollection(repo.GetCollection(parent.Id));
        // Re-inserting the existing parent replaces it rather than adding one, so the count stays
        // at 2.
        Assert.Equal(("Desktops", 2), (repo.GetCollectionName(child.Id), repo.GetCollectionCount()));
        repo.DeleteCollection(child.Id);
        Assert.Null(Reread().GetCollection(child.Id));
    }

    [Fact]
    public void PackageCategories()
    {
        var repo = Open();
        var (root, child) = (AmPackageCategory.NewPackageCategory(_env), AmPackageCategory.NewPackageCategory(_env));
        (root.Id, root.Name, child.Id, child.Name) = (Guid.NewGuid(), "Apps", Guid.NewGuid(), "Office");
        child.ParentId = root.Id;
        repo.AddPackageCategory(root);
        repo.InsertPackageCategory(child);
        child.Name = "Tools";
        repo.UpdatePackageCategory(child);
        repo.SaveConfigurationCategory(child.Id);
        Assert.Equal(("Apps", 2), (repo.GetPackageCategoryLightweight(child.Id).Parent.Name, repo.GetAllPackageCategoriesLightweight().Count()));

        // The chain starts at the requested category and walks up to the root: "Tools" first, then
        // "Apps".
        Assert.Equal(new[] { "Tools", "Apps" }, Reread().GetPackageCategoriesWithParents(child.Id).Select(c => c.Name));
        repo.DeleteConfigurationCategory(child.Id);
        Assert.Equal("Apps", Assert.Single(Reread().GetAllPackageCategories()).Name);
        repo.DeletePackageCategory(root.Id);
        Assert.Empty(Reread().GetAllPackageCategories());
    }

    [Fact]
    public void ComputersAndUserTargetedLayers()
    {
        var repo = Open();
        var (computer, utl) = (AmComputer.NewAmComputer(_env), AmUserTargetedLayer.NewUserTargetedLayer(_env));
        (computer.Id, computer.Name, utl.Id, utl.Name) = (Guid.NewGuid(), "PC1", Guid.NewGuid(), "Users");
        repo.AddComputer(computer);
        repo.AddUserTargetedLayer(utl);
        (computer.Name, utl.Name) = ("PC2", "Staff");
        repo.UpdateComputer(computer);
        repo.UpdateUserTargetedLayer(utl);

        Assert.Equal(("PC2", "Staff"), (Reread().GetAllComputers()[0].Name, Reread().GetUserTargetedLayer(utl.Id).Name));
        repo.DeleteComputer(computer.Id);
        repo.DeleteUserTargetedLayer(utl.Id);
        Assert.Equal((null, null), (Reread().GetComputer(computer.Id), Reread().GetUserTargetedLayer(utl.Id)));
    }

    [Fact]
    public void EventMapsAndTemplates()
    {
        var (mapId, pluginId, templateId) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        // The event map references one plugin; the test later expects exactly that id in
        // SupportedPluginIds.
        Write(new EventMap { Id = mapId, Events = { new() { Value = { Plugins = { pluginId } } } } }, "config", "eventmaps", $"{mapId}.xml");
        using var icon = new Bitmap(2, 2);
        // The icon is a PNG beside the map's XML with the same id as its file name; the test
        // expects the loaded map's Icon to be non-empty.
        icon.Save(_share.ConfigFile(_env, "eventmaps", $"{mapId}.png"));
        Write(new ActionItemTemplate { Id = templateId, Name = "Copy" }, "config", "actiontemplates", $"{templateId}.xml");
        var repo = Open();

        var map = Assert.Single(repo.GetAllEventMaps());
        Assert.Equal((pluginId, false), (Assert.Single(map.SupportedPluginIds), map.Icon.IsEmpty));
        Assert.Equal(("Copy", templateId), (repo.GetActionItemTemplate(templateId).Name, Assert.Single(repo.GetActionItemTemplates()).Id));
    }

    [Fact]
    public void ALockedPackageLocksItsLayerAndCollections()
    {
        var locked = Pkg("Office");
        // A lock file named after the package id and owned by another user marks that package as
        // locked.
        Write(new FileLock { User = "other" }, "locks", $"{locked}.xml");
        var repo = Open();
        var layer = AddLayer("Base", locked);
        var parent = AddCollection("All");
        AddCollection("Desktops", parent.Id, layer);

        // The lock spreads upward: the layer holding the package, and the "All" collection through
        // its child, are locked, while an unrelated collection is not.
        Assert.Equal((true, true, false), (repo.IsGraphLocked(layer.Id), repo.IsGraphLocked(parent.Id), repo.IsGraphLocked(AddCollection("Servers").Id)));
    }

    [Fact]
    public void DomainItemsAndTenantDashboard()
    {
        var category = new PackageCategory { Id = Guid.NewGuid(), Name = "Apps" };
        Write(category, "config", "categories", $"{category.Id}.xml");
        var pid = Pkg("Office", category.Id);
        // Media lives under the share's own media folder, not under the environment.
        FileUtilities.WriteXml(Path.Combine(_share.Path, "media", "m", "media.xml"), new MediaInfo { Vendor = "MS", Name = "Office", Language = "EN", Version = "16" });
        var repo = Open();
        var child = AddCollection("Desktops", AddCollection("All").Id, AddLayer("Base", pid));
        var computer = AmComputer.NewAmComputer(_env);
        (computer.Id, computer.Name, computer.CollectionId) = (Guid.NewGuid(), "PC1", child.Id);
        repo.AddComputer(computer);

        var items = Reread().GetAllDomainItems();
        string ParentOf(Guid id) => items.Single(i => i.BusinessItem.Id == id).Parent.Name;
        // Collections take their parent collection, computers the collection they belong to, and
        // packages their category.
        Assert.Equal(("All", "Desktops", "Apps"), (ParentOf(child.Id), ParentOf(computer.Id), ParentOf(pid)));
        Assert.Equal("Apps", Assert.Single(repo.GetDomainItemsOfType<AmPackage>()).Parent?.Name);
        // The media item's name is built from vendor, name, language and version joined by spaces.
        Assert.Equal("MS Office EN 16", Assert.Single(repo.GetDomainItemsOfType<AmMediaInfo>()).BusinessItem.Name);
        Assert.Equal(new[] { "Collection", "Collection", "Layer", "Package" }, repo.GetEnvironmentObjects().Select(o => o.Type));
    }
}
