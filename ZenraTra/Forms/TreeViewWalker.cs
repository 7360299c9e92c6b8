using System.Windows.Forms;

namespace ZenraTra.Forms
{
    /// <summary>
    /// Holds no state. Both directions start at tndStart, never return it, and can run past its
    /// subtree to the end of the tree.
    /// </summary>
    public class TreeViewWalker
    {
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
            return tnd.Checked ? CheckState.Checked : CheckState.Unchecked;
        }

        /// <summary>
        /// This set of traversal routines find the first node in
        /// a list of TreeNodes <b>that match the given criteria.</b> Note that
        /// this is a fairly long and intricately-linked process.
        /// Here's a refactoring of the
        /// get-next node logic, you'll see in a moment it's dead easy...
        /// </summary>
        /// <param name="tndStart">The current node in the selection.</param>
        /// <param name="ckst">The plan node's Check State (see ExtractCheck()).</param>
        /// <param name="bForward">Use TRUE to go forward, otherwise to go backwards.</param>
        /// <returns></returns>
        public TreeNode Next(TreeNode tndStart, CheckState ckst, bool bForward)
        {
            if (!bForward)
            {
                return prev(tndStart, ckst);
            }
            // Indeterminate matches any node, because ExtractCheck returns only Checked or
            // Unchecked.
            return next(tndStart, ckst);
        }

        private TreeNode next(TreeNode tndStart, CheckState ckst)
        {
            TreeNode tndRet = null;
            TreeNode tnd = tndStart;
            // True after climbing to a parent whose children are done, so that parent is neither
            // tested again nor entered again.
            bool bLastPopped = false;
            while (tndRet == null && tnd != null)
            {
                if (tnd != tndStart && !bLastPopped)
                {
                    if (ckst == CheckState.Indeterminate || ckst == ExtractCheck(tnd))
                    {
                        tndRet = tnd;
                        continue;
                    }
                }
                if (tnd.Nodes.Count > 0 && !bLastPopped)
                {
                    tnd = tnd.Nodes[0];
                }
                else
                {
                    bLastPopped = false;
                    if (tnd.NextNode == null)
                    {
                        bLastPopped = true;
                        // Climbing past a root node makes tnd null, which ends the walk with null.
                        tnd = tnd.Parent;
                    }
                    else
                    {
                        tnd = tnd.NextNode;
                    }
                }
            }
            return tndRet;
        }

        private TreeNode prev(TreeNode tndStart, CheckState ckst)
        {
            TreeNode tndRet = null;
            TreeNode tnd = tndStart;
            while (tndRet == null && tnd != null)
            {
                if (tnd != tndStart)
                {
                    if (ckst == CheckState.Indeterminate || ckst == ExtractCheck(tnd))
                    {
                        tndRet = tnd;
                        continue;
                    }
                }
                // Reverse preorder: a previous sibling's deepest last descendant comes before the
                // sibling, and a parent is tested after all of its children.
                if (tnd.PrevNode == null)
                {
                    tnd = tnd.Parent;
                }
                else
                {
                    tnd = tnd.PrevNode;
                    while (tnd.Nodes.Count > 0)
                    {
                        tnd = tnd.Nodes[tnd.Nodes.Count - 1];
                    }
                }
            }
            return tndRet;
        }
    }
}
