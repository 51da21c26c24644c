/*
 * Models environments, the DTAP chains that hold them and AM servers. An environment gets its
 * chain only through SetParent, as Parent has a private setter. A chain keeps its environments in
 * an AmEnvironments list, which can also remove them by id. IsTemplateEnvironmentGuid tells
 * whether a string is one of a fixed list of template ids.
 */
using BraviDor.Data.BusinessObjects.Cache;
using BraviDor.Data.BusinessObjects.Cloning;
using BraviDor.Data.Types;

namespace BraviDor.Data.Domain.Models.Environment;

public class AmEnvironment : IAMObject, IClonableObject
{
    /// <summary>Ids of the template environments that AM ships.</summary>
    private static readonly Guid[] TemplateEnvironmentIds = { new("5e0b8a4c-2f44-4c1e-9a7d-7a1f3c2b6d01") };

    private AmEnvironment()
    {
    }

    public Guid Id { get; set; }

    public string Name { get; set; }

    public string Prefix { get; set; }

    public string Description { get; set; }

    public Credentials ServiceAccount { get; set; }

    /// <summary>The DTAP chain that holds the environment.</summary>
    public AmDtapChain Parent { get; private set; }

    public IdObject EnvironmentInfo { get; set; }

    public ICloneDetails CloneDetails { get; set; }

    public static AmEnvironment NewAmEnvironment() => new();

    /// <summary>
    /// Input that does not parse as a Guid gives false instead of an exception; a parsed value is
    /// compared with each fixed id.
    /// </summary>
    public static bool IsTemplateEnvironmentGuid(string id) => Guid.TryParse(id, out var guid) && TemplateEnvironmentIds.Contains(guid);

    public void SetParent(AmDtapChain parent) => Parent = parent;
}

public class AmDtapChain : IAMObject
{
    private AmDtapChain()
    {
    }

    public Guid Id { get; set; }

    public string Name { get; set; }

    /// <summary>
    /// Get-only and made with the chain, so it is never null and callers fill this same list.
    /// </summary>
    public AmEnvironments Environments { get; } = new();

    public static AmDtapChain NewAmDtapChain() => new();
}

public class AmEnvironments : List<AmEnvironment>
{
    /// <summary>
    /// Removes every environment with that id, not just the first, and gives true when at least one
    /// was removed; List.Remove taking an AmEnvironment still works beside it.
    /// </summary>
    public bool Remove(Guid id) => RemoveAll(e => e.Id == id) > 0;
}

/// <summary>An AM server of the installation.</summary>
public class AmServer
{
    public Guid Id { get; set; }

    public string Name { get; set; }

    public string Address { get; set; }
}
