namespace Ditto.Properties
{
    /// <summary>
    /// The culture the program's language resources (Resources/Languages) are chosen for.
    /// </summary>
    internal class Resources
    {
        internal static System.Globalization.CultureInfo Culture { get; set; }
    }
}
