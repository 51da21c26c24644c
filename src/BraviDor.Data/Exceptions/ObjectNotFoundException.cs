/*
 * An exception carrying only a message, for an object that was not found.
 */
namespace BraviDor.Data.Exceptions;

public class ObjectNotFoundException : Exception
{
    public ObjectNotFoundException(string message) : base(message)
    {
    }
}
