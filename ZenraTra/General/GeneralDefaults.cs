using System;

namespace ZenraTra.General
{
    /// <summary>
    /// Shared default values.
    /// </summary>
    public static class GeneralDefaults
    {
        /// <summary>
        /// The "no date" value returned by getters that have nothing to report.
        /// </summary>
        public static readonly DateTime DateVoid = DateTime.MinValue;
    }
}
