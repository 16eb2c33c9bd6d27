/*
 * A disposable scope that runs a release callback when it is disposed.
 */
using System;

namespace OblaRo.Utils
{
    public class ResourceHoldingScope : Disposable
    {
        readonly Action _releaseCallback;

        public ResourceHoldingScope(Action releaseCallback)
        {
            _releaseCallback = releaseCallback;
        }

        protected ResourceHoldingScope()
        {
        }

        protected override void Dispose(bool disposing)
        {
            // Only a call with disposing true runs the callback, and a null callback, as left by
            // the protected constructor, is skipped.
            base.Dispose(disposing);
            if (disposing)
                _releaseCallback?.Invoke();
        }
    }
}
