using System;
using System.Threading;
using System.Windows.Forms;

namespace SymeZa.Airfoil.View
{
	enum AlertContextIcons
	{
		Information,
		Warning,
		Error
	}

	/// <summary>
	/// A plain modal alert. It can be shown from any thread and without an owner window.
	/// </summary>
	static class AlertBox
	{
		public static DialogResult Show(IWin32Window owner, string title, string message, AlertContextIcons icon)
		{
			MessageBoxIcon boxIcon = icon == AlertContextIcons.Error ? MessageBoxIcon.Error :
				icon == AlertContextIcons.Warning ? MessageBoxIcon.Warning : MessageBoxIcon.Information;

			Control control = owner as Control;
			if (control != null && control.InvokeRequired)
			{
				return (DialogResult)control.Invoke((Func<DialogResult>)(() => MessageBox.Show(owner, message, title, MessageBoxButtons.OK, boxIcon)));
			}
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
