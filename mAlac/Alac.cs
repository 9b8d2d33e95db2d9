/*
 * Wraps a decoder handle from Module.create_alac: the constructor creates it, DecodeFrame passes
 * each compressed frame to Module.decode_frame, and Dispose releases it through Module.alac_free.
 */
using System;

namespace mAlac
{
    public class Alac : IDisposable
    {
        alac_file mAlacFile;
        int mSamplesPerFrame;
        int mBytesPerSample;

        
        public Alac( int samplesize, int numchannels, int samples_per_frame)
        {
            mSamplesPerFrame = samples_per_frame;
            // Integer division truncates before multiplying; for example, 16-bit stereo gives 16 /
            // 8 * 2 = 4 bytes.
            mBytesPerSample = samplesize / 8 * numchannels;
            mAlacFile = Module.create_alac(samplesize,numchannels, samples_per_frame);
        }

        public byte[] DecodeFrame(byte[] inBuffer)
        {
            return Module.decode_frame(mAlacFile, inBuffer);
        }

        private void Free()
        {
            Module.alac_free(mAlacFile);
        }
        

        #region IDisposable Support
        protected virtual void Dispose(bool disposing)
        {
            // Free runs only on the disposing path.
            if (disposing)
            {
                Free();
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put clean-up code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
