namespace BraviDor.Data.Domain.Actions.Import;

/// <summary>What an import is asked to do with an archive in the temporary folder.</summary>
public class ImportActionCommonData
{
    /// <summary>Name of the archive in the AM temporary folder.</summary>
    public string FileName { get; set; }

    public List<string> ExcludedFileNames { get; set; } = new();

    public bool IncludeMedia { get; set; }
}
