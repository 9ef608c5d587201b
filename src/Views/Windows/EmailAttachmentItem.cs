/*
 * Holds an attachment's display file name together with its full path.
 */
using PraxismanagerV2.Helpers;

namespace PraxismanagerV2.Views.Windows
{
    public class EmailAttachmentItem
    {
        public string FileName { get; set; } = "";
        public string FullPath { get; set; } = "";
    }
}
