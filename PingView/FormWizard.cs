namespace PingView
{
    /// <summary>
    /// The collection wizard: the discovery dialog building a new collection from the hosts
    /// found, so adding to the current collection is not offered.
    /// </summary>
    public class FormWizard : FormDiscover
    {
        public FormWizard() : base(false)
        {
        }
    }
}
