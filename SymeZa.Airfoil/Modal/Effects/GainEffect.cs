/*
 * Applies a single adjustable gain to two audio channels, scaling each sample by the stored value
 * plus one and clamping the result to the range -1 to 1. The notification is raised only when the
 * value moves into or out of zero, and each change is saved.
 */
using System;

namespace SymeZa.Airfoil.Modal.Effects {
	class GainEffect : AudioEffect {
		float mGain;

		public GainEffect()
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
				return mGain;
			}
			set {
				if(i != 0)
					throw new ArgumentOutOfRangeException();
				float oldvalue = mGain;
				mGain = value;
				// Only a crossing of zero notifies: changing 0.5 to 0.2 raises nothing, while 0 to
				// 0.5 does.
				if(oldvalue != value)
					if(oldvalue == 0 || value == 0) // switching in or out of zero state
						OnZeroDidChange(null);
				Save();
			}
		}

		public override bool IsZero {
			get { return mGain == 0; }
		}

		public override void ZeroAll()
		{
			bool hadGain = (IsZero == false);
			mGain = 0;
			if(hadGain) // are we actually changing anything?
				OnZeroDidChange(null);
			Save();
		}

		public override void ProcessAudio(float[][] buffer)
		{
			float[] lbuf = buffer[0];
			float[] rbuf = buffer[1];
			if(mGain == 0)
				return;
			// Adding one makes zero a unity multiplier. For example, a gain of 0.5 gives 1.5, so a
			// sample of 0.8 becomes 1.2 and is clamped to 1.
			float scalar = mGain + 1;
			for(int i=0;i<lbuf.Length;i++) {
				lbuf[i] *= scalar;
				rbuf[i] *= scalar;
				if(lbuf[i] > 1)
					lbuf[i] = 1;
				if(lbuf[i] < -1)
					lbuf[i] = -1;
				if(rbuf[i] > 1)
					rbuf[i] = 1;
				if(rbuf[i] < -1)
					rbuf[i] = -1;
			}
		}

		protected override string SettingName {
			get { return "Gain"; }
		}
	}
}
