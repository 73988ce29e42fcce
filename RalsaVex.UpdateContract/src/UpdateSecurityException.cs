/*
 * Exception type thrown when update keys, URIs or cached data fail validation; it only adds
 * message constructors.
 */
namespace RalsaVex.UpdateContract;

public sealed class UpdateSecurityException : Exception
{
    public UpdateSecurityException(string message) : base(message)
    {
    }

    public UpdateSecurityException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
