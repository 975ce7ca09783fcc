using System.Collections.Generic;

namespace MelveVo.Plugin.Misc.MailChimp.Domain
{
    /// <summary>
    /// Represents a synchronization result
    /// </summary>
    public class SynchronizationResult
    {
        #region Static methods

        /// <summary>
        /// Creates a new instance of the <see cref="SynchronizationResult"/> class for failed synchronization
        /// </summary>
        /// <param name="error">Error message</param>
        public static SynchronizationResult Failed(string error)
        {
            return new SynchronizationResult{ Success = false, Error = error };
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets a value indicating whether synchronization was successful
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Gets or sets a number of operations in the synchronization request
        /// </summary>
        public int OperationCount { get; set; }

        /// <summary>
        /// Gets or sets an array of batch identifiers
        /// </summary>
        public IList<string> BatchIds { get; set; } = new List<string>();

        /// <summary>
        /// Gets or sets an error message if the synchronization failed
        /// </summary>
        public string Error { get; set; }

        #endregion
    }
}
