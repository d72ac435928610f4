namespace Zaltefen
{
    /// <summary>
    /// Receives the results of a licence validation; SQLicenseValidation holds one.
    /// </summary>
    public interface ISQLicenseValidationCallback
    {
    }
}
