/*
 * Each fact builds an aiehost form and commands it with parent.Program.Send, which passes the
 * WM_COPYDATA message to the form's WndProc. Page and key events are raised on the form's
 * WebBrowser through its protected handlers, found by reflection. Each fact then parses the log
 * file line by line as iemessage XML. Facts that expect output call Attach before anything else.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Solvelin.AIEBrowser;
using Xunit;

namespace tests
{
	// A real aiehost form, commanded by WM_COPYDATA through its WndProc; what it sends its parent
	// is read back from the user32 stand-in's AIEHOST_PARENT_LOG file.
	public class HostTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance for each fact, so each fact gets its own temp file and its
		/// own form.
		/// </summary>
		private string m_Log = Path.GetTempFileName();
		private aiehost.aiehost m_Host = new aiehost.aiehost();
		private Form m_Parent = null;

		public HostTests()
		{
			// The variable is set in the constructor, before any Send a fact makes.
			Environment.SetEnvironmentVariable("AIEHOST_PARENT_LOG", m_Log);
		}

		// A zero parent handle stops the form's watchdog from ending the test run for want of keep-alives.
		public void Dispose()
		{
			// Only facts that called Attach need to detach. NothingReachesParentBeforeAttach never
			// attaches.
			if (m_Parent != null)
				Send(new iemessage { Command = iemessage.Op.AttachParent });
		}

		private void Send(iemessage msg)
		{
			parent.Program.Send(m_Host, msg.ToXml());
		}

		/// <summary>
		/// The owner is attached with this process's id, and the parent with the handle of a real
		/// window.
		/// </summary>
		private void Attach()
		{
			m_Parent = new Form();
			Send(new iemessage { Command = iemessage.Op.AttachOwner, IntParam = Process.GetCurrentProcess().Id });
			Send(new iemessage { Command = iemessage.Op.AttachParent, LongParam = m_Parent.Handle.ToInt64() });
		}

		// Raises a page or key event on the WebBrowser, in the renderer's place.
		private T Raise<T>(string method, T e)
		{
			// This takes the WebBrowser to be the form's first control; the menu fact reads
			// Controls[0].ContextMenuStrip on the same basis.
			Control browser = m_Host.Controls[0];
			// The handlers are protected, so NonPublic is needed. The same e is returned so
			// callers can read Cancel afterwards.
			browser.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(browser, new object[] { e });
			return e;
		}

		private iemessage[] Sent()
		{
			// An empty log gives an empty array.
			return Array.ConvertAll(File.ReadAllLines(m_Log), iemessage.FromXml);
		}

		[Fact]
		public void MenuItemClickReachesParent()
		{
			Attach();
			Send(new iemessage { Command = iemessage.Op.SetMenu, StrParam = "<menu><item name=\"copy\" text=\"Copy\"/></menu>" });
			ContextMenuStrip menu = m_Host.Controls[0].ContextMenuStrip;
			// Text that isn't XML makes DeserializeMenuStrip return null; the next line checks
			// that the earlier menu stays in place.
			Send(new iemessage { Command = iemessage.Op.SetMenu, StrParam = "not xml" });
			Assert.Same(menu, m_Host.Controls[0].ContextMenuStrip);
			menu.Items[0].PerformClick();
			// Single also checks that neither SetMenu added a line of its own.
			iemessage sent = Assert.Single(Sent());
			Assert.Equal(iemessage.Op.MenuItemClicked, sent.Command);
			Assert.Equal("copy", sent.StrParam);
		}

		[Fact]
		public void FunctionKeyReachesParentOnce()
		{
			Attach();
			Raise("OnPreviewKeyDown", new PreviewKeyDownEventArgs(Keys.F5 | Keys.Shift));
			// The repeated press and the A key must add nothing. A is outside F1 to F24, and
			// Single fails on a duplicate.
			Raise("OnPreviewKeyDown", new PreviewKeyDownEventArgs(Keys.F5 | Keys.Shift));
			Raise("OnPreviewKeyDown", new PreviewKeyDownEventArgs(Keys.A));
			iemessage sent = Assert.Single(Sent());
			Assert.Equal(iemessage.Op.KeyDown, sent.Command);
			// Keys.F5 | Keys.Shift is split: F5 goes to IntParam and the Shift modifier bit goes
			// to LongParam.
			Assert.Equal((int)Keys.F5, sent.IntParam);
			Assert.Equal((long)Keys.Shift, sent.LongParam);
		}

		[Fact]
		public void PageEventsReachParent()
		{
			Attach();
			Raise("OnDocumentCompleted", new WebBrowserDocumentCompletedEventArgs(new Uri("http://localhost/done")));
			// An ace: URL is cancelled and reported as SpecialAce. An http URL goes ahead with no
			// message, and a new window is cancelled without one, so exactly two lines are
			// expected.
			Assert.True(Raise("OnNavigating", new WebBrowserNavigatingEventArgs(new Uri("ace:open?id=1"), "")).Cancel);
			Assert.False(Raise("OnNavigating", new WebBrowserNavigatingEventArgs(new Uri("http://localhost/next"), "")).Cancel);
			Assert.True(Raise("OnNewWindow", new CancelEventArgs()).Cancel);
			iemessage[] sent = Sent();
			Assert.Equal(2, sent.Length);
			Assert.Equal(iemessage.Op.AddressChanged, sent[0].Command);
			Assert.Equal("http://localhost/done", sent[0].StrParam);
			Assert.Equal(iemessage.Op.SpecialAce, sent[1].Command);
			Assert.Equal("ace:open?id=1", sent[1].StrParam);
		}

		[Fact]
		public void NothingReachesParentBeforeAttach()
		{
			Raise("OnPreviewKeyDown", new PreviewKeyDownEventArgs(Keys.F5));
			Raise("OnDocumentCompleted", new WebBrowserDocumentCompletedEventArgs(new Uri("http://localhost/done")));
			Raise("OnNavigating", new WebBrowserNavigatingEventArgs(new Uri("ace:open?id=1"), ""));
			Assert.Empty(Sent());
		}

		[Fact]
		public void NavigateWhileBusyIsRetriedAfterWaitingScript()
		{
			Attach();
			// The Tag of the private m_NavTimer shows what is waiting to be retried.
			Timer retry = (Timer)typeof(aiehost.aiehost).GetField("m_NavTimer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(m_Host);
			Send(new iemessage { Command = iemessage.Op.EvalScript, StrParam = "refresh(1)" });
			// Coming after that script, this Navigate is expected to be put on the timer, marked
			// "URL", instead of running at once.
			Send(new iemessage { Command = iemessage.Op.Navigate, StrParam = "http://localhost/next" });
			Assert.Equal("URL", retry.Tag.ToString());
			// A script without that call must leave the pending retry alone.
			Send(new iemessage { Command = iemessage.Op.EvalScript, StrParam = "no call" });
			Assert.Equal("URL", retry.Tag.ToString());
			// The watchdog's AocJSNotifications poll runs on this thread while it pumps messages.
			for (int i = 0; i < 20; i++)
			{
				// Twenty rounds of 50 ms pump messages for about one second before the last check.
				Application.DoEvents();
				System.Threading.Thread.Sleep(50);
			}
			Assert.Equal("URL", retry.Tag.ToString());
		}
	}
}
