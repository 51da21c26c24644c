namespace BraviDor.Data.ErrorHandling;

/// <summary>A file that failed to load; loading went on without it.</summary>
public class CorruptedXml
{
    /// <summary>
    /// The file that could not be read; Message says why.
    /// </summary>
    public string Path { get; set; }

    public string Message { get; set; }
}
