namespace BraviDor.Data.Types;

/// <summary>An object of AM that has an id and a name.</summary>
public interface IAMObject
{
    Guid Id { get; }

    string Name { get; }
}

public class AMObject : IAMObject
{
    public AMObject()
    {
    }

    public AMObject(Guid id, string name)
    {
        Id = id;
        Name = name;
    }

    public Guid Id { get; set; }

    public string Name { get; set; }
}

/// <summary>Version number of an object, with the prefix of its environment.</summary>
public class AMVersion
{
    public AMVersion()
    {
    }

    public AMVersion(int versionNumber, string prefix)
    {
        VersionNumber = versionNumber;
        Prefix = prefix;
    }

    public int VersionNumber { get; set; }

    public string Prefix { get; set; }
}

/// <summary>A variable or the override of one.</summary>
public interface IVariable
{
    Guid Id { get; }

    object Value { get; }
}

/// <summary>Where a variable override applies.</summary>
public enum Scope
{
    Global,
    Collection,
    Computer
}

public class File
{
    public Guid Id { get; set; }

    public string Path { get; set; }
}

public class Folder
{
    public Guid Id { get; set; }
}

public class Credentials
{
    public string UserName { get; set; }

    public string Password { get; set; }
}
