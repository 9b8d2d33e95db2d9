/*
 * Runs stereo 16-bit audio through a fixed chain of equaliser, balance and gain effects, and
 * reports when that chain starts or stops doing anything. ProcessAudio turns interleaved
 * little-endian byte samples into one float array per channel scaled to about ±1, runs each active
 * effect in place, then clamps the result back to shorts. Every effect's ZeroDidChange event, and
 * every Bypass change, re-evaluates IsEnabled and raises IsEnabledChanged only when its value
 * actually flips. Bypass starts as the inverse of the saved EffectsEnabled setting and is written
 * back on each change.
 */
using System;
using SymeZa.Airfoil.Modal.Effects;
using SymeZa.Airfoil.Properties;

namespace SymeZa.Airfoil.Modal.Effects
{
    /// <summary>
    /// Glue between the FX system and our effects
    /// </summary>
    class AudioEffectsPatch
    {
        private AudioEffect mGainEffect;
        private AudioEffect mBalanceEffect;
        private PresetableAudioEffect mEQ10Effect;

        private bool mBypass;
        private bool mIsEnabled;

        public event EventHandler IsEnabledChanged;

        public AudioEffectsPatch()
        {
            mGainEffect = new GainEffect();
            mBalanceEffect = new BalanceEffect();
            mEQ10Effect = new Native4FXEffect("EffectsLibrary.dll");

            mGainEffect.ZeroDidChange += this.EffectZeroDidChange;
            mBalanceEffect.ZeroDidChange += this.EffectZeroDidChange;
            mEQ10Effect.ZeroDidChange += this.EffectZeroDidChange;

            // Bypass must be set before the cached enabled state is computed, because IsEnabled
            // reads it.
            mBypass = !Settings.Default.EffectsEnabled;
            mIsEnabled = this.IsEnabled;
        }

        private void EffectZeroDidChange(object sender, EventArgs e)
        {
            bool oldValue = mIsEnabled;
            mIsEnabled = this.IsEnabled;

            // Only a true-to-false or false-to-true transition is reported, so effect changes that
            // leave the overall state unchanged raise nothing; the event is sent with null
            // arguments.
            if (oldValue != mIsEnabled && this.IsEnabledChanged != null)
            {
                this.IsEnabledChanged(this, null);
            }
        }

        public bool IsZero
        {
            get
            {
                return mGainEffect.IsZero &&
                            mBalanceEffect.IsZero &&
                            mEQ10Effect.IsZero;
            }
        }

        public void ZeroAll()
        {
            mGainEffect.ZeroAll();
            mBalanceEffect.ZeroAll();
            mEQ10Effect.ZeroAll();
        }

        public bool IsEnabled {
            get
            {
                return !this.IsZero && !this.Bypass;
            }
        }

        /// <summary>
        /// The input is interleaved left/right 16-bit samples, four bytes per frame. When nothing
        /// is active, the bytes are reinterpreted as shorts without going through float.
        /// </summary>
        public short[] ProcessAudio(byte[] buffer)
        {
            if (this.IsZero || mBypass)
                return this.ShortAsByteBufferToShortBuffer(buffer);

            float[][] floatBuffer = this.ShortAsByteBufferToFloatBuffer(buffer);

            // Effects run in place on the shared float buffer in the order EQ, balance, gain, each
            // skipped while it is zero.
            if (!mEQ10Effect.IsZero)
                mEQ10Effect.ProcessAudio(floatBuffer);
            if (!mBalanceEffect.IsZero)
                mBalanceEffect.ProcessAudio(floatBuffer);
            if (!mGainEffect.IsZero)
                mGainEffect.ProcessAudio(floatBuffer);

            return this.FloatBufferToShortBuffer(floatBuffer);
        }

        public AudioEffect GainEffect
        {
            get { return mGainEffect; }
        }

        public AudioEffect BalanceEffect
        {
            get { return mBalanceEffect; }
        }

        public PresetableAudioEffect EQ10Effect
        {
            get { return mEQ10Effect; }
        }

        public bool Bypass
        {
            get
            {
                return mBypass;
            }
            set
            {
                // Updating the field and then calling the change handler refreshes the cached
                // enabled state and may raise IsEnabledChanged before the setting is saved.
                mBypass = value;
                this.EffectZeroDidChange(null, null);

                // Saved inverted: bypass true stores EffectsEnabled false.
                Settings.Default.EffectsEnabled = !value;
                Settings.Default.Save();
            }
        }

        private float[][] ShortBufferToFloatBuffer(short[] buffer)
        {
            float divisor = 1f / Int16.MaxValue;
            int bufferSize = buffer.Length / 2;

            float[][] result = new float[2][] { new float[bufferSize], new float[bufferSize] };

            for (int channel = 0; channel < 2; channel++)
            {
                for (int i = 0; i < bufferSize; i++)
                {
                    result[channel][i] = buffer[i * 2 + channel] * divisor;
                }
            }

            return result;
        }

        private short[] FloatBufferToShortBuffer(float[][] buffer)
        {
            float maxShortFloat = Int16.MaxValue;
            short maxShort = Int16.MaxValue;
            short minShort = -Int16.MaxValue;
            // Both channels are taken to be as long as channel 0; the output interleaves them back
            // to two shorts per frame.
            int bufferSize = buffer[0].Length;

            short[] result = new short[bufferSize * 2];

            for (int channel = 0; channel < 2; channel++)
            {
                for (int i = 0; i < bufferSize; i++)
                {
                    // Values beyond ±1 clamp to ±32767. Others scale and truncate toward zero,
                    // e.g. 0.5 × 32767 = 16383.5 becomes 16383.
                    if (buffer[channel][i] > 1f)
                        result[i * 2 + channel] = maxShort;
                    else if (buffer[channel][i] < -1f)
                        result[i * 2 + channel] = minShort;
                    else
                        result[i * 2 + channel] = (short)(buffer[channel][i] * maxShortFloat);
                }
            }

            return result;
        }

        // This will convert a byte buffer that's actually representing samples as 16-bit shorts
        // into the floating point format used by the FX system & vice-versa
        private float[][] ShortAsByteBufferToFloatBuffer(byte[] buffer)
        {
            float divisor = 1f / Int16.MaxValue;

            // One frame is four bytes, so any trailing partial frame is ignored.
            int bufferSize = buffer.Length / 4;

            float[][] result = new float[2][] { new float[bufferSize], new float[bufferSize] };

            for (int channel = 0; channel < 2; channel++)
            {
                for (int i = 0; i < bufferSize; i++)
                {
                    // Each sample is low byte then high byte; the short cast makes the high bit
                    // the sign. For example, bytes 0x00,0x80 give -32768, about -1.00003 after
                    // scaling, and 0xFF,0x7F give 32767, which is exactly 1.0.
                    float val = (short)((buffer[i * 4 + channel * 2 + 1] << 8) |
                                        buffer[i * 4 + channel * 2]);
                    result[channel][i] = val * divisor;
                }
            }

            return result;
        }

        private short[] ShortAsByteBufferToShortBuffer(byte[] buffer)
        {
            // An odd final byte is dropped by the integer division.
            short[] result = new short[buffer.Length / 2];

            for (int i = 0; i < result.Length; i++)
            {
                result[i] = (short)((buffer[i * 2 + 1] << 8) |
                                    buffer[i * 2]);
            }

            return result;
        }
    }
}
