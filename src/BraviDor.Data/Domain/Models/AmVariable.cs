/*
 * Models variables and how a package or plugin holds them. A variable keeps its owner in Parent
 * and reports the owner's id as OriginId until an origin is set explicitly. Overrides give a
 * variable another value for one scope element. AmVariables is the owner's collection: adding
 * through Add, Insert or AddRange sets the item's parent, and an item whose id is already held
 * replaces the old item.
 */
using System.Collections.ObjectModel;
using BraviDor.Data.BusinessObjects.Mapper.TargetedMapping;
using BraviDor.Data.Types;

namespace BraviDor.Data.Domain.Models;

public interface IAmVariable
{
    Guid Id { get; }

    object Value { get; }
}

public class AmVariable : IAmVariable
{
    /// <summary>
    /// Guid.Empty means no origin has been set, and the getter then falls back to the parent.
    /// </summary>
    private Guid _originId;

    private AmVariable()
    {
    }

    public Guid EnvironmentId { get; private set; }

    public Guid Id { get; set; }

    public string Name { get; set; }

    /// <summary>Id of the package or plugin the variable belongs to; the parent's id until it is set.</summary>
    [MapTo("ParentId")]
    public Guid OriginId
    {
        // Example: a variable added to a package with id X and never given an origin reports X;
        // after OriginId is set to Y it reports Y, whatever the parent.
        get => _originId == Guid.Empty && Parent != null ? Parent.Id : _originId;
        set => _originId = value;
    }

    /// <summary>
    /// Set by AmVariables when the variable is added to an owner's collection.
    /// </summary>
    public IAMObject Parent { get; set; }

    public bool IsGlobal { get; set; }

    public object Value { get; set; }

    public Type Type { get; set; }

    public List<AmVariableFilter> VariableFilters { get; set; } = new();

    public List<AmOverriddenVariable> Overrides { get; set; } = new();

    public static AmVariable NewAmVariable(Guid environmentId) => new() { EnvironmentId = environmentId };
}

/// <summary>The value of a variable for one collection or computer.</summary>
public class AmOverriddenVariable : IAmVariable
{
    private AmOverriddenVariable()
    {
    }

    public Guid Id { get; set; }

    public Scope Scope { get; set; }

    public Guid ScopeElementId { get; set; }

    public object Value { get; set; }

    public static AmOverriddenVariable NewAmOverriddenVariable() => new();
}

public class AmVariableFilter
{
    public Guid Id { get; set; }

    public AmVariable Variable { get; set; }

    public object Value { get; set; }

    public string FilterExpression { get; set; }
}

/// <summary>The variables of an owner: adding one sets its parent, and a variable is held once (by id).</summary>
public class AmVariables : Collection<AmVariable>
{
    private readonly IAMObject _owner;

    public AmVariables(IAMObject owner)
    {
        _owner = owner;
    }

    public void AddRange(IEnumerable<AmVariable> variables)
    {
        // ToList takes a snapshot first, so a sequence built lazily from this same collection is
        // not changed while it is being read.
        foreach (var variable in variables.ToList())
        {
            Add(variable);
        }
    }

    /// <summary>
    /// Every insertion path of Collection, Add and Insert alike, comes through here, so the parent
    /// and uniqueness rules cannot be bypassed.
    /// </summary>
    protected override void InsertItem(int index, AmVariable item)
    {
        // The parent is set even when the item then replaces an existing one.
        item.Parent = _owner;
        var existing = this.FirstOrDefault(v => v.Id == item.Id);
        if (existing != null)
        {
            // A replacement keeps the old item's position and ignores index. Example: with A (id
            // 1) and B (id 2) held, adding B2 with id 2 puts B2 at index 1 and Count stays 2.
            // SetItem does not pass through InsertItem, so this does not recurse.
            SetItem(IndexOf(existing), item);
            return;
        }

        base.InsertItem(index, item);
    }
}
