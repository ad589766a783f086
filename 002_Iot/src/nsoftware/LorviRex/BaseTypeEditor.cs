using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace nsoftware.LorviRex {
	/// <summary>
	/// Base of the About editors: shows the component's About text in a dialog and leaves the value
	/// unchanged.
	/// </summary>
	[System.Runtime.InteropServices.ComVisible(false)]
	public class BaseTypeEditor : UITypeEditor {
		public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context) {
			return UITypeEditorEditStyle.Modal;
		}

		/// <summary>
		/// Shows value (the About text) for the component being edited, or for the product code
		/// (Mqtt 10, Amqp 20, Stomp 30, Amqpclassic 40) when the designer gives no instance.
		/// </summary>
		protected object EditProductValue(int productCode, ITypeDescriptorContext context, IServiceProvider provider, object value) {
			object instance = context == null ? null : context.Instance;
			string caption = "About " + (instance is Component ? instance.GetType().Name : "product " + productCode);
			string text = value == null ? "" : value.ToString();
			IWindowsFormsEditorService service = provider == null ? null : (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));
			if (service == null) {
				MessageBox.Show(text, caption);
				return value;
			}
			using (Form form = new Form()) {
				Label label = new Label();
				label.Text = text;
				label.AutoSize = true;
				label.Location = new System.Drawing.Point(12, 12);
				Button ok = new Button();
				ok.Text = "OK";
				ok.DialogResult = DialogResult.OK;
				ok.Location = new System.Drawing.Point(12, 44);
				form.Text = caption;
				form.FormBorderStyle = FormBorderStyle.FixedDialog;
				form.MinimizeBox = form.MaximizeBox = form.ShowInTaskbar = false;
				form.StartPosition = FormStartPosition.CenterParent;
				form.AutoSize = true;
				form.AutoSizeMode = AutoSizeMode.GrowAndShrink;
				form.MinimumSize = new System.Drawing.Size(260, 0);
				form.Padding = new Padding(0, 0, 12, 12);
				form.Controls.Add(label);
				form.Controls.Add(ok);
				form.AcceptButton = form.CancelButton = ok;
				service.ShowDialog(form);
			}
			return value;
		}
	}
}
