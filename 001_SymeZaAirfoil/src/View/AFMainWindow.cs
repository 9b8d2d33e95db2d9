using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using SymeZa.Airfoil.Modal;
using SymeZa.AirTunes.Client.Speakers;

namespace SymeZa.Airfoil.View
{
	/// <summary>
	/// The sender's main window: the cabinet's speakers with their state, each with a check box
	/// that connects or disconnects it.
	/// </summary>
	class AFMainWindow : Form
	{
		private SpeakerController mSpeakerController = new SpeakerController();
		private ListView mSpeakers = new ListView();
		private Dictionary<Speaker, ListViewItem> mRows = new Dictionary<Speaker, ListViewItem>();
		// Set while rows are changed from code, so their check boxes do not act.
		private bool mUpdating;

		public AFMainWindow()
		{
			Text = "SymeZa Airfoil";
			ClientSize = new Size(400, 240);

			mSpeakers.Dock = DockStyle.Fill;
			mSpeakers.View = System.Windows.Forms.View.Details;
			mSpeakers.CheckBoxes = true;
			mSpeakers.Columns.Add("Speaker", 240);
			mSpeakers.Columns.Add("State", 140);
			mSpeakers.ItemChecked += Speakers_ItemChecked;
			Controls.Add(mSpeakers);

			mSpeakerController.SpeakerCabinet.DidAddSpeaker += (sender, e) => BeginInvoke((MethodInvoker)delegate { AddRow(e.Speaker); });
			mSpeakerController.SpeakerCabinet.DidRemoveSpeaker += (sender, e) => BeginInvoke((MethodInvoker)delegate { RemoveRow(e.Speaker); });
			Load += (sender, e) => mSpeakerController.Start();
			FormClosed += (sender, e) => mSpeakerController.Dispose();
		}

		internal SpeakerController SpeakerController
		{
			get { return mSpeakerController; }
		}

		private void AddRow(Speaker speaker)
		{
			if (mRows.ContainsKey(speaker))
			{
				return;
			}
			ListViewItem row = new ListViewItem(new string[] { speaker.Name, speaker.State.ToString() });
			row.Tag = speaker;
			mRows[speaker] = row;
			mUpdating = true;
			mSpeakers.Items.Add(row);
			mUpdating = false;

			speaker.SpeakerStateDidChange += Speaker_StateDidChange;
			speaker.SpeakerRequestsPassword += Speaker_RequestsPassword;
			speaker.SpeakerDidReceiveError += (sender, e) => Logger.Write("{0}: {1}", speaker.Name, e.Exception.Message);
		}

		private void RemoveRow(Speaker speaker)
		{
			ListViewItem row;
			if (mRows.TryGetValue(speaker, out row))
			{
				mSpeakers.Items.Remove(row);
				mRows.Remove(speaker);
			}
		}

		private void Speakers_ItemChecked(object sender, ItemCheckedEventArgs e)
		{
			if (mUpdating)
			{
				return;
			}
			Speaker speaker = (Speaker)e.Item.Tag;
			if (e.Item.Checked)
			{
				speaker.Connect();
			}
			else
			{
				speaker.Disconnect();
			}
		}

		/// <summary>
		/// Raised on whichever thread changed the state.
		/// </summary>
		private void Speaker_StateDidChange(object sender, SpeakerStateDidChangeEventArgs e)
		{
			BeginInvoke((MethodInvoker)delegate
			{
				ListViewItem row;
				if (mRows.TryGetValue((Speaker)sender, out row))
				{
					mUpdating = true;
					row.SubItems[1].Text = e.State.ToString();
					row.Checked = e.State == SpeakerState.Connected || e.State == SpeakerState.WaitingForConnect;
					mUpdating = false;
				}
			});
		}

		/// <summary>
		/// Raised on the speaker's command thread, which waits for the answer.
		/// </summary>
		private void Speaker_RequestsPassword(object sender, SpeakerRequestsPasswordEventArgs e)
		{
			Speaker speaker = (Speaker)sender;
			Invoke((MethodInvoker)delegate { e.Password = AskPassword(speaker.Name); });
		}

		/// <summary>
		/// A small modal dialog; null when cancelled.
		/// </summary>
		private string AskPassword(string speakerName)
		{
			using (Form dialog = new Form())
			{
				dialog.Text = "Password for " + speakerName;
				dialog.ClientSize = new Size(300, 70);
				dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
				dialog.StartPosition = FormStartPosition.CenterParent;
				TextBox password = new TextBox { Left = 10, Top = 10, Width = 280, UseSystemPasswordChar = true };
				Button ok = new Button { Text = "OK", Left = 130, Top = 38, DialogResult = DialogResult.OK };
				Button cancel = new Button { Text = "Cancel", Left = 210, Top = 38, DialogResult = DialogResult.Cancel };
				dialog.Controls.AddRange(new Control[] { password, ok, cancel });
				dialog.AcceptButton = ok;
				dialog.CancelButton = cancel;
				return dialog.ShowDialog(this) == DialogResult.OK ? password.Text : null;
			}
		}
	}
}
