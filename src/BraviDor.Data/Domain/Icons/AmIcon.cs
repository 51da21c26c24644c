using System.Drawing;
using BraviDor.Data.BusinessObjects;

namespace BraviDor.Data.Domain.Icons;

public class AmIcon : IAmIcon
{
    public Image Image { get; private set; }

    public bool IsEmpty => Image == null;

    /// <summary>Makes an icon of the image; empty when there is none.</summary>
    public static AmIcon FromImage(Image image) => new() { Image = image };
}
