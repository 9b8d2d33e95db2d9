using System.Collections.Specialized;
using System.Configuration;

namespace SymeZa.Airfoil.Properties
{
	/// <summary>
	/// The sender program's settings, kept for the user from one start to the next.
	/// </summary>
	internal sealed class Settings : ApplicationSettingsBase
	{
		private static Settings mDefault = (Settings)Synchronized(new Settings());

		public static Settings Default
		{
			get { return mDefault; }
		}

		/// <summary>
		/// False when the effects are bypassed.
		/// </summary>
		[UserScopedSetting, DefaultSettingValue("True")]
		public bool EffectsEnabled
		{
			get { return (bool)this["EffectsEnabled"]; }
			set { this["EffectsEnabled"] = value; }
		}

		/// <summary>
		/// Whether speaker volumes move together.
		/// </summary>
		[UserScopedSetting, DefaultSettingValue("False")]
		public bool Audio_LinkVolume
		{
			get { return (bool)this["Audio_LinkVolume"]; }
			set { this["Audio_LinkVolume"] = value; }
		}

		/// <summary>
		/// Each effect's parameters, one "SettingName=value;value;..." entry per effect.
		/// </summary>
		[UserScopedSetting]
		public StringCollection EffectValues
		{
			get { return (StringCollection)this["EffectValues"]; }
			set { this["EffectValues"] = value; }
		}
	}
}
