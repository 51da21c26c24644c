/*
 * Saves a cloned layer into the data manager's environment. A foreign clone is mapped onto a new
 * layer entity and inserted on the thread pool. A local clone is copied from the original under
 * the layer's name and id, overwritten with the business object's values and saved through
 * EditLayer. If any step after the copy fails, the copy is deleted by the layer's id and the
 * exception is rethrown.
 */
using BraviDor.Data.BusinessObjects.Cloning;
using BraviDor.Data.BusinessObjects.Mapper;
using BraviDor.Data.Domain.Models;
using BraviDor.Data.Exceptions;
using System.Linq;
using System.Threading.Tasks;

namespace BraviDor.Data.XmlPersistor.Utilities.Layer
{
    public static class LayerCloningUtilities
    {
        public static async Task CloneAndSave(this AmLayer layer, ICloneDetails cloneDetails, DataManager manager)
        {
            if (cloneDetails.IsForeignClone)
            {
                await InsertForeignLayer(layer, manager);
                return;
            }
            await CloneLocalLayer(layer, cloneDetails, manager);
        }

        private static async Task InsertForeignLayer(AmLayer layer, DataManager manager)
        {
            var layerEntity = new Data.Layer();
            ObjectMapper.From(layer).To(layerEntity);
            await Task.Run(() => manager.InsertLayer(layerEntity));
        }

        private static async Task CloneLocalLayer(AmLayer layer, ICloneDetails cloneDetails, DataManager manager)
        {
            // A missing original fails here, before any copy is made.
            var localLayer = manager.Environment.Layers.FirstOrDefault(l => l.Id == cloneDetails.OriginalObject.Id);
            if (localLayer == null)
            {
                throw new ObjectNotFoundException(string.Format("Layer with id {0} not found.", cloneDetails.OriginalObject.Id));
            }
            await manager.CopyLayer(localLayer, layer.Name, layer.Id);
            try
            {
                // The copy is looked up by the new id it was given; not finding it counts as a
                // failed copy and is rolled back.
                var clonedLayer = manager.Environment.Layers.FirstOrDefault(l => l.Id == layer.Id);
                if (clonedLayer == null)
                {
                    throw new ObjectNotFoundException(string.Format("Layer with id {0} not found. Most likely it wasn't properly copied.", layer.Id));
                }
                ObjectMapper.From(layer).To(clonedLayer);
                manager.EditLayer(clonedLayer.Id, true);
            }
            catch
            {
                manager.DeleteLayer(layer.Id);
                throw;
            }
        }
    }
}
