/*
 * Extension methods that look up an environment's variable, preferring a matching scope override,
 * and that format media info as one line of text.
 */
using BraviDor.Data.Managers.Models;
using BraviDor.Data.Types;

namespace Automation.Data.Extensions;

public static class EnvironmentExtensions
{
    /// <summary>
    /// Gets the override of the variable for the scope element when there is one, else the variable, else null.
    /// </summary>
    public static IVariable GetVariable(this BraviDor.Data.Environment environment, Guid variableId, Guid parentId, Scope scope, Guid scopeElementId)
    {
        // The environment's own variables under that parent are searched first. Only when none
        // matches are the private variables searched, in any package or plugin with the parent id,
        // packages before plugins.
        var variable = environment.Variables.FirstOrDefault(v => v.Id == variableId && v.ParentId == parentId)
                       ?? environment.Packages.Concat<BraviDor.Data.Component>(environment.Plugins)
                           .Where(c => c.Id == parentId)
                           .SelectMany(c => c.PrivateVariables)
                           .FirstOrDefault(v => v.Id == variableId);

        // An override must match both the scope and the scope element. Without one the variable
        // itself is returned. When no variable was found, the result is null.
        return (IVariable)variable?.Overrides.FirstOrDefault(o => o.Scope == scope && o.ScopeElementId == scopeElementId) ?? variable;
    }
}

public static class MediaInfoExtensions
{
    /// <summary>
    /// Fields are joined by single spaces, and a null field prints as nothing. For example, V, N,
    /// null and 1 give "V N  1".
    /// </summary>
    public static string ToStringVendorNameLanguageVersion(this MediaInfo mediaInfo) =>
        $"{mediaInfo.Vendor} {mediaInfo.Name} {mediaInfo.Language} {mediaInfo.Version}";
}
