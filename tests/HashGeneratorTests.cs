using System.Security.Cryptography;
using System.Text;
using Dalvonia.BackupManager;
using Xunit;

namespace Dalvonia.Tests
{
    public class HashGeneratorTests
    {
        [Fact]
        public void BlocksGiveTheMd5OfTheWholeContentAndPathKeysAreStable()
        {
            byte[] data = Encoding.UTF8.GetBytes("hello world");
            HashGenerator oHash = new HashGenerator(new MD5CryptoServiceProvider());
            oHash.vComputeSubHash(data, 5, false);
            byte[] rest = new byte[6];
            System.Array.Copy(data, 5, rest, 0, 6);
            oHash.vComputeSubHash(rest, 6, true);
            Assert.Equal("5eb63bbbe01eeed093cb22bb8f5acdc3", oHash.ToString());

            Assert.Equal(HashGenerator.sComputeHashForString(@"C:\a\b.txt"), HashGenerator.sComputeHashForString(@"C:\a\b.txt"));
            Assert.NotEqual(HashGenerator.sComputeHashForString(@"C:\a\b.txt"), HashGenerator.sComputeHashForString(@"C:\a\c.txt"));
        }
    }
}
