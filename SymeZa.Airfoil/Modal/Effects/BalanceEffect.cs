/*
 * A stereo balance effect with one parameter clamped to −1…1. The value is saved to the settings
 * on every change and read back in the constructor.
 */
using System;

namespace SymeZa.Airfoil.Modal.Effects {
	/// <summary>
	/// One parameter from -1 (left only) through 0 (centred) to 1 (right only): the side turned
	/// away from is quietened.
	/// </summary>
	class BalanceEffect : AudioEffect {
		float mBalance;

		public BalanceEffect()
		{
			if(Load())
				OnZeroDidChange(EventArgs.Empty);
		}

		public override int NumberOfParameters {
			get { return 1; }
		}

		public override float this[int i] {
			get {
				if(i != 0)
					throw new ArgumentOutOfRangeException();
				return mBalance;
			}
			set {
				if(i != 0)
					throw new ArgumentOutOfRangeException();
				float oldvalue = mBalance;
				// Out-of-range input is clamped, so 1.7 becomes 1. ZeroDidChange fires only when
				// the value crosses between zero and nonzero.
				mBalance = Math.Max(-1, Math.Min(1, value));
				if((oldvalue == 0) != (mBalance == 0))
					OnZeroDidChange(null);
				Save();
			}
		}

		public override bool IsZero {
			get { return mBalance == 0; }
		}

		public override void ZeroAll()
		{
			bool hadBalance = !IsZero;
			mBalance = 0;
			if(hadBalance)
				OnZeroDidChange(null);
			Save();
		}

		public override void ProcessAudio(float[][] buffer)
		{
			// The far side's gain drops linearly: balance 0.25 gives left 0.75 and right 1, and
			// −0.5 gives left 1 and right 0.5.
			float left = mBalance > 0 ? 1 - mBalance : 1;
			float right = mBalance < 0 ? 1 + mBalance : 1;
			for(int i=0;i<buffer[0].Length;i++) {
				buffer[0][i] *= left;
				buffer[1][i] *= right;
			}
		}

		protected override string SettingName {
			get { return "Balance"; }
		}
	}
}
