using System;
using System.Collections.Generic;
using System.Linq;


namespace PVHTTPProxyLib
{
    //Usage: to allow getting at all branches within a flattenable 
    public interface Flattenable<T>
    {
        List<T> GetChildren { get; }
    }



    // This is not quite optimized, but it works well enough.
    // A stack holds the current position and parent while walking the hierarchy,
    //  instead of recursing through nested enumerators; children are returned
    //  before their parent.
    public class FlatEnumerator<T> where T : Flattenable<T>
    {
        protected class elemidx
        {
            public T tParent = default(T);
            public int idxChild; 
            public elemidx(T t) { tParent = t; idxChild = 0; }
        }

        protected List<T> lstStart;
        public FlatEnumerator(List<T> lst) { lstStart = lst; }

        public IEnumerable<T> EnumerateTargets()
        {
            Stack<elemidx> stk = new Stack<elemidx>();
            // Roots are pushed in list order, so the last root is walked first. Roots come out in
            // reverse order, while children come out in forward order.
            foreach (T t in lstStart) { stk.Push(new elemidx(t)); }

            while (stk.Count > 0)
            {
                elemidx elmCur = stk.Peek();
                // A child is treated as having no children both when GetChildren is null and when
                // it is empty.
                if (elmCur.tParent.GetChildren != null && elmCur.idxChild < elmCur.tParent.GetChildren.Count)
                {
                    // Incrementing before the push lets the parent resume at its next child once
                    // this child is popped.
                    stk.Push(new elemidx(elmCur.tParent.GetChildren[elmCur.idxChild++]));
                    continue;
                }

                // This is reached only after every child has been emitted, so each element follows
                // all of its descendants.
                yield return elmCur.tParent;
                stk.Pop();
            }

            yield break;
        }
    }
}
