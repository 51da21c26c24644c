namespace BraviDor.Data.Configuration;

/// <summary>How long the log files of AM are kept (config/logfilemaintenance.xml).</summary>
public class LogFileMaintenanceConfiguration
{
    public bool Enabled { get; set; }

    public int RetentionDays { get; set; }
}

/// <summary>How long the auditing and monitoring data are kept (config/datahousekeeping.xml).</summary>
public class DataHouseKeepingConfiguration
{
    public bool Enabled { get; set; }

    public int RetentionDays { get; set; }
}
