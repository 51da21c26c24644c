using BraviDor.Data.Maintenance;
using BraviDor.Data.Types;

namespace BraviDor.Data.Dashboard;

/// <summary>Status of a computer as its AM agent reports it, with its metrics.</summary>
public class DashboardComputer
{
    public Guid Id { get; set; }

    public string Name { get; set; }

    public string Status { get; set; }

    public DateTime LastUpdate { get; set; }

    public List<DashboardComputerParamaterData> Metrics { get; set; } = new();
}

/// <summary>One metric of a computer.</summary>
public class DashboardComputerParamaterData
{
    public string Name { get; set; }

    public string Value { get; set; }

    public DateTime Date { get; set; }
}

public class DashboardComputerStatus
{
    public MaintenanceStatus MaintenanceStatus { get; set; }

    public DashboardComputer DashboardComputer { get; set; }
}

public class DashboardCollectionStatus
{
    public MaintenanceStatus MaintenanceStatus { get; set; }

    public List<DashboardComputerStatus> DashboardComputerStatusList { get; set; }
}

/// <summary>A collection, layer or package as the tenant dashboard lists it.</summary>
public class TenantDashboardObject
{
    public string Type { get; set; }

    public string Name { get; set; }

    public Guid Id { get; set; }

    public string Metadata { get; set; }

    public AMVersion Version { get; set; }

    public static TenantDashboardObject ToTenantDashboardObject(string type, string name, Guid id, string metadata, AMVersion version) =>
        new() { Type = type, Name = name, Id = id, Metadata = metadata, Version = version };
}
