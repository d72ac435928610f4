/*
 * Collects objects in _clean_up_list and, on Dispose, disposes each one that implements
 * IDisposable in insertion order, skipping the others. It has no finalizer, so this cleanup
 * happens only on an explicit Dispose.
 */
using System;
using System.Collections.Generic;

namespace msclr.interop
{
    internal class marshal_context : IDisposable
    {
        internal readonly LinkedList<object> _clean_up_list = new LinkedList<object>();

        public marshal_context()
        {
        }

        /// Clean up all allocated objects.
        private void cleanup()
        {
            // Walks the list with its enumerator, and an `as` cast skips entries that are not
            // disposable.
            for (LinkedList<object>.Enumerator _iter = _clean_up_list.GetEnumerator(); _iter.MoveNext(); )
            {
                IDisposable _obj = _iter.Current as IDisposable;
                if (_obj != null)
                    _obj.Dispose();
            }
        }

        protected virtual void Dispose(bool bDisposing)
        {
            if (bDisposing)
            {
                cleanup();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        public class ContextToken
        {
            public ContextToken()
            {
            }
        }
    }
}
