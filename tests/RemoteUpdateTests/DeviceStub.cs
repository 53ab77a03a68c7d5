/*
 * Serves as an xUnit class fixture that starts the device stub process on loopback, waits for its
 * ready line, and kills it on Dispose. Tests read flash images back through Image, which only
 * finds files after the stub has handled a reconfigure request. The static helpers build S-record
 * text and seeded test data for the files the tests program.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace RemoteUpdateTests
{
    /// <summary>
    /// Runs the board's stand-in (stubs/NiosDeviceStub) on 127.0.0.1 for the tests that need a
    /// device, and makes the S-record files they program.
    /// </summary>
    public class DeviceStub : IDisposable
    {
        public const UInt32 DeviceID = 7;
        /// <summary>
        /// Each fixture gets its own fresh temp folder, so image files from an earlier run are not
        /// read back.
        /// </summary>
        public readonly string ImageFolder = NewFolder();
        readonly Process process;

        public DeviceStub()
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NiosDeviceStub.exe") + "\" 127.0.0.1 " + DeviceID + " \"" + ImageFolder + "\"");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            ManualResetEvent ready = new ManualResetEvent(false);
            process = Process.Start(info);
            // The handler is attached before BeginOutputReadLine, which is where asynchronous
            // reading starts, so the ready line cannot be missed; the stub prints it only after
            // its TCP listener has started.
            process.OutputDataReceived += (sender, e) => { if (e.Data != null && e.Data.EndsWith("ready")) ready.Set(); };
            process.BeginOutputReadLine();
            // After 30 seconds without the ready line, the constructor throws and the class's
            // tests fail.
            if (!ready.WaitOne(30000))
                throw new TimeoutException("NiosDeviceStub did not start");
        }

        public void Dispose()
        {
            // Kill is needed because the stub's accept loop never ends by itself.
            process.Kill();
            process.WaitForExit();
        }

        public byte[] Image(int index, int address, int length)
        {
            // A file that does not exist throws; a range past the end of the file returns fewer
            // bytes than asked.
            return File.ReadAllBytes(Path.Combine(ImageFolder, "epcs" + index + ".bin")).Skip(address).Take(length).ToArray();
        }

        public static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "RemoteUpdateTests", Guid.NewGuid().ToString())).FullName;
        }

        /// <summary>
        /// One S-record line; type 1, 2 or 3 gives a 2, 3 or 4 byte address (type 0 takes 2).
        /// </summary>
        public static string SRecord(int type, uint address, byte[] data)
        {
            // For example, type 3 gives 4 address bytes and type 0 gives 2.
            int addressLength = type == 0 ? 2 : type + 1;
            // The count byte covers the address, the data and the checksum byte; an S3 record with
            // 32 data bytes gives 4+32+1 = 37.
            byte[] record = new byte[] { (byte)(addressLength + data.Length + 1) }
                .Concat(BitConverter.GetBytes(address).Take(addressLength).Reverse())
                .Concat(data).ToArray();
            // Sums all bytes as an int and keeps the ones' complement of the low byte.
            byte checksum = (byte)~record.Sum(b => b);
            return "S" + type + BitConverter.ToString(record.Concat(new[] { checksum }).ToArray()).Replace("-", "") + "\n";
        }

        /// <summary>
        /// Data as contiguous S3 records of 32 bytes.
        /// </summary>
        public static string SRecords(uint address, byte[] data)
        {
            string lines = "";
            // The last record is shorter when the length is not a multiple of 32; 640 bytes gives
            // 20 full records.
            for (int i = 0; i < data.Length; i += 32)
                lines += SRecord(3, address + (uint)i, data.Skip(i).Take(32).ToArray());
            return lines;
        }

        public static byte[] Bytes(int length, int seed)
        {
            byte[] data = new byte[length];
            // The same seed gives the same bytes, so expected data can be compared with what is
            // read back.
            new Random(seed).NextBytes(data);
            return data;
        }
    }
}
