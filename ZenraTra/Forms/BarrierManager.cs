using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ZenraTra.General;

namespace ZenraTra.Forms
{
    /// <summary>
    /// A centralized controller of all enumerated barrier tables, thier guards or "rights of entry"
    /// areas in your code. Each guard creates a new Barrier Class object with a reference held for 
    /// Reseting all barriers through the one call to ResetBarriers(). The idea here is to centrally
    /// control access to resources across the code base of your application through use of Barrier.GuardList
    /// derived from this factory object.
    /// </summary>
    /// <example means="verify the correctness if this form">
    /// internal bool FormActivatable() 
    /// {
    ///     bool b = bars.Guard(EGuard.SelfEvent | EGuard.FormEvent | EGuard.Timer).Clear;
    ///     Trace(string.Format("Forms Activatable(): {0}",  b ? "yes!" : "NO"));
    ///     return b;
    /// }
    /// </example>
    /// <example means="open a barrier guard">
    /// Barrier bar = this.Get(EGuard.Timer);
    /// if (vTimerEnabled.Value != null && (bool)vTimerEnabled.Value && bar.Clear)
    /// {
    ///     using (var guard = bar.Guard()) TimerEvent(); 
    /// }
    /// </example>
    public class BarrierManager
    {
        /// <summary>
        /// Callers receive a Barrier, which may be a shared singleton rather than a new object, as
        /// with WaitCursor.
        /// </summary>
        public delegate Barrier BarrierFactory();

        /// <summary>
        /// Values are single bits so they can be OR-ed together. GuardList and Allowed test each
        /// bit separately.
        /// </summary>
        [Flags]
        public enum EGuard
        {
            None = 0x0000,
            WaitCursor = 1 << 0,
            SelfEvent = 1 << 1,
            FormEvent = 1 << 2,
            Timer = 1 << 3,
            Modals = 1 << 4,
            // hard coded user degines separate from our range to avoid clash between code bases
            UserDefined1 = 0x0020,
            FirstUserDefined = UserDefined1,
            UserDefined2 = 0x0040,
            UserDefined3 = 0x0080,
            UserDefined4 = 0x0100,
            UserDefined5 = 0x0200,
            UserDefined6 = 0x0400,
            LastUserDefined = UserDefined6,
        }

        protected class FactoryPair : Tuple<EGuard, BarrierFactory>
        {
            public FactoryPair(EGuard egd, BarrierFactory barf)
                : base(egd, barf) 
            { ; }
        }

        // set this statically in the class constructor - gee how strongly typed tuples are cumbersome in C#
        //  this dictionary holds our preferred factory methods for barrier creation
        //  only named barriers get preferred method creation, other barriers get
        //  a general purpose bare barrier created from Barrier constructor
        //  so only named factory methods need be written here
        protected static Dictionary<EGuard, BarrierFactory> Factories;

        /// <summary>
        /// Static non-member makes them all the same non-member BarrierFactory static construction
        /// </summary>
        protected static Barrier MakeNormalBarrier() { return new Barrier(); }
        protected static Barrier MakeWaitCursorBarrier() { return WaitCursorBarrier.Instance; }

        protected static IEnumerable<EGuard> ActiveGuardEnumerator(bool bUser = false)
        {
            // do not produce EGuard.None; produce user defined guards only when bUser is set
            foreach (EGuard egd in Enum.GetValues(typeof(EGuard)))
                if ((egd != EGuard.None) && (bUser || (egd < EGuard.UserDefined1 || egd > EGuard.LastUserDefined)))
                {
                    yield return egd;
                }
            yield break;
        }

        static BarrierManager()
        {
            // fill in the preferred dictionary of EGuard-to-BarrierFactory methods
            // these will be preferred by the for each enumerated below
            FactoryPair[] afPref = new FactoryPair[] {
                new FactoryPair(EGuard.WaitCursor, MakeWaitCursorBarrier),
            };
            // but this gets rid of the enigma with the inner loop to find this same list
            Dictionary<EGuard, BarrierFactory> dictPref = new Dictionary<EGuard, BarrierFactory>();
            // Add throws on a duplicate key, so each guard may appear only once in afPref.
            foreach (var fp in afPref) dictPref.Add(fp.Item1, fp.Item2);
            
            // enumerate all active barriers
            Factories = new Dictionary<EGuard, BarrierFactory>();
            // Because of the duplicate alias values, Enum.GetValues can return the same value
            // twice. Those are all user values, which this call excludes, so Add does not see
            // duplicates.
            foreach (var egd in ActiveGuardEnumerator())
            {
                // which active Enum has a preferred factory method?
                BarrierFactory bf = dictPref.ContainsKey(egd) ? dictPref[egd] : MakeNormalBarrier;
                Factories.Add(egd, bf);
            }
        }

        protected static Barrier MakeBarrier(BarrierManager.EGuard egd)
        {
            // Only non-user guards have factories. Passing a user-defined or combined value throws
            // KeyNotFoundException.
            return Factories[egd].Invoke();
        }

        // tie EGuard constants to actual Barrier object instances each
        //  with a unique barrier but with an enforced singular instance
        protected Dictionary<EGuard, Barrier> dictBarrier = new Dictionary<EGuard, Barrier>();

        /// <summary>
        /// Users of BarrierManager should be aware that the hard coded EGuard constants
        /// are mapped one-to-one to named Barrier holders neccessary to guard something in your 
        /// code from access or re-entrancy.
        /// </summary>
        public BarrierManager()
        {
            Initialize();
        }
        /// <summary>
        /// users wish to add some Barrier holders with thier own intent, usually specialized
        /// Keep in mind the purpose of this object is to check a series of barriers for release
        /// so users should recognize the predicates offerd by Barrier are for single barriers 
        /// while the BarrierManager has predicats about the whole set of Barrier holders. In
        /// fact, when we construct a user object with a list in the constructor we are DEFAULTING
        /// all barriers back in so the list may not be all inclusive in order to eliminate some barriers.
        /// </summary>
        /// <param name="epairs"></param>
        public BarrierManager(IEnumerable<EntryPair> epairs)
        {
            // Caller-supplied barriers go in first, so Initialize only fills in the missing
            // built-in guards. A duplicate key in epairs throws.
            foreach (var epair in epairs) dictBarrier.Add(epair.Item1, epair.Item2);
            Initialize();
        }
        protected void Initialize()
        {
            foreach (EGuard egd in ActiveGuardEnumerator())
            {
                if (!Barriers.ContainsKey(egd)) Barriers.Add(egd, MakeBarrier(egd));
            }
        }
        
        /// <summary>
        /// create a one for one mapping between barrier name and  holder
        /// </summary>
        public Dictionary<EGuard, Barrier> Barriers { get { return dictBarrier; } }
        /// <summary>
        /// reset the guards 
        /// </summary>
        /// <param name="egdAvoid">if you want to avoid resetting something omit it from here</param>
        public int ResetBarriers(EGuard egdAvoid = EGuard.None)
        {
            int count = 0;
            foreach (KeyValuePair<EGuard, Barrier> kvpair in Barriers)
            {
                // Skips any barrier whose bit is in egdAvoid. With None every barrier is reset,
                // and the returned count sums what each Reset reports.
                if ((egdAvoid & kvpair.Key) <= 0)
                    count += kvpair.Value.Reset();
            }
            return count;
        }
        /// <summary>
        /// match a given single barrier flag with its holder
        /// </summary>
        /// <param name="egd"></param>
        /// <returns></returns>
        public Barrier Get(EGuard egd)
        {
            // Only exact single keys match. A combined value returns null.
            if (!Barriers.ContainsKey(egd)) return null;
            return Barriers[egd];
        }
        /// <summary>
        /// list all Barrieres required for one guard
        /// </summary>
        /// <param name="egd">bit-OR or single barrier spec</param>
        /// <returns>list of barrier contained in bit-OR</returns>
        public List<Barrier> GuardList(EGuard egd)
        {
            EGuard egdall = EGuard.None;
            List<Barrier> lstBarriers = new List<Barrier>();
            foreach (KeyValuePair<EGuard, Barrier> kvpair in Barriers)
            {
                if ((kvpair.Key & egd) != 0)
                {
                    lstBarriers.Add(kvpair.Value);
                    egdall |= kvpair.Key;
                }
            }
            // Throws if any requested bit has no barrier. For example, asking for UserDefined1 on
            // a manager built without it.
            if (egdall != egd) throw new ApplicationException(
                   "BarrierManager: unknown barrier requested");
            return lstBarriers;
        }
        /// <summary>
        /// find a barrier set given the discrete selector
        /// </summary>
        /// <param name="egd"></param>
        /// <returns></returns>
        public BarrierGuardList GuardSet(EGuard egd)
        {
            return new BarrierGuardList(GuardList(egd));
        }
        /// <summary>
        /// reduce memory disposables with a direct BarrierGuard
        /// </summary>
        /// <param name="egd"></param>
        /// <returns></returns>
        public BarrierGuard Guard(EGuard egd)
        {
            if (!Barriers.ContainsKey(egd)) return null;
            return new BarrierGuard(Barriers[egd]);
        }
        /// <summary>
        /// allowing and forbiding opening one or more barrier guards.
        /// Note that allowance is recursively related to all other barriers,
        /// so we need two predicates, not just one with a boolean getter to tell
        /// us if "not"
        /// 
        /// These functions should be internal/interal except to work with WindowsForms
        /// we must make these public, sigh...
        /// </summary>
        /// <param name="egd">selective assessment of EGuard barrier names</param>
        /// <returns>true if allowed else false if forbidden</returns>
        public bool Allowed(EGuard egd)
        {
            // Includes user-defined guards, so any requested bit with no barrier makes the index
            // below throw KeyNotFoundException.
            foreach (EGuard egditer in ActiveGuardEnumerator(true))
            {
                if ((egd & egditer) != 0 && Barriers[egditer].Forbidden)
                    return false;
            }
            return true;
        }
        public bool Forbidden(EGuard egd)
        {
            return !Allowed(egd);
        }

        // allow users to create an entry pair for constructor
        public class EntryPair : Tuple<EGuard, Barrier>
        {
            public EntryPair(EGuard egd, Barrier bar) : base(egd, bar) { ; }
        }
    }
}
