using System.Drawing;
using System.Xml.Serialization;
using BraviDor.Data.Types;

namespace BraviDor.Data;

/// <summary>A package or a plugin: something with variables and an icon in a folder of its own.</summary>
public abstract class Component : IAMObject
{
    public Guid Id { get; set; }

    public string Name { get; set; }

    public AMVersion Version { get; set; } = new();

    public string Metadata { get; set; }

    /// <summary>Private variables, kept in the component's variables.xml.</summary>
    [XmlIgnore]
    public List<Variable> PrivateVariables { get; set; } = new();

    /// <summary>Folder of the component on the central share.</summary>
    [XmlIgnore]
    public string Path { get; set; }

    [XmlIgnore]
    public string IconPath => Path == null ? null : System.IO.Path.Combine(Path, "icon.png");

    /// <summary>Gets the icon, or null when there is no icon file.</summary>
    public Image GetIcon() => FileUtilities.ReadImage(IconPath);
}

public class Package : Component
{
    private PackageCategory _packageCategory;

    /// <summary>The category; setting it (null too) sets <see cref="PackageCategoryId"/>.</summary>
    [XmlIgnore]
    public PackageCategory PackageCategory
    {
        get => _packageCategory;
        set => (_packageCategory, PackageCategoryId) = (value, value?.Id ?? Guid.Empty);
    }

    public Guid PackageCategoryId { get; set; }

    public List<ActionSet> ActionSets { get; set; } = new();

    /// <summary>True when package.xml still holds its action items inline.</summary>
    [XmlIgnore]
    public bool ContainsOldFormatActionItems { get; set; }
}

public class Plugin : Component
{
}

public class ActionSet
{
    public Guid Id { get; set; }

    public string Name { get; set; }

    /// <summary>Ids of the action items in their order, kept in package.xml.</summary>
    public List<Guid> ActionItemIds { get; set; } = new();

    /// <summary>Action items; kept in the AI folder, read from package.xml only in the old format.</summary>
    public List<ActionItem> ActionItems { get; set; } = new();

    public bool ShouldSerializeActionItems() => false;
}

public class ActionItem
{
    public Guid Id { get; set; }

    public string Name { get; set; }

    public Guid ActionSetId { get; set; }

    public List<Variable> Variables { get; set; } = new();
}

public class ActionItemTemplate : IAMObject
{
    public Guid Id { get; set; }

    public string Name { get; set; }
}
