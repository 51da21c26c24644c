/*
 * Class with no members of its own that implements the complex validation container.
 */
using BraviDor.Data.Domain.Validation;

namespace BraviDor.Data.BusinessObjects.Validation;

public class AmComplexValidation : IComplexValidationContainer
{
}
