namespace BraviDor.Data.XmlPersistor.Utilities.Media;

/// <summary>Where the media of the installation lie on the central share.</summary>
public class MediaPathResolver
{
    public MediaPathResolver(string centralPath)
    {
        MediaPath = Path.Combine(centralPath, "media");
    }

    public string MediaPath { get; }

    public string GetImportedMediaXmlPath(Guid mediaId) => Path.Combine(MediaPath, mediaId.ToString(), "media.xml");
}
