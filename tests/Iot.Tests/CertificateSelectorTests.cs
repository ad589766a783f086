/*
 * Drives the certificate editor's dialog as a property grid would, through a host that shows the
 * form and runs a test's steps once the form is on screen. The tests also check how the
 * certificate provider lists the contents of a store. Test certificates are made on demand with
 * openssl. One test feeds key text to the dialog one character at a time, through the text box's
 * own message handling.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using Iot.Messaging;
using nsoftware.LorviRex;
using Xunit;

namespace Iot.Tests
{
	/// <summary>
	/// The SSLCert editor and the certificate dialog's store listing (the form needs a display: run
	/// under xvfb-run; the PFX files are made with openssl).
	/// </summary>
	public class CertificateSelectorTests
	{
		// A PFX file with a new self-signed certificate, in the legacy encryption that Mono reads.
		static string MakePfx(string name, string password)
		{
			// Each call gets its own temporary folder, so the fixed file names key.pem, cert.pem
			// and cert.pfx never clash.
			string dir = Path.Combine(Path.GetTempPath(), "certform-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			Run(dir, "req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 30 -subj /CN=" + name);
			Run(dir, "pkcs12 -export -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -in cert.pem -inkey key.pem -out cert.pfx -passout pass:" + password);
			return Path.Combine(dir, "cert.pfx");
		}

		static void Run(string dir, string arguments)
		{
			ProcessStartInfo info = new ProcessStartInfo("openssl", arguments) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true };
			using (Process process = Process.Start(info))
			{
				// Standard error is drained before waiting so that a full pipe cannot stall
				// openssl; a non-zero exit code fails the test.
				process.StandardError.ReadToEnd();
				process.WaitForExit();
				Assert.Equal(0, process.ExitCode);
			}
		}

		// The property grid's side of the editor: shows the form and lets the test act in it.
		class EditorHost : IServiceProvider, IWindowsFormsEditorService
		{
			public Action<CertificateSelectorForm> InDialog;
			/// <summary>
			/// The editor asks this provider for the dialog service, and every other service type
			/// gets null.
			/// </summary>
			public object GetService(Type type) { return type == typeof(IWindowsFormsEditorService) ? this : null; }
			public DialogResult ShowDialog(Form form)
			{
				Exception failure = null;
				form.Shown += (s, e) =>
				{
					// An exception thrown in the Shown handler would not reach the test, so it is
					// kept, the form is closed to end ShowDialog, and the exception is rethrown
					// once ShowDialog returns.
					try { InDialog((CertificateSelectorForm)form); }
					catch (Exception ex) { failure = ex; form.Close(); }
				};
				DialogResult result = form.ShowDialog();
				if (failure != null) throw failure;
				return result;
			}
			public void CloseDropDown() { }
			public void DropDownControl(Control control) { }
		}

		// Key presses as the box gets them: one WM_CHAR each, through its own WndProc.
		static void Type(TextBox box, string text)
		{
			// WndProc is protected, so reflection reaches it; each character then goes through the
			// same handling as a real key press, including any parse after each change.
			MethodInfo wndProc = typeof(TextBoxBase).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance);
			foreach (char c in text)
				wndProc.Invoke(box, new object[] { Message.Create(box.Handle, 0x0102, (IntPtr)c, IntPtr.Zero) });
		}

		class Sink : IKeyImportSink
		{
			public List<string> Subjects = new List<string>();
			/// <summary>
			/// Only certificate subjects are recorded; every other callback is ignored.
			/// </summary>
			void IKeyImportSink.OnCertificate(byte[] encoded, string subject, string issuer, string serial, bool hasPrivateKey) { Subjects.Add(subject); }
			void IKeyImportSink.l(byte[] data, string value, string issuer, string subject, int code, int flags) { }
			void IKeyImportSink.l(string text, int code, string detail, int status) { }
			void IKeyImportSink.l(int index, string data) { }
			void IKeyImportSink.OnStore(string storeName) { }
		}

		[Fact]
		public void EditorReturnsTheCertificateChosenFromAPfxFile()
		{
			string pfx = MakePfx("certform-editor", "secret");
			EditorHost host = new EditorHost();
			host.InDialog = form =>
			{
				// The entry points at the PFX file and its password as if picked in the dialog,
				// and clicking the accept button closes the dialog with that choice.
				form.SetSelectedEntry(new CertificateHandle(2, pfx, "secret", "CN=certform-editor"));
				((Button)form.AcceptButton).PerformClick();
			};

			Certificate chosen = (Certificate)new CertificateUITypeEditor().EditValue(null, host, null);

			// The subject and the private key both come from the PFX, which shows that the
			// password opened it.
			X509Certificate2 certificate = chosen.Unwrap().GetCertificate();
			Assert.Equal("CN=certform-editor", certificate.Subject);
			Assert.True(certificate.HasPrivateKey);
		}

		[Fact]
		public void SshKeyTypedAfterAPartialLineIsSelected()
		{
			const string key = "ssh-ed25519 AAAAC3NzaC1lZDI1NTE5AAAAIJSpx+zs5zSy/AuiSd7n/RBqqHftv4pb5k0lzao8ibmH";
			int errors = 0;
			EditorHost host = new EditorHost();
			host.InDialog = form =>
			{
				// Each partial line fails to parse and shows a message box; the user closes it and types on.
				EventHandler closeMessageBox = (s, e) =>
				{
					// Any open form other than the dialog is taken as the error message box, which
					// is closed and counted.
					foreach (Form open in Application.OpenForms)
						if (open != form) { errors++; open.Close(); break; }
				};
				Application.Idle += closeMessageBox;
				// The box is a private field, so reflection reads it, and its tab page is made
				// current before typing.
				TextBox box = (TextBox)typeof(CertificateSelectorForm).GetField("SshKeyTextBox", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
				((TabControl)box.Parent.Parent.Parent).SelectedTab = (TabPage)box.Parent.Parent;
				Type(box, key);
				Application.Idle -= closeMessageBox;
				Assert.NotNull(form.GetSelectedEntry());
				((Button)form.AcceptButton).PerformClick();
			};

			Certificate chosen = (Certificate)new CertificateUITypeEditor().EditValue(null, host, null);

			// A positive count shows that the partial lines were rejected, and the final data is
			// the whole key as Latin-1 text.
			Assert.True(errors > 0);
			Assert.Equal(key, EncodingHelper.Latin1BytesToString(chosen.Unwrap().GetData()));
		}

		[Fact]
		public void ProviderListsTheCertificatesOfAStore()
		{
			X509Certificate2 certificate = new X509Certificate2(MakePfx("certform-store", "pw"), "pw");
			// The certificate goes into a user store made for this test and is removed in finally
			// even if the listing fails.
			X509Store store = new X509Store("IotTestsCertform", StoreLocation.CurrentUser);
			store.Open(OpenFlags.ReadWrite);
			store.Add(certificate);
			try
			{
				Sink sink = new Sink();
				CertificateProvider provider = new CertificateProvider(sink, null);
				provider.SetStoreType(0);
				provider.SetPassword("");
				// The provider takes the store name as Latin-1 bytes.
				provider.OpenStore(EncodingHelper.StringToLatin1Bytes("IotTestsCertform"));
				provider.ListCertificates();
				Assert.Equal(new[] { "CN=certform-store" }, sink.Subjects);
			}
			finally
			{
				store.Remove(certificate);
				store.Close();
			}
		}
	}
}
