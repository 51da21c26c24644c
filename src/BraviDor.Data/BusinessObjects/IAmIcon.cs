/*
 * Contract for an icon: its image and whether it is empty.
 */
using System.Drawing;

namespace BraviDor.Data.BusinessObjects;

public interface IAmIcon
{
    Image Image { get; }

    bool IsEmpty { get; }
}
