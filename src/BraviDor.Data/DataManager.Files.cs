using BraviDor.Data.Threading;
using BraviDor.Data.Types;
using BraviDor.Data.Types.Import;

namespace BraviDor.Data;

public partial class DataManager
{
    #region Imported files

    public ImportedFile ImportFile(string sourcePath, string extensionFilter, Guid packageId, Guid fileId) => throw new NotImplementedException();

    public ImportedFolder ImportFolder(string sourcePath, Guid packageId, Guid folderId) => throw new NotImplementedException();

    public void DeleteImportedFile(ImportedFile importedFile) => throw new NotImplementedException();

    public void DeleteImportedFolder(ImportedFolder importedFolder) => throw new NotImplementedException();

    public void ReplaceImportedVariables(ActionItem actionItem, Guid targetPackageId) => throw new NotImplementedException();

    #endregion

    #region Copies

    public Task CopyLayer(Layer layer, string nameOfCopy, Guid idOfCopy) => throw new NotImplementedException();

    public Task CopyCollection(Collection collection, string nameOfCopy, Guid idOfCopy, Guid parentId, Guid eventMapId) => throw new NotImplementedException();

    public void CopyPackage(Package package, PackageCategory packageCategory, string nameOfCopy, Guid idOfCopy) => throw new NotImplementedException();

    public void CopyAmObject(IAMObject amObject, string nameOfCopy, Guid idOfCopy, params object[] parameters) => throw new NotImplementedException();

    public Task CopyAmObjecTask(IAMObject amObject, string nameOfCopy, Guid idOfCopy, AMProgress amProgress, CancellationToken cancellationToken, params object[] parameters) => throw new NotImplementedException();

    public void PerformFileOperationsSynchronously(string sourcePath, string targetPath) => throw new NotImplementedException();

    #endregion
}
