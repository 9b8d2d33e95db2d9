using System;

namespace SymeZa.AirTunes.Server.Rtp.Audio
{
	/// <summary>
	/// Turns the ALAC frame of one audio packet into 16-bit stereo PCM.
	/// </summary>
	class Decoder : IDisposable
	{
		private mAlac.Alac mAlac;

		public Decoder( int framesPerPacket )
		{
			mAlac = new mAlac.Alac( 16, 2, framesPerPacket );
		}

		/// <summary>
		/// Returns interleaved little-endian 16-bit samples.
		/// </summary>
		public byte[] Decode( byte[] frame )
		{
			return mAlac.DecodeFrame( frame );
		}

		public void Dispose()
		{
			mAlac.Dispose();
		}
	}
}
