using System;
using System.Threading;

using Mimera.GatewayCore.Api.Queue;

namespace Mimera.GatewayCore.PDC.Queue
{
    /// <summary>
    /// Queue monitor class is used to track the queue's warning and error thresholds.
    /// </summary>
	public class Monitor : IMonitor
    {
		/// <summary>
		/// Guid
		/// </summary>
		public string GUID { get; internal set; }

        /// <summary>
        /// Warning threshold level.
        /// </summary>
        public int WarningLevel { get; internal set; }

        /// <summary>
        /// Has warning threshold been breached?
        /// </summary>
        public bool WarningRaised { get; internal set; }

        /// <summary>
        /// Error threshold level.
        /// </summary>
		public int ErrorLevel { get; internal set; }

        /// <summary>
        /// Has error threshold been breached?
        /// </summary>
        public bool ErrorRaised { get; internal set; }

        /// <summary>
        /// When to time out fatal error occurrence? 0 - to disable.
        /// </summary>
		public int FatalErrorTimeout { get; internal set; }

        /// <summary>
        /// Gets the instance associated with the queue.
        /// </summary>
	    public ISupplier Supplier { get; internal set; }
	}
}
