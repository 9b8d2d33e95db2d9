using System;
using System.Linq;
using SymeZa.Airfoil.Modal.Effects;
using SymeZa.Airfoil.Properties;
using Xunit;

namespace SymeZa.Tests
{
	public class EffectsTests
	{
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

		[Fact]
		public void GainAndEqChangeTheSamplesAndBypassLeavesThemExact()
		{
			short[] signal = AlacTests.TestSignal(4410);
			AudioEffectsPatch patch = FreshPatch();
			Assert.Equal(signal, patch.ProcessAudio(Pcm(signal)));

			patch.GainEffect[0] = 0.5f;
			short[] louder = patch.ProcessAudio(Pcm(signal));
			Assert.Equal((short)(signal[100] / 32767f * 1.5f * 32767f), louder[100]);

			patch.Bypass = true;
			Assert.False(patch.IsEnabled);
			Assert.Equal(signal, patch.ProcessAudio(Pcm(signal)));

			patch.Bypass = false;
			patch.GainEffect.ZeroAll();
			patch.EQ10Effect[0] = 1.0f;
			short[] equalized = patch.ProcessAudio(Pcm(signal));
			Assert.NotEqual(signal, equalized);
			Assert.True(equalized.Max() > signal.Max());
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

			AudioEffectsPatch next = new AudioEffectsPatch();
			Assert.Equal(0.25f, next.GainEffect[0]);
			Assert.Equal(-0.5f, next.BalanceEffect[0]);
			Assert.Equal(0.75f, next.EQ10Effect[3]);
			Assert.True(next.Bypass);
		}
	}
}
