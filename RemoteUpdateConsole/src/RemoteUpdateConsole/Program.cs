/*
 * Parses the command line and, when a device address is present, runs one remote update. Normal
 * messages are always printed, and verbose ones only with the verbose switch.
 */
using System;
using CommandLine;
using CommandLine.Text;


namespace RemoteUpdateConsole
{
class Program
{
    /// <summary>
    /// Shared because ParseArguments fills it and the log handler later reads Verbose from it.
    /// </summary>
    static commandLineOptions options = new commandLineOptions();

    static void Main(string[] args)
    {
         if (CommandLine.Parser.Default.ParseArguments(args, options))
        {
            if (options.Deviceip != null)
            {
                RemoteUpdater updater = new RemoteUpdater();
                updater.OnUpdateText += new RemoteUpdater.UpdateText(updater_OnUpdateText);
                updater.StartUpdate(options.Deviceip);
            }
        }
    }

    static void updater_OnUpdateText(RemoteUpdater.logLevel level, string UpdateText)
    {
        if (level == RemoteUpdater.logLevel.normal || options.Verbose)
            Console.Write(UpdateText);
    }
}
}//namespace RemoteUpdateConsole
