/*
 * Checks the byte layout of a package buffer against a CRC-16 that the test computes bit by bit.
 */
using System;
using System.Linq;
using BrineVex.Stream;
using Xunit;

namespace BrineVex.Tests
{
    public class PackageTests
    {
        /// <summary>
        /// CRC-16 with the reflected CCITT polynomial and initial value 0, bit by bit.
        /// </summary>
        internal static ushort Crc16(byte[] buffer, int length)
        {
            ushort crc = 0;
            for (int i = 0; i < length; i++)
            {
                crc ^= buffer[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0x8408 : crc >> 1);
            }
            return crc;
        }

        [Fact]
        public void PackageBufferIsConfigLengthCommandDataAndCrc()
        {
            var package = new GALMERIX_Stream.CPackage(GALMERIX_Stream.EID.ACKEND, GALMERIX_Stream.EDirection.IN, GALMERIX_Stream.ECommand.UCFE_GET_VOLUMES, new byte[] { 1, 2 }, new byte[] { 3, 4 });

            byte[] buffer = package.GetPackageBuffer(GALMERIX_Stream.EChannel.TERMINAL);

            // After the A6 byte comes the little-endian length 6, which counts the two command
            // bytes and the four data bytes, followed by the command and the two data arrays
            // joined.
            Assert.Equal(new byte[] { 0xA6, 6, 0, 0x00, 0xC0, 1, 2, 3, 4 }, buffer.Take(9).ToArray());
            // The CRC covers these nine bytes and follows them as a UInt16 read with BitConverter,
            // making 11 bytes in all.
            Assert.Equal(Crc16(buffer, 9), BitConverter.ToUInt16(buffer, 9));
            Assert.Equal(11, buffer.Length);
        }
    }
}
