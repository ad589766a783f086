/*
 * Builds a fixed-size modal form with a user name box, a masked password box and OK and Cancel
 * buttons, and returns both entries as typed. Every control gets a Name so that ApplyResources can
 * replace its default text with one from a resource set.
 */
using System.Drawing;
using System.Resources;
using System.Windows.Forms;

namespace Iot.Messaging
{
	/// <summary>
	/// Asks CertificateSelectorForm's user for the user name and password of the account whose
	/// stores to show.
	/// </summary>
	internal class UserChangeDialog : Form
	{
		private TextBox userTextBox = new TextBox();
		private TextBox passwordTextBox = new TextBox();

		public UserChangeDialog()
		{
			Label userLabel = new Label();
			Label passwordLabel = new Label();
			Button okButton = new Button();
			Button cancelButton = new Button();
			userLabel.Name = "userLabel";
			userLabel.Text = "User name (DOMAIN\\user):";
			userLabel.AutoSize = true;
			userLabel.Location = new Point(12, 15);
			userTextBox.Name = "userTextBox";
			// Both boxes start at x 168 and the buttons end at 348, which leaves a 12-pixel right
			// margin in the 360-wide client area.
			userTextBox.SetBounds(168, 12, 180, 20);
			passwordLabel.Name = "passwordLabel";
			passwordLabel.Text = "Password:";
			passwordLabel.AutoSize = true;
			passwordLabel.Location = new Point(12, 41);
			passwordTextBox.Name = "passwordTextBox";
			passwordTextBox.UseSystemPasswordChar = true;
			passwordTextBox.SetBounds(168, 38, 180, 20);
			okButton.Name = "okButton";
			okButton.Text = "OK";
			okButton.DialogResult = DialogResult.OK;
			okButton.SetBounds(192, 70, 75, 23);
			cancelButton.Name = "cancelButton";
			cancelButton.Text = "Cancel";
			cancelButton.DialogResult = DialogResult.Cancel;
			cancelButton.SetBounds(273, 70, 75, 23);
			Controls.AddRange(new Control[] { userLabel, userTextBox, passwordLabel, passwordTextBox, okButton, cancelButton });
			// Enter triggers OK and Escape triggers Cancel. Both buttons carry a DialogResult,
			// which closes a modal showing.
			AcceptButton = okButton;
			CancelButton = cancelButton;
			ClientSize = new Size(360, 105);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MinimizeBox = MaximizeBox = ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			Text = "Change User";
		}

		/// <summary>Takes the texts ("$this.Text", "NAME.Text") from resources when there are any.</summary>
		public void ApplyResources(ResourceManager resources)
		{
			if (resources == null)
				return;
			// A missing key gives null and the current text stays. The text boxes are looked up
			// too, so a userTextBox.Text entry would prefill that box.
			Text = resources.GetString("$this.Text") ?? Text;
			foreach (Control control in Controls)
				control.Text = resources.GetString(control.Name + ".Text") ?? control.Text;
		}

		/// <summary>The user name.</summary>
		public string GetUser()
		{
			return userTextBox.Text;
		}

		/// <summary>The password.</summary>
		public string GetPassword()
		{
			return passwordTextBox.Text;
		}
	}
}
