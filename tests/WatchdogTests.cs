/*
 * Starts parent.exe under mono with redirected standard input and writes one iemessage XML per
 * line. The facts check that the process ends after its owner process exits, or after keep-alive
 * notifications stop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Solvelin.AIEBrowser;
using Xunit;

namespace tests
{
	// The owning application's stand-in (stubs/parent) as a child process, commanded on its standard input.
	public class WatchdogTests
	{
		private static Process StartParent()
		{
			ProcessStartInfo psi = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "parent.exe"));
			psi.UseShellExecute = false;
			psi.RedirectStandardInput = true;
			return Process.Start(psi);
		}

		[Fact]
		public void EndsSoonAfterOwnerEnds()
		{
			// sleep 3 gives an owner that lives about three seconds. The parent must still be
			// running at 2 s, then end within 5 s of the owner's exit.
			Process owner = Process.Start("sleep", "3");
			Process p = StartParent();
			p.StandardInput.WriteLine(new iemessage { Command = iemessage.Op.AttachOwner, IntParam = owner.Id }.ToXml());
			Thread.Sleep(2000);
			Assert.False(p.HasExited);
			owner.WaitForExit();
			Assert.True(p.WaitForExit(5000));
		}

		[Fact]
		public void EndsWhenKeepAlivesStop()
		{
			Process p = StartParent();
			// Four keep-alives 10 s apart must keep the process alive for about 40 s. After the
			// last one it must exit within 30 s.
			for (int i = 0; i < 4; i++)
			{
				p.StandardInput.WriteLine(new iemessage { Command = iemessage.Op.Notification, NotifyCode = iemessage.Notification.KeepAlive }.ToXml());
				Thread.Sleep(10000);
			}
			Assert.False(p.HasExited);
			Assert.True(p.WaitForExit(30000));
		}
	}
}
