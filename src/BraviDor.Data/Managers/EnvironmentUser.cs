namespace BraviDor.Data.Managers;

/// <summary>The user that audit records and locks carry.</summary>
public class EnvironmentUser
{
    private readonly string _defaultName;

    public EnvironmentUser(string name)
    {
        _defaultName = string.IsNullOrEmpty(name) ? System.Environment.UserName : name;
        Name = _defaultName;
    }

    public string Name { get; private set; }

    public void SetUsername(string name) => Name = name;

    /// <summary>Goes back to the user the manager was made for, or the system user when that was empty.</summary>
    public void ResetToDefault() => Name = _defaultName;
}
