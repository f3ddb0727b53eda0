/*
 * Pairs a Graph message with a mail folder in one mutable holder.
 */
using Microsoft.Graph;

namespace MicrosoftGraphIntegration
{
    public sealed class MessageFolderModel
    {
        public Message Message { get; set; }
        public MailFolder Folder { get; set; }
    }
}
