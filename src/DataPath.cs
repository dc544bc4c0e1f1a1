/*
 * Holds the local source path and remote destination path of one upload, handed to the background
 * worker as its argument.
 */
namespace UploadApp
{
    internal sealed class DataPath
    {
        internal string SourcePath { get; set; }
        internal string DestinationPath { get; set; }
    }
}
