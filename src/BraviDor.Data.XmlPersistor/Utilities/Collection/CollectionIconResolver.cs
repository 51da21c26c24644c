/*
 * Finds a collection's icon through its event map: the environment's event map whose id equals the
 * collection's EventMapId supplies the icon, and no match yields null.
 */
using System.Drawing;
using System.Linq;

namespace BraviDor.Data.XmlPersistor.Utilities.Collection
{
    public static class CollectionIconResolver
    {
        public static Image GetCollectionImage(BraviDor.Data.Collection collection, DataManager manager)
        {
            var eventMap = manager.Environment.EventMap.FirstOrDefault(e => e.Id == collection.EventMapId);
            if (eventMap == null)
            {
                return null;
            }
            return eventMap.GetIcon();
        }
    }
}
