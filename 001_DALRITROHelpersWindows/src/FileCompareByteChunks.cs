using System;
using System.IO;

namespace DALRITRO.Helpers.Windows
{
    /// <summary>
    /// Compare two files byte-wise using 8-byte (64-bit) chunks.
    /// </summary>
    public class FileCompareByteChunks : FileComparer
    {
        public byte[] fileContentsLocal;
        public byte[] fileContentsCloud;

        /// <summary>
        /// Default constructor
        /// </summary>
        public FileCompareByteChunks() { }

        /// <summary>
        /// Constructor defining a local file path and a file compare task
        /// </summary>
        /// <param name="prmFILocal">File info - opend on local PC (source file)</param>
        /// <param name="prmMSCloud">File read from from cloud (file content in MemoryStream)</param>
        public FileCompareByteChunks(FileInfo prmFILocal, MemoryStream prmMSCloud) : base(prmFILocal, prmMSCloud)
        {
            
        }

        protected override bool OnCompare()
        {
            //convert the files to byte array
            fileContentsLocal = File.ReadAllBytes(fiLocal.FullName);
            // The whole cloud stream is copied into one array sized from its Length, so the stream
            // must be seekable.
            fileContentsCloud = new byte[msCloud.Length];
            // Rewind first; a stream just written to sits at its end and would yield nothing.
            msCloud.Position = 0;
            msCloud.Read(fileContentsCloud, 0, fileContentsCloud.Length);

            // Different lengths can never match, and this check also keeps the chunk loop from
            // reading past the shorter array.
            if (fileContentsLocal.Length != fileContentsCloud.Length)
            {
                return false;
            }

            //laygut the byte file per bytes
            for (int i = 0, fileLimit = fileContentsLocal.Length - fileContentsLocal.Length % 8; i < fileLimit; i += 8)
            {
                // The loop limit is the length rounded down to a multiple of 8, e.g. 21 bytes
                // gives 16, so ToUInt64 never reads past the end.
                var value1 = BitConverter.ToUInt64(fileContentsLocal, i);
                var value2 = BitConverter.ToUInt64(fileContentsCloud, i);

                if (value1 != value2)
                {
                    return false;
                }
            }

            // Tail bytes left over by the 8-byte loop, e.g. indices 16 to 20 of a 21-byte file;
            // two empty files compare equal.
            for (int i = fileContentsLocal.Length - fileContentsLocal.Length % 8; i < fileContentsLocal.Length; i++)
            {
                if (fileContentsLocal[i] != fileContentsCloud[i])
                {
                    return false;
                }
            }

            return true;
        }
    }

}
