using System;
using System.Windows.Forms;

namespace aiehost
{
	static class Program
	{
		[STAThread]
		static void Main()
		{
			Application.Run(new aiehost());
		}

		// Gives back to the system what the managed heap no longer needs.
		public static void FreeMemory()
		{
			GC.Collect();
			GC.WaitForPendingFinalizers();
		}
	}
}
