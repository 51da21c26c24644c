// Stand-in for the AM licence reader (BraviDor.Licensing.AMLicenseReader). No licence can be had
// or made here: it always refuses. No setting, test or start gets past it.
using BraviDor.Data.Licensing;
using BraviDor.Licensing.AMLicenseReader.Exceptions;

namespace BraviDor.Licensing.AMLicenseReader.Exceptions
{
    /// <summary>Thrown when the licence is missing or not valid.</summary>
    public class AmLicenseException : Exception
    {
        public AmLicenseException(string message) : base(message)
        {
        }
    }
}

namespace BraviDor.Licensing.AMLicenseReader
{
    /// <summary>Reads the installation's licence: there is none.</summary>
    public class LicenseManager
    {
        public const string NoLicenseMessage = "No valid AM licence is installed.";

        public void CheckLicense() => throw new AmLicenseException(NoLicenseMessage);

        public LicenseInfo GetCurrentLicense() => null;

        public int GetCurrentGracePeriod() => 0;
    }
}
