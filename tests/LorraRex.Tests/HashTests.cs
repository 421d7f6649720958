/*
 * Checks that Hash gives the same digests for an in-memory byte array and for a temporary file
 * holding those bytes, comparing them as uppercase hex strings.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace LorraRex.Tests
{
    public class HashTests
    {
        [Fact]
        public void DigestsBytesAndFiles()
        {
            var hash = new Hash();
            var data = Encoding.ASCII.GetBytes("abc");
            var file = Path.GetTempFileName();
            File.WriteAllBytes(file, data);

            Assert.Equal("DDAF35A193617ABACC417349AE20413112E6FA4E89A97EA20A9EEEE64B55D39A2192992A274FC1A836BA3C23A3FEEBBD454D4423643CE80E2A9AC94FA54CA49F",
                Convert.ToHexString(hash.GetSha512Hash(data)));
            Assert.Equal("A9993E364706816ABA3E25717850C26C9CD0D89D", Convert.ToHexString(hash.GetSha1Hash(data)));
            // The string overload reads the named file, so its digest must equal the one for the
            // three bytes written to it.
            Assert.Equal("A9993E364706816ABA3E25717850C26C9CD0D89D", Convert.ToHexString(hash.GetSha1Hash(file)));
            File.Delete(file);
        }
    }
}
