// Stand-in for the AM keys of the Windows registry, which this machine lacks:
// each value comes from the environment variable of the same name.
namespace BraviDor.Data.Utilities;

/// <summary>Reads the AM settings (central path, local path, environment id).</summary>
public static class Registry
{
    public static string GetCentralPath() => System.Environment.GetEnvironmentVariable("AMCentralPath");

    public static string GetLocalPath() => System.Environment.GetEnvironmentVariable("AMLocalPath");

    public static string GetAMEnvironment() => System.Environment.GetEnvironmentVariable("AMEnvironment");
}
