/*
 * Keeps the packages, plugins and variables of the loaded environment in step between memory and
 * disk. Each change first updates the lists of Environment, then rewrites the affected XML file,
 * relinks references where other objects point at the changed one, and adds an auditing record. A
 * package lives in a folder of its own under config/packages, holding package.xml, an AI folder
 * with one file per action item, and a variables.xml of private variables. Every variable change
 * ends in SaveVariable, which rewrites the whole file that holds the variable's list: the
 * environment's variables.xml for a global one, the owning component's variables.xml for a private
 * one.
 */
using BraviDor.Data.Auditing;
using BraviDor.Data.Exceptions;
using BraviDor.Data.XmlPersistor.Utilities;

namespace BraviDor.Data;

public partial class DataManager
{
    #region Packages

    /// <summary>
    /// AddPackage and the one-argument InsertPackage behave the same way, and both audit the
    /// package as Added.
    /// </summary>
    public void AddPackage(Package package) => InsertPackage(package, ChangeType.Added);

    public void InsertPackage(Package package) => InsertPackage(package, ChangeType.Added);

    /// <summary>
    /// Adds the package, or replaces the one with its id, and writes its package.xml, the action items
    /// and the private variables it holds (files already there stay).
    /// </summary>
    public void InsertPackage(Package package, ChangeType changeType)
    {
        package.Path = Path.Combine(ConfigPath, "packages", package.Id.ToString());
        package.Version = InitialVersion(package.Version);
        // Path has just been set unconditionally to config/packages/<id>, and a version without a
        // prefix restarts at 0. Removing by id before adding means a re-inserted package replaces
        // the old one and moves to the end of the list, so the id never appears twice.
        Environment.Packages.RemoveAll(p => p.Id == package.Id);
        Environment.Packages.Add(package);
        // WriteComponent also copies the ids of each non-empty action set into ActionItemIds, so
        // package.xml records their order. The action item files follow, one per item.
        WriteComponent(package);
        package.ActionSets.SelectMany(s => s.ActionItems).ToList().ForEach(a => SaveActionItem(package, a));
        // With no private variables, no variables.xml is written here.
        if (package.PrivateVariables.Any())
        {
            WritePrivateVariables(package);
        }

        // Linking after the list change makes layers and collections that hold this id point at
        // the new instance rather than the replaced one.
        LinkReferences();
        Audit(package, changeType);
    }

    /// <summary>Saves the package with its action items and private variables, which it takes as its own.</summary>
    public void EditPackage(Package package)
    {
        TakeOwnership(package);
        // The package must already be in Environment.Packages. Its version number goes up by one
        // and the save is audited as Modified.
        SavePackageToEnvironment(package, true, true);
        // Unlike InsertPackage, this writes variables.xml even when the list is empty.
        WritePrivateVariables(package);
        // EditActionItems finds the package by id, so it must follow the replacement done above.
        // It writes package.xml once more and deletes AI files that no action set still holds.
        EditActionItems(package.Id);
    }

    public void DeletePackage(Guid packageId)
    {
        // First throws InvalidOperationException for an unknown id, before anything is removed.
        var package = Environment.Packages.First(p => p.Id == packageId);
        Environment.Packages.Remove(package);
        // Removes the whole folder: package.xml, the AI files and the private variables.
        FileUtilities.DeleteDirectory(package.Path);
        // Global variables whose ParentId is the package are dropped too. The global file is
        // rewritten only when at least one was removed.
        if (Environment.Variables.RemoveAll(v => v.ParentId == packageId) > 0)
        {
            WriteGlobalVariables();
        }

        // The RemoveAll inside Where both edits the lists and filters them. ToList makes it run
        // over every layer before writing, so only layers that actually held the package are
        // rewritten.
        Environment.Layers.Where(l => l.Packages.RemoveAll(p => p.PackageId == packageId) > 0).ToList()
            .ForEach(l => WriteObject("layers", l.Id, l));
        Environment.Collections.Where(c => c.Packages.RemoveAll(p => p.PackageId == packageId) > 0).ToList()
            .ForEach(c => WriteObject("collections", c.Id, c));
        Audit(package, ChangeType.Deleted);
    }

    /// <summary>Writes the package.xml of a package of the environment, raising its version when asked.</summary>
    public void SavePackageToEnvironment(Package package, bool updateVersion, bool addAuditingRecord)
    {
        // FindIndex gives -1 for a package that is not in the environment, and the indexer
        // assignment then throws ArgumentOutOfRangeException, so add packages with InsertPackage
        // first.
        var index = Environment.Packages.FindIndex(p => p.Id == package.Id);
        package.Path ??= Environment.Packages[index].Path;
        Environment.Packages[index] = package;
        package.Version.Prefix ??= Environment.Prefix;
        // With updateVersion, version 3 is stored as 4. The prefix is filled from the environment
        // only when it is missing.
        if (updateVersion)
        {
            package.Version.VersionNumber++;
        }

        WriteComponent(package);
        LinkReferences();
        if (addAuditingRecord)
        {
            Audit(package, ChangeType.Modified);
        }
    }

    /// <summary>
    /// Each action item is its own file &lt;id&gt;.xml in the package's AI folder, so saving one
    /// touches neither the others nor package.xml.
    /// </summary>
    public void SaveActionItem(Package package, ActionItem actionItem) =>
        FileUtilities.WriteXml(Path.Combine(GetActionItemsPath(package), $"{actionItem.Id}.xml"), actionItem);

    public void DeleteActionItem(Guid packageId, Guid actionSetId, Guid actionItemId)
    {
        // The item leaves its set in memory and its file is deleted, but package.xml is not
        // rewritten here. An unknown set id skips only the in-memory removal.
        var package = Environment.Packages.First(p => p.Id == packageId);
        package.ActionSets.FirstOrDefault(s => s.Id == actionSetId)?.ActionItems.RemoveAll(a => a.Id == actionItemId);
        FileUtilities.DeleteFile(Path.Combine(GetActionItemsPath(package), $"{actionItemId}.xml"));
    }

    /// <summary>Saves a plugin with its private variables.</summary>
    public void EditPlugin(Guid pluginId)
    {
        // First throws for an unknown plugin id. Unlike a package, the plugin's version is not
        // changed.
        var plugin = Environment.Plugins.First(p => p.Id == pluginId);
        WriteComponent(plugin);
        WritePrivateVariables(plugin);
        Audit(plugin, ChangeType.Modified);
    }

    #endregion

    #region Variables

    /// <summary>Adds a global variable to the environment, or a private one to its package or plugin.</summary>
    public void AddVariable(Variable variable)
    {
        // For a private variable, ParentId must be the id of a package or plugin of the
        // environment.
        if (variable.IsGlobal)
        {
            Environment.Variables.Add(variable);
        }
        else
        {
            GetComponent(variable.ParentId).PrivateVariables.Add(variable);
        }

        // The whole list holding the variable is written, so the new variable is stored together
        // with its siblings.
        SaveVariable(variable, ChangeType.Added);
    }

    public void EditVariable(Variable variable)
    {
        var variables = variable.IsGlobal ? Environment.Variables : GetComponent(variable.ParentId).PrivateVariables;
        // Matching on ParentId as well as Id means a variable with the same id under another
        // parent is never replaced.
        var index = variables.FindIndex(v => v.Id == variable.Id && v.ParentId == variable.ParentId);
        if (index < 0)
        {
            throw new ObjectNotFoundException($"Variable with id {variable.Id} not found.");
        }

        // When the caller edited the stored instance itself, the list already holds it. Otherwise
        // the new instance takes the old one's slot and keeps its position.
        if (!ReferenceEquals(variables[index], variable))
        {
            variables[index] = variable;
        }

        SaveVariable(variable, ChangeType.Modified);
    }

    public void DeleteVariable(Guid variableId, Guid parentId)
    {
        // An unknown variable is ignored, whereas EditVariable throws ObjectNotFoundException.
        var variable = FindVariable(variableId, parentId);
        if (variable != null)
        {
            DeleteVariable(variable);
        }
    }

    /// <summary>Deletes the variable; the lists are replaced, so that callers may go on enumerating the old ones.</summary>
    public void DeleteVariable(Variable variable)
    {
        if (variable.IsGlobal)
        {
            // Global variables are matched on both Id and ParentId, private ones on Id alone.
            Environment.Variables = Environment.Variables.Where(v => v.Id != variable.Id || v.ParentId != variable.ParentId).ToList();
        }
        else if (GetComponent(variable.ParentId) is { } component)
        {
            component.PrivateVariables = component.PrivateVariables.Where(v => v.Id != variable.Id).ToList();
        }

        // The file is rewritten from the new list, and the deletion is audited with the removed
        // variable's id and name.
        SaveVariable(variable, ChangeType.Deleted);
    }

    /// <summary>
    /// Adding and editing share one path: a filter whose id is not yet on the variable is appended.
    /// </summary>
    public void AddVariableFilter(Guid componentId, VariableFilter variableFilter) => EditVariableFilter(componentId, variableFilter);

    /// <summary>Adds the filter to its variable, or replaces the filter with its id.</summary>
    public void EditVariableFilter(Guid componentId, VariableFilter variableFilter)
    {
        // The lookup uses the filter's Variable.Id under componentId, so the filter must already
        // point at its variable; otherwise ObjectNotFoundException is thrown. The filter is then
        // pointed at the found instance, which is the one that gets saved.
        var variable = GetFilteredVariable(componentId, variableFilter);
        variableFilter.Variable = variable;
        var index = variable.VariableFilters.FindIndex(f => f.Id == variableFilter.Id);
        if (index < 0)
        {
            variable.VariableFilters.Add(variableFilter);
        }
        else
        {
            variable.VariableFilters[index] = variableFilter;
        }

        SaveVariable(variable, ChangeType.Modified);
    }

    public void DeleteVariableFilter(Guid componentId, VariableFilter variableFilter)
    {
        var variable = GetFilteredVariable(componentId, variableFilter);
        // Removing a filter id that isn't there still rewrites the file and audits a change.
        variable.VariableFilters.RemoveAll(f => f.Id == variableFilter.Id);
        SaveVariable(variable, ChangeType.Modified);
    }

    /// <summary>A filter expression is valid when it is not blank and its parentheses and quotes balance.</summary>
    public bool ValidateVariableFilterExpression(VariableFilter variableFilter)
    {
        var expression = variableFilter.FilterExpression;
        if (string.IsNullOrWhiteSpace(expression))
        {
            return false;
        }

        // depth counts open parentheses outside quotes. quote holds the quote character currently
        // open, so parentheses and the other kind of quote inside a quoted part are ignored.
        var depth = 0;
        char? quote = null;
        foreach (var c in expression)
        {
            if (quote != null)
            {
                // Only the same character closes a quote, so in 'say "hi' the double quote is just
                // text.
                quote = c == quote ? null : quote;
            }
            else if (c is '"' or '\'')
            {
                quote = c;
            }
            else if ((depth += c == '(' ? 1 : c == ')' ? -1 : 0) < 0)
            {
                // A ) before its ( fails at once: ")a(" returns false on its first character even
                // though the counts balance.
                return false;
            }
        }

        // Tracing (a 'b)'): ( gives depth 1, the quote hides ), ' closes it, and ) brings depth
        // back to 0, so it is valid. (a ends at depth 1 and is not.
        return depth == 0 && quote == null;
    }

    private Variable FindVariable(Guid variableId, Guid parentId) => new EntityUtilities(this).GetVariable(variableId, parentId);

    private Variable GetFilteredVariable(Guid componentId, VariableFilter variableFilter) =>
        FindVariable(variableFilter.Variable.Id, componentId)
        ?? throw new ObjectNotFoundException($"Variable with id {variableFilter.Variable.Id} not found.");

    /// <summary>Writes the file that holds the variable and records the change.</summary>
    private void SaveVariable(Variable variable, ChangeType changeType)
    {
        // Filters are pointed back at this variable before it is written.
        LinkVariableFilters(new[] { variable });
        if (variable.IsGlobal)
        {
            WriteGlobalVariables();
        }
        else
        {
            WritePrivateVariables(GetComponent(variable.ParentId));
        }

        // Variables are audited under the type name Variable with an empty user, which
        // AddAuditingRecord replaces with the current environment user.
        AddAuditingRecord(variable.Id, variable.Name, nameof(Variable), changeType, "");
    }

    #endregion
}
