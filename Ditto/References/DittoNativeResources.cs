/*
 * Reads files embedded in the assembly under the "Ditto.References." prefix, with one property per
 * file. Each property reads its resource again on every access, so reading a property twice copies
 * the resource twice.
 */
using System.IO;

namespace Ditto.References
{
    /// <summary>
    /// The files App.PrepareDirectoriesAndFiles writes out, as the build embeds them under
    /// "Ditto.References.". A native file this build does not have is null, and is skipped.
    /// </summary>
    internal static class DittoNativeResources
    {
        internal static byte[] SenderManaged { get { return Read("SenderManaged.dll"); } }
        internal static byte[] Xceed_Wpf_Toolkit { get { return Read("Xceed.Wpf.Toolkit.dll"); } }
        internal static byte[] ZaltefenVAD { get { return Read("ZaltefenVAD.cab"); } }
        internal static byte[] ZaltefenVADInstaller { get { return Read("ZaltefenVADInstaller.exe"); } }
        internal static byte[] zdll { get { return Read("zlib.dll"); } }
        internal static byte[] avcodec_56 { get { return Read("avcodec-56.dll"); } }
        internal static byte[] avutil_54 { get { return Read("avutil-54.dll"); } }
        internal static byte[] sqdnssd { get { return Read("sqdnssd.dll"); } }
        internal static byte[] sqmDNSResponder { get { return Read("sqmDNSResponder.dll"); } }
        internal static byte[] msvcp140 { get { return Read("msvcp140.dll"); } }
        internal static byte[] ucrtbase { get { return Read("ucrtbase.dll"); } }
        internal static byte[] vcruntime140 { get { return Read("vcruntime140.dll"); } }
        internal static byte[] vcruntime140_1 { get { return Read("vcruntime140_1.dll"); } }

        private static byte[] Read(string fileName)
        {
            // The resource name is the prefix plus the file name exactly as given, so each
            // property's string must match the embedded name, case included.
            using (Stream stream = typeof(DittoNativeResources).Assembly.GetManifestResourceStream("Ditto.References." + fileName))
            {
                if (stream == null)
                {
                    return null;
                }
                // The whole resource is copied into memory before it returns. The using block
                // disposes only the resource stream.
                MemoryStream data = new MemoryStream();
                stream.CopyTo(data);
                return data.ToArray();
            }
        }
    }
}
