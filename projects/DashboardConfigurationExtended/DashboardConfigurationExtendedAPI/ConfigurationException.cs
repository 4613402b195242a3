using System;

namespace DashboardConfigurationExtendedAPI
{
	/// <summary>
	/// The dashboard configuration could not be read or stored; the message is for the user.
	/// </summary>
	public class ConfigurationException : Exception
	{
		public ConfigurationException(string message)
			: base(message)
		{
		}

		/// <summary>
		/// Keeps the underlying failure as InnerException, while the message itself stays for the
		/// user.
		/// </summary>
		public ConfigurationException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}
}
