using System.Drawing;
using System.Xml.Serialization;
using BraviDor.Data.BusinessObjects.Cloning;

namespace BraviDor.Data;

public static class FileUtilities
{
    /// <summary>Deletes a file; no error when it is missing.</summary>
    public static void DeleteFile(string path)
    {
        if (System.IO.File.Exists(path))
        {
            System.IO.File.Delete(path);
        }
    }

    /// <summary>Deletes a folder with all it holds; no error when it is missing.</summary>
    public static void DeleteDirectory(string path)
    {
        if (Directory.Exists(path))
        {
            Directory.Delete(path, true);
        }
    }

    /// <summary>Reads an image file, or returns null when there is none.</summary>
    public static Image ReadImage(string path)
    {
        if (path == null || !System.IO.File.Exists(path))
        {
            return null;
        }

        return Image.FromStream(new MemoryStream(System.IO.File.ReadAllBytes(path)));
    }

    /// <summary>Reads an object from an XML file.</summary>
    public static T ReadXml<T>(string path)
    {
        using var stream = System.IO.File.OpenRead(path);
        return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
    }

    /// <summary>Writes an object to an XML file, creating its folder when missing.</summary>
    public static void WriteXml<T>(string path, T value)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
        using var stream = System.IO.File.Create(path);
        new XmlSerializer(typeof(T)).Serialize(stream, value);
    }
}

/// <summary>The AM folder for temporary files (uploads, exports).</summary>
public static class AmTemp
{
    public static string GetTempPath()
    {
        var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "AM");
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>Gets the full path of a new file in the temporary folder.</summary>
    public static string NewTempFile(string name) => System.IO.Path.Combine(GetTempPath(), name);
}

public interface IClonableObject
{
    ICloneDetails CloneDetails { get; }
}
