using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace ZenraTra.Forms
{
    public class NodeStack : Stack<NodeWalk>
    {
        protected TreeNode tndStart = null;

        /// <summary>
        /// A null node throws ApplicationException.
        /// </summary>
        public NodeStack(TreeNode tnd)
        {
            if (tnd == null)
            {
                throw new ApplicationException("invalid tree node in NodeStack");
            }

            tndStart = tnd;
            Stack<TreeNode> stkPath = new Stack<TreeNode>();
            // Collects from the start node up to the root; popping them pushes the root first,
            // leaving the start node on top.
            for (TreeNode tn = tnd; tn != null; tn = tn.Parent)
            {
                stkPath.Push(tn);
            }
            while (stkPath.Count > 0)
            {
                Push(stkPath.Pop());
            }
        }

        protected void Push(TreeNode tnd)
        {
            Push(new NodeWalk(tnd));
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // ToArray lists the top first, so this shows the deepest four entries at most.
            NodeWalk [] nws = ToArray();
            for (int i = 0; i < nws.Length && i < 4; i++)
            {
                sb.Append(nws[i].ToString());
                sb.Append(';');
            }
            return sb.ToString();
        }

        /// <summary>
        /// This is registered to hand back the current checkstate
        /// of the tree node being used. You don't need some
        /// exotic compare function because the one we have
        /// is advance enough to hand back this ordinal.
        /// </summary>
        /// <param name="tnd"></param>
        /// <returns></returns>
        public virtual CheckState ExtractCheck(TreeNode tnd)
        {
            // Only Checked or Unchecked comes back, so Indeterminate never matches here; Next uses
            // it to mean any node.
            return tnd.Checked ? CheckState.Checked : CheckState.Unchecked;
        }

        /// <summary>
        /// Returns the first node in the tree we find that's
        /// of the given CheckState.
        /// </summary>
        /// <param name="ckst"></param>
        /// <param name="bForward"></param>
        /// <returns></returns>
        public TreeNode Next(CheckState ckst, bool bForward)
        {
            TreeNode tnd = null;
            while (tnd == null && Count > 0)
            {
                NodeWalk nw = Peek();
                CheckState ckstFound = ExtractCheck(nw.Node);
                // If it's not the root node..and..either we don't care about the checkstate
                // or it's the desired checkstate...we're winners!
                if (nw.Node != this.tndStart && (ckst == CheckState.Indeterminate || ckst == ckstFound))
                {
                    tnd = nw.Node;
                }
                TreeNode tndNew = null;
                // A match is stepped past before it is returned, so the next call goes on into its
                // children. The children are entered only once per entry.
                if (!nw.Visited)
                {
                    nw.Visited = true;
                    if (nw.Node.Nodes.Count > 0)
                    {
                        // The first child when going forward, the last child when going backward.
                        int iChild = bForward ? 0 : nw.Node.Nodes.Count - 1;
                        tndNew = nw.Node.Nodes[iChild];             // look below this branch
                    }
                }
                if (tndNew != null)
                {
                    Push(tndNew);
                }
                else
                {
                    // No kids -- look for a sibling in the desired direction...
                    TreeNode tndSibling = null;
                    // With no sibling, climb a level and try again; an empty stack ends the walk
                    // with null.
                    while (tndSibling == null)
                    {
                        tndSibling = bForward ? nw.Node.NextNode : nw.Node.PrevNode;
                        if (tndSibling == null)
                        {
                            // did we go up a level?
                            Pop();
                            if (Count == 0)
                            {
                                break;      // no more.. we're done...
                            }
                            nw = Peek();
                        }
                    }
                    if (tndSibling == null)
                    {
                        // nothing
                        break;
                    }
                    // replace with sibling....
                    Pop();
                    Push(tndSibling);
                }
            }
            return tnd;
        }

    }

}
