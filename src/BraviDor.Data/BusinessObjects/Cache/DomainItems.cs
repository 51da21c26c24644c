using BraviDor.Data.Domain.Icons;
using BraviDor.Data.Types;

namespace BraviDor.Data.BusinessObjects.Cache;

/// <summary>An object of the domain as lists show it: a placeholder, how to fetch it, and its parent.</summary>
public interface IDomainItem
{
    Placeholder BusinessItem { get; }

    Placeholder Parent { get; set; }

    Criteria Criteria { get; }
}

public class AmDomainItem : IDomainItem
{
    public AmDomainItem(Placeholder businessItem, Criteria criteria, Placeholder parent = null)
    {
        BusinessItem = businessItem;
        Criteria = criteria;
        Parent = parent;
    }

    public Placeholder BusinessItem { get; }

    public Placeholder Parent { get; set; }

    public Criteria Criteria { get; }
}

/// <summary>Stands for an object by its id, name and icon.</summary>
public class Placeholder : IAMObject
{
    public Placeholder(IAMObject amObject) : this(amObject.Id, amObject.Name)
    {
    }

    public Placeholder(Guid id, string name, AmIcon icon = null)
    {
        Id = id;
        Name = name;
        Icon = icon;
    }

    public Guid Id { get; }

    public string Name { get; }

    public AmIcon Icon { get; }
}

/// <summary>What fetches an object: its type, id and environment.</summary>
public class Criteria
{
    public Criteria(Type objectType, string id, string environmentId)
    {
        ObjectType = objectType;
        Id = id;
        EnvironmentId = environmentId;
    }

    public Criteria(Type objectType, Guid id, Guid environmentId) : this(objectType, id.ToString(), environmentId.ToString())
    {
    }

    public Type ObjectType { get; }

    public string Id { get; }

    public string EnvironmentId { get; }
}

public class IdObject
{
    public IdObject(Guid id)
    {
        Id = id;
    }

    public Guid Id { get; }
}
