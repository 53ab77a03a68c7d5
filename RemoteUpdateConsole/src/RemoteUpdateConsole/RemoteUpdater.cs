/*
 * Runs one remote update. It picks a local IPv4 address in the device's subnet and broadcasts a
 * discovery request from it, then waits while replies fill FoundDevices. It then loads the device
 * config file, finds the entry for the discovered device ID, and opens an automatic update form
 * for each listed file. Progress and errors go to OnUpdateText subscribers, tagged normal or
 * verbose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Serialization;
using RemoteUpdateLibrary;
using System.Net;
using System.Net.NetworkInformation;

namespace RemoteUpdateConsole
{
public class RemoteUpdater
{
    public delegate void UpdateText(logLevel level,  string UpdateText);
    public enum logLevel
    {
        normal,
        verbose
    }

    public event UpdateText OnUpdateText;

    /// <summary>
    /// With no subscriber the message is simply dropped.
    /// </summary>
    private void SendUpdateText(logLevel level, string UpdateText)
    {
        if (OnUpdateText != null)
            OnUpdateText(level, UpdateText);
    }

    UdpDeviceFind UdpdevFind = new UdpDeviceFind();
    /// <summary>
    /// Keyed by the IP text each reply reports; a repeated reply replaces the earlier packet.
    /// </summary>
    public Dictionary<string, DiscoverPacket> FoundDevices = new Dictionary<string, DiscoverPacket>();
    
    public RemoteUpdater()
    {
        UdpdevFind.OnIPReceived += new UdpDeviceFind.DataEventHandler(UdpdevFind_OnIPReceived);
    }

    /// <summary>
    /// The struct is boxed into obj so the helper can fill it by reference, then unboxed back.
    /// </summary>
    private void UdpdevFind_OnIPReceived(byte[] data)
    {
        DiscoverPacket found = new DiscoverPacket();
        object obj = found;
        StructureHelper.ByteArrayToStructure(data, ref obj);
        found = (DiscoverPacket)obj;
        string Ip = found.GetIpAddresText();
        if (!FoundDevices.ContainsKey(Ip))
            FoundDevices.Add(Ip, found);
        else
            FoundDevices[Ip] = found;
    }

    public string GetNetworkUpdateAddress(string DevIpAddress)
    {
        IPAddress DevIp = IPAddress.Parse(DevIpAddress);

        foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
            foreach (UnicastIPAddressInformation uniAddress in adapter.GetIPProperties().UnicastAddresses)
            {
                // Checking the family first keeps the address and the IPv4 mask the same length
                // for the subnet test.
                if ((uniAddress.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) && (DevIp.IsInSameSubnet(uniAddress.Address, uniAddress.IPv4Mask)))
                    return uniAddress.Address.ToString();
            }        
        }
        return "";
    }

    public bool StartUpdate(string DevIpAddress)
    {
        SendUpdateText(logLevel.verbose, "Starting Update\n");
        IPAddress DevIp = IPAddress.Parse(DevIpAddress);
        
        var host = System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName());

        string UpdateIp = GetNetworkUpdateAddress(DevIpAddress);
        if (UpdateIp.Length == 0) {
            SendUpdateText(logLevel.normal, "device IP not in local network \n");
            return false;
        }

        // Replies arrive through UdpdevFind_OnIPReceived; the one-second sleep is all the time
        // given before FoundDevices is checked.
        UdpdevFind.SendRespondBroadcast(UpdateIp);
        System.Threading.Thread.Sleep(1000);

        // The argument text must match the reply's IP text exactly for the lookup to succeed.
        if (!FoundDevices.ContainsKey(DevIpAddress))
        {
            SendUpdateText(logLevel.normal,"Device not found. Exiting\n");
            return false;
        }

        DiscoverPacket CurDevice = FoundDevices[DevIpAddress];

        DeviceConfigFile DevConfigFile = null;

        TextReader reader = null;
        XmlSerializer xs;

        try
        {
            // XmlSerializer reports malformed XML as InvalidOperationException, which the second
            // catch handles.
            reader = new StreamReader(DeviceConfigFile.FileLocation);
            xs = new XmlSerializer(typeof(DeviceConfigFile));
            DevConfigFile = (DeviceConfigFile)xs.Deserialize(reader);
        }
        catch (FileNotFoundException)
        {
            SendUpdateText(logLevel.normal, "Device config file not found. Exiting\n");
            return false;
        }
        catch (InvalidOperationException)
        {
            SendUpdateText(logLevel.normal, "Error in device config file. Exiting\n\n");
            return false;
        }
        finally
        {
            // Runs on every path, including the early returns from the catch blocks.
            if (reader != null)
                reader.Close();
        }

        // Devices are matched by the nDevID from the discovery reply, not by IP; if several
        // entries match, the first is used.
        if (DevConfigFile.DevConfigs.Count(x => x.nDevID == CurDevice.nDevID) == 0)
        {
            SendUpdateText(logLevel.normal,"Device not found in device config file. Exiting\n\n");
            return false;
        }

        DeviceConfig CurDevConfig = DevConfigFile.DevConfigs.First(x => x.nDevID == CurDevice.nDevID);

        byte FlashCounter = 0;

       
        foreach (string Filename in CurDevConfig.FileNames)
        {
            BasicUpdateForm f = new BasicUpdateForm();
            f.Connection = DevIpAddress;
            f.FileName = FileNameHandling.FileNameConverter.ConvertFromRelativePathToAbsolute(Filename);
            f.Automatic = true;
            f.UseMagicWord = true;
            // Each file gets the next flash index in FileNames order: first file 0, second 1, and
            // so on.
            f.SelectedEPCS = FlashCounter++;
            // ShowDialog blocks until the form closes, so files are sent one after another.
            f.ShowDialog();
            f.Dispose();
        }

        System.Threading.Thread.Sleep(1000);

        return true;
    }
}
}//namespace RemoteUpdateConsole
