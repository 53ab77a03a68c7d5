/*
 * Pairs one device's numeric ID with a list of file names.
 */
using System;
using System.Collections.Generic;

namespace RemoteUpdateConsole
{
public class DeviceConfig
{
    public UInt32 nDevID;
    public List<string> FileNames = new List<string>();
}
}//namespace RemoteUpdateConsole
