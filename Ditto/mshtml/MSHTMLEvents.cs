/*
 * Declares an embedded interop delegate type for the MSHTML anchor onclick event.
 */
namespace mshtml {
    [global::System.Runtime.InteropServices.TypeIdentifier("3050f1c5-98b5-11cf-bb82-00aa00bdce0b", "mshtml.HTMLAnchorEvents_onclickEventHandler")]
    public delegate bool HTMLAnchorEvents_onclickEventHandler();
}
