using System;
using System.Drawing;
using System.Windows.Forms;
using nsoftware.LorviRex;

namespace CertificateEditorExample
{
	/// <summary>
	/// An Amqp component in a property grid, as a forms designer shows it: the "..." buttons of
	/// SSLCert and SSLAcceptServerCert open the certificate dialog, the one of About the about box.
	/// </summary>
	static class Program
	{
		[STAThread]
		static void Main()
		{
			Application.EnableVisualStyles();
			Form form = new Form();
			form.Text = "Amqp properties";
			form.ClientSize = new Size(480, 640);
			PropertyGrid grid = new PropertyGrid();
			grid.Dock = DockStyle.Fill;
			grid.SelectedObject = new Amqp();
			form.Controls.Add(grid);
			Application.Run(form);
		}
	}
}
