/*
 * Unit tests for library helpers that need no network and no device: the IPAddress subnet
 * extensions, DiscoverPacket's address and MAC text, and UdpDeviceFind.StringToIp.
 */
using System;
using System.Net;
using System.Runtime.Serialization;
using RemoteUpdateConsole;
using RemoteUpdateLibrary;
using Xunit;

namespace RemoteUpdateTests
{
    public class LibraryTests
    {
        /// <summary>
        /// StringToIp needs no socket, so the constructor, which would hold one of the receive
        /// ports that the console test takes, is not run.
        /// </summary>
        static UdpDeviceFind NewDeviceFind()
        {
            // No constructor runs, so every field keeps its default value; only StringToIp is
            // called on the instance.
            return (UdpDeviceFind)FormatterServices.GetUninitializedObject(typeof(UdpDeviceFind));
        }

        [Fact]
        public void SubnetArithmetic()
        {
            IPAddress address = IPAddress.Parse("127.12.34.56");
            IPAddress mask = IPAddress.Parse("255.255.0.0");
            Assert.Equal(IPAddress.Parse("127.12.0.0"), address.GetNetworkAddress(mask));
            Assert.Equal(IPAddress.Parse("127.12.255.255"), address.GetBroadcastAddress(mask));
            Assert.True(IPAddress.Parse("127.12.200.1").IsInSameSubnet(address, mask));
            // The second octet, 13 against 12, lies under the mask, so this address is in a
            // different subnet.
            Assert.False(IPAddress.Parse("127.13.34.56").IsInSameSubnet(address, mask));
            // A 16-byte IPv6 mask does not match a 4-byte IPv4 address, so both helpers are
            // expected to throw.
            Assert.Throws<ArgumentException>(() => address.GetNetworkAddress(IPAddress.IPv6Loopback));
            Assert.Throws<ArgumentException>(() => address.GetBroadcastAddress(IPAddress.IPv6Loopback));
        }

        [Fact]
        public void DiscoverPacketAddressText()
        {
            DiscoverPacket packet = new DiscoverPacket();
            packet.IPAddress = NewDeviceFind().StringToIp("127.1.2.3");
            // The octets are stored least significant first, and GetIpAddresText reverses them
            // back into dotted text.
            Assert.Equal(new byte[] { 3, 2, 1, 127 }, packet.IPAddress);
            Assert.Equal("127.1.2.3", packet.GetIpAddresText());
            packet.MacAddress = new byte[] { 0x00, 0x1a, 0x2b, 0x3c, 0x4d, 0xfe, 0x11, 0x22 };
            // Only the first six of the eight bytes appear, as lower-case hex separated by dots.
            Assert.Equal("00.1a.2b.3c.4d.fe", packet.GetMACText());
        }

        [Fact]
        public void MalformedAddressIsRefused()
        {
            // A non-numeric octet has to be refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => NewDeviceFind().StringToIp("127.0.x.1"));
        }
    }
}
