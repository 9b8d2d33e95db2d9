using System;
using System.Collections.Specialized;
using System.Globalization;
using SymeZa.Airfoil.Properties;

namespace SymeZa.Airfoil.Modal.Effects
{
	/// <summary>
	/// One effect of the patch: numbered parameters, a zero state in which it leaves the audio
	/// alone, and its parameters kept in the settings under SettingName.
	/// </summary>
	abstract class AudioEffect
	{
		public event EventHandler ZeroDidChange;

		private bool mLoading;

		protected abstract string SettingName { get; }

		public abstract int NumberOfParameters { get; }

		public abstract float this[int i] { get; set; }

		public abstract bool IsZero { get; }

		public abstract void ZeroAll();

		/// <summary>
		/// Processes stereo audio in place: buffer[0] left, buffer[1] right, samples about ±1.
		/// </summary>
		public abstract void ProcessAudio(float[][] buffer);

		protected void OnZeroDidChange(EventArgs e)
		{
			if (ZeroDidChange != null)
			{
				ZeroDidChange(this, e);
			}
		}

		/// <summary>
		/// Applies the parameters saved for this effect; false when none were saved.
		/// </summary>
		protected bool Load()
		{
			string saved = SavedEntry(Settings.Default.EffectValues);
			if (saved == null)
			{
				return false;
			}

			string[] values = saved.Substring(SettingName.Length + 1).Split(';');
			mLoading = true;
			try
			{
				for (int i = 0; i < NumberOfParameters && i < values.Length; i++)
				{
					this[i] = Single.Parse(values[i], CultureInfo.InvariantCulture);
				}
			}
			finally
			{
				mLoading = false;
			}
			return true;
		}

		/// <summary>
		/// Keeps the parameters in the settings, as "SettingName=value;value;...".
		/// </summary>
		protected void Save()
		{
			if (mLoading)
			{
				return;
			}

			string[] values = new string[NumberOfParameters];
			for (int i = 0; i < values.Length; i++)
			{
				values[i] = this[i].ToString("R", CultureInfo.InvariantCulture);
			}

			StringCollection all = Settings.Default.EffectValues ?? new StringCollection();
			all.Remove(SavedEntry(all));
			all.Add(SettingName + "=" + String.Join(";", values));
			Settings.Default.EffectValues = all;
			Settings.Default.Save();
		}

		private string SavedEntry(StringCollection all)
		{
			if (all != null)
			{
				foreach (string entry in all)
				{
					if (entry.StartsWith(SettingName + "=", StringComparison.Ordinal))
					{
						return entry;
					}
				}
			}
			return null;
		}
	}
}
