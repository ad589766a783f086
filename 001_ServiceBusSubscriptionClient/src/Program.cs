using System;
using System.Windows.Forms;

namespace ServiceBusSubscriptionClient
{
	static class Program
	{
		[STAThread]
		static void Main()
		{
			// A failed Connect shows its error and leaves the form open, so the fields can be corrected.
			Application.ThreadException += (sender, e) => MessageBox.Show(e.Exception.Message, "Error");
			Application.Run(new SubscriptionClient());
		}
	}
}
