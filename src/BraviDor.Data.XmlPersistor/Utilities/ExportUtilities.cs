/*
 * Exports a collection, layer or package, found by id, through the data manager's ExportData, run
 * on the thread pool. One overload writes to a temp file named from the id, reads it back as bytes
 * and deletes the file in every case. The other overload writes to a temp file named from a seed,
 * reports progress and honours cancellation. It leaves the file in place and returns only its
 * name.
 */
using BraviDor.Data.Exceptions;
using BraviDor.Data.Threading;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BraviDor.Data.XmlPersistor.Utilities
{
    public static class ExportUtilities
    {
        public static async Task<byte[]> ExportAMData(Guid exportItemId, bool includeMedia, DataManager manager)
        {
            var objectToExport = GetObjectToExport(exportItemId, manager);
            // The name is built from the export id alone, so the same item always maps to the same
            // path in the system temp folder.
            var tempExportFilePath = Path.Combine(Path.GetTempPath(), string.Format("Exported {0}", exportItemId));
            byte[] serializedExportObject;
            try
            {
                await Task.Run(() => manager.ExportData(objectToExport, tempExportFilePath, CancellationToken.None, includeMedia, new AMProgress()), CancellationToken.None);
                serializedExportObject = File.ReadAllBytes(tempExportFilePath);
            }
            finally
            {
                // Runs whether the export and the read succeed or throw, so the temp file is
                // removed on every path.
                FileUtilities.DeleteFile(tempExportFilePath);
            }
            if (serializedExportObject == null)
            {
                throw new NoNullAllowedException("serializedExportObject cannot be null");
            }
            return serializedExportObject;
        }

        public static async Task<string> ExportAMData(Guid exportItemId, bool includeMedia, DataManager manager, IProgress<ProgressInfo> progress, System.Threading.CancellationToken cancellationToken, string fileNameSeed = "")
        {
            var objectToExport = GetObjectToExport(exportItemId, manager);
            var amProgress = new AMProgress(progress);
            // Only an empty seed, the default, is replaced by a new GUID. The value returned is
            // this name, not the full temp path.
            string tempName = fileNameSeed == string.Empty ? Guid.NewGuid().ToString() : fileNameSeed;

            var tempExportFilePath = AmTemp.NewTempFile(tempName);
            await Task.Run(() => manager.ExportData(objectToExport, tempExportFilePath, cancellationToken, includeMedia, amProgress), cancellationToken);
            return tempName;
        }

        public static object GetObjectToExport(Guid exportItemId, DataManager manager)
        {
            // Lookup order is collections, then layers, then packages; the first kind with a
            // matching id wins.
            object objectToExport = manager.Environment.Collections.FirstOrDefault(c => c.Id == exportItemId);
            if (objectToExport == null)
            {
                objectToExport = manager.Environment.Layers.FirstOrDefault(l => l.Id == exportItemId);
            }
            if (objectToExport == null)
            {
                objectToExport = manager.Environment.Packages.FirstOrDefault(p => p.Id == exportItemId);
            }
            if (objectToExport == null)
            {
                throw new ObjectNotFoundException(string.Format("No collection, layer or package exists with id {0}", exportItemId));
            }
            return objectToExport;
        }
    }
}
