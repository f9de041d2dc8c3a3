/*
 * A serializable S3ItemNode labelled with text from LocalizedText; the protected constructor
 * rebuilds it during deserialization.
 */
using System;
using System.Runtime.Serialization;

namespace evrivan_ui
{
    [Serializable()]
    public class AccountTreeNode : S3ItemNode
    {
        protected AccountTreeNode(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public AccountTreeNode()
            : base(LocalizedText.bh(25329))
        {
            this.ImageIndex = 5;
            // Copying ImageIndex keeps image 5 shown when the node is selected.
            this.SelectedImageIndex = this.ImageIndex;
        }
    }
}
