/*
 * Stand-in for the update board (an FPGA with a Nios processor), which is a device and not
 * here. It answers UdpDeviceFind's discovery broadcast on UDP 9350 and NiosFwUpdate's requests
 * on TCP 9450, keeps each flash image in memory, and on reconfigure saves every image as
 * epcs<index>.bin in the folder given.
 *
 * Start: NiosDeviceStub.exe <device address> <device ID> <image folder>
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using RemoteUpdateLibrary;

namespace NiosDeviceStub
{
    class Program
    {
        private const int DISCOVER_PORT = 9350;
        private const int UPDATE_PORT = 9450;
        private const byte DISCOVERY_PCK_ID = 2;
        private const uint DISCOVER_MAGIC_WORD = 0xbeef1000;

        static readonly NiosFwUpdate.NiosFlashInfo FlashInfo = new NiosFwUpdate.NiosFlashInfo
        {
            offset = 0,
            region_size = 16 * 0x10000,
            number_of_blocks = 16,
            block_size = 0x10000,
            page_size = 256
        };

        static IPAddress DeviceAddress;
        static UInt32 DeviceID;
        static string ImageFolder;
        static Dictionary<byte, byte[]> Images = new Dictionary<byte, byte[]>();

        static void Main(string[] args)
        {
            DeviceAddress = IPAddress.Parse(args[0]);
            DeviceID = UInt32.Parse(args[1]);
            ImageFolder = args[2];

            TcpListener listener = new TcpListener(DeviceAddress, UPDATE_PORT);
            listener.Start();
            new Thread(AnswerDiscovery) { IsBackground = true }.Start(new UdpClient(DISCOVER_PORT));
            Console.WriteLine("device " + DeviceID + " at " + DeviceAddress + " ready");

            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(ServeUpdate) { IsBackground = true }.Start(client);
            }
        }

        /// <summary>
        /// Replies to a discover request at the requester's address and the port the request names.
        /// </summary>
        static void AnswerDiscovery(object state)
        {
            UdpClient udp = (UdpClient)state;
            while (true)
            {
                IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                byte[] data = udp.Receive(ref sender);
                if (data.Length < Marshal.SizeOf(typeof(DiscoverPacket)))
                    continue;
                DiscoverPacket request = ToStructure<DiscoverPacket>(data);
                if (request.ReportCode != DISCOVERY_PCK_ID || request.MagicWord != DISCOVER_MAGIC_WORD)
                    continue;

                DiscoverPacket reply = request;
                reply.nDevID = DeviceID;
                // Least significant octet first, as UdpDeviceFind.StringToIp stores it.
                reply.IPAddress = DeviceAddress.GetAddressBytes().Reverse().ToArray();
                reply.MacAddress = new byte[8];
                byte[] packet = StructureHelper.StructureToByteArray(reply);
                udp.Send(packet, packet.Length, new IPEndPoint(sender.Address, request.nPort));
                Console.WriteLine("discover from " + sender.Address + ", answered at port " + request.nPort);
            }
        }

        /// <summary>
        /// One connection: every request is an UpdatePacketHeader and ReportLength payload bytes.
        /// </summary>
        static void ServeUpdate(object state)
        {
            TcpClient client = (TcpClient)state;
            NetworkStream stream = client.GetStream();
            byte index = 0;
            byte[] headerBytes;
            try
            {
                while ((headerBytes = ReadExactly(stream, Marshal.SizeOf(typeof(NiosFwUpdate.UpdatePacketHeader)))) != null)
                {
                    NiosFwUpdate.UpdatePacketHeader header = ToStructure<NiosFwUpdate.UpdatePacketHeader>(headerBytes);
                    byte[] payload = ReadExactly(stream, header.ReportLength);
                    if (payload == null)
                        break;
                    Serve(stream, ref index, header.ReportCode, payload);
                }
            }
            catch (IOException)
            {
                // The updater dropped the connection.
            }
            client.Close();
        }

        static void Serve(NetworkStream stream, ref byte index, byte command, byte[] payload)
        {
            byte[] image;
            NiosFwUpdate.flash_Read range;
            switch (command)
            {
                case NiosFwUpdate.NiosCommandCodes.PCK_ID_SELECT_FPGA_IDX:
                    index = payload[0];
                    Console.WriteLine("select flash " + index);
                    break;
                case NiosFwUpdate.NiosCommandCodes.PCK_ID_GET_FLASH_INFO:
                    Console.WriteLine("flash " + index + ": info");
                    Reply(stream, command, 0, StructureHelper.StructureToByteArray(FlashInfo));
                    break;
                case NiosFwUpdate.NiosCommandCodes.PCK_ID_UPDATE_STATUS:
                    Console.WriteLine("flash " + index + ": update status 0x" + payload[0].ToString("X2"));
                    break;
                case NiosFwUpdate.NiosCommandCodes.PCK_ID_ERASE_FLASH_SECTOR:
                    UInt32 sector = BitConverter.ToUInt32(payload, 0) / FlashInfo.block_size * FlashInfo.block_size;
                    Console.WriteLine("flash " + index + ": erase 0x" + sector.ToString("X"));
                    image = GetImage(index);
                    if (sector < FlashInfo.region_size)
                        lock (Images)
                            for (UInt32 i = 0; i < FlashInfo.block_size; i++)
                                image[sector + i] = 0xFF;
                    Reply(stream, command, 0, new byte[0]);
                    break;
                case NiosFwUpdate.NiosCommandCodes.PCK_ID_WRITE_FLASH:
                    range = ToStructure<NiosFwUpdate.flash_Read>(payload);
                    int headerLength = Marshal.SizeOf(range);
                    bool inRegion = InRegion(range) && payload.Length - headerLength == range.size;
                    Console.WriteLine("flash " + index + ": write 0x" + range.Address.ToString("X") + ", " + range.size + " bytes" + (inRegion ? "" : ", outside the flash region"));
                    image = GetImage(index);
                    if (inRegion)
                        lock (Images)
                            Array.Copy(payload, headerLength, image, range.Address, range.size);
                    Reply(stream, command, (byte)(inRegion ? 0 : 1), new byte[0]);
                    break;
                case NiosFwUpdate.NiosCommandCodes.PCK_ID_READ_FLASH:
                    range = ToStructure<NiosFwUpdate.flash_Read>(payload);
                    Console.WriteLine("flash " + index + ": read 0x" + range.Address.ToString("X") + ", " + range.size + " bytes");
                    image = GetImage(index);
                    byte[] data = new byte[InRegion(range) ? range.size : 0];
                    lock (Images)
                        Array.Copy(image, range.Address, data, 0, data.Length);
                    Reply(stream, command, 0, data);
                    break;
                case NiosFwUpdate.NiosCommandCodes.PCK_ID_RECONFIGURE:
                    lock (Images)
                        foreach (KeyValuePair<byte, byte[]> saved in Images)
                            File.WriteAllBytes(Path.Combine(ImageFolder, "epcs" + saved.Key + ".bin"), saved.Value);
                    Console.WriteLine("reconfigure: flash images saved in " + ImageFolder);
                    break;
                default:
                    Console.WriteLine("unknown request 0x" + command.ToString("X2"));
                    break;
            }
        }

        static bool InRegion(NiosFwUpdate.flash_Read range)
        {
            return (long)range.Address + range.size <= FlashInfo.region_size;
        }

        /// <summary>
        /// The image of one flash index, erased (all 0xFF) when first used.
        /// </summary>
        static byte[] GetImage(byte index)
        {
            lock (Images)
            {
                if (!Images.ContainsKey(index))
                    Images[index] = Enumerable.Repeat((byte)0xFF, (int)FlashInfo.region_size).ToArray();
                return Images[index];
            }
        }

        /// <summary>
        /// Header and data go out in one write. The low byte of MagicWord carries the status, 0 for
        /// success.
        /// </summary>
        static void Reply(NetworkStream stream, byte command, byte status, byte[] data)
        {
            byte[] header = StructureHelper.StructureToByteArray(new NiosFwUpdate.UpdatePacketHeader { ReportCode = command, ReportLength = (UInt16)data.Length, MagicWord = status });
            stream.Write(header.Concat(data).ToArray(), 0, header.Length + data.Length);
        }

        static byte[] ReadExactly(NetworkStream stream, int length)
        {
            byte[] data = new byte[length];
            int offset = 0;
            while (offset < length)
            {
                int read = stream.Read(data, offset, length - offset);
                if (read == 0)
                    return null;
                offset += read;
            }
            return data;
        }

        static T ToStructure<T>(byte[] data)
        {
            object obj = default(T);
            StructureHelper.ByteArrayToStructure(data, ref obj);
            return (T)obj;
        }
    }
}
