using System.Xml.Serialization;
using BraviDor.Data.Types;
using BraviDor.Data.Types.Import;

namespace BraviDor.Data;

[XmlInclude(typeof(ImportedFile)), XmlInclude(typeof(ImportedFolder))]
public class Variable : IVariable
{
    public Variable()
    {
    }

    public Variable(Guid parentId)
    {
        ParentId = parentId;
    }

    public Guid Id { get; set; }

    public string Name { get; set; }

    /// <summary>Id of the package or plugin the variable belongs to.</summary>
    public Guid ParentId { get; set; }

    public bool IsGlobal { get; set; }

    public object Value { get; set; }

    [XmlIgnore]
    public Type Type { get; set; }

    public string TypeName
    {
        get => Type?.FullName;
        set => Type = value == null ? null : System.Type.GetType(value);
    }

    public List<VariableFilter> VariableFilters { get; set; } = new();

    public List<VariableOverride> Overrides { get; set; } = new();
}

/// <summary>The value of a variable for one collection or computer.</summary>
[XmlInclude(typeof(ImportedFile)), XmlInclude(typeof(ImportedFolder))]
public class VariableOverride : IVariable
{
    /// <summary>Id of the overridden variable.</summary>
    public Guid Id { get; set; }

    public Scope Scope { get; set; }

    public Guid ScopeElementId { get; set; }

    public object Value { get; set; }
}

[XmlInclude(typeof(ImportedFile)), XmlInclude(typeof(ImportedFolder))]
public class VariableFilter
{
    public Guid Id { get; set; }

    /// <summary>The variable that owns the filter.</summary>
    [XmlIgnore]
    public Variable Variable { get; set; }

    public object Value { get; set; }

    public string FilterExpression { get; set; }
}
