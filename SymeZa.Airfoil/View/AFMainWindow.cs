/*
 * The sender window builds a speaker list and an effects panel around one SpeakerController.
 * Cabinet events arrive on other threads and are queued to the window's thread, where every row
 * and control change happens. The mUpdating flag separates changes made by code from those made by
 * the user, so showing a state never connects a speaker or rewrites an effect. The controller
 * starts once the window loads and is disposed when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using SymeZa.Airfoil.Modal;
using SymeZa.Airfoil.Modal.Effects;
using SymeZa.AirTunes.Client.Speakers;

namespace SymeZa.Airfoil.View
{
	/// <summary>
	/// The sender's main window: the cabinet's speakers with their state, each with a check box
	/// that connects or disconnects it, and below them the controls of the audio effects.
	/// </summary>
	class AFMainWindow : Form
	{
		private SpeakerController mSpeakerController = new SpeakerController();
		private ListView mSpeakers = new ListView();
		/// <summary>
		/// One row per speaker. Each row's Tag holds the same speaker, so a check event can find it
		/// again.
		/// </summary>
		private Dictionary<Speaker, ListViewItem> mRows = new Dictionary<Speaker, ListViewItem>();
		// Set while rows or effect controls are changed from code, so that they do not act.
		private bool mUpdating;

		private CheckBox mBypass = new CheckBox { Name = "Bypass", Text = "Bypass", Left = 10, Top = 8, Width = 80 };
		private Label mEffectsState = new Label { Left = 100, Top = 12, Width = 200 };
		private TrackBar mGain = new TrackBar { Name = "Gain", Left = 60, Top = 36, Width = 130, Maximum = 100, TickStyle = TickStyle.None };
		private TrackBar mBalance = new TrackBar { Name = "Balance", Left = 260, Top = 36, Width = 130, Minimum = -100, Maximum = 100, TickStyle = TickStyle.None };
		private ComboBox mPreset = new ComboBox { Name = "Preset", Left = 60, Top = 80, Width = 150, DropDownStyle = ComboBoxStyle.DropDownList };
		private Button mReset = new Button { Name = "Reset", Text = "Reset", Left = 260, Top = 78 };

		public AFMainWindow()
		{
			Text = "SymeZa Airfoil";
			ClientSize = new Size(400, 350);

			mSpeakers.Dock = DockStyle.Fill;
			mSpeakers.View = System.Windows.Forms.View.Details;
			mSpeakers.CheckBoxes = true;
			mSpeakers.Columns.Add("Speaker", 240);
			mSpeakers.Columns.Add("State", 140);
			mSpeakers.ItemChecked += Speakers_ItemChecked;
			Controls.Add(mSpeakers);
			AddEffectsControls();

			mSpeakerController.SpeakerCabinet.DidAddSpeaker += (sender, e) => BeginInvoke((MethodInvoker)delegate { AddRow(e.Speaker); });
			mSpeakerController.SpeakerCabinet.DidRemoveSpeaker += (sender, e) => BeginInvoke((MethodInvoker)delegate { RemoveRow(e.Speaker); });
			// Start runs in Load, after the window handle exists, so the BeginInvoke calls in the
			// cabinet handlers above have a window to post to.
			Load += (sender, e) => mSpeakerController.Start();
			FormClosed += (sender, e) => mSpeakerController.Dispose();
		}

		internal SpeakerController SpeakerController
		{
			get { return mSpeakerController; }
		}

		/// <summary>
		/// Gain is the boost above unity, up to double; balance runs from left only to right only.
		/// </summary>
		private void AddEffectsControls()
		{
			AudioEffectsPatch patch = mSpeakerController.EffectsPatch;
			Panel effects = new Panel { Dock = DockStyle.Bottom, Height = 110 };
			effects.Controls.AddRange(new Control[] { mBypass, mEffectsState, new Label { Text = "Gain", Left = 10, Top = 40, Width = 50 }, mGain,
				new Label { Text = "Balance", Left = 200, Top = 40, Width = 60 }, mBalance, new Label { Text = "EQ", Left = 10, Top = 83, Width = 50 }, mPreset, mReset });
			Controls.Add(effects);

			mPreset.Items.AddRange(patch.EQ10Effect.PresetNames);
			// ShowEffects runs before the handlers below are attached, so setting the controls
			// here changes no effect.
			ShowEffects();

			patch.IsEnabledChanged += (sender, e) => ShowEffectsState();
			mBypass.CheckedChanged += (sender, e) => { if (!mUpdating) patch.Bypass = mBypass.Checked; };
			// The gain bar runs from 0 to 100, so a position of 50 sets parameter 0 of the gain
			// effect to 0.5.
			mGain.ValueChanged += (sender, e) => { if (!mUpdating) patch.GainEffect[0] = mGain.Value / 100f; };
			// The balance bar's −100…100 maps to −1…1, so position −25 gives −0.25.
			mBalance.ValueChanged += (sender, e) => { if (!mUpdating) patch.BalanceEffect[0] = mBalance.Value / 100f; };
			mPreset.SelectedIndexChanged += (sender, e) => { if (!mUpdating) patch.EQ10Effect.LoadPreset((string)mPreset.SelectedItem); };
			mReset.Click += (sender, e) =>
			{
				patch.ZeroAll();
				// ZeroAll changes the effects but not the controls, so the controls are set again
				// from the zeroed values.
				ShowEffects();
			};
		}

		/// <summary>
		/// Sets the effect controls from the effects' current values.
		/// </summary>
		private void ShowEffects()
		{
			AudioEffectsPatch patch = mSpeakerController.EffectsPatch;
			mUpdating = true;
			mBypass.Checked = patch.Bypass;
			// This reverses the handlers, so a gain of 0.5 shows as 50. TrackBar.Value throws when
			// given a value outside the bar's range.
			mGain.Value = (int)Math.Round(patch.GainEffect[0] * 100);
			mBalance.Value = (int)Math.Round(patch.BalanceEffect[0] * 100);
			mPreset.SelectedItem = patch.EQ10Effect.NameOfLoadedPreset;
			mUpdating = false;
			ShowEffectsState();
		}

		private void ShowEffectsState()
		{
			mEffectsState.Text = mSpeakerController.EffectsPatch.IsEnabled ? "Effects in use" : "Effects not in use";
		}

		private void AddRow(Speaker speaker)
		{
			// A speaker reported twice keeps its single row and gets its event handlers only once.
			if (mRows.ContainsKey(speaker))
			{
				return;
			}
			ListViewItem row = new ListViewItem(new string[] { speaker.Name, speaker.State.ToString() });
			row.Tag = speaker;
			mRows[speaker] = row;
			// Adding the row must not reach Speakers_ItemChecked as if it were a user's choice.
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
			// Only user clicks get here. The check box asks for the change, and the row's state
			// column and check mark follow later from the speaker's state events.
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
					// The row shows checked while the speaker is connected or connecting, so the
					// check box reflects the speaker rather than the last click.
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
			// Invoke is used rather than BeginInvoke, so the command thread stays blocked until
			// the dialog closes and e.Password holds its answer, or null when cancelled.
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
				// The text is read before the using block disposes the dialog. Escape and the
				// close box both give Cancel.
				return dialog.ShowDialog(this) == DialogResult.OK ? password.Text : null;
			}
		}
	}
}
