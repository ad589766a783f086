using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using Iot.Messaging;

namespace nsoftware.LorviRex {
	/// <summary>
	/// The property grid's editor of the SSLCert and SSLAcceptServerCert properties: picks a
	/// certificate in CertificateSelectorForm (for SSLCert, one with a private key).
	/// </summary>
	public class CertificateUITypeEditor : UITypeEditor {
		public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context) {
			return UITypeEditorEditStyle.Modal;
		}

		/// <summary>
		/// Shows the form with value preselected; returns the chosen certificate, null after Clear,
		/// or value unchanged on Cancel.
		/// </summary>
		public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value) {
			IWindowsFormsEditorService service = provider == null ? null : (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));
			if (service == null)
				return value;
			bool privateKey = context != null && context.PropertyDescriptor != null && context.PropertyDescriptor.Name == "SSLCert";
			using (CertificateSelectorForm form = new CertificateSelectorForm(privateKey)) {
				Certificate current = value as Certificate;
				if (current != null && current.Unwrap() != null)
					form.SetSelectedEntry(current.Unwrap());
				if (service.ShowDialog(form) != DialogResult.OK)
					return value;
				CertificateHandle entry = form.GetSelectedEntry();
				return entry == null ? null : new Certificate(entry);
			}
		}
	}
}
