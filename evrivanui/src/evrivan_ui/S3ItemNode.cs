using System;
using System.Runtime.Serialization;
using System.Windows.Forms;

namespace evrivan_ui
{
    /// <summary>
    /// Base of the nodes of the bucket tree; it only forwards to TreeNode.
    /// </summary>
    [Serializable()]
    public class S3ItemNode : TreeNode
    {
        protected S3ItemNode(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public S3ItemNode(string text)
            : base(text)
        {
        }
    }
}
