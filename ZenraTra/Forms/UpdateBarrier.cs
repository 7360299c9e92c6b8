using System.Linq;
using System.Windows.Forms;
using ZenraTra.General;

namespace ZenraTra.Forms
{
    /// <summary>
    /// Here's a case of something that needs C# .NET v.4.0 target Framework
    /// to be idealized. I'm sure in v.2.0 we can do it with many more casts...
    /// While you're here, you ought to read the BracketBarrier class first. This is derived
    /// from it.
    /// </summary>
    public class UpdateBarrier : BracketBarrier
    {
        /// <summary>
        /// Protected, so instances come only from the GetBarrier factories.
        /// </summary>
        protected UpdateBarrier() : base() { }

        public static UpdateBarrier GetBarrier(TreeView tv)
        {
            UpdateBarrier ubar = new UpdateBarrier();
            // The delegates are bound to this control's BeginUpdate and EndUpdate, so the barrier
            // holds a reference to the control.
            ubar.dbu = tv.BeginUpdate;
            ubar.deu = tv.EndUpdate;
            return ubar;
        }

        public static UpdateBarrier GetBarrier(ListView lv)
        {
            UpdateBarrier ubar = new UpdateBarrier();
            ubar.dbu = lv.BeginUpdate;
            ubar.deu = lv.EndUpdate;
            return ubar;
        }

        public static UpdateBarrier GetBarrier(ComboBox cbo)
        {
            UpdateBarrier ubar = new UpdateBarrier();
            ubar.dbu = cbo.BeginUpdate;
            ubar.deu = cbo.EndUpdate;
            return ubar;
        }

        public static UpdateBarrier GetBarrier(ListBox lbx)
        {
            UpdateBarrier ubar = new UpdateBarrier();
            ubar.dbu = lbx.BeginUpdate;
            ubar.deu = lbx.EndUpdate;
            return ubar;
        }

    }

}
