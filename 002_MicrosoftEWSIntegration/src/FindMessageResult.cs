using Microsoft.Exchange.WebServices.Data;
namespace MicrosoftEWSIntegration
{
    /// <summary>
    /// Contains a message and Id of the folder where it was found.
    /// </summary>
    public class FindMessageResult
    {
        public EmailMessage Message { get; set; }
        public FolderId FoundInFolder { get; set; }
        /// <summary>
        /// Sets both properties to null, so callers must handle a null Message and FoundInFolder
        /// after clearing.
        /// </summary>
        public void Clear()
        {
            Message = null;
            FoundInFolder = null;
        }
        /// <summary>
        /// Both arguments are stored as given, with no null check.
        /// </summary>
        public FindMessageResult(EmailMessage message, FolderId foundInFolder)
        {
            Message = message;
            FoundInFolder = foundInFolder;
        }
    }
}
