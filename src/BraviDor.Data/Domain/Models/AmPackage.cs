/*
 * Defines the domain models for packages, their action sets and action items, and plugins. Each
 * has a private constructor, so instances come only from the static factories, and NewPackage
 * stamps the environment id and new flag, which have private setters. Package and plugin both
 * build their global and private variable collections with themselves as owner, so a variable
 * added there points back to them. GetPackage loads through the application context's data manager
 * container: the manager for the environment id, then its repository. Clone builds an empty
 * package with the same environment and new flag, then lets ObjectMapper copy the remaining
 * members.
 */
using BraviDor.Data.BusinessObjects;
using BraviDor.Data.BusinessObjects.Cloning;
using BraviDor.Data.BusinessObjects.Dependencies;
using BraviDor.Data.BusinessObjects.Mapper;
using BraviDor.Data.BusinessObjects.Mapper.TargetedMapping;
using BraviDor.Data.Domain.Persistence;
using BraviDor.Data.Types;

namespace BraviDor.Data.Domain.Models;

/// <summary>A package: action sets with their action items, variables and an icon.</summary>
public class AmPackage : IAMObject, IClonableObject, IAmCompleteVariablesContainer
{
    /// <summary>
    /// Passing this as owner makes AmVariables set each added variable's Parent to this package,
    /// which the variable's OriginId then falls back to.
    /// </summary>
    private AmPackage()
    {
        GlobalVariables = new AmVariables(this);
        PrivateVariables = new AmVariables(this);
    }

    public Guid EnvironmentId { get; private set; }

    /// <summary>True for a package that is still to be added.</summary>
    public bool IsNew { get; private set; }

    public Guid Id { get; set; }

    public string Name { get; set; }

    public AMVersion Version { get; set; } = new();

    public string Metadata { get; set; }

    public string Path { get; set; }

    public AmPackageCategory PackageCategory { get; set; }

    /// <summary>
    /// Marked to map under the name ActionSets rather than its own property name.
    /// </summary>
    [MapTo("ActionSets")]
    public List<AmActionSet> AllActionSets { get; set; } = new();

    public IAmIcon Icon { get; set; }

    public AmVariables GlobalVariables { get; }

    public AmVariables PrivateVariables { get; }

    public ICloneDetails CloneDetails { get; set; }

    /// <summary>
    /// isNew defaults to true, so a package from this factory counts as not yet added unless the
    /// caller passes false.
    /// </summary>
    public static AmPackage NewPackage(Guid environmentId, bool isNew = true) => new() { EnvironmentId = environmentId, IsNew = isNew };

    /// <summary>
    /// Whatever the repository returns is passed back as is; the default persistor returns null for
    /// every id.
    /// </summary>
    public static AmPackage GetPackage(Guid packageId, Guid environmentId) =>
        ApplicationContext.Current.GetContext<IDataManagerContainer>().GetById(environmentId).Repository.GetPackage(packageId);

    /// <summary>Makes a copy of the package and all it holds.</summary>
    public AmPackage Clone()
    {
        // EnvironmentId and IsNew have private setters, so they are carried over here, before the
        // mapper copies the settable members.
        var clone = NewPackage(EnvironmentId, IsNew);
        ObjectMapper.From(this).To(clone);
        return clone;
    }
}

public class AmActionSet
{
    public Guid Id { get; set; }

    public string Name { get; set; }

    public List<AmActionItem> ActionItems { get; set; } = new();
}

public class AmActionItem
{
    public Guid Id { get; set; }

    public string Name { get; set; }

    public Guid ActionSetId { get; set; }

    public List<AmVariable> Variables { get; set; } = new();
}

/// <summary>An object with global variables (a package or a plugin).</summary>
public interface IAmCompleteVariablesContainer
{
    Guid Id { get; }

    AmVariables GlobalVariables { get; }
}

/// <summary>
/// Builds its variable collections with itself as owner, as packages do, but NewAmPlugin sets no
/// environment id.
/// </summary>
public class AmPlugin : IAMObject
{
    private AmPlugin()
    {
        GlobalVariables = new AmVariables(this);
        PrivateVariables = new AmVariables(this);
    }

    public Guid Id { get; set; }

    public string Name { get; set; }

    public AMVersion Version { get; set; } = new();

    public string Metadata { get; set; }

    public IAmIcon Icon { get; set; }

    public AmVariables GlobalVariables { get; }

    public AmVariables PrivateVariables { get; }

    public static AmPlugin NewAmPlugin() => new();
}
