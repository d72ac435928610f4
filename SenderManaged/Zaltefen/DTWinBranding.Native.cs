/*
 * Copies the four branding strings out of a native branding record into managed properties.
 */
namespace Zaltefen
{
    public partial class DTWinBranding
    {
        /// <summary>
        /// Copies the native branding record's strings; missing ones stay null.
        /// </summary>
        unsafe public DTWinBranding(_DTBranding* branding)
        {
            // The native pointer is kept even when it is null.
            this.nativeBranding = branding;
            if (branding != null)
            {
                BannerData = Module1.FromNativeString(branding->bannerData);
                BrandName = Module1.FromNativeString(branding->brandName);
                Color = Module1.FromNativeString(branding->color);
                LogoData = Module1.FromNativeString(branding->logoData);
            }
        }
    }
}
