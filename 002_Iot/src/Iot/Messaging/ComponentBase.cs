using System;

namespace Iot.Messaging
{
	/// <summary>
	/// What the connection classes and TableWriter share: the charset of event arguments, the
	/// sync object, the recorded handler error and the Config entry point.
	/// </summary>
	internal class ComponentBase : TimeoutSettings
	{
		internal static readonly byte[] EmptyBytes = new byte[0];

		private string charset = "UTF-8";
		private object syncObject;
		private Exception error;

		/// <summary>
		/// Licensing is never disabled: the components always run their licence checks.
		/// </summary>
		public static bool IsLicensingDisabled()
		{
			return false;
		}

		public string GetCharset()
		{
			return charset;
		}

		public void SetCharset(string value)
		{
			charset = value;
		}

		public object GetSyncObject()
		{
			return syncObject;
		}

		public void SetSyncObject(object value)
		{
			syncObject = value;
		}

		/// <summary>
		/// Records an error raised by an event handler so that the waiting action can report it.
		/// </summary>
		public virtual void SetError(Exception ex)
		{
			error = ex;
		}

		internal Exception TakeError()
		{
			Exception ex = error;
			error = null;
			return ex;
		}

		/// <summary>
		/// Sets ("name=value") or reads ("name") configuration settings, several separated by
		/// semicolons, in turn; returns the last one's result.
		/// </summary>
		public string Config(string configurationString)
		{
			if (configurationString == null)
				configurationString = "";
			string result = "";
			foreach (string setting in configurationString.Split(';'))
				result = HandleConfigSetting(new FrameReader(setting));
			return result;
		}

		/// <summary>
		/// Handles one setting; overrides answer their own names and hand the rest to the base.
		/// </summary>
		protected internal virtual string HandleConfigSetting(FrameReader setting)
		{
			throw new AmqpException(201, "Unknown configuration setting.");
		}
	}
}
