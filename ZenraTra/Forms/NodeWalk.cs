/*
 * Pairs a tree node with a visited flag; NodeStack holds one per level of its walk and sets
 * Visited once that node's children have been entered.
 */
using System.Windows.Forms;

namespace ZenraTra.Forms
{
    public class NodeWalk
    {
        public TreeNode tnd;
        public bool bVisited;

        public NodeWalk(TreeNode tnd)
        {
            this.tnd = tnd;
        }

        public TreeNode Node { get { return this.tnd; } }

        public bool Visited
        {
            get { return this.bVisited; }
            set { bVisited = value; }
        }

        public override string ToString()
        {
            return string.Format("{0} ({1})", tnd.ToString(), bVisited ? "Visited" : "Unvisited");
        }


    }
}
