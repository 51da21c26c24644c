namespace BraviDor.Data.Import;

/// <summary>What an export archive holds (its manifest).</summary>
public class ImportInfo
{
    public List<ImportPackage> Packages { get; set; } = new();

    public List<Layer> Layers { get; set; } = new();

    public List<Collection> Collections { get; set; } = new();
}

public class ImportPackage
{
    public Package Package { get; set; }
}
