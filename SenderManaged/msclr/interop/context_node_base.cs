/*
 * Empty base for the interop context nodes; the static _Needs_Context flag starts true and nothing
 * here changes it.
 */
namespace msclr.interop
{
    internal class context_node_base
    {
        public context_node_base()
        {
        }

        public static bool _Needs_Context = true;
    }
}
