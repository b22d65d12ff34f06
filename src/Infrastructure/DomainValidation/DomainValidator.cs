namespace LanriZa.Infrastructure.DomainValidation
{
    /// <summary>
    /// Stops the current request with a domain error (see DomainErrorException).
    /// </summary>
    public class DomainValidator
    {
        public void ThrowErrorMessage(SystemErrorCode errorCode)
        {
            throw new DomainErrorException(errorCode);
        }
    }
}
