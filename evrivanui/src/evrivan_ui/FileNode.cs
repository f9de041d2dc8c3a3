/*
 * A serializable S3ItemNode labelled with a file name, whose icon index comes from FileIconCache
 * for that name.
 */
using System;
using System.Runtime.Serialization;

namespace evrivan_ui
{
    [Serializable()]
    public class FileNode : S3ItemNode
    {
        protected FileNode(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public FileNode(string fileName)
            : base(fileName)
        {
            // Using the same index for both states keeps the icon unchanged on selection.
            int imageIndex = FileIconCache.GetIconIndex(fileName);
            this.ImageIndex = imageIndex;
            this.SelectedImageIndex = imageIndex;
        }
    }
}
