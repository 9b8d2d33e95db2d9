/*
 * Parses each datagram into an RTP header and drops it with a log entry if the result is null or
 * the subclass rejects its payload type. Otherwise it passes the header and raw bytes to the
 * subclass's handler.
 */
using System.Net.Sockets;
using SymeZa.AirTunes.Server.IPNetworking;

namespace SymeZa.AirTunes.Server.Rtp
{
	abstract class RtpConnection : UdpConnection
	{
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="closeSignaler">SyncCloseSignaler shared among all connections</param>
		protected RtpConnection( SyncCloseSignaler closeSignaler ) : base( closeSignaler )
		{
		}

		/// <summary>
		/// Default RTP packet handling
		/// </summary>
		/// <param name="packetData"></param>
		protected override void HandlePacket( byte[] packetData )
		{
			RtpHeader header = RtpHeader.PacketFromData( packetData );

			if ( header == null )
			{
				Logger.Write( "Received RTP packet with invalid header" );
				if ( packetData != null )
				{
					// Logs the length and the first two bytes in hex. A missing byte is replaced
					// with zero, so a one-byte or empty datagram is never indexed out of range.
					Logger.Write( "Some details: {0} {1:X} {2:X}", packetData.Length, packetData.Length >= 1 ? packetData[0] : (byte)0, packetData.Length >= 2 ? packetData[1] : (byte)0 );
				}
				else
				{
					Logger.Write( "NULL packet." );
				}
				return;
			}

			if ( AcceptsPayloadType( header.PayloadType ) )
			{
				// The full datagram, header bytes included, is passed along.
				HandlePacket( header, packetData );
			}
			else
			{
				Logger.Write( "Received RTP packet with unacceptable payload ({0})", header.PayloadType );
			}
		}

		protected abstract void HandlePacket( RtpHeader header, byte[] packetData );

		protected abstract bool AcceptsPayloadType( byte payloadType );
	}
}
