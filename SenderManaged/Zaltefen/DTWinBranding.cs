/*
 * Holds branding strings. ToString puts a space before BrandName and another before Color, so a
 * null field shows up as nothing after its space.
 */
using System.Runtime.CompilerServices;
using Zaltefen;

namespace Zaltefen
{
    public partial class DTWinBranding 
    {
        unsafe private _DTBranding* nativeBranding;
        
        public string BannerData;
        public string BrandName;
        public string Color;
        public string LogoData;

		public DTWinBranding()
        { }

        public override string ToString()
        {
            var str = "";
            str += " " + BrandName;            
            str += " " + Color;
            return str;
        }
    }  
}
