/*
 * Collects device configurations in one list and exposes a static location for DeviceConfig.xml.
 */
using System.Collections.Generic;

namespace RemoteUpdateConsole
{
public class DeviceConfigFile
{
    public static string FileLocation
    {
        // Computed anew on every get.
        get { return FileNameHandling.FileNameConverter.ConvertFromRelativePathToAbsolute("DeviceConfig.xml"); }
    }

    public List<DeviceConfig> DevConfigs = new List<DeviceConfig>();
}
}//namespace RemoteUpdateConsole
