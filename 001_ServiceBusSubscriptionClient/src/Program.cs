using System;
using System.Windows.Forms;

namespace ServiceBusSubscriptionClient
{
	static class Program
	{
		[STAThread]
		static void Main()
		{
			Application.Run(new SubscriptionClient());
		}
	}
}
