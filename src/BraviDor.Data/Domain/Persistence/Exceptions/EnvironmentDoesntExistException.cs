/*
 * An exception carrying only a message, for an environment that does not exist.
 */
namespace BraviDor.Data.Domain.Persistence.Exceptions;

public class EnvironmentDoesntExistException : Exception
{
    public EnvironmentDoesntExistException(string message) : base(message)
    {
    }
}
