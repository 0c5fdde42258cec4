/*
 * Checks Crc16.ComputeChecksum against the known check value for the ASCII string 123456789.
 */
using System.Text;
using POS_Tester;
using Xunit;

namespace POS_Tester.Tests
{
    public class Crc16Tests
    {
        [Fact]
        public void ChecksumOfTheStandardInputIsTheCheckValue()
        {
            Assert.Equal(0xBB3D, Crc16.ComputeChecksum(Encoding.ASCII.GetBytes("123456789")));
        }
    }
}
