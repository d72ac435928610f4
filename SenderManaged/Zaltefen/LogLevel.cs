namespace Zaltefen
{
    /// <summary>
    /// Managed logging levels: Debug, Error, Info, Verbose and Warning.
    /// </summary>
    public enum LogLevel
    {
        D,
        E,
        I,
        V,
        W,
    }
}
