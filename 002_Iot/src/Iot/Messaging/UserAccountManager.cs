using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Iot.Messaging
{
	/// <summary>
	/// Lets CertificateSelectorForm show another user's stores: signs in as that user through a
	/// Windows logon and impersonates them on the calling thread. Other platforms offer no such
	/// logon, and Impersonate fails there.
	/// </summary>
	internal class UserAccountManager
	{
		private IntPtr token = IntPtr.Zero;
		private WindowsImpersonationContext impersonation;

		[DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool LogonUser(string user, string domain, string password, int logonType, int logonProvider, out IntPtr token);

		[DllImport("kernel32.dll")]
		private static extern bool CloseHandle(IntPtr handle);

		/// <summary>Signs in as user ("DOMAIN\user" or "user") and impersonates them; throws on failure.</summary>
		public void Impersonate(string user, string password)
		{
			Revert();
			if (Environment.OSVersion.Platform != PlatformID.Win32NT)
				throw new AmqpException(290, "Changing the user needs a Windows logon, which this platform does not offer.");
			int slash = user.IndexOf('\\');
			if (!LogonUser(user.Substring(slash + 1), slash < 0 ? "." : user.Substring(0, slash), password, 2, 0, out token))
				throw new Win32Exception(Marshal.GetLastWin32Error());
			impersonation = WindowsIdentity.Impersonate(token);
		}

		/// <summary>Returns to the original user.</summary>
		public void Revert()
		{
			if (impersonation != null)
				impersonation.Undo();
			impersonation = null;
			if (token != IntPtr.Zero)
				CloseHandle(token);
			token = IntPtr.Zero;
		}
	}
}
