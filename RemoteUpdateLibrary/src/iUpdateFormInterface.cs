/*
 * Declares the settings an update form exposes: file name, mode, EPCS selection, magic word and
 * connection.
 */
namespace RemoteUpdateLibrary
{
    internal interface iUpdateFormInterface
    {
        string FileName { get; set; }
        bool Automatic { get; set; }
        byte SelectedEPCS { get; set; }
        bool UseMagicWord { get; set; }
        string Connection { get; set; }
    }
}
