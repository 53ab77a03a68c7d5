/*
 * Flashes a program from an S-record text file to a remote device over one TCP connection, and
 * also offers single flash commands. StartUpdate reads the flash geometry and parses the file into
 * data records and their address span. It then erases every sector that span touches and writes
 * contiguous records merged into buffers of up to two pages, reporting progress through the
 * events. Every request is a five-byte packed header (command code, payload length, magic word)
 * followed by the payload, and replies are read into a 1024-byte buffer until the length they
 * state has arrived. The connection is opened by the three-argument constructor or by setting
 * ClientIP, and Close ends it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.IO;
using System.Runtime.InteropServices;

namespace RemoteUpdateLibrary
{

    public class NiosFwUpdate
    {
        /// <summary>
        /// Placed in the MagicWord field of every outgoing header.
        /// </summary>
        private const UInt16 UPDATE_MAGIC_WORD = 0x5AA5;
        
        /// <summary>
        /// Compares the lengths first, then element by element, returning at the first difference;
        /// two empty arrays count as equal.
        /// </summary>
        public static bool ArrayEqual(byte[] A, byte[] B)
        {
            if (A.Length != B.Length)
            {
                return false;
            }
            else
            {
                for (int i = 0; i < A.Length; i++)
                {
                    if (A[i] != B[i])
                    {
                        return false;
                    }
                }
            }
            return true;

        }

        /// <summary>
        /// Each code goes into the header's ReportCode byte; these int constants fit in a byte, so
        /// they pass directly as the byte command arguments below.
        /// </summary>
        public class NiosCommandCodes
        {
            public const int PCK_ID_ERASE_FLASH_SECTOR = 0x10;
            public const int PCK_ID_READ_FLASH = 0x11;
            public const int PCK_ID_WRITE_FLASH = 0x12;
            public const int PCK_ID_GET_FLASH_INFO = 0x13;
            public const int PCK_ID_ERASE_FLASH =0x14;

            public const int PCK_ID_RECONFIGURE = 0x20;

            public const int PCK_ID_SELECT_FPGA_IDX = 0x30;
            public const int PCK_ID_UPDATE_STATUS = 0x40;

        }
        /// <summary>
        /// Sent with PCK_ID_UPDATE_STATUS so the device knows which phase StartUpdate is in.
        /// </summary>
        public class NiosUpdateStatus
        {
            public const byte STATE_IDLE = 0x10;
            public const byte STATE_ERASE = 0x11;
            public const byte STATE_WRITE = 0x12;
            public const byte STATE_VERIFY = 0x13;

        }

        /// <summary>
        /// Packed to five bytes, with ReportCode at offset 0, ReportLength at 1 and MagicWord at 3;
        /// ReadReply relies on the length sitting at offset 1.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct UpdatePacketHeader
        {
            public byte ReportCode;
            /// <summary>
            /// Counts payload bytes only, not the header.
            /// </summary>
            public UInt16 ReportLength;
            public UInt16 MagicWord;
        }
        
        /// <summary>
        /// Six packed bytes, address then size, sent as the request body for reads and as the
        /// prefix of the body for writes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential,Pack=1)]
        public struct flash_Read
        {
            public UInt32 Address;
            public UInt16 size;
        }
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct EPCSIndexPacket
        {
            public UpdatePacketHeader Header;
            public byte EPCSIndex;
        }
        private string _FileName;
        public string FileName
        {
            get { return _FileName; }
            set { _FileName = value; }
        }
        private string _ClientIP;

        /// <summary>
        /// Setting the address connects at once, using _PortNumber as it stands then: 9070 unless
        /// the three-argument constructor set another.
        /// </summary>
        public string ClientIP
        {
            get { return _ClientIP; }
            set 
            { 
                _ClientIP = value;
                server.Connect(_ClientIP, _PortNumber);
            }
        }

        /// <summary>
        /// One data record from the file: Data holds the payload bytes, DataLength their count and
        /// Checksum the record's last byte.
        /// </summary>
        public class NiosProgLine
        {
            public UInt64 Address;
            public byte DataLength;
            public byte Checksum;
            public byte[] Data;

            /// <summary>
            /// Lays out the eight address bytes in machine order, then DataLength at index 8,
            /// Checksum at 9 and Data from 10; for 16 data bytes the array is 26 long.
            /// </summary>
            public byte[] ToByteArray()
            {
                int len = Marshal.SizeOf(Address);
                int DataIdx = len;
                len += 2; // 1 - Data Length  2 - Checksum
                len += Data.Length;

                byte[] arr = new byte[len];
                IntPtr ptr = Marshal.AllocHGlobal(DataIdx);
                Marshal.StructureToPtr(Address, ptr, true);
                Marshal.Copy(ptr, arr, 0, DataIdx);
                Marshal.FreeHGlobal(ptr);

                arr[DataIdx] = DataLength;
                arr[DataIdx + 1] = Checksum;
                Data.CopyTo(arr, DataIdx + 2);
                


                return arr;

            }
        }
        /// <summary>
        /// OnProcessBlock names the phase (erase or program), OnProcessUpdate carries detail lines,
        /// and OnUpdatePercentage reports progress within the current phase.
        /// </summary>
        public event UpdateMessage OnProcessUpdate;
        public event UpdateMessage OnProcessError;
        public event UpdateMessage OnProcessFinished;
        public event UpdateMessage OnProcessBlock;
        public event UpdatePercentage OnUpdatePercentage;

        private int _PortNumber = 9070;
        /// <summary>
        /// One connection shared by every command this class sends; Close ends it.
        /// </summary>
        private TcpClient server = new TcpClient();

        public NiosFwUpdate()
        {

        }
        /// <summary>
        /// Exceptions from Close are swallowed so the finalizer does not throw.
        /// </summary>
        ~NiosFwUpdate()
        {
            try
            {
                Close();
            }
            catch(Exception )
            { }
        }
        /// <summary>
        /// Connects straight away, so a failed connection throws from the constructor.
        /// </summary>
        public NiosFwUpdate(string FileName, string IP,int PortNumber= 9070)
        {
            _FileName = FileName;
            _ClientIP = IP;
            _PortNumber = PortNumber;
            server.Connect(_ClientIP,PortNumber);
        }

        public void Close()
        {
            if(server.Connected )
            {
                server.Close();
            }
        }
        /// <summary>
        /// Parses one S-record line and returns 1 for an S1, S2 or S3 data record whose checksum
        /// holds. It returns 0 for an S0 header or a bad checksum, -1 for a line not starting with
        /// 'S', and -2 for other record types; StartUpdate keeps only results above zero.
        /// addressWidth is in hex characters, and headerSize counts the address bytes plus the
        /// checksum byte, which the length field includes.
        /// </summary>
        private short CreateStructFromLine(string SLine,ref NiosProgLine ProgData)
        {
            UInt16 headerSize = 0;
            int addressWidth;
            if (SLine.Length == 0 || SLine[0] != 'S')
            {
                return -1;
            }
            switch(SLine[1])
            {
                case '0':
                    return 0;
                case '1':
                    addressWidth = 4;
                    headerSize = 3;
                    break;
                case '2':
                    addressWidth = 6;
                    headerSize = 4;
                    break;
                case '3':
                    addressWidth = 8;
                    headerSize = 5;
                    break;
                default:
                    return -2;
            }

            string Len = SLine.Substring(2, 2);
            string Addr = SLine.Substring(4, addressWidth);

            // Example: an S1 line whose length field is 13 hex (19) gives 19 - 3 = 16 data bytes.
            ProgData.DataLength = (byte)(UInt16.Parse(Len, System.Globalization.NumberStyles.AllowHexSpecifier) - headerSize);
            ProgData.Address = UInt64.Parse(Addr, System.Globalization.NumberStyles.AllowHexSpecifier);

            // The data starts after the 'S', the type digit, the two length characters and the
            // address, at two hex characters per byte.
            string Data = SLine.Substring(4 + addressWidth, ProgData.DataLength * 2);
            ProgData.Data = StringConvert.StringToByteArray(Data);

            // Decodes the count, address, data and checksum together for the sum check.
            byte[] recordBytes = StringConvert.StringToByteArray(SLine.Substring(2));
            byte calcChecksum = 0;

            // After the loop Checksum holds the last decoded byte, which is the record's checksum.
            foreach (byte BData in recordBytes)
            {
                calcChecksum+=BData;
                ProgData.Checksum = BData;
            }
            // The checksum is the ones' complement of the other bytes' sum, so a valid record sums
            // to 0xFF and adding one wraps it to zero. Example: bytes 03 00 00 FC sum to 0xFF.
            calcChecksum = (byte)(calcChecksum + 0x01); // plus one

            if (calcChecksum != 0)
            {
                return 0;
                
            }
            // Line ok
            return 1;
        }
        public delegate void UpdateMessage(string TextMessage);
        public delegate void UpdatePercentage(double BlockPercentage);
        /// <summary>
        /// Throws if the file is missing, returns false on a write failure or an exception in the
        /// write phase, and returns true once every buffer is written. Errors from GetFlashInfo and
        /// from erasing are not caught here and propagate to the caller.
        /// </summary>
        public bool StartUpdate()
        {
            if(!File.Exists(_FileName))
            {
                throw new FileNotFoundException();
            }

            NiosFlashInfo fInfo = GetFlashInfo();

            // -1 marks that no record has been seen yet; MaxAddress becomes an exclusive end.
            long MinAddress = -1;
            long MaxAddress = - 1;
            
            // file analyze
            List<NiosProgLine> ProgList = new List<NiosProgLine>();
            if (OnProcessUpdate != null)
            {
                OnProcessUpdate("Starting Parsing Hex file");
            }

            StreamReader sr = new StreamReader(_FileName);
            while(sr.Peek() >= 0)
            {
                string line = sr.ReadLine();
                NiosProgLine newLine = new NiosProgLine();
                // copy the data to a line
                if (CreateStructFromLine(line, ref newLine) > 0)
                {
                    //calc max and minimum
                    ProgList.Add(newLine);
                    if (MinAddress < 0 || (long)newLine.Address < MinAddress)
                    {
                        MinAddress = (long)newLine.Address;
                    }
                    // Example: 16 bytes at 0x100 extend the end to 0x110.
                    if (MaxAddress < 0 || (long)(newLine.Address + newLine.DataLength) > MaxAddress)
                    {
                        MaxAddress = (long)newLine.Address + newLine.DataLength;
                    }
                }
                
            }
            sr.Close();

            if (OnProcessUpdate != null)
            {
                OnProcessUpdate("Finished Parsing Hex file \r\n File Adres: 0x" + MinAddress.ToString("X") + 
                                " - 0x" + MaxAddress.ToString("X"));
            }

            List<byte> BlockWriteData = new List<byte>();
            
            // sector Erase
            if (OnProcessUpdate != null)
            {
                OnProcessUpdate("Starting erase of the program area");
            }
            if (OnProcessBlock != null)
            {
                OnProcessBlock("Erase flash");
            }
            // we're in erase state
            SetUpdateStatus(NiosUpdateStatus.STATE_ERASE);
            // Whole sectors covering [MinAddress, MaxAddress), the end rounded up. Example:
            // block_size 0x10000, range 0x0 to 0x18000 erases sectors 0 and 1, and 0x0 to 0x10000
            // sector 0 alone.
            int StartSector = (int)(MinAddress / fInfo.block_size);
            int EndSector = (int)((MaxAddress + fInfo.block_size - 1) / fInfo.block_size);
            for (int Sector = StartSector; Sector < EndSector; Sector++)
            {
                EraseFlashSector((UInt32)Sector * fInfo.block_size);

                if (OnUpdatePercentage != null)
                {
                    // The value is computed before the next sector is reached, so two sectors
                    // report 0 and 50; this loop never reports 100.
                    OnUpdatePercentage(((double)(Sector - StartSector) / (EndSector - StartSector)) * 100);
                }
            }

            
            if (OnProcessUpdate != null)
            {
                OnProcessUpdate("finished erase of the program area");
            }

            // sector write
            List<byte> NextWriteBuff = new List<byte>();

            // -1 means the buffer is empty; otherwise it is the flash address of the buffer's
            // first byte.
            Int64 NextWriteAddress = -1;

            if (OnProcessUpdate != null)
            {
                OnProcessUpdate("Start programming of the program area");
            }
            if (OnProcessBlock != null)
            {
                OnProcessBlock("Program flash");
            }
            // we're in write state
            SetUpdateStatus(NiosUpdateStatus.STATE_WRITE);

            try
            {
                for (int i = 0; i < ProgList.Count; i++)
                {

                    NiosProgLine data = ProgList[i];

                    if (OnUpdatePercentage != null)
                    {
                        OnUpdatePercentage(((double)i / ProgList.Count) * 100);
                    }

                    // The first record only seeds the buffer.
                    if (NextWriteAddress < 0)
                    {
                        NextWriteAddress = (Int64)(data.Address);
                        NextWriteBuff.AddRange(data.Data);
                        continue;
                    }
                    else
                    {
                        // A record joins the buffer only if it starts exactly where the buffer
                        // ends and the total stays within two pages. Example: with page_size 256,
                        // 16-byte records at 0x0, 0x10 and onward fill 512 bytes, and the record
                        // at 0x200 then forces a write.
                        if ((Int64)(data.Address) == NextWriteAddress + NextWriteBuff.Count
                            && NextWriteBuff.Count + data.DataLength <= (fInfo.page_size * 2))
                        {
                            NextWriteBuff.AddRange(data.Data);
                            continue;
                            
                        }
                    }

                    // Reached when the current record cannot join the buffer: the buffer is
                    // written first, and the record then starts a new one.
                    byte[] FlashData = NextWriteBuff.ToArray();
                    int RetryCounter = 5;
                    bool WriteOK = false;

                    // Up to six attempts: RetryCounter counts down from 5 to 0 inclusive.
                    while (RetryCounter >= 0)
                    {
                        if (WriteFlash((UInt32)NextWriteAddress, (UInt16)FlashData.Length, FlashData))
                        {
                            // Setting -1 ends the retry loop after a success.
                            RetryCounter = - 1;
                            WriteOK = true;
                        }
                        else
                        {
                            RetryCounter--;
                            if (OnProcessUpdate != null)
                            {
                                OnProcessUpdate("Error programming block at adres : 0x" + NextWriteAddress.ToString("X"));
                            }

                        }
                        
                    }

                    if (!WriteOK)
                    {
                        if(OnProcessError != null)
                        {
                            OnProcessError("FAILED to programming block at adres : 0x" + NextWriteAddress.ToString("X") + " \r\n PLEASE RESTART THE PROCESS");
                        }
                        return false;
                    }

                    // The record that could not be merged starts the next buffer.
                    NextWriteBuff.Clear();
                    NextWriteAddress = (Int64)(data.Address);
                    NextWriteBuff.AddRange(data.Data);
                   
                    
                }

                // Flushes the last buffer, which the loop never writes.
                byte[] LastFlashData = NextWriteBuff.ToArray();
                // Unlike the buffers in the loop, this one gets a single attempt with no retries.
                if (!WriteFlash((UInt32)NextWriteAddress, (UInt16)LastFlashData.Length, LastFlashData))
                {
                    if (OnProcessError != null)
                    {
                        OnProcessError("FAILED to programming block at adres : 0x" + NextWriteAddress.ToString("X") + " \r\n PLEASE RESTART THE PROCESS");
                    }
                    return false;
                }
                NextWriteBuff.Clear();
            }
            catch (Exception ex)
            {
                if (OnProcessError != null)
                {
                    OnProcessError("FAILED to programming block at adres : 0x" + NextWriteAddress.ToString("X") + " \r\n " + ex.Message);
                }
                return false;
            }


            // Reached only when every buffer was written; the failure paths above return before
            // the finish event and before STATE_IDLE is sent.
            if (OnProcessFinished != null)
            {
                OnProcessFinished("");
            }

            // done
            SetUpdateStatus(NiosUpdateStatus.STATE_IDLE);

            return true;
        }
        /// <summary>
        /// Twenty packed bytes, filled in field order from the start of the flash-info reply
        /// payload; block_size sets the erase unit and page_size the write merge limit.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct NiosFlashInfo
        {
            public UInt32 offset;
            public UInt32 region_size;
            public UInt32 number_of_blocks;
            public UInt32 block_size;
            public UInt32 page_size;
        }
     
        /// <summary>
        /// Sends a request with no body, then boxes the struct so the shared helper can replace it
        /// with one decoded from the reply payload.
        /// </summary>
        public NiosFlashInfo GetFlashInfo()
        {
            byte[] data = ReadTCPPacket(NiosCommandCodes.PCK_ID_GET_FLASH_INFO);
            NiosFlashInfo FlashInfo = new NiosFlashInfo();


            object rData = FlashInfo;
            ByteArrayToStructure(data, ref rData);
            FlashInfo = (NiosFlashInfo)rData;
            
            return FlashInfo;
            
        }
        private void EraseFlashSector(UInt32 SectorAddress)
        {
            if(this.OnProcessUpdate != null )
            {
                this.OnProcessUpdate("Erase flash Addr: " + SectorAddress.ToString("X"));
            }
            // The body is the four address bytes in machine order; the reply is read but not
            // inspected.
            SendTCPPacketWithReply(NiosCommandCodes.PCK_ID_ERASE_FLASH_SECTOR,BitConverter.GetBytes(SectorAddress));

        }
        /// <summary>
        /// Returns the reply payload, clamped to the length its header states; at most 1019 bytes
        /// can come back, the 1024-byte buffer less the header.
        /// </summary>
        public byte[] ReadFlash(UInt32 Address, UInt16 ReadSize)
        {
            flash_Read read = new flash_Read();
            read.Address = Address;
            read.size = ReadSize;
            byte[] ReplyData = SendTCPPacketWithReply(NiosCommandCodes.PCK_ID_READ_FLASH, StructureToByteArray(read));
            if (ReplyData.Length > 0)
            {
                return ParseReturnedData(ReplyData);
            }
            return ReplyData;
        }
        /// <summary>
        /// The body is the address and size followed by the data. Success requires a zero at index
        /// 3 of the raw reply buffer, which still includes the header.
        /// </summary>
        private bool WriteFlash(UInt32 Address, UInt16 WriteSize, byte[] FlashData)
        {
            flash_Read read = new flash_Read();
            read.Address = Address;
            read.size = WriteSize;
            
            byte[] HeadData = StructureToByteArray(read);
            byte[] Data = new byte[HeadData.Length + FlashData.Length];
            HeadData.CopyTo(Data,0);
            FlashData.CopyTo(Data, HeadData.Length);
            byte[] ReplyData = SendTCPPacketWithReply(NiosCommandCodes.PCK_ID_WRITE_FLASH, Data);
            if (ReplyData.Length < 4 || ReplyData[3] != 0)
            {
                return false;
            }
            return true;


        }
        // send first then receive
        private byte[] SendTCPPacketWithReply(byte command, byte[] data)
        {
            // Returns null when not connected; otherwise returns the whole 1024-byte buffer,
            // header included, with the unused bytes left zero.
            if (server.Connected)
            {
                NetworkStream stream = server.GetStream();
                byte[] sendPacket = StructureToByteArray(new UpdatePacketHeader { ReportCode = command, ReportLength = (ushort)(data.Length), MagicWord = UPDATE_MAGIC_WORD });
                byte[] TotalData = new byte[data.Length + sendPacket.Length];
                sendPacket.CopyTo(TotalData, 0);
                data.CopyTo(TotalData, sendPacket.Length);
                stream.Write(TotalData, 0, TotalData.Length);
                // wait for reply
                 byte[] response = new byte[1024];
                ReadReply(stream, response);
                return response;
            }
            return null;
        }
        /// <summary>
        /// Writes the header and the optional body without reading any reply; a null body sends a
        /// zero length.
        /// </summary>
        private void SendTCPPacket(byte command, byte[]data)
        {
            if (server.Connected)
            {
                NetworkStream stream = server.GetStream();
                UInt16 Datalen = 0;
                if (data != null) 
                    Datalen=(ushort)(data.Length);

                byte[] sendPacket = StructureToByteArray(new UpdatePacketHeader { ReportCode = command, ReportLength = Datalen, MagicWord = UPDATE_MAGIC_WORD });
                byte[] TotalData = new byte[Datalen + sendPacket.Length];
                sendPacket.CopyTo(TotalData, 0);
                if(data!= null) data.CopyTo(TotalData, sendPacket.Length);
                stream.Write(TotalData, 0, TotalData.Length);

            }
        }
        /// <summary>
        /// Sends a header with zero length and returns only the reply payload, or null when not
        /// connected.
        /// </summary>
        private byte[] ReadTCPPacket(byte command)
        {
            if (server.Connected)
            {
                NetworkStream stream = server.GetStream();
                byte[] response = new byte[1024];
                byte[] sendPacket = StructureToByteArray(new UpdatePacketHeader { ReportCode = command, ReportLength = 0, MagicWord = UPDATE_MAGIC_WORD });
                stream.Write(sendPacket, 0, sendPacket.Length);
                ReadReply(stream, response);
                return ParseReturnedData(response);
            }
            return null;
        }
        /// <summary>
        /// A reply may arrive in pieces, so reads go on until the header and the payload length it
        /// names are in, or the buffer is full. A connection closed before that throws.
        /// </summary>
        private static void ReadReply(NetworkStream stream, byte[] response)
        {
            int HeaderLen = Marshal.SizeOf(typeof(UpdatePacketHeader));
            int count = 0;
            // Until five bytes have arrived, the length is read from bytes that are still zero, so
            // the first condition keeps the loop going. Example: a reply stating 20 payload bytes
            // stops at 25 bytes, while one stating 2000 stops at the 1024-byte buffer limit.
            while (count < HeaderLen || count < Math.Min(response.Length, HeaderLen + BitConverter.ToUInt16(response, 1)))
            {
                int read = stream.Read(response, count, response.Length - count);
                if (read == 0)
                {
                    throw new IOException("The device closed the connection");
                }
                count += read;
            }
        }
        private byte[] ParseReturnedData(byte[] TCPData)
        {
            UpdatePacketHeader Header = new UpdatePacketHeader();
            object rHeader = Header;
            ByteArrayToStructure(TCPData, ref rHeader);
            Header = (UpdatePacketHeader)rHeader;
            UInt16 len = Header.ReportLength;
            int HeaderLen = Marshal.SizeOf(Header);
            // Copies only the bytes actually present after the header: a stated length of 2000 in
            // a 1024-byte buffer yields 1019, and a buffer shorter than the header yields none.
            int count = Math.Min(len, Math.Max(0, TCPData.Length - HeaderLen));
            byte[] Data = new byte[count];
            Array.Copy(TCPData, HeaderLen, Data, 0, count);
            return Data;
        }

        public static byte[] StructureToByteArray(object obj)
        {
            return StructureHelper.StructureToByteArray(obj);
        }

        public static void ByteArrayToStructure(byte[] bytearray, ref object obj)
        {
            StructureHelper.ByteArrayToStructure(bytearray, ref obj);
        }

        /// <summary>
        /// Sends the reconfigure command with an empty body and reads no reply.
        /// </summary>
        public void ReconfigFpga()
        {
            SendTCPPacket(NiosCommandCodes.PCK_ID_RECONFIGURE,null);
        }
        /// <summary>
        /// Sends the phase byte as the whole body without waiting, so StartUpdate moves on at once.
        /// </summary>
        internal void SetUpdateStatus(byte bUpdateStatus)
        {
            byte[] data=new byte[1];
            data[0] = bUpdateStatus;            
            SendTCPPacket(NiosCommandCodes.PCK_ID_UPDATE_STATUS,data);
        }
        /// <summary>
        /// The index byte is the whole body; no reply is read.
        /// </summary>
        internal void SelectEPCS(byte bIdx)
        {            
            byte[] data = new byte[1];
            data[0] = bIdx;            
            SendTCPPacket(NiosCommandCodes.PCK_ID_SELECT_FPGA_IDX, data);
        }
    }
}
