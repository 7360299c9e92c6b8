using System.Collections;
using System.Xml.Serialization;

namespace PingView
{
    /// <summary>
    /// Holds a collection of target's branches for use by serializer
    /// </summary>
    public abstract class PingTargetHolder
    {
        /// <summary>
        /// get/set targets
        /// </summary>
        [XmlElement(typeof(PingTarget))]
        public ArrayList Branches { get { return alBranches; } set { alBranches = value; SetDirty(); } }     // must not be readonly
        /// <summary>
        /// The list is created at construction, so Branches is never null unless a caller assigns
        /// null.
        /// </summary>
        private ArrayList alBranches = new ArrayList();
        /// <summary>
        /// Method to force save of serializable data the next time the opportunity arises
        /// </summary>
        public abstract void SetDirty();
    }
}
