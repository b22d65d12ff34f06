// Stands in for Microsoft.Owin.Security.ISecureDataFormat<TData> (Owin is not served): turns data
// into a protected string and back.
namespace Microsoft.Owin.Security
{
    public interface ISecureDataFormat<TData>
    {
        string Protect(TData data);

        /// <summary>
        /// Returns null for text that was not produced by Protect with the same key.
        /// </summary>
        TData Unprotect(string protectedText);
    }
}
