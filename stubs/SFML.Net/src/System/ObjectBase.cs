// Stand-in binding for SFML.Net over CSFML 2.5: the owner of a native CSFML object.
namespace SFML
{
    /// <summary>Owns a native CSFML object and destroys it once.</summary>
    public abstract class ObjectBase : IDisposable
    {
        internal IntPtr CPointer { get; private set; }

        protected ObjectBase(IntPtr cPointer)
        {
            if (cPointer == IntPtr.Zero)
                throw new LoadingFailedException(GetType().Name);
            CPointer = cPointer;
        }

        ~ObjectBase() => Dispose(false);

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (CPointer == IntPtr.Zero)
                return;
            Destroy(disposing);
            CPointer = IntPtr.Zero;
        }

        protected abstract void Destroy(bool disposing);
    }

    public class LoadingFailedException : Exception
    {
        public LoadingFailedException(string resource) : base("Failed to load or create " + resource) { }
    }
}
