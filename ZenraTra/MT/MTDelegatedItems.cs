using System;

namespace ZenraTra.MT
{
    /// <summary>
    /// Base of the work items handed to an MTWorker.
    /// </summary>
    public class MTDelegatedPendingItem
    {
    }

    /// <summary>
    /// Base of the results an MTWorker hands back.
    /// </summary>
    public class MTDelegatedDoneItem
    {
    }
}
