using System;
using System.Collections.Generic;
using System.Drawing;

namespace SymeZa.AirTunes.Server.Rtsp
{
	/// <summary>
	/// What an RtspConnection asks of the session that owns it.
	/// </summary>
	internal interface RtspConnectionDelegate
	{
		bool GetLocalPorts(out int serverPort, out int controlPort, out int timingPort);
		bool SetRemotePorts(int controlPort, int timingPort);
		void SetParameter(string parameter, string value);
		void SetSamplesPerPacket(UInt32 samplesPerPacket);
		void SetClientComputerName(string name);
		void RTSPRequestFlush();
		void SetMetadata(Dictionary<string, string> metadata);
		void SetMetadataImage(Image img);
	}

	/// <summary>
	/// A request the receiver cannot make sense of; it is answered with a 500.
	/// </summary>
	[Serializable]
	internal class ProtocolException : ApplicationException
	{
		public ProtocolException(string message) : base(message) {}
	}
}
