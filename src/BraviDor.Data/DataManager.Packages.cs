using BraviDor.Data.Auditing;

namespace BraviDor.Data;

public partial class DataManager
{
    #region Packages

    public void AddPackage(Package package) => throw new NotImplementedException();

    public void InsertPackage(Package package) => throw new NotImplementedException();

    public void InsertPackage(Package package, ChangeType changeType) => throw new NotImplementedException();

    public void EditPackage(Package package) => throw new NotImplementedException();

    public void DeletePackage(Guid packageId) => throw new NotImplementedException();

    public void SavePackageToEnvironment(Package package, bool updateVersion, bool addAuditingRecord) => throw new NotImplementedException();

    public void SaveActionItem(Package package, ActionItem actionItem) => throw new NotImplementedException();

    public void DeleteActionItem(Guid packageId, Guid actionSetId, Guid actionItemId) => throw new NotImplementedException();

    public void EditPlugin(Guid pluginId) => throw new NotImplementedException();

    #endregion

    #region Variables

    public void AddVariable(Variable variable) => throw new NotImplementedException();

    public void EditVariable(Variable variable) => throw new NotImplementedException();

    public void DeleteVariable(Guid variableId, Guid parentId) => throw new NotImplementedException();

    public void DeleteVariable(Variable variable) => throw new NotImplementedException();

    public void AddVariableFilter(Guid componentId, VariableFilter variableFilter) => throw new NotImplementedException();

    public void EditVariableFilter(Guid componentId, VariableFilter variableFilter) => throw new NotImplementedException();

    public void DeleteVariableFilter(Guid componentId, VariableFilter variableFilter) => throw new NotImplementedException();

    public bool ValidateVariableFilterExpression(VariableFilter variableFilter) => throw new NotImplementedException();

    #endregion
}
