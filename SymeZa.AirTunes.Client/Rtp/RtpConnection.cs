/*
 * Base for UDP connections that carry RTP. Each datagram has its header parsed, and only those
 * whose payload type the subclass accepts reach the subclass's three-argument HandlePacket; the
 * rest are logged and dropped.
 */
using System.Net;

using SymeZa.AirTunes.Client.IPNetworking;
using SymeZa.AirTunes.Client.Utils;

namespace SymeZa.AirTunes.Client.Rtp
{
	internal abstract class RtpConnection : UdpConnection
	{
		protected abstract void HandlePacket(IPEndPoint remoteEndPoint, RtpHeader header, byte[] packetData);
		
		protected abstract bool AcceptsPayloadType(byte payloadType);
		
		protected RtpConnection()
		{
		}
		
		protected override void HandlePacket(IPEndPoint remoteEndPoint, byte[] packetData)
		{
			RtpHeader header = RtpHeader.PacketFromData(packetData);
			if(header == null)
			{
				Logger.Write("Received RTP packet with invalid header ({0})", GetType());
				if(packetData != null)
				{
					// For an unparseable datagram the length and first two bytes are logged in
					// hex, with 0 in place of missing bytes.
					byte firstByte = packetData.Length >= 1 ? packetData[0] : (byte)0;
					byte secondByte = packetData.Length >= 2 ? packetData[1] : (byte)0;
					Logger.Write("Some details: {0} {1:X} {2:X}", packetData.Length, firstByte, secondByte);
					return;
				}
				Logger.Write("NULL packet.");
				return;
			}
			
			if(AcceptsPayloadType(header.PayloadType))
			{
				HandlePacket(remoteEndPoint, header, packetData);
				return;
			}
			
			Logger.Write("Received RTP packet with unacceptable payload ({0})", header.PayloadType);
		}
	}
}
