/*
 * Declares the options the command-line parser fills from arguments, including a verbose switch
 * and a required device address. GetUsage builds the help text shown for help requests or parse
 * errors.
 */
using CommandLine;
using CommandLine.Text;

namespace RemoteUpdateConsole
{
class commandLineOptions
{
    [Option("my-option",  DefaultValue = 10, HelpText = "This is an option!")]
    public int MyOption { get; set; }

    [Option('v', "verbose", HelpText = "Prints all messages to standard output.")]
    public bool Verbose { get; set; }

    [Option("device", DefaultValue = "",Required=true, HelpText="The device ip address to update")]
    public string Deviceip { get; set; }

    [HelpOption]
    public string GetUsage()
    {
        return HelpText.AutoBuild(this, (HelpText current) => HelpText.DefaultParsingErrorsHandler(this, current), false);

    }
}
}//namespace RemoteUpdateConsole
