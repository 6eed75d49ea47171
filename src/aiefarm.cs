using System.Windows.Forms;

namespace Solvelin.AIEBrowser
{
	public class aiefarm
	{
		// The function keys F1 to F24 are handed to the parent; every other key stays in the page.
		public static bool IsKeyPassable(int keyValue)
		{
			return keyValue >= (int)Keys.F1 && keyValue <= (int)Keys.F24;
		}
	}
}
