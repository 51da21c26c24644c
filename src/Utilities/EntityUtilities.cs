using Automation.Data.Extensions;
using BraviDor.Data.Types;

namespace BraviDor.Data.XmlPersistor.Utilities
{
  /// <summary>
  /// Id lookups over the DataManager's current environment. Each single-entity getter returns null
  /// when no entity has the id. GetAllPackages hands back the environment's own list, so changes to
  /// it affect the environment.
  /// </summary>
  internal class EntityUtilities
  {
    private readonly DataManager _manager;

    internal EntityUtilities(DataManager manager) => _manager = manager;

    /// <summary>
    /// Gets the collection.
    /// </summary>
    /// <param name="id">The collection ID.</param>
    /// <returns>A <see cref="BraviDor.Data.Collection"/> entity if found; otherwise <code>null</code></returns>
    public BraviDor.Data.Collection GetCollection(Guid id) => _manager.Environment.Collections.FirstOrDefault(item => item.Id == id);

    /// <summary>
    /// Gets the layer.
    /// </summary>
    /// <param name="id">The layer ID.</param>
    /// <returns>A <see cref="BraviDor.Data.Layer"/> entity if found; otherwise <code>null</code></returns>
    public BraviDor.Data.Layer GetLayer(Guid id) => _manager.Environment.Layers.FirstOrDefault(item => item.Id == id);

    /// <summary>
    /// Gets the package.
    /// </summary>
    /// <param name="id">The package ID.</param>
    /// <returns>A <see cref="BraviDor.Data.Package"/> entity if found; otherwise <code>null</code></returns>
    public BraviDor.Data.Package GetPackage(Guid id) => _manager.Environment.Packages.FirstOrDefault(p => p.Id == id);

    /// <summary>
    /// Gets all packages.
    /// </summary>
    /// <returns>A list of <see cref="BraviDor.Data.Package"/> entities.</returns>
    public List<BraviDor.Data.Package> GetAllPackages() => _manager.Environment.Packages;

    /// <summary>
    /// Gets the package category.
    /// </summary>
    /// <param name="id">The package category ID.</param>
    /// <returns>A <see cref="PackageCategory"/> entity if found; otherwise <code>null</code></returns>
    public PackageCategory GetPackageCategory(Guid id) => _manager.Environment.PackageCategories.FirstOrDefault(pc => pc.Id == id);

    /// <summary>
    /// Gets the user targeted layer.
    /// </summary>
    /// <param name="id">The user targeted layer ID.</param>
    /// <returns>A <see cref="UserTargetedLayer"/> entity if found; otherwise <code>null</code></returns>
    public UserTargetedLayer GetUserTargetedLayer(Guid id) => _manager.Environment.UserTargetedLayers.FirstOrDefault(utl => utl.Id == id);

    /// <summary>
    /// Gets the plugin.
    /// </summary>
    /// <param name="id">The plugin ID.</param>
    /// <returns>A <see cref="Plugin"/> entity if found; otherwise <code>null</code></returns>
    public Plugin GetPlugin(Guid id) => _manager.Environment.Plugins.FirstOrDefault(item => item.Id == id);


    /// <summary>
    /// Gets the computer.
    /// </summary>
    /// <param name="id">The computer ID.</param>
    /// <returns>A <see cref="Computer"/> entity if found; otherwise <code>null</code></returns>
    public Computer GetComputer(Guid id) => _manager.Environment.Computers.FirstOrDefault(item => item.Id == id);

    /// <summary>
    /// Gets the eventMap.
    /// </summary>
    /// <param name="id">The eventMap ID.</param>
    /// <returns>A <see cref="EventMap"/> entity if found; otherwise <code>null</code></returns>
    public EventMap GetEventMap(Guid id) => _manager.Environment.EventMap.FirstOrDefault(e => e.Id == id);

    /// <summary>
    /// Plugins are searched before packages, so if both hold the same id the plugin is returned. A
    /// null list is skipped, and null is returned when neither list holds the id.
    /// </summary>
    private Component GetComponent(Guid componentId)
    {
      Component? c = null;

      if (_manager.Environment.Plugins != null)
      {
        c = _manager.Environment.Plugins.FirstOrDefault(p => p.Id == componentId);
      }
      if (c == null && _manager.Environment.Packages != null)
      {
        c = _manager.Environment.Packages.FirstOrDefault(p => p.Id == componentId);
      }

      return c;
    }

    /// <summary>
    /// Get variable by id which is set in a plugin
    /// Problem: The variable may be declared in the global environment and be used in a plugin action (files, directories)
    /// </summary>
    /// <param name="variableId">The variable Id</param>
    /// <param name="parentId">The plugin or package Id for the variable is declared in the plugin</param>
    /// <param name="scope">The target scope of the variable was declared in a package</param>
    /// <param name="scopeElementId">The target scope element id of the variable was declared in a package</param>
    public IVariable? GetPluginVariable(Guid variableId, Guid parentId, Scope scope, Guid scopeElementId)
    {
      // All four arguments are passed through unchanged, and resolution is left to the
      // environment.
      return _manager.Environment.GetVariable(variableId, parentId, scope, scopeElementId);
    }

    /// <summary>
    /// Get variable by id which is set by the user
    /// </summary>
    /// <param name="variableId">The variable Id</param>
    /// <param name="parentId">The plugin or package Id for the variable is declared in the plugin</param>
    public Variable? GetVariable(Guid variableId, Guid parentId)
    {
      // Without an environment variable list, component private variables are not searched either,
      // and null is returned.
      if (_manager.Environment.Variables == null)
      {
        return null;
      }

      // Both the id and the parent id must match, so the same variable id under another parent is
      // not returned here.
      Variable? v = _manager.Environment.Variables.FirstOrDefault(v => v.Id == variableId && v.ParentId == parentId);

      if (v == null)
      {
        // Fallback: the variable is looked for among the private variables of the plugin or
        // package whose id is parentId.
        var component = GetComponent(parentId);
        if (component != null)
        {
          // Only the id is compared here, since the owning component is already fixed by parentId.
          return component.PrivateVariables.FirstOrDefault(v => v.Id == variableId);
        }
        else
        {
          return null;
        }
      }
      return v;
    }
  }
}
