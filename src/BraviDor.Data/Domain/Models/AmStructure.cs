/*
 * Defines the domain models for layers, collections, package categories, computers, user-targeted
 * layers, event maps and action item templates. Every class here with a constructor makes it
 * private, so objects come only from the static factories, and the environment-bound ones take the
 * environment id there, as its setter is private. Collections reach their layers and packages
 * through small wrapper objects, and layers reach packages the same way. GetLayer and
 * GetCollectionPackagesIds load through the application context's container: the environment's
 * manager, then its repository. A computer names its collection by id, and a collection names its
 * parent and its event map by id.
 */
using BraviDor.Data.BusinessObjects;
using BraviDor.Data.BusinessObjects.Cloning;
using BraviDor.Data.BusinessObjects.Dependencies;
using BraviDor.Data.BusinessObjects.Mapper.TargetedMapping;
using BraviDor.Data.Domain.Persistence;
using BraviDor.Data.Types;

namespace BraviDor.Data.Domain.Models;

public class AmLayer : IAMObject, IClonableObject
{
    private AmLayer()
    {
    }

    public Guid EnvironmentId { get; private set; }

    public Guid Id { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    public AMVersion Version { get; set; } = new();

    public string Metadata { get; set; }

    /// <summary>
    /// Marked to map under the name Packages rather than its own property name.
    /// </summary>
    [MapTo("Packages")]
    public List<AmLayerPackage> LayerPackages { get; set; } = new();

    public ICloneDetails CloneDetails { get; set; }

    public static AmLayer NewLayer(Guid environmentId) => new() { EnvironmentId = environmentId };

    /// <summary>
    /// Returns the repository's answer unchanged; the default persistor returns null.
    /// </summary>
    public static AmLayer GetLayer(Guid layerId, Guid environmentId) =>
        ApplicationContext.Current.GetContext<IDataManagerContainer>().GetById(environmentId).Repository.GetLayer(layerId);
}

public class AmLayerPackage
{
    public AmPackage Package { get; set; }
}

public class AmCollection : IAMObject, IClonableObject
{
    private AmCollection()
    {
    }

    public Guid EnvironmentId { get; private set; }

    public Guid Id { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    public AMVersion Version { get; set; } = new();

    public string Metadata { get; set; }

    /// <summary>
    /// Id of the parent collection; Guid.Empty where nothing sets it.
    /// </summary>
    public Guid ParentId { get; set; }

    public Guid EventMapId { get; set; }

    /// <summary>
    /// Marked to map under the name Layers; the next list likewise maps as Packages.
    /// </summary>
    [MapTo("Layers")]
    public List<AmCollectionLayer> CollectionLayers { get; set; } = new();

    [MapTo("Packages")]
    public List<AmCollectionPackage> CollectionPackages { get; set; } = new();

    public ICloneDetails CloneDetails { get; set; }

    public static AmCollection NewCollection(Guid environmentId) => new() { EnvironmentId = environmentId };

    /// <summary>Gets the ids of the collection's packages and of its layers' packages.</summary>
    public static List<Guid> GetCollectionPackagesIds(Guid collectionId, Guid environmentId)
    {
        // The collection is loaded from the repository of the given environment, not the current
        // one.
        var collection = ApplicationContext.Current.GetContext<IDataManagerContainer>().GetById(environmentId).Repository.GetCollection(collectionId);
        // Union drops repeated ids: a package P1 held directly and also in one of the collection's
        // layers, beside a package P2 only in a layer, gives the list P1, P2, with P1 once.
        // Package ids come first, then those found only through layers.
        return collection.CollectionPackages.Select(p => p.Package.Id)
            .Union(collection.CollectionLayers.SelectMany(l => l.Layer.LayerPackages).Select(p => p.Package.Id))
            .ToList();
    }
}

public class AmCollectionLayer
{
    public AmLayer Layer { get; set; }
}

public class AmCollectionPackage
{
    public AmPackage Package { get; set; }
}

public class AmPackageCategory : IAMObject, IClonableObject
{
    private AmPackageCategory()
    {
    }

    public Guid EnvironmentId { get; private set; }

    public Guid Id { get; set; }

    public string Name { get; set; }

    public Guid ParentId { get; set; }

    public ICloneDetails CloneDetails { get; set; }

    public static AmPackageCategory NewPackageCategory(Guid environmentId) => new() { EnvironmentId = environmentId };
}

public class AmComputer : IAMObject
{
    private AmComputer()
    {
    }

    public Guid EnvironmentId { get; private set; }

    public Guid Id { get; set; }

    public string Name { get; set; }

    /// <summary>
    /// The computer names its collection by id only; no object reference is kept.
    /// </summary>
    public Guid CollectionId { get; set; }

    public static AmComputer NewAmComputer(Guid environmentId) => new() { EnvironmentId = environmentId };
}

public class AmUserTargetedLayer : IAMObject
{
    private AmUserTargetedLayer()
    {
    }

    public Guid EnvironmentId { get; private set; }

    public Guid Id { get; set; }

    public string Name { get; set; }

    public static AmUserTargetedLayer NewUserTargetedLayer(Guid environmentId) => new() { EnvironmentId = environmentId };
}

public class AmEventMap : IAMObject
{
    private AmEventMap()
    {
    }

    public Guid Id { get; set; }

    public string Name { get; set; }

    /// <summary>Ids of the plugins that handle the events of the map.</summary>
    public List<Guid> SupportedPluginIds { get; } = new();

    /// <summary>
    /// The interface type leaves the source of the image open.
    /// </summary>
    public IAmIcon Icon { get; set; }

    public static AmEventMap NewEventMap() => new();
}

public class AmActionItemTemplate : IAMObject
{
    private AmActionItemTemplate()
    {
    }

    public Guid Id { get; set; }

    public string Name { get; set; }

    public static AmActionItemTemplate NewActionItemTemplate() => new();
}

/// <summary>An export archive to import, by its name in the AM temporary folder.</summary>
public class AmImportInfo
{
    public string FileName { get; set; }
}
