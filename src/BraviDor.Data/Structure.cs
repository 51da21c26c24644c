/*
 * Defines the XML-serialized forms of collections, layers, package categories, computers, event
 * maps, filters and DTAP chains. Links between objects are saved as ids: the properties that hold
 * linked objects are XmlIgnore, and the link classes report the linked object's id when one is
 * set, else the id read from file. So after reading, the id properties hold the stored ids until
 * linked objects are attached, and writing saves the ids of the attached objects.
 */
using System.Drawing;
using System.Xml.Serialization;
using BraviDor.Data.Types;

namespace BraviDor.Data;

public class Collection : IAMObject
{
    public Guid Id { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    public AMVersion Version { get; set; } = new();

    public string Metadata { get; set; }

    public Guid ParentId { get; set; }

    /// <summary>
    /// Not written to XML; only ParentId is kept in the file.
    /// </summary>
    [XmlIgnore]
    public Collection Parent { get; set; }

    public Guid EventMapId { get; set; }

    public List<CollectionLayer> Layers { get; set; } = new();

    public List<CollectionPackage> Packages { get; set; } = new();
}

/// <summary>A layer of a collection, stored by id.</summary>
public class CollectionLayer
{
    private Guid _layerId;

    [XmlIgnore]
    public Layer Layer { get; set; }

    public Guid LayerId
    {
        // The attached layer's id wins over the stored one. Example: read from file with LayerId
        // L1 and no Layer, it reports L1; once Layer is set to a layer with id L2 it reports L2,
        // and a later write saves L2.
        get => Layer?.Id ?? _layerId;
        set => _layerId = value;
    }
}

/// <summary>A package of a collection, stored by id.</summary>
public class CollectionPackage
{
    private Guid _packageId;

    [XmlIgnore]
    public Package Package { get; set; }

    public Guid PackageId
    {
        // Same rule as for layers: the attached package's id, else the id read from file.
        get => Package?.Id ?? _packageId;
        set => _packageId = value;
    }
}

public class Layer : IAMObject
{
    public Guid Id { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    public AMVersion Version { get; set; } = new();

    public string Metadata { get; set; }

    public List<LayerPackage> Packages { get; set; } = new();
}

/// <summary>A package of a layer, stored by id.</summary>
public class LayerPackage
{
    private Guid _packageId;

    [XmlIgnore]
    public Package Package { get; set; }

    public Guid PackageId
    {
        // Same rule: the attached package's id, else the stored id.
        get => Package?.Id ?? _packageId;
        set => _packageId = value;
    }
}

public class PackageCategory : IAMObject
{
    public Guid Id { get; set; }

    public string Name { get; set; }

    public Guid ParentId { get; set; }

    /// <summary>
    /// Not written to XML; the category chain is saved only through ParentId.
    /// </summary>
    [XmlIgnore]
    public PackageCategory Parent { get; set; }
}

public class Computer : IAMObject
{
    public Guid Id { get; set; }

    public string Name { get; set; }

    public Guid CollectionId { get; set; }
}

public class UserTargetedLayer : IAMObject
{
    public Guid Id { get; set; }

    public string Name { get; set; }
}

/// <summary>Maps the events of a collection to the plugins that handle them (written by the installer).</summary>
public class EventMap : IAMObject
{
    public Guid Id { get; set; }

    public string Name { get; set; }

    /// <summary>
    /// Kept as a list of key and plugin-list pairs, as XmlSerializer cannot serialize a Dictionary.
    /// </summary>
    public List<EventMapEntry> Events { get; set; } = new();

    [XmlIgnore]
    public string IconPath { get; set; }

    /// <summary>
    /// Reads the file again on each call and gives null when IconPath is null or the file is
    /// missing.
    /// </summary>
    public Image GetIcon() => FileUtilities.ReadImage(IconPath);
}

public class EventMapEntry
{
    public string Key { get; set; }

    public EventMapEvent Value { get; set; } = new();
}

public class EventMapEvent
{
    public List<Guid> Plugins { get; set; } = new();
}

public class Filter
{
    public Guid Id { get; set; }

    public string Name { get; set; }

    public string Expression { get; set; }
}

public class DtapChain : IAMObject
{
    public Guid Id { get; set; }

    public string Name { get; set; }

    /// <summary>
    /// Holds the environment headers from BraviDor.Data.Entities, not the full environment type of
    /// the same name in BraviDor.Data.
    /// </summary>
    public List<Entities.Environment> Environments { get; set; } = new();
}
