using System;

namespace Gardatra
{
    // <summary>
    // cResource - base of everything a cResourceSet loads and holds by file name.
    // </summary>
    public class cResource : IDisposable
    {
        public virtual void finalize() { }

        public virtual void Dispose() { }
    }
}
