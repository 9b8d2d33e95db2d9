/*
 * Sends each RTP packet as one datagram to the speaker's audio endpoint, from a local port the
 * system picks, and chooses once per speaker between the encrypted ALAC copy and the L16 copy that
 * every packet carries.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using SymeZa.AirTunes.Client.Speakers;

namespace SymeZa.AirTunes.Client.Rtp
{
	/// <summary>
	/// Sends audio packets to one speaker's audio port, encrypted when the speaker takes
	/// encrypted ALAC.
	/// </summary>
	class AudioConnection : IDisposable
	{
		private UdpClient mClient = new UdpClient(0);
		private IPEndPoint mEndPoint;
		private bool mEncrypted;

		public AudioConnection(IPEndPoint endPoint, RemoteSpeakerPersonality personality)
		{
			mEndPoint = endPoint;
			// Any format other than encrypted ALAC, L16 and Unknown included, gets the unencrypted
			// payload.
			mEncrypted = personality.AudioFormat == RemoteSpeakerPersonality.AudioFormatPersonalityValue.EncryptedALACAudioFormat;
		}

		public void SendPacketList(IList<RtpPacket> packetList)
		{
			foreach (RtpPacket packet in packetList)
			{
				SendPacket(packet);
			}
		}

		public void SendPacket(RtpPacket packet)
		{
			byte[] data = mEncrypted ? packet.EncryptedAudioData : packet.UnencryptedAudioData;
			mClient.Send(data, data.Length, mEndPoint);
		}

		public void Dispose()
		{
			mClient.Close();
		}
	}
}
