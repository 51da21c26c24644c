using BraviDor.Data.Types;

namespace BraviDor.Data.BusinessObjects.Cloning;

/// <summary>Says whether an object is a copy, of which object, and from which environment.</summary>
public interface ICloneDetails
{
    bool IsClone { get; }

    /// <summary>True when the original lives in another environment.</summary>
    bool IsForeignClone { get; }

    IAMObject OriginalObject { get; }

    IAMObject OriginEnvironment { get; }
}

public class CloneDetails : ICloneDetails
{
    public bool IsClone { get; set; }

    public bool IsForeignClone { get; set; }

    public IAMObject OriginalObject { get; set; }

    public IAMObject OriginEnvironment { get; set; }
}
