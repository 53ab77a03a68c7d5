/*
 * Finds devices on the local network over UDP. The constructor opens a listening socket and starts
 * a background worker that receives datagrams forever, raising OnIPReceived with each datagram's
 * raw bytes. SendRespondBroadcast serializes a DiscoverPacket that carries this socket's port and
 * broadcasts it to port 9350 from a chosen local address, so replies come back to the listener.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net;

using System.Runtime.InteropServices;
using System.ComponentModel;

namespace RemoteUpdateLibrary
{
    /// <summary>
    /// Sequential layout with Pack = 1 leaves no padding, so the serialized bytes follow the field
    /// order exactly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DiscoverPacket
    {
        public byte ReportCode;
        public byte ReportSize;
        public UInt32 MagicWord;
        public UInt32 nDevID;
        public UInt64 m_nSerial;
        public byte m_nVersion;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] IPAddress;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] MacAddress;
        public UInt16 nPort;
        public UInt16 nIP2TSChans;
        public UInt16 nTS2IPChans;
        public byte nNrOfFPGAs;

        public string GetIpAddresText()
        {
            return String.Format("{0:d}.{1:d}.{2:d}.{3:d}", IPAddress[3], IPAddress[2], IPAddress[1], IPAddress[0]);
        }

        public string GetMACText()
        {
            // Shows only the first six of the eight MAC bytes, each as two hex digits.
            return String.Format("{0:x2}.{1:x2}.{2:x2}.{3:x2}.{4:x2}.{5:x2}", MacAddress[0], MacAddress[1], MacAddress[2],
                                 MacAddress[3], MacAddress[4], MacAddress[5]);
        }
    }

    public class UdpDeviceFind
    {
        public delegate void DataEventHandler(byte[] data);  //handler in form, 
        public event DataEventHandler OnIPReceived;        //instance of handler

        private const byte DISCOVERY_PCK_ID = 2;

        private int nPort = 9350;
        private int nRecvPort = 9351;

        private const uint DISCOVER_MAGIC_WORD = 0xbeef1000;
        private const uint DVBIP_MAGIC_WORD = 0xbeef1000;


        BackgroundWorker backgroundWorker = new BackgroundWorker();
        public UdpDeviceFind()
        {
            Random random = new Random();
            // The preferred listening port falls between 9351 and 9380, because Next(30) returns 0
            // through 29.
            nRecvPort += random.Next(30);

            try
            {
                client = new UdpClient(nRecvPort);
            }
            catch (System.Net.Sockets.SocketException)
            {
                // The port is taken: any free port will do, since the discover packet names it.
                client = new UdpClient(0);
                nRecvPort = ((IPEndPoint)client.Client.LocalEndPoint).Port;
            }
            
            backgroundWorker.DoWork += new DoWorkEventHandler(backgroundWorker_DoWork);
            backgroundWorker.WorkerReportsProgress = false;
            backgroundWorker.WorkerSupportsCancellation = false;
            // The worker gets the socket as its argument and starts receiving at once, so replies
            // can arrive as soon as a broadcast goes out.
            backgroundWorker.RunWorkerAsync(client);
        }

        UdpClient client = null;
        public void SendRespondBroadcast(string ipAddress)
        {
            byte[] ipAddrNet = StringToIp(ipAddress);
            DiscoverPacket discPack = new DiscoverPacket();

            discPack.ReportCode = DISCOVERY_PCK_ID;  //identify
            discPack.MagicWord = DISCOVER_MAGIC_WORD;
            discPack.ReportSize = 37;
            // Tells devices which port to reply to, which is the port the background receiver is
            // bound to.
            discPack.nPort = (ushort)nRecvPort;
            discPack.IPAddress = new byte[4];
            discPack.MacAddress = new byte[8];
            ipAddrNet.CopyTo(discPack.IPAddress, 0);
            discPack.MacAddress[0] = 0x00;  //The MAC addres of the PC
            discPack.MacAddress[1] = 0x00;
            discPack.MacAddress[2] = 0x00;
            discPack.MacAddress[3] = 0x00;
            discPack.MacAddress[4] = 0x00;
            discPack.MacAddress[5] = 0x00;

            byte[] bPacket = StructureHelper.StructureToByteArray(discPack);

            // StringToIp leaves the octets reversed, so reversing them again gives them in written
            // order, which the IPAddress constructor expects.
            Array.Reverse(ipAddrNet);
       
            IPAddress localIpAddress = new IPAddress(ipAddrNet);
            IPEndPoint localIpEndPoint = new IPEndPoint(localIpAddress, 0);

            // Binding to the given local address makes the broadcast leave from that interface.
            // The temporary socket is closed after a single send.
            UdpClient bClient = new UdpClient(localIpEndPoint);
            bClient.EnableBroadcast = true;

            IPEndPoint endPoint = new IPEndPoint(IPAddress.Broadcast, nPort);
            bClient.Send(bPacket, bPacket.Length, endPoint);
            bClient.Close();
        }

        void backgroundWorker_DoWork(object sender, DoWorkEventArgs ea)
        {
            // Receive overwrites this with each sender's endpoint; its starting value only
            // satisfies the ref argument.
            IPEndPoint ip = new IPEndPoint(IPAddress.Any, 0);
            UdpClient client = (UdpClient)ea.Argument;
            Byte[] receiveBytes = null;
            // The loop never ends. Events fire on the worker's thread, so a form handler must
            // switch to its UI thread before touching controls.
            while (true)
            {
                receiveBytes = client.Receive(ref ip);

                // Copying the delegate first means a subscriber removed after the null check
                // cannot cause a call through null.
                DataEventHandler handler = OnIPReceived;
                if (handler != null)
                {
                    handler(receiveBytes);
                }
            }
        }

      
        public byte[] StringToIp(string ip)
        {
            if (string.IsNullOrEmpty(ip))
            {
                throw new ArgumentNullException("ip");
            }

            string[] ipParts = null;
            byte[] res = new byte[4];

            try
            {
                ipParts = ip.Split(new Char[] { '.' });

                for (int i = 0; i < ipParts.Length; i++)
                {
                    res[ipParts.Length - 1 - i] = Convert.ToByte(ipParts[i]);
                }
            }
            catch
            {
                throw new ArgumentException("Argument doesn't have the correct format: " + ip, "mac");
            }

            return res;
        }

    }
}
