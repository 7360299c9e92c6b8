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

        public static UpdateBarrier GetBarrier(TreeView t)
        {
            UpdateBarrier v = new UpdateBarrier();
            // The delegates are bound to this control's BeginUpdate and EndUpdate, so the barrier
            // holds a reference to the control.
            v.dbu = t.BeginUpdate;
            v.deu = t.EndUpdate;
            return v;
        }

        public static UpdateBarrier GetBarrier(ListView t)
        {
            UpdateBarrier v = new UpdateBarrier();
            v.dbu = t.BeginUpdate;
            v.deu = t.EndUpdate;
            return v;
        }

        public static UpdateBarrier GetBarrier(ComboBox t)
        {
            UpdateBarrier v = new UpdateBarrier();
            v.dbu = t.BeginUpdate;
            v.deu = t.EndUpdate;
            return v;
        }

        public static UpdateBarrier GetBarrier(ListBox t)
        {
            UpdateBarrier v = new UpdateBarrier();
            v.dbu = t.BeginUpdate;
            v.deu = t.EndUpdate;
            return v;
        }

    }

}
