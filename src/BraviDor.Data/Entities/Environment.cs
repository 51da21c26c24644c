using BraviDor.Data.Types;

namespace BraviDor.Data.Entities;

/// <summary>The header of an environment (config/environment.xml), as the DTAP level knows it.</summary>
public class Environment : IAMObject
{
    public Guid Id { get; set; }

    public string Name { get; set; }

    public string Prefix { get; set; }

    public string Description { get; set; }

    public Credentials ServiceAccount { get; set; }
}
