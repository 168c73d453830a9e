using JComm.Setup.Shared;

namespace Update.Models
{
    /// <summary>
    /// application list
    /// </summary>
    public class HybridApplication
    {
        /// <summary>
        /// gets or sets the application code
        /// </summary>
        public string AppCode { get; set; }


        /// <summary>
        /// gets or sets the application name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// gets or sets a value indicating whether this instance is init.
        /// </summary>
        public bool IsInit { get; set; }
    }
}
