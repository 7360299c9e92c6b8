/*
 * Keeps one shared barrier that shows the wait cursor while its count is above zero, storing the
 * cursor in place when the count first rises and bringing it back when it falls.
 */
using System;
using System.Linq;
using System.Windows.Forms;

using ZenraTra.General;

namespace ZenraTra.Forms
{
    public class WaitCursorBarrier : Barrier
    {
        private static WaitCursorBarrier _instance;

        static WaitCursorBarrier()
        {
            _instance = new WaitCursorBarrier();
        }

        public static WaitCursorBarrier Instance
        {
            get { return _instance; }
        }

        private Cursor cursLast = Cursors.Default;
        protected WaitCursorBarrier() : base() { }

        public override void Allow(bool b)
        {
            int iPre = this.Count();
            base.Allow(b);
            int iPost = this.Count();

            // Only the 0 to 1 and 1 to 0 steps touch the cursor, so nested calls, e.g. counts 1 to
            // 2 to 1, keep the wait cursor showing.
            if (iPre == 0 && iPost == 1)
            {
                cursLast = Cursor.Current;
                Cursor.Current = Cursors.WaitCursor;
            }
            else if (iPre == 1 && iPost == 0)
            {
                Cursor.Current = cursLast;
            }
        }

        public override int Reset()
        {
            int iRet = base.Reset();
            if (iRet > 0)        // were we at 1?
            {
                Cursor.Current = cursLast;
            }
            return iRet;
        }

    }

}
