/*
 * Declares the user32 calls and the COPYDATASTRUCT layout that carry one single-byte,
 * zero-terminated string from one window to another as WM_COPYDATA.
 */
using System;
using System.Runtime.InteropServices;

namespace Solvelin.AIEBrowser
{
	public class Win32
	{
		public const int WM_COPYDATA = 0x4A;

		[StructLayout(LayoutKind.Sequential)]
		public struct COPYDATASTRUCT
		{
			public IntPtr dwData;
			public int cbData;
			/// <summary>
			/// LPStr makes the marshaller copy lpData as a zero-terminated single-byte string, so
			/// the receiving window gets a pointer rather than a managed string.
			/// </summary>
			[MarshalAs(UnmanagedType.LPStr)]
			public string lpData;
		}

		[DllImport("user32.dll")]
		public static extern bool IsWindow(IntPtr hWnd);

		[DllImport("user32.dll")]
		public static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, ref COPYDATASTRUCT lParam);

		// Sends the text to the window as WM_COPYDATA, as one string with its terminating zero.
		public static void SendWindowsStringMessage(IntPtr hWnd, string text)
		{
			COPYDATASTRUCT cds = new COPYDATASTRUCT();
			cds.lpData = text;
			// The byte count uses Encoding.Default; for "abc" it is 3 + 1 = 4.
			cds.cbData = System.Text.Encoding.Default.GetByteCount(text) + 1;
			SendMessage(hWnd, WM_COPYDATA, IntPtr.Zero, ref cds);
		}
	}
}
