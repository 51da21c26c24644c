namespace BraviDor.Data.Types.Import;

/// <summary>A file or folder imported into a package (its Files folder).</summary>
public abstract class ImportedFileSystemObject
{
    public Guid Id { get; set; }

    public string Name { get; set; }

    public Guid PackageId { get; set; }
}

public class ImportedFile : ImportedFileSystemObject
{
}

public class ImportedFolder : ImportedFileSystemObject
{
}
