/*
 * Drives the audio effects patch through its own members and through the main window's controls.
 * Each check compares processed interleaved 16-bit samples with the input. FreshPatch clears the
 * saved effect values and turns effects on before building a patch, because patches read and write
 * the shared application settings. The last test relies on that: a second patch finds the values
 * the first one set.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using SymeZa.Airfoil.Modal.Effects;
using SymeZa.Airfoil.Properties;
using SymeZa.Airfoil.View;
using Xunit;

namespace SymeZa.Tests
{
	public class EffectsTests
	{
		/// <summary>
		/// Copies samples to bytes in the machine's byte order, the form ProcessAudio takes.
		/// </summary>
		static byte[] Pcm(short[] samples)
		{
			byte[] pcm = new byte[samples.Length * 2];
			Buffer.BlockCopy(samples, 0, pcm, 0, pcm.Length);
			return pcm;
		}

		static AudioEffectsPatch FreshPatch()
		{
			Settings.Default.EffectValues = null;
			Settings.Default.EffectsEnabled = true;
			AudioEffectsPatch patch = new AudioEffectsPatch();
			patch.ZeroAll();
			return patch;
		}

		/// <summary>
		/// The effects as the main window's controls set them.
		/// </summary>
		[Fact]
		public void WindowControlsChangeTheSamplesAndBypassLeavesThemExact()
		{
			short[] signal = AlacTests.TestSignal(4410);
			FreshPatch();
			using (AFMainWindow window = new AFMainWindow())
			{
				AudioEffectsPatch patch = window.SpeakerController.EffectsPatch;
				Control Find(string name) => window.Controls.Find(name, true)[0];
				// With every effect at zero, the output must equal the input exactly.
				Assert.Equal(signal, patch.ProcessAudio(Pcm(signal)));

				((TrackBar)Find("Gain")).Value = 50;
				short[] louder = patch.ProcessAudio(Pcm(signal));
				// The expected sample is sample 100 scaled to the range -1 to 1, multiplied by 1.5
				// and scaled back. The gain track bar at 50 is therefore expected to mean a factor
				// of 1.5.
				Assert.Equal((short)(signal[100] / 32767f * 1.5f * 32767f), louder[100]);

				// Left only: the right channel is silent.
				((TrackBar)Find("Balance")).Value = -100;
				short[] left = patch.ProcessAudio(Pcm(signal));
				Assert.Equal(louder[100], left[100]);
				// Odd indices are the right channel, so index 101 is the right sample of frame 50;
				// it must be non-zero in the input and silenced in the output.
				Assert.True(signal[101] != 0 && left[101] == 0);

				((CheckBox)Find("Bypass")).Checked = true;
				Assert.False(patch.IsEnabled);
				Assert.Equal(signal, patch.ProcessAudio(Pcm(signal)));

				((CheckBox)Find("Bypass")).Checked = false;
				((TrackBar)Find("Gain")).Value = 0;
				((TrackBar)Find("Balance")).Value = 0;
				((ComboBox)Find("Preset")).SelectedItem = "Bass Boost";
				short[] equalized = patch.ProcessAudio(Pcm(signal));
				Assert.NotEqual(signal, equalized);
				// The boost must raise the peak, not merely change some samples.
				Assert.True(equalized.Max() > signal.Max());
			}
		}

		[Fact]
		public void PresetLoadsByName()
		{
			AudioEffectsPatch patch = FreshPatch();
			PresetableAudioEffect eq = patch.EQ10Effect;
			Assert.Contains("Bass Boost", eq.PresetNames);

			Assert.True(eq.LoadPreset("Bass Boost"));
			Assert.Equal("Bass Boost", eq.NameOfLoadedPreset);
			Assert.True(eq[0] > 0.5f);
			Assert.False(eq.IsZero);

			Assert.False(eq.LoadPreset("No Such Preset"));
			// A failed load keeps the name of the preset loaded before it.
			Assert.Equal("Bass Boost", eq.NameOfLoadedPreset);
		}

		[Fact]
		public void SavedSettingsAreLoadedByANewPatch()
		{
			AudioEffectsPatch patch = FreshPatch();
			patch.GainEffect[0] = 0.25f;
			patch.BalanceEffect[0] = -0.5f;
			patch.EQ10Effect[3] = 0.75f;
			patch.Bypass = true;

			// The new patch takes its values from the settings the first patch wrote.
			AudioEffectsPatch next = new AudioEffectsPatch();
			Assert.Equal(0.25f, next.GainEffect[0]);
			Assert.Equal(-0.5f, next.BalanceEffect[0]);
			Assert.Equal(0.75f, next.EQ10Effect[3]);
			Assert.True(next.Bypass);
		}
	}
}
