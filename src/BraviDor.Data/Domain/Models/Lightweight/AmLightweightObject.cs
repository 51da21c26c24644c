using BraviDor.Data.Types;

namespace BraviDor.Data.Domain.Models.Lightweight;

/// <summary>An object by its id and name only, with its parent, for lists.</summary>
public class AmLightweightObject
{
    public Guid Id { get; set; }

    public string Name { get; set; }

    public AmLightweightObject Parent { get; set; }
}

public class AmLockableLightweightObject : AmLightweightObject
{
    public string Description { get; set; }

    public AMVersion Version { get; set; }

    /// <summary>True when another user holds the object's lock.</summary>
    public bool Locked { get; set; }
}
