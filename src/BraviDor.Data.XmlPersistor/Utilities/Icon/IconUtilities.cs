/*
 * Writes an icon's image to a file path. It does nothing for an empty path, a null icon or an
 * empty icon, and any exception thrown while saving is caught and dropped.
 */
using BraviDor.Data.BusinessObjects;
using System;

namespace BraviDor.Data.XmlPersistor.Utilities.Icon
{
    public class IconUtilities
    {
        public static void SaveIcon(string iconPath, IAmIcon icon)
        {
            if (string.IsNullOrEmpty(iconPath) || icon == null || icon.IsEmpty)
            {
                return;
            }
            try
            {
                icon.Image.Save(iconPath);
            }
            catch (Exception)
            {
            }
        }
    }
}
