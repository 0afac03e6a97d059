// Stand-in for Microsoft.Exchange.Data.Mime.MimeNode (Microsoft.Exchange.Data.Common.dll):
// a node of the MIME tree with its parent, children and siblings.
using System;
using System.Collections.Generic;

namespace Microsoft.Exchange.Data.Mime
{
    public abstract class MimeNode
    {
        internal MimeNode parent;
        internal readonly List<MimeNode> children = new List<MimeNode>();

        public MimeNode Parent
        {
            get { return parent; }
        }

        public bool HasChildren
        {
            get { return children.Count > 0; }
        }

        public MimeNode FirstChild
        {
            get { return children.Count > 0 ? children[0] : null; }
        }

        public MimeNode LastChild
        {
            get { return children.Count > 0 ? children[children.Count - 1] : null; }
        }

        public MimeNode NextSibling
        {
            get { return Sibling(1); }
        }

        public MimeNode PreviousSibling
        {
            get { return Sibling(-1); }
        }

        public virtual MimeNode AppendChild(MimeNode newChild)
        {
            if (newChild == null)
                throw new ArgumentNullException("newChild");
            if (newChild.parent != null)
                newChild.parent.RemoveChild(newChild);
            children.Add(newChild);
            newChild.parent = this;
            return newChild;
        }

        public MimeNode RemoveChild(MimeNode oldChild)
        {
            if (oldChild == null || oldChild.parent != this)
                throw new ArgumentException("The node is not a child of this node.", "oldChild");
            children.Remove(oldChild);
            oldChild.parent = null;
            return oldChild;
        }

        public void RemoveFromParent()
        {
            if (parent != null)
                parent.RemoveChild(this);
        }

        public abstract MimeNode Clone();

        private MimeNode Sibling(int step)
        {
            if (parent == null)
                return null;
            int i = parent.children.IndexOf(this) + step;
            return (i >= 0 && i < parent.children.Count) ? parent.children[i] : null;
        }
    }
}
