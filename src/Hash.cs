/*
 * Computes SHA-512 and SHA-1 digests of byte arrays or of a file's contents and returns the raw
 * digest bytes. Each method creates and disposes its own algorithm instance per call, so calls
 * share only the logger. Hashing failures are logged and reported as a null result instead of
 * being thrown.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace LorraRex
{
    public class Hash
    {
        public Hash()
        {
            m_logger = NLog.LogManager.GetLogger("PDHash");
        }

        /// <summary>
        /// Returns the 64-byte digest, or null when ComputeHash throws, for example on a null
        /// array, so callers must check for null.
        /// </summary>
        public byte[] GetSha512Hash(byte[] data)
        {
            byte[] retVal = null;

            using (SHA512 sha512 = SHA512.Create())
            {
                try
                {
                    retVal = sha512.ComputeHash(data);
                }
                catch(Exception e)
                {
                    m_logger.Error("Failed to compute SHA512 hash, err: {0}", e.Message);
                }
            }

            return retVal;
        }

        public byte[] GetSha1Hash(byte[] data)
        {
            byte[] retVal = null;

            using (SHA1 sha1 = SHA1.Create())
            {
                try
                {
                    retVal = sha1.ComputeHash(data);
                }
                catch(Exception e)
                {
                    m_logger.Error("Failed to compute SHA1 hash for data, err: {0}", e.Message);
                }
            }

            return retVal;
        }

        /// <summary>
        /// The file is opened before the try block, so a missing or unreadable path throws to the
        /// caller, while errors during reading are logged and yield null. The stream is read
        /// through its end and disposed after hashing.
        /// </summary>
        public byte[] GetSha1Hash(string filePath)
        {
            byte[] retVal = null;

            using(FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                using (SHA1 sha1 = SHA1.Create())
                {
                    try
                    {
                        retVal = sha1.ComputeHash(stream);
                    }
                    catch(Exception e)
                    {
                        m_logger.Error("Failed to compute SHA1 hash for file, err: {0}", e.Message);
                    }
                }
            }

            return retVal;
        }


        private NLog.Logger m_logger;
    }
}
