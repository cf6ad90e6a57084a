using System.IO;

namespace DALRITRO.Helpers.Windows
{
    /// <summary>
    /// Base class for file compare
    /// </summary>
    public abstract class FileComparer
    {
        /// <summary>
        /// Set only by the two-argument constructor; after the parameterless one both fields stay
        /// null and Compare will fail in derived classes that read them.
        /// </summary>
        protected readonly FileInfo fiLocal;
        protected readonly MemoryStream msCloud;

        /// <summary>
        /// Default constructor
        /// </summary>
        protected FileComparer() { }

        /// <summary>
        /// Constructor defining a local file path and a file compare task
        /// </summary>
        /// <param name="prmFILocal">File info - opend on local PC (source file)</param>
        /// <param name="prmFSCloud">File read from from cloud (file content in MemoryStream)</param>
        protected FileComparer(FileInfo prmFILocal, MemoryStream prmFSCloud)
        {
            fiLocal = prmFILocal;
            msCloud = prmFSCloud;
        }

        /// <summary>
        /// Compare two files
        /// </summary>
        public bool Compare()
        {

            // Public entry point delegates to the subclass so every comparer is called the same
            // way.
            return OnCompare();
        }
        protected abstract bool OnCompare();
    }
}
