/*
 * Saves a cloned collection into the data manager's environment. A foreign clone is mapped onto a
 * new collection entity and inserted on the thread pool. A local clone is first copied from the
 * existing original under the new name and id. The copy is then overwritten with the business
 * object's values and saved. Any failure after the local copy deletes the copy and rethrows.
 */
using BraviDor.Data.BusinessObjects.Cloning;
using BraviDor.Data.BusinessObjects.Mapper;
using BraviDor.Data.Domain.Models;
using BraviDor.Data.Exceptions;
using System.Linq;
using System.Threading.Tasks;

namespace BraviDor.Data.XmlPersistor.Utilities.Collection
{
    public static class CollectionCloningUtilities
    {
        public static async Task CloneAndSave(this AmCollection collection, ICloneDetails cloneDetails, DataManager manager)
        {
            if (cloneDetails.IsForeignClone)
            {
                await InsertForeignCollection(collection, manager);
                return;
            }
            await CloneLocalCollection(collection, cloneDetails, manager);
        }

        private static async Task InsertForeignCollection(AmCollection collection, DataManager manager)
        {
            var collectionEntity = new Data.Collection();
            ObjectMapper.From(collection).To(collectionEntity);
            await Task.Run(() => manager.InsertCollection(collectionEntity));
        }

        private static async Task CloneLocalCollection(AmCollection collection, ICloneDetails cloneDetails, DataManager manager)
        {
            // The original is looked up by the clone details' original id, and a missing original
            // fails here, before anything is written.
            var collectionToBeCloned = manager.Environment.Collections.FirstOrDefault(c => c.Id == cloneDetails.OriginalObject.Id);
            if (collectionToBeCloned == null)
            {
                throw new ObjectNotFoundException(string.Format("Collection with id {0} not found.", cloneDetails.OriginalObject.Id));
            }
            // The copy keeps the original's parent and event map; only the name and id come from
            // the business object.
            await manager.CopyCollection(collectionToBeCloned, collection.Name, collection.Id,
                collectionToBeCloned.ParentId, collectionToBeCloned.EventMapId);
            // The rollback covers only the steps after the copy. It deletes by collection.Id,
            // which is the id the copy was given.
            try
            {
                var clonedCollection = manager.Environment.Collections.FirstOrDefault(c => c.Id == collection.Id);
                if (clonedCollection == null)
                {
                    throw new ObjectNotFoundException(string.Format("Collection with id {0} not found. Most likely it wasn't copied properly.", collection.Id));
                }
                ObjectMapper.From(collection).To(clonedCollection);
                manager.EditCollection(clonedCollection.Id);
            }
            catch
            {
                manager.DeleteCollection(collection.Id);
                throw;
            }
        }
    }
}
