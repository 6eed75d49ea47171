// Stand-in for the owning application that starts aiehost.exe on Windows and commands it by
// WM_COPYDATA. It holds a real aiehost form in its own window, attaches itself as owner and
// parent, then hands each line of standard input (one iemessage in XML) to the form as
// WM_COPYDATA. What aiehost sends back comes out through the user32 stand-in.
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Solvelin.AIEBrowser;

namespace parent
{
	public static class Program
	{
		[STAThread]
		static void Main()
		{
			Form parent = new Form();
			parent.Text = "parent";
			aiehost.aiehost host = new aiehost.aiehost();
			host.TopLevel = false;
			host.Dock = DockStyle.Fill;
			parent.Controls.Add(host);
			host.Show();
			parent.Show();
			Send(host, new iemessage { Command = iemessage.Op.AttachOwner, IntParam = Process.GetCurrentProcess().Id }.ToXml());
			Send(host, new iemessage { Command = iemessage.Op.AttachParent, LongParam = parent.Handle.ToInt64(), IntParam = parent.BackColor.ToArgb() }.ToXml());
			Thread input = new Thread(delegate()
			{
				string line;
				while ((line = Console.ReadLine()) != null)
					parent.Invoke(new MethodInvoker(delegate() { Send(host, line); }));
				parent.Invoke(new MethodInvoker(parent.Close));
			});
			input.IsBackground = true;
			input.Start();
			Application.Run(parent);
		}

		// Delivers the text to the form's WndProc as WM_COPYDATA, as Windows would.
		public static void Send(Form host, string xml)
		{
			Win32.COPYDATASTRUCT cds = new Win32.COPYDATASTRUCT();
			cds.lpData = xml;
			IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf(cds));
			Marshal.StructureToPtr(cds, p, false);
			Message m = Message.Create(host.Handle, Win32.WM_COPYDATA, IntPtr.Zero, p);
			host.WindowTarget.OnMessage(ref m);
			Marshal.DestroyStructure(p, typeof(Win32.COPYDATASTRUCT));
			Marshal.FreeHGlobal(p);
		}
	}
}
