using System;
using System.Collections.Generic;
using SymeZa.AirTunes.Client.Utils;

namespace SymeZa.AirTunes.Client.Rtp
{
	/// <summary>
	/// Where a RECORD starts the stream: its first sequence number, play time and timestamp.
	/// </summary>
	struct RtpConnectionTimeSignature
	{
		public ushort Sequence;
		public float NormalPlayTime;
		public uint Timestamp;
	}

	/// <summary>
	/// One audio packet: a 12-byte RTP header (the 4 common bytes, the timestamp and the SSRC, all
	/// big-endian), then either the samples as L16 (16-bit big-endian), for speakers that take L16,
	/// or the encrypted ALAC frame.
	/// </summary>
	class RtpPacket
	{
		public RtpPacket(byte[] unencryptedAudioData, byte[] encryptedAudioData)
		{
			UnencryptedAudioData = unencryptedAudioData;
			EncryptedAudioData = encryptedAudioData;
		}

		public byte[] UnencryptedAudioData { get; private set; }

		public byte[] EncryptedAudioData { get; private set; }
	}

	/// <summary>
	/// Cuts the sender's audio into packets of 352 stereo frames, ALAC-encodes and encrypts each,
	/// and keeps each as L16 too.
	/// Sequence numbers run on from packet to packet across calls.
	/// </summary>
	class AudioRtpPacketizer
	{
		public const int FramesPerPacket = 352;
		public const int ShortsPerPacket = FramesPerPacket * 2;

		private const byte kRTPAudioPayloadType = 96;
		private const int kAudioHeaderSize = 12;
		private const uint kSSRC = 0x5A5A0001;

		private Alac.Encoder mEncoder = new Alac.Encoder(16, 2, 44100, Alac.Encoder.DefaultOptions, FramesPerPacket);
		private ushort mSequenceNumber = (ushort)new Random().Next(65536);
		private bool mFirstPacket = true;

		/// <summary>
		/// Advances timestamp by the frames packetized; seqNum is the last packet's.
		/// </summary>
		public IList<RtpPacket> PacketizeAudio(short[] buffer, ref ulong timestamp, out ushort seqNum)
		{
			List<RtpPacket> packets = new List<RtpPacket>();
			seqNum = mSequenceNumber;
			for (int offset = 0; offset < buffer.Length; offset += ShortsPerPacket)
			{
				short[] samples = new short[Math.Min(ShortsPerPacket, buffer.Length - offset) & ~1];
				if (samples.Length == 0)
				{
					break;
				}
				Array.Copy(buffer, offset, samples, 0, samples.Length);
				byte[] frame = mEncoder.EncodeFrame(samples);

				RtpHeader header = new RtpHeader();
				header.PayloadType = kRTPAudioPayloadType;
				header.Marker = mFirstPacket;
				header.SequenceNumber = mSequenceNumber;
				seqNum = mSequenceNumber++;
				mFirstPacket = false;

				byte[] head = new byte[kAudioHeaderSize];
				Array.Copy(header.PacketData, head, RtpHeader.kRTPHeaderSize);
				Endian.PutBEUInt32(head, 4, (uint)timestamp);
				Endian.PutBEUInt32(head, 8, kSSRC);

				packets.Add(new RtpPacket(Join(head, L16(samples)), Join(head, Crypt.Encrypt(frame, SessionKey.AesKey, SessionKey.AesIV))));
				timestamp += (ulong)(samples.Length / 2);
			}
			return packets;
		}

		private static byte[] L16(short[] samples)
		{
			byte[] data = new byte[samples.Length * 2];
			for (int i = 0; i < samples.Length; i++)
			{
				data[i * 2] = (byte)(samples[i] >> 8);
				data[i * 2 + 1] = (byte)samples[i];
			}
			return data;
		}

		private static byte[] Join(byte[] head, byte[] payload)
		{
			byte[] data = new byte[head.Length + payload.Length];
			Array.Copy(head, data, head.Length);
			Array.Copy(payload, 0, data, head.Length, payload.Length);
			return data;
		}
	}
}
