using System.Threading;
using System.Windows.Forms;

namespace SymeZa.Airfoil.View
{
	enum AlertContextIcons
	{
		Error
	}

	/// <summary>
	/// A plain modal alert. It can be shown from any thread and without an owner window.
	/// </summary>
	static class AlertBox
	{
		public static DialogResult Show(IWin32Window owner, string title, string message, AlertContextIcons icon)
		{
			// Error is the only context icon.
			MessageBoxIcon boxIcon = MessageBoxIcon.Error;

			if (owner == null && Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
			{
				// A thread of its own with a message loop, for callers such as the finalizer or a
				// crashing worker thread.
				DialogResult result = DialogResult.None;
				Thread ui = new Thread(() => result = MessageBox.Show(message, title, MessageBoxButtons.OK, boxIcon));
				ui.SetApartmentState(ApartmentState.STA);
				ui.Start();
				ui.Join();
				return result;
			}
			return MessageBox.Show(owner, message, title, MessageBoxButtons.OK, boxIcon);
		}
	}
}
