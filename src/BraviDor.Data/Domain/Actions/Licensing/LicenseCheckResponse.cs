/*
 * Carries the outcome of a license check: a validity flag and an error message.
 */
namespace BraviDor.Data.Domain.Actions.Licensing;

public class LicenseCheckResponse
{
    public bool LicenseIsValid { get; set; }

    public string LicenseErrorMessage { get; set; }
}
