/*
 * Builds a fixed-size modal prompt with a masked text box and OK and Cancel buttons. GetPassword
 * returns what was typed once the dialog has closed.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Iot.Messaging
{
	/// <summary>
	/// Asks for the password of a PFX file that did not open with the one given.
	/// </summary>
	internal class PasswordPromptDialog : Form
	{
		private TextBox passwordTextBox = new TextBox();

		public PasswordPromptDialog()
		{
			Label label = new Label();
			Button okButton = new Button();
			Button cancelButton = new Button();
			label.Text = "The file did not open. Enter its password:";
			label.AutoSize = true;
			label.Location = new Point(12, 12);
			passwordTextBox.UseSystemPasswordChar = true;
			passwordTextBox.SetBounds(12, 32, 336, 20);
			okButton.Text = "OK";
			okButton.DialogResult = DialogResult.OK;
			okButton.SetBounds(192, 64, 75, 23);
			cancelButton.Text = "Cancel";
			cancelButton.DialogResult = DialogResult.Cancel;
			cancelButton.SetBounds(273, 64, 75, 23);
			Controls.AddRange(new Control[] { label, passwordTextBox, okButton, cancelButton });
			// Each button carries a DialogResult and closes a modal showing with that result.
			// AcceptButton and CancelButton bind Enter and Escape to them.
			AcceptButton = okButton;
			CancelButton = cancelButton;
			ClientSize = new Size(360, 99);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MinimizeBox = MaximizeBox = ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			Text = "PFX Password";
		}

		/// <summary>The password entered.</summary>
		public string GetPassword()
		{
			// Returns the text even after Cancel, so the dialog result decides whether to use it.
			return passwordTextBox.Text;
		}
	}
}
