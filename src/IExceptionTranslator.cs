namespace Framework.Core.ExceptionHandling
{
    /// <summary>
    /// Handed to the interceptor by the library's caller; the interceptor only keeps it.
    /// </summary>
    public interface IExceptionTranslator
    {
    }
}
