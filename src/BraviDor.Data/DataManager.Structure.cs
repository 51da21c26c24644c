using BraviDor.Data.Auditing;

namespace BraviDor.Data;

public partial class DataManager
{
    #region Layers

    public bool ValidateLayerName(string layerName, bool isNew) => throw new NotImplementedException();

    public void AddLayer(Layer layer) => throw new NotImplementedException();

    public void InsertLayer(Layer layer) => throw new NotImplementedException();

    public void InsertLayer(Layer layer, ChangeType changeType) => throw new NotImplementedException();

    public void EditLayer(Guid layerId, bool updateVersion) => throw new NotImplementedException();

    public void DeleteLayer(Guid layerId) => throw new NotImplementedException();

    #endregion

    #region Collections

    public void ValidateCollection(Collection collection, bool isNew) => throw new NotImplementedException();

    public void AddCollection(Collection collection) => throw new NotImplementedException();

    public void InsertCollection(Collection collection) => throw new NotImplementedException();

    public void InsertCollection(Collection collection, ChangeType changeType) => throw new NotImplementedException();

    public void EditCollection(Guid collectionId) => throw new NotImplementedException();

    public void DeleteCollection(Guid collectionId) => throw new NotImplementedException();

    #endregion

    #region Package categories

    public void AddPackageCategory(PackageCategory packageCategory) => throw new NotImplementedException();

    public void InsertPackageCategory(PackageCategory packageCategory) => throw new NotImplementedException();

    public void EditPackageCategory(Guid packageCategoryId) => throw new NotImplementedException();

    public void DeletePackageCategory(Guid packageCategoryId) => throw new NotImplementedException();

    public void EditConfigurationCategory(Guid categoryId) => throw new NotImplementedException();

    public void DeleteConfigurationCategory(Guid categoryId) => throw new NotImplementedException();

    #endregion

    #region Computers and user targeted layers

    public void AddComputer(Computer computer) => throw new NotImplementedException();

    public void EditComputer(Guid computerId) => throw new NotImplementedException();

    public void DeleteComputer(Guid computerId) => throw new NotImplementedException();

    public void AddUserTargetedLayer(UserTargetedLayer userTargetedLayer) => throw new NotImplementedException();

    public void EditUserTargetedLayer(Guid userTargetedLayerId) => throw new NotImplementedException();

    public void DeleteUserTargetedLayer(Guid userTargetedLayerId) => throw new NotImplementedException();

    #endregion
}
