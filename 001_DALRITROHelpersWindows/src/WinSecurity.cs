using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DALRITRO.Helpers.Windows
{
    
    public class WinSecurity
    {
        private static readonly CspParameters cspp = new CspParameters();
        private static RSACryptoServiceProvider rsa;
        
        public static string randomDataBase64url(uint length)
        {
            RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();
            byte[] bytes = new byte[length];
            rng.GetBytes(bytes);
            // Output length is about 4/3 of the byte count, e.g. 32 bytes give 43 characters once
            // padding is stripped.
            return base64urlencodeNoPadding(bytes);
        }

        /// <summary>
        /// Hash inputString with SHA256
        /// </summary>
        /// <param name="inputStirng"></param>
        /// <returns></returns>
        public static byte[] sha256(string inputStirng)
        {
            // ASCII encoding turns every non-ASCII character into '?', so different inputs can
            // hash alike.
            byte[] bytes = Encoding.ASCII.GetBytes(inputStirng);
            SHA256Managed sha256 = new SHA256Managed();
            return sha256.ComputeHash(bytes);
        }

        /// <summary>
        /// String encode
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns></returns>
        public static string base64urlencodeNoPadding(byte[] buffer)
        {
            string base64 = Convert.ToBase64String(buffer);

            //Converts base64 to base64url.
            base64 = base64.Replace("+", "-");
            // URL-safe alphabet so the token can appear in URLs and file names unescaped.
            base64 = base64.Replace("/", "_");
            //Strips padding.
            base64 = base64.Replace("=", "");

            return base64;
        }

        /// <summary>
        /// Creates a container name for RSA keys
        /// 
        /// Used when encrypting and decrypting
        /// </summary>
        private static void PrepareEncryption()
        {
            // Named container so the same RSA key pair is reloaded on every run and in
            // DecryptFile; a file decrypts only where this container holds the key.
            cspp.KeyContainerName = "SCAuth";
            rsa = new RSACryptoServiceProvider(cspp);
            // Keeps the key in the store so it persists after the process ends.
            rsa.PersistKeyInCsp = true;
        }

        #region Encrypt File

        /// <summary>
        /// Encrypt File
        /// </summary>
        /// <param name="file"></param>
        public static void EncryptFile(FileInfo file)
        {
            // Create instance of Aes for


            PrepareEncryption();


            Aes aes = Aes.Create();


            // symetric encryptor from var.
            ICryptoTransform transform = aes.CreateEncryptor();


            // OAEP padding (true) must match the Decrypt call, which also passes true.
            byte[] keyEncrypted = rsa.Encrypt(aes.Key, true);


            // Create byte arrays to get the length of
            // the encrypted key and IV.
            // These values were stored as 4 bytes each
            // at the beginning of the encrypted package.
            int lKey = keyEncrypted.Length;
            // Lengths are written as 4-byte little-endian ints; the header layout is LenK, LenIV,
            // key, IV, then ciphertext.
            byte[] LenK = BitConverter.GetBytes(lKey);
            int lIV = aes.IV.Length;
            byte[] LenIV = BitConverter.GetBytes(lIV);


            // Write the following to the FileStream
            // for the encrypted file (outFs):
            // - length of the key
            // - length of the IV
            // - ecrypted key
            // - the IV
            // - the encrypted cipher content 


            using (FileStream fsOut = new FileStream(file.FullName + ".enc", FileMode.Create))
            {
                // The output adds .enc to the whole name, so a.txt and a.doc give a.txt.enc and
                // a.doc.enc, and a.enc gives a.enc.enc without touching its source.
                fsOut.Write(LenK, 0, 4);
                fsOut.Write(LenIV, 0, 4);
                fsOut.Write(keyEncrypted, 0, lKey);
                fsOut.Write(aes.IV, 0, lIV);


                // Now write the cipher text using
                // a CryptoStream for encrypting.
                using (CryptoStream cs = new CryptoStream(fsOut, transform, CryptoStreamMode.Write))
                {
                    // By encrypting a chunk at
                    // a time, you can save memory
                    // and accommodate large files.
                    int count = 0;
                    int offset = 0;

                    // blockSizeBytes can be any arbitrary size.
                    int blockSizeBytes = aes.BlockSize / 8;
                    byte[] dataPartToCrypt = new byte[blockSizeBytes];

                    int byteCounter = 0;

                    using (FileStream fs = new FileStream(file.FullName, FileMode.Open))
                    {
                        do
                        {
                            // Reads one AES block (16 bytes) at a time; the loop ends after a
                            // zero-byte read, whose write is empty.
                            count = fs.Read(dataPartToCrypt, 0, blockSizeBytes);
                            offset += count;
                            cs.Write(dataPartToCrypt, 0, count);
                            byteCounter += blockSizeBytes;
                        }
                        while (count > 0);

                        fs.Close();
                    }

                    // Adds the final padded block; without it the last partial block would be
                    // missing.
                    cs.FlushFinalBlock();
                    cs.Close();
                }

                fsOut.Close();
            }
        }
        #endregion

        #region decrypt

        
        /// <summary>
        /// Decrypt file
        /// </summary>
        /// <param name="file"></param>
        /// <param name="decryptedExtension"></param>
        public static void DecryptFile(FileInfo file, string decryptedExtension)
        {
            // Every step appends a line to install-log.txt under the app data folder; the folder
            // must exist or AppendAllLines throws.
            var logFilePath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppShared.APP_NAME, "install-log.txt");

            System.IO.File.AppendAllLines(logFilePath, new System.Collections.Generic.List<string> { "Decrypt File Log Path: " + logFilePath });

            PrepareEncryption();


            System.IO.File.AppendAllLines(logFilePath, new System.Collections.Generic.List<string> { "Prepare Encryption: Success"});
            Aes aes = Aes.Create();

            System.IO.File.AppendAllLines(logFilePath, new System.Collections.Generic.List<string> { "Create AES: Success" });

            byte[] lenK = new byte[4];
            byte[] lenIV = new byte[4];

            string outFile = Path.ChangeExtension(file.FullName, decryptedExtension);
            System.IO.File.AppendAllLines(logFilePath, new System.Collections.Generic.List<string> { "Out File: " + outFile });

            using (FileStream inFs = new FileStream(file.FullName, FileMode.Open))
            {
                System.IO.File.AppendAllLines(logFilePath, new System.Collections.Generic.List<string> { "In File Stream: Opened" });
                inFs.Seek(0, SeekOrigin.Begin);
                // Only 3 of the 4 length bytes are read, so the top byte stays zero; lengths up to
                // 16,777,215 survive this.
                inFs.Read(lenK, 0, 3);
                // Seeks explicitly because the previous read left the position at 3, not 4.
                inFs.Seek(4, SeekOrigin.Begin);
                inFs.Read(lenIV, 0, 3);


                // Convert the lengths to integer values.
                int lKey = BitConverter.ToInt32(lenK, 0);
                int lIV = BitConverter.ToInt32(lenIV, 0);

                // Determine the start position of
                // the cipher text (startC)
                // and its length(lenC).
                int startC = lKey + lIV + 8;
                int lenC = (int)inFs.Length - startC;

                // Create the byte arrays for
                // the encrypted Key
                // and the IV.
                // Extract the key and IV
                // starting from index 8
                // after the length values.
                byte[] keyEncrypted = new byte[lKey];
                byte[] ivEncrypted = new byte[lIV];


                // Use RSACryptoServiceProvider
                // to decrypt the AES key.
                inFs.Seek(8, SeekOrigin.Begin);
                inFs.Read(keyEncrypted, 0, lKey);

                // Seek to the IV.
                inFs.Seek(8 + lKey, SeekOrigin.Begin);
                inFs.Read(ivEncrypted, 0, lIV);

                // Decrypt the key.

                System.IO.File.AppendAllLines(logFilePath, new System.Collections.Generic.List<string> { "KeyDecrypted: Starting..." });

                // Fails unless the SCAuth container holds the same key pair used by EncryptFile.
                byte[] keyDecrypted = rsa.Decrypt(keyEncrypted, true);

                System.IO.File.AppendAllLines(logFilePath, new System.Collections.Generic.List<string> { "KeyDecrypted: Success" });

                // Get the CryptoTransform for decrypting.
                ICryptoTransform transform = aes.CreateDecryptor(keyDecrypted, ivEncrypted);

                System.IO.File.AppendAllLines(logFilePath, new System.Collections.Generic.List<string> { "CryptoTransform: Success" });

                // Write out the decrypted file using
                // a CryptoStream.

                using (FileStream outFs = new FileStream(outFile, FileMode.Create))
                {
                    System.IO.File.AppendAllLines(logFilePath, new System.Collections.Generic.List<string> { "Out File Stream: Opened" });

                    int count = 0;
                    int offset = 0;

                    int blockSizeBytes = aes.BlockSize / 8;
                    byte[] dataPartToCrypt = new byte[blockSizeBytes];


                    // By decrypting a chunk a time,
                    // you can save memory and
                    // accommodate large files.

                    // Start at the beginning
                    // of the cipher text.
                    inFs.Seek(startC, SeekOrigin.Begin);

                    System.IO.File.AppendAllLines(logFilePath, new System.Collections.Generic.List<string> { "In File Stream: Rewind" });

                    using (CryptoStream outStreamDecrypted = new CryptoStream(outFs, transform, CryptoStreamMode.Write))
                    {
                        do
                        {
                            count = inFs.Read(dataPartToCrypt, 0, blockSizeBytes);
                            offset += count;
                            outStreamDecrypted.Write(dataPartToCrypt, 0, count);
                        }
                        while (count > 0);

                        // Removes padding from the last block; a wrong key or truncated file
                        // usually throws here.
                        outStreamDecrypted.FlushFinalBlock();
                    }
                }
            }
        }
        #endregion
    }
}
