/*
 * Adds IPAddress extension methods that apply a subnet mask byte by byte. ORing with the inverted
 * mask gives the broadcast address, and ANDing with the mask gives the network address. Two
 * addresses share a subnet when their network addresses under the same mask are equal.
 */
using System.Net;
using System.Net.Sockets;

namespace RemoteUpdateConsole
{
public static class IPAddressExtensions
{
    public static IPAddress GetBroadcastAddress(this IPAddress address, IPAddress subnetMask)
    {
        byte[] ipAdressBytes = address.GetAddressBytes();
        byte[] subnetMaskBytes = subnetMask.GetAddressBytes();

        // IPv4 addresses have 4 bytes and IPv6 addresses have 16, so mixing families between
        // address and mask throws here.
        if (ipAdressBytes.Length != subnetMaskBytes.Length)
            throw new System.ArgumentException("Lengths of IP address and subnet mask do not match.");

        byte[] broadcastAddress = new byte[ipAdressBytes.Length];
        for (int i = 0; i < broadcastAddress.Length; i++)
        {
            broadcastAddress[i] = (byte)(ipAdressBytes[i] | (subnetMaskBytes[i] ^ 255));
        }
        return new IPAddress(broadcastAddress);
    }

    public static IPAddress GetNetworkAddress(this IPAddress address, IPAddress subnetMask)
    {
        byte[] ipAdressBytes = address.GetAddressBytes();
        byte[] subnetMaskBytes = subnetMask.GetAddressBytes();

        if (ipAdressBytes.Length != subnetMaskBytes.Length)
            throw new System.ArgumentException("Lengths of IP address and subnet mask do not match.");

        byte[] networkAddress = new byte[ipAdressBytes.Length];
        for (int i = 0; i < networkAddress.Length; i++)
        {
            networkAddress[i] = (byte)(ipAdressBytes[i] & (subnetMaskBytes[i]));
        }
        return new IPAddress(networkAddress);
    }

    /// <summary>
    /// Both addresses are masked with the one mask passed in, so a mask taken from a local
    /// interface also decides the other address's network.
    /// </summary>
    public static bool IsInSameSubnet(this IPAddress address2, IPAddress address, IPAddress subnetMask)
    {
        IPAddress network1 = address.GetNetworkAddress(subnetMask);
        IPAddress network2 = address2.GetNetworkAddress(subnetMask);

        return network1.Equals(network2);
    }
}

}//namespace RemoteUpdateConsole
