/*
 * Hosts a WebBrowser in a borderless form placed at (-10000, -10000) and drives it with XML
 * messages that a parent window sends as WM_COPYDATA. WndProc decodes each message and
 * ProcessCommand routes it to attach, navigate, script, keep-alive, refresh, history or menu
 * handling. Address changes, forwarded keys, "ace:" links, menu clicks and page notifications go
 * back through SendMessageToParent, which sends nothing until an owner pid and a live parent
 * window are known. The first attach starts a background watchdog that checks the owner process,
 * the parent window and keep-alive age each second and kills this process when a check fails; it
 * also starts a thread that polls the page's AocJSNotifications function. Navigations and scripts
 * that can't run yet are parked and retried by one 500 ms UI timer.
 */
using System;
using System.Threading;
using System.ComponentModel;
using System.Drawing;
using System.Diagnostics;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using Solvelin.AIEBrowser;

namespace aiehost
{
    public class aiehost : System.Windows.Forms.Form
    {
		private System.Windows.Forms.WebBrowser m_WebBrowser;

		/// <summary>
		/// Per-page cap on failed notification polls; DocumentCompleted resets the counter, so each
		/// loaded page gets 100 tries of at least 200 ms each.
		/// </summary>
		private const int MaxSupportJSNotificationsTries = 100;
		/// <summary>
		/// Seconds allowed since the last KeepAlive notification or AttachParent before the
		/// watchdog ends the process.
		/// </summary>
		private const int MaxKeepAliveTimeout = 30;
		private System.Threading.Thread m_WatchDog;


		/// <summary>
		/// Failed-poll count, written by the poll thread and reset on the UI thread by
		/// DocumentCompleted.
		/// </summary>
		private int supportJsNotifications;
		private DateTime m_LastKeyDownDate = DateTime.Now;
		private bool m_SkipNextKeyDown = false;
		private int m_LastKeyDown = 0;

		/// <summary>
		/// Zero until AttachParent; while zero, navigations are parked in m_PendingUrl and no
		/// message is sent.
		/// </summary>
		private IntPtr m_ParentHwnd = IntPtr.Zero;
		private int m_OwnerPid = 0;
		private DateTime m_LastKeepAlive = DateTime.Now;
		private AocJSNotificationsDelegate aocDelegate = null;
		private string m_PendingUrl = String.Empty;

		private enum NavigationType { URL, SCRIPT };
		/// <summary>
		/// Shared by URL and script retries; Tag holds the kind, so the most recently parked
		/// request decides what a tick retries.
		/// </summary>
		private System.Windows.Forms.Timer m_NavTimer = new System.Windows.Forms.Timer();
		private string m_Script = String.Empty;

		/// <summary>
		/// Splits "name(args)" for EvalScript; "show( hi )" gives func "show" and, after Trim, args
		/// "hi", passed as one string argument.
		/// </summary>
		Regex rx = new Regex(
		   @"(?<func>.+)\((?<args>.*)\)$",
		  RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace);


		/// <summary>
		/// Lets the poll thread run CallAocJSNotifications on the UI thread through Control.Invoke.
		/// </summary>
		private delegate object AocJSNotificationsDelegate();
		private System.ComponentModel.IContainer components;


		public aiehost()
		{
			InitializeComponent();
			m_WebBrowser.IsWebBrowserContextMenuEnabled = false;
			m_WebBrowser.NewWindow += new CancelEventHandler(m_WebBrowser_NewWindow);
			m_WebBrowser.ScriptErrorsSuppressed = true;
			m_WebBrowser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(m_WebBrowser_DocumentCompleted);
			// Created here but started only by AttachParent or AttachOwner.
			m_WatchDog = new Thread(WatchDog);
			m_WatchDog.IsBackground = true;
			m_NavTimer.Tick += new EventHandler(m_NavTimer_Tick);
			m_NavTimer.Interval = 500;
			m_NavTimer.Tag = NavigationType.URL;
			m_WebBrowser.PreviewKeyDown += new PreviewKeyDownEventHandler(m_WebBrowser_PreviewKeyDown);
		}

		/// <summary>
		/// Forwards a passable key with its modifier mask to the parent, dropping every second
		/// event of a repeated key: event 1 is sent and sets the flag, event 2 of the same key is
		/// skipped and clears it, event 3 is sent. A new key, or a gap over 500 ms, clears the flag
		/// first.
		/// </summary>
		private void m_WebBrowser_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
		{
			if ((DateTime.Now - m_LastKeyDownDate).TotalMilliseconds > 500)
				m_SkipNextKeyDown = false;
			m_LastKeyDownDate = DateTime.Now;

			// flipping to false at 500ms period in case something screwed up...

			if (m_LastKeyDown != e.KeyValue)
			{
				m_LastKeyDown = e.KeyValue;
				m_SkipNextKeyDown = false;
			}
			if (!m_SkipNextKeyDown && aiefarm.IsKeyPassable(e.KeyValue))
			{
				Keys m = Keys.None;
				if (e.Shift)
					m |= Keys.Shift;
				if (e.Alt)
					m |= Keys.Alt;
				if (e.Control)
					m |= Keys.Control;

				// Modifiers travel as Keys flag bits cast to int.
				iemessage n = iemessage.FKeyDown(e.KeyValue, (int)m);
				SendMessageToParent(n);
			}
			// we have a work around for keycapture vs preview, we skip
			// every other key, since every other captured key is likely 
			// to be the preview key, and we don't want it twice.
			m_SkipNextKeyDown = !m_SkipNextKeyDown;
		}


		/// <summary>
		/// Reports the loaded address and gives the new page a fresh poll budget.
		/// </summary>
		void m_WebBrowser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
		{
			iemessage m = iemessage.AddressChanged(e.Url.AbsoluteUri);
			supportJsNotifications = 0;
			SendMessageToParent(m);
		}

		/// <summary>
		/// Retries whichever request was parked last; NavigateTo and EvalScript stop or restart the
		/// timer themselves.
		/// </summary>
		void m_NavTimer_Tick(object sender, EventArgs e)
		{
			NavigationType type = (NavigationType)m_NavTimer.Tag;
			if (type == NavigationType.SCRIPT)
				EvalScript(m_Script);
			else
				NavigateTo(m_PendingUrl);
		}

		void m_WebBrowser_NewWindow(object sender, CancelEventArgs e)
		{
			// Blocks pop-ups, so content stays in this one hidden control.
			e.Cancel = true;
		}

		void m_WebBrowser_Navigating(object sender, WebBrowserNavigatingEventArgs e)
		{
			// Links with the "ace" scheme never load; their full URI goes to the parent instead.
			if (e.Url.Scheme.Equals("ace", StringComparison.OrdinalIgnoreCase))
			{
				e.Cancel = true;
				iemessage m = iemessage.SpecialAce(e.Url.AbsoluteUri);
				SendMessageToParent(m);
			}
		}


		void m_WebBrowser_Navigated(object sender, WebBrowserNavigatedEventArgs e)
		{
		}

		#region watchdog
		/// <summary>
		/// Runs once per second. It ends when the owner lookup fails or the owner has exited, the
		/// parent handle stops being a window, or keep-alive is older than 30 s. While no parent is
		/// attached, only the owner is checked. Every tenth passing round calls Program.FreeMemory.
		/// </summary>
		private void WatchDog()
		{
			Thread jsNotificationThread = null;
			int n = 0;
			while (true)
			{
				Process ownerProcess = null;
				try
				{
					ownerProcess = Process.GetProcessById(m_OwnerPid);
					if (jsNotificationThread == null)
					{
						// The poll thread starts the first time the owner lookup succeeds.
						jsNotificationThread = new Thread(JSNotifications);
						jsNotificationThread.IsBackground = true;
						jsNotificationThread.Start();
					}
				}
				catch
				{
					ownerProcess = null;
				}

				if (ownerProcess == null || ownerProcess.HasExited)
				{
					break;
				}
				ownerProcess.Dispose();

				if (m_ParentHwnd == IntPtr.Zero)
				{
					System.Threading.Thread.Sleep(1000);
					continue;
				}

				if (!Win32.IsWindow(m_ParentHwnd))
				{
					break;
				}

				if ((DateTime.Now - m_LastKeepAlive).TotalSeconds > MaxKeepAliveTimeout)
				{
					break;
				}

				n++;
				if ((n % 10) == 0)
					Program.FreeMemory();
				System.Threading.Thread.Sleep(1000);
			}
			// A null reference ends the JSNotifications loop.
			m_WatchDog = null;
			if (jsNotificationThread != null)
				jsNotificationThread.Abort(); // should be sleeping.
			Process.GetCurrentProcess().Close();
			Process.GetCurrentProcess().Kill();
		}



		/// <summary>
		/// Marshals each poll to the UI thread because WinForms controls must be used from the
		/// thread that created them. A result containing "ERROR" counts as a failure. Any other
		/// non-empty text goes to the parent as HTMLNotify. After 100 failures it only sleeps until
		/// the next page resets the count.
		/// </summary>
		private void JSNotifications()
		{
			while (m_WatchDog != null)
			{
				if (supportJsNotifications < MaxSupportJSNotificationsTries)
				{
					object retval = null;
					try
					{

						if (aocDelegate == null)
							aocDelegate = new AocJSNotificationsDelegate(CallAocJSNotifications);
						// Blocks until the UI thread runs the call; exceptions are swallowed and
						// leave retval null, which counts as "ERROR".
						retval = m_WebBrowser.Invoke(aocDelegate);
					}
					catch
					{
					}
					String ret = "ERROR";
					if (retval != null)
						ret = retval.ToString();

					if (ret.Contains("ERROR"))
					{
						supportJsNotifications++;
						System.Threading.Thread.Sleep(200);
						continue;
					}
					if (ret.Length > 0)
					{
						iemessage m = iemessage.HTMLNotify(ret);
						SendMessageToParent(m);
					}
				}
				System.Threading.Thread.Sleep(200);
			}
		}
		#endregion watchdog

		#region browsercontrol

		/// <summary>
		/// Both failure paths yield text containing "ERROR": "!!ERROR!!" for a null result or an
		/// unready document, and "!!ERROR!!." plus the message on an exception.
		/// </summary>
		private object CallAocJSNotifications()
		{
			object retval = null;
			try
			{
				// The poll goes past EvalScript, so it never stops or takes over the shared retry timer.
				retval = IsScriptReady() ? InvokeScriptInternal("AocJSNotifications", String.Empty) : null;
				if (retval == null)
					retval = "!!ERROR!!";
			}
			catch (Exception e)
			{
				retval = "!!ERROR!!." + e.Message;
			}
			return retval;
		}

		/// <summary>
		/// Counts as a keep-alive. Loads a URL that arrived before any parent, or else shows an
		/// empty page in the given colour: argb -16777216 gives "#000000", with alpha dropped.
		/// </summary>
		private void AttachParent(IntPtr parent, int argb)
		{
			m_LastKeepAlive = DateTime.Now;
			m_ParentHwnd = parent;
			if (!String.IsNullOrEmpty(m_PendingUrl))
			{
				m_WebBrowser.Navigate(m_PendingUrl);
				m_PendingUrl = String.Empty;
			}
			else
			{

				String colorStr = System.Drawing.ColorTranslator.ToHtml(System.Drawing.Color.FromArgb(argb));
				String htmlPage = String.Format("<html><body style='background-color:{0}'></body></html>", colorStr);
				m_WebBrowser.DocumentText = htmlPage;
			}
			// Whichever attach comes first starts the watchdog.
			if (!m_WatchDog.IsAlive)
				m_WatchDog.Start();
		}

		private void AttachOwner(int pid)
		{
			m_OwnerPid = pid;
			if (!m_WatchDog.IsAlive)
				m_WatchDog.Start();
		}

		private void DoRefresh()
		{
			m_WebBrowser.Refresh();
		}

		private void NavigateTo(String url)
		{
			if (String.IsNullOrEmpty(url))
			{
				m_NavTimer.Stop();
				m_PendingUrl = String.Empty;
				return;
			}
			url = Uri.UnescapeDataString(url);
			if (m_ParentHwnd == IntPtr.Zero)
			{
				m_PendingUrl = url;
				return;
			}
			// already going, bail
			if (m_WebBrowser.Url != null && m_WebBrowser.Url.AbsoluteUri == url)
				return;

			if (m_WebBrowser.IsBusy)
			{
				m_PendingUrl = url;
				m_NavTimer.Stop();
				m_NavTimer.Tag = NavigationType.URL;
				m_NavTimer.Start();
			}
			else
			{
				m_NavTimer.Stop();
				m_WebBrowser.Navigate(url);
				m_PendingUrl = String.Empty;
			}
		}

		private void GoForward()
		{
			m_WebBrowser.GoForward();
		}

		private void GoBack()
		{
			m_WebBrowser.GoBack();
		}

		/// <summary>
		/// Only KeepAlive changes state; other codes are ignored.
		/// </summary>
		void ProcessNotification(iemessage.Notification n)
		{
			switch (n)
			{
				case iemessage.Notification.KeepAlive:
					m_LastKeepAlive = DateTime.Now;
					break;
				default:
					break;
			}
		}

		private void SendMessageToParent(iemessage msg)
		{
			if (m_OwnerPid == 0)
				return;
			if (m_ParentHwnd == IntPtr.Zero || !Win32.IsWindow(m_ParentHwnd))
				return;
			string xml = msg.ToXml();
			Win32.SendWindowsStringMessage(m_ParentHwnd, xml);
		}

		/// <summary>
		/// Scripts need an idle browser with a loaded document that has a body.
		/// </summary>
		private bool IsScriptReady()
		{
			if (m_WebBrowser.IsBusy)
				return false;
			if (m_WebBrowser.Document == null)
				return false;
			if (m_WebBrowser.Document.Body == null)
				return false;
			return true;
		}

		/// <summary>
		/// Returns null for text not shaped like "name(args)". If the page isn't ready, the script
		/// is parked and retried on each tick. Script exceptions are swallowed and also return
		/// null.
		/// </summary>
		private object EvalScript(String script)
		{
			object retval = null;
			Match m = rx.Match(script);
			if (!m.Success)
				return null;

			String func = m.Groups["func"].Value.Trim();
			String arg = m.Groups["args"].Value.Trim();

			if (!IsScriptReady())
			{
				m_Script = script;
				m_NavTimer.Stop();
				m_NavTimer.Tag = NavigationType.SCRIPT;
				m_NavTimer.Start();
				return null;

			}
			m_NavTimer.Stop();
			try
			{
				retval = InvokeScriptInternal(func, new object[] { arg });
			}
			catch (Exception)
			{
			}
			return retval;
		}

		/// <summary>
		/// The params form means CallAocJSNotifications passes a one-element array holding an empty
		/// string.
		/// </summary>
		private object InvokeScriptInternal(String name, params object[] args)
		{
			if (m_WebBrowser.Document == null)
				return null;
			return m_WebBrowser.Document.InvokeScript(name, args);
		}

		#endregion browsercontrol

		#region message
		/// <summary>
		/// Unknown commands are ignored.
		/// </summary>
		private void ProcessCommand(iemessage msg)
		{
			switch (msg.Command)
			{
				case iemessage.Op.AttachParent:
					AttachParent(new IntPtr(msg.LongParam), msg.IntParam);
					break;
				case iemessage.Op.AttachOwner:
					AttachOwner(msg.IntParam);
					break;
				case iemessage.Op.Navigate:
					NavigateTo(msg.StrParam);
					break;
				case iemessage.Op.EvalScript:
					EvalScript(msg.StrParam);
					break;
				case iemessage.Op.Notification:
					ProcessNotification(msg.NotifyCode);
					break;
				case iemessage.Op.Refresh:
					DoRefresh();
					break;
				case iemessage.Op.Forward:
					GoForward();
					break;
				case iemessage.Op.Back:
					GoBack();
					break;
				case iemessage.Op.SetMenu:
					SetContextMenuStrip(msg.StrParam);
					break;
				default:
					break;
			}
		}
		#endregion message

		#region menustrip
		private void SetContextMenuStrip(string xml)
		{
			// A null result leaves the previous menu in place.
			ContextMenuStrip ms = iemessage.DeserializeMenuStrip(xml, new EventHandler(OnItemClicked));
			if (ms != null)
				m_WebBrowser.ContextMenuStrip = ms;
		}

		private void OnItemClicked(Object sender, EventArgs e)
		{
			ToolStripMenuItem ti = sender as ToolStripMenuItem;
			if (ti == null)
				return;
			// The parent identifies the clicked item by its Name.
			iemessage im = iemessage.MenuItemClicked(ti.Name);
			SendMessageToParent(im);
		}
		#endregion menustrip

		#region protectedoverrides

		protected override void WndProc(ref Message m)
		{
			switch (m.Msg)
			{
				case Win32.WM_COPYDATA:
					// lpData carries the XML text of one message, handled synchronously on the UI
					// thread before the base handler runs.
					Win32.COPYDATASTRUCT cds = (Win32.COPYDATASTRUCT)m.GetLParam(typeof(Win32.COPYDATASTRUCT));
					iemessage msg = iemessage.FromXml(cds.lpData);
					ProcessCommand(msg);
					break;
			}
			base.WndProc(ref m);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
					components.Dispose();
			}
			base.Dispose(disposing);
		}
		#endregion protectedoverrides

		/// <summary>
		/// The off-screen position, absent border and hidden taskbar entry keep the window out of
		/// sight; the browser fills the whole client area.
		/// </summary>
		private void InitializeComponent()
		{
			this.m_WebBrowser = new System.Windows.Forms.WebBrowser();
			this.SuspendLayout();
			// 
			// m_WebBrowser
			// 
			this.m_WebBrowser.Dock = System.Windows.Forms.DockStyle.Fill;
			this.m_WebBrowser.Location = new System.Drawing.Point(0, 0);
			this.m_WebBrowser.MinimumSize = new System.Drawing.Size(20, 20);
			this.m_WebBrowser.Name = "m_WebBrowser";
			this.m_WebBrowser.ScriptErrorsSuppressed = true;
			this.m_WebBrowser.Size = new System.Drawing.Size(519, 374);
			this.m_WebBrowser.TabIndex = 0;
			this.m_WebBrowser.Navigated += new System.Windows.Forms.WebBrowserNavigatedEventHandler(this.m_WebBrowser_Navigated);
			this.m_WebBrowser.Navigating += new System.Windows.Forms.WebBrowserNavigatingEventHandler(this.m_WebBrowser_Navigating);
			// 
			// aiehost
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(519, 374);
			this.ControlBox = false;
			this.Controls.Add(this.m_WebBrowser);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Location = new System.Drawing.Point(-10000, -10000);
			this.Name = "aiehost";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
			this.Text = "aiehost.exe";
			this.ResumeLayout(false);
		}
	}
}
