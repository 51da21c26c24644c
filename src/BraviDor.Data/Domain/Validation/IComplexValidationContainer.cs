namespace BraviDor.Data.Domain.Validation;

/// <summary>The validation rules that span several objects, registered in the application context.</summary>
public interface IComplexValidationContainer
{
}
