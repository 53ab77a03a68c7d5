/*
 * Runs end-to-end update tests against the shared device stub on loopback: the console program,
 * started from a temp folder with a generated DeviceConfig.xml, and NiosFwUpdate on TCP 9450
 * directly. A scripted board on a free port checks the handling of a split reply and of a dropped
 * connection. The update dialog runs on its own STA thread. The stub's in-memory images last for
 * the whole class, so one test's flash contents stay in place for the next.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using RemoteUpdateLibrary;
using Xunit;

namespace RemoteUpdateTests
{
    public class UpdateTests : IClassFixture<DeviceStub>
    {
        /// <summary>
        /// xUnit shares one fixture across all tests in this class.
        /// </summary>
        readonly DeviceStub device;

        public UpdateTests(DeviceStub device)
        {
            this.device = device;
        }

        /// <summary>
        /// A folder holding the console program, as its build leaves it, without DeviceConfig.xml.
        /// </summary>
        static string ConsoleFolder()
        {
            string folder = DeviceStub.NewFolder();
            // Only these four files are copied, so the folder has no DeviceConfig.xml until
            // WriteConfig runs.
            foreach (string file in new[] { "RemoteUpdateConsole.exe", "RemoteUpdateConsole.exe.config", "CommandLine.dll", "RemoteUpdateLibrary.dll" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(folder, file));
            return folder;
        }

        static void WriteConfig(string folder, UInt32 deviceID, params string[] fileNames)
        {
            // Writes a single DeviceConfig entry; the first test expects the file order to pick
            // the flash index, first file to flash 0 and second to flash 1.
            File.WriteAllText(Path.Combine(folder, "DeviceConfig.xml"),
                "<DeviceConfigFile><DevConfigs><DeviceConfig><nDevID>" + deviceID + "</nDevID><FileNames>" +
                string.Concat(fileNames.Select(name => "<string>" + name + "</string>")) +
                "</FileNames></DeviceConfig></DevConfigs></DeviceConfigFile>");
        }

        [Fact]
        public void ConsoleProgramsEachFileIntoItsFlash()
        {
            string folder = ConsoleFolder();
            // 640 bytes each: more than the two pages one write takes, so blocks merge and flush.
            byte[] first = DeviceStub.Bytes(640, 1);
            byte[] second = DeviceStub.Bytes(640, 2);
            File.WriteAllText(Path.Combine(folder, "first.srec"), DeviceStub.SRecords(0x1000, first));
            // With the stub's 0x10000 blocks, 0x23000 lies in block 2, away from the first image's
            // block 0.
            File.WriteAllText(Path.Combine(folder, "second.srec"), DeviceStub.SRecords(0x23000, second));
            WriteConfig(folder, DeviceStub.DeviceID, "first.srec", "second.srec");
            // Another program holds every receive port the finder picks from.
            UdpClient[] taken = new UdpClient[30];
            for (int i = 0; i < taken.Length; i++)
            {
                taken[i] = new UdpClient(AddressFamily.InterNetwork) { ExclusiveAddressUse = true };
                // Exclusive binding on ports 9351 to 9380 means the finder cannot share any of
                // them, yet both images must still be programmed.
                taken[i].Client.Bind(new IPEndPoint(IPAddress.Any, 9351 + i));
            }

            // The printed output is ignored; success is judged only by the saved images.
            ConsoleTests.RunConsole(folder, "--device 127.0.0.1");
            foreach (UdpClient other in taken)
                other.Close();

            // The stub writes image files only on reconfigure, so these reads also show that the
            // console reconfigured after programming.
            Assert.Equal(first, device.Image(0, 0x1000, 640));
            Assert.Equal(second, device.Image(1, 0x23000, 640));
        }

        [Fact]
        public void ConsoleConfigErrors()
        {
            string folder = ConsoleFolder();
            // The folder holds no config file yet.
            Assert.Contains("Device config file not found. Exiting", ConsoleTests.RunConsole(folder, "--device 127.0.0.1"));

            // Truncated XML has to be reported as an error.
            File.WriteAllText(Path.Combine(folder, "DeviceConfig.xml"), "<DeviceConfigFile><DevConfigs>");
            Assert.Contains("Error in device config file. Exiting", ConsoleTests.RunConsole(folder, "--device 127.0.0.1"));

            // ID 8 is missing from the config while the stub answers as ID 7.
            WriteConfig(folder, DeviceStub.DeviceID + 1, "firmware.srec");
            Assert.Contains("Device not found in device config file. Exiting", ConsoleTests.RunConsole(folder, "--device 127.0.0.1"));
        }

        [Fact]
        public void UpdateWritesGoodRecordsAndSkipsBadOnes()
        {
            byte[] s1 = DeviceStub.Bytes(16, 3), s2 = DeviceStub.Bytes(16, 4), s3 = DeviceStub.Bytes(16, 5);
            string badChecksum = DeviceStub.SRecord(1, 0x0110, DeviceStub.Bytes(16, 6));
            // Replaces the last checksum hex digit, the character before the newline, with '1' if
            // it was '0' and with '0' otherwise, so the checksum always becomes wrong.
            badChecksum = badChecksum.Substring(0, badChecksum.Length - 2) + (badChecksum[badChecksum.Length - 2] == '0' ? "1" : "0") + "\n";
            string file = Path.Combine(DeviceStub.NewFolder(), "mixed.srec");
            File.WriteAllText(file, DeviceStub.SRecord(0, 0, new byte[] { 0x48, 0x44, 0x52 }) + DeviceStub.SRecord(1, 0x0100, s1) + badChecksum +
                                    DeviceStub.SRecord(2, 0x010200, s2) + DeviceStub.SRecord(3, 0x020300, s3));

            NiosFwUpdate update = new NiosFwUpdate(file, "127.0.0.1", 9450);
            bool finished = false;
            update.OnProcessFinished += text => finished = true;
            // finished is checked right after the call, so OnProcessFinished has to be raised
            // before StartUpdate returns.
            Assert.True(update.StartUpdate());
            Assert.True(finished);
            // 0x0110 to 0x011F held the bad record, which was skipped, so those 16 bytes read back
            // as erased 0xFF right after s1.
            Assert.Equal(s1.Concat(Enumerable.Repeat((byte)0xFF, 16)), update.ReadFlash(0x0100, 32));
            // The S2 and S3 records, with 3- and 4-byte addresses, must land at exactly those
            // addresses.
            Assert.Equal(s2, update.ReadFlash(0x010200, 16));
            Assert.Equal(s3, update.ReadFlash(0x020300, 16));

            // An image that ends on a sector boundary leaves the next sector as it was.
            byte[] next = DeviceStub.Bytes(16, 9);
            // 0x40000 is the start of block 4 when blocks are 0x10000 long.
            File.WriteAllText(file, DeviceStub.SRecord(3, 0x40000, next));
            Assert.True(update.StartUpdate());
            // 0x3FFF0 to 0x3FFFF ends exactly at the 0x40000 boundary, so only block 3 may be
            // erased and the earlier bytes at 0x40000 must survive.
            File.WriteAllText(file, DeviceStub.SRecord(3, 0x3FFF0, DeviceStub.Bytes(16, 10)));
            Assert.True(update.StartUpdate());
            Assert.Equal(next, update.ReadFlash(0x40000, 16));
            update.Close();
        }

        [Fact]
        public void UpdateErrors()
        {
            string file = Path.Combine(DeviceStub.NewFolder(), "beyond.srec");
            // 0x200000 lies beyond the stub's 16 × 0x10000 = 0x100000 region, so the stub answers
            // that write with status 1 and the update stops before the record at 0.
            File.WriteAllText(file, DeviceStub.SRecord(3, 0x200000, DeviceStub.Bytes(16, 7)) + DeviceStub.SRecord(3, 0, DeviceStub.Bytes(16, 8)));

            NiosFwUpdate update = new NiosFwUpdate(file, "127.0.0.1", 9450);
            string error = null;
            update.OnProcessError += text => error = text;
            Assert.False(update.StartUpdate());
            Assert.StartsWith("FAILED to programming block at adres : 0x200000 ", error);

            // The last block fails.
            File.WriteAllText(file, DeviceStub.SRecord(3, 0x200000, DeviceStub.Bytes(16, 7)));
            error = null;
            Assert.False(update.StartUpdate());
            Assert.StartsWith("FAILED to programming block at adres : 0x200000 ", error);
            update.Close();

            // The flash info arrives in two pieces, and the connection drops at the first write.
            update = new NiosFwUpdate(file, "127.0.0.1", DroppingBoard());
            error = null;
            update.OnProcessError += text => error = text;
            Assert.False(update.StartUpdate());
            Assert.StartsWith("FAILED to programming block at adres : 0x200000 ", error);
            update.Close();

            // The missing file has to surface as FileNotFoundException, whether construction or
            // StartUpdate throws it.
            Assert.Throws<FileNotFoundException>(() => new NiosFwUpdate(file + ".missing", "127.0.0.1", 9450).StartUpdate());
        }

        /// <summary>
        /// A board on a free local port that sends its flash info reply in two pieces, answers
        /// erases, and drops the connection at the first write.
        /// </summary>
        static int DroppingBoard()
        {
            // Port 0 lets the system choose a free port, which is read from LocalEndpoint once
            // Start has run.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task.Run(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    // Requests arrive as 5-byte headers, with the command in byte 0 and the
                    // payload length in byte 1, followed by at most 256 payload bytes.
                    byte[] request = new byte[5 + 256];
                    // The loop ends on the first write request or on a short read; leaving the
                    // using block then closes the connection.
                    while (stream.Read(request, 0, 5) == 5 && request[0] != NiosFwUpdate.NiosCommandCodes.PCK_ID_WRITE_FLASH)
                    {
                        if (request[1] > 0)
                            stream.Read(request, 5, request[1]);
                        if (request[0] == NiosFwUpdate.NiosCommandCodes.PCK_ID_GET_FLASH_INFO)
                        {
                            // 64 × 0x10000 = 0x400000, so 0x200000 falls inside this region and
                            // the failure can only come from the dropped connection.
                            byte[] info = StructureHelper.StructureToByteArray(new NiosFwUpdate.NiosFlashInfo { region_size = 0x400000, number_of_blocks = 64, block_size = 0x10000, page_size = 256 });
                            stream.Write(new byte[] { request[0], (byte)info.Length, 0, 0, 0 }, 0, 5);
                            Thread.Sleep(200);
                            // The header goes out, then a 200 ms pause, then the body, so the
                            // updater has to keep reading until the whole reply has arrived.
                            stream.Write(info, 0, info.Length);
                        }
                        else if (request[0] == NiosFwUpdate.NiosCommandCodes.PCK_ID_ERASE_FLASH_SECTOR)
                            stream.Write(new byte[] { request[0], 0, 0, 0, 0 }, 0, 5);
                    }
                }
                // Only one connection is ever accepted before the listener stops.
                listener.Stop();
            });
            // The listener is already started, so a connect made before the task accepts is
            // queued.
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        [Fact]
        public void DialogCanBeClosedAfterAFailedUpdate()
        {
            // ShowDialog blocks, so the form gets its own thread, which SetApartmentState below
            // makes STA as Windows Forms requires.
            Thread ui = new Thread(() =>
            {
                // The file sits in a fresh empty folder and never exists, so the update fails.
                BasicUpdateForm form = new BasicUpdateForm { FileName = Path.Combine(DeviceStub.NewFolder(), "missing.srec"), Connection = "127.0.0.1", Automatic = true };
                // Single throws unless the form holds exactly one Button.
                Button close = form.Controls.OfType<Button>().Single();
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100, Enabled = true };
                // Every 100 ms the timer checks Close and clicks it once it is enabled, which has
                // to end ShowDialog and so the thread.
                timer.Tick += (sender, e) => { if (close.Enabled) close.PerformClick(); };
                form.ShowDialog();
            }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // A Join that times out after 30 seconds means the dialog never closed.
            Assert.True(ui.Join(30000), "Close was never enabled");
        }
    }
}
