/*
 * Adds named-preset listing, loading and querying to an audio effect.
 */
using System;

namespace SymeZa.Airfoil.Modal.Effects
{
	abstract class PresetableAudioEffect : AudioEffect
	{
		public abstract String[] PresetNames { get; }
		public abstract bool LoadPreset(String name);
		public abstract String NameOfLoadedPreset { get; }
	}
}
