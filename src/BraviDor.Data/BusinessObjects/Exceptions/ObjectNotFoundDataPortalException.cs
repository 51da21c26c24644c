/*
 * Exception with a fixed message for an object that was not found.
 */
namespace BraviDor.Data.BusinessObjects.Exceptions;

public class ObjectNotFoundDataPortalException : Exception
{
    public ObjectNotFoundDataPortalException() : base("The requested object was not found.")
    {
    }
}
