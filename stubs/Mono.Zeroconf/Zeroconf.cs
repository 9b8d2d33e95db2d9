// Stand-in for Mono.Zeroconf and the mDNS daemon it talks to. Real mDNS would send multicast off
// this machine, so services are shared between the processes of this machine only: a registered
// service is a file in a folder (the "ZeroconfFolder" app setting, by default
// mono-zeroconf-stub in the temporary folder), seen by every browser of its type until it is
// withdrawn or the process that registered it ends. Every service resolves to 127.0.0.1.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;

namespace Mono.Zeroconf
{
	public class TxtRecordItem
	{
		public TxtRecordItem(string key, string valueString)
		{
			Key = key;
			ValueString = valueString;
		}

		public string Key { get; private set; }

		public string ValueString { get; private set; }
	}

	public class TxtRecord : IEnumerable<TxtRecordItem>
	{
		private List<TxtRecordItem> mItems = new List<TxtRecordItem>();

		public void Add(string key, string valueString)
		{
			mItems.Add(new TxtRecordItem(key, valueString));
		}

		public IEnumerator<TxtRecordItem> GetEnumerator()
		{
			return mItems.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public override string ToString()
		{
			List<string> pairs = new List<string>();
			foreach (TxtRecordItem item in mItems)
			{
				pairs.Add(item.Key + "=" + item.ValueString);
			}
			return "TxtRecord: " + string.Join(", ", pairs.ToArray());
		}
	}

	public interface IResolvableService
	{
		string Name { get; }
		IPHostEntry HostEntry { get; }
		int Port { get; }
		TxtRecord TxtRecord { get; }

		event EventHandler<ServiceResolvedEventArgs> Resolved;

		void Resolve();
	}

	public class ServiceBrowseEventArgs : EventArgs
	{
		public ServiceBrowseEventArgs(IResolvableService service)
		{
			Service = service;
		}

		public IResolvableService Service { get; private set; }
	}

	public class ServiceResolvedEventArgs : EventArgs
	{
		public ServiceResolvedEventArgs(IResolvableService service)
		{
			Service = service;
		}

		public IResolvableService Service { get; private set; }
	}

	/// <summary>
	/// Where registrations are kept: one folder per service type, one file per service holding
	/// the owner's process id, the port and the TXT record.
	/// </summary>
	static class ServiceFolder
	{
		public static string ForType(string regType)
		{
			string root = ConfigurationManager.AppSettings["ZeroconfFolder"];
			if (string.IsNullOrEmpty(root))
			{
				root = Path.Combine(Path.GetTempPath(), "mono-zeroconf-stub");
			}
			string folder = Path.Combine(root, regType.Trim('.'));
			Directory.CreateDirectory(folder);
			return folder;
		}

		public static string FileFor(string regType, string name)
		{
			return Path.Combine(ForType(regType), Uri.EscapeDataString(name) + ".svc");
		}

		public static string NameOf(string file)
		{
			return Uri.UnescapeDataString(Path.GetFileNameWithoutExtension(file));
		}

		/// <summary>
		/// The lines of a registration whose process is still running; null otherwise.
		/// </summary>
		public static string[] ReadLive(string file)
		{
			string[] lines;
			try
			{
				lines = File.ReadAllLines(file);
				Process.GetProcessById(int.Parse(lines[0], CultureInfo.InvariantCulture)).Dispose();
			}
			catch (Exception)
			{
				// Gone, half written, or its process has ended.
				return null;
			}
			return lines;
		}
	}

	public class RegisterService : IDisposable
	{
		private string mFile;

		public string Name { get; set; }
		public string RegType { get; set; }
		public string ReplyDomain { get; set; }
		public int Port { get; set; }
		public TxtRecord TxtRecord { get; set; }

		public void Register()
		{
			List<string> lines = new List<string>();
			lines.Add(Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture));
			lines.Add(Port.ToString(CultureInfo.InvariantCulture));
			if (TxtRecord != null)
			{
				foreach (TxtRecordItem item in TxtRecord)
				{
					lines.Add(item.Key + "=" + item.ValueString);
				}
			}

			mFile = ServiceFolder.FileFor(RegType, Name);
			string temporary = mFile + "." + Guid.NewGuid().ToString("N");
			File.WriteAllLines(temporary, lines.ToArray());
			if (File.Exists(mFile))
			{
				File.Delete(mFile);
			}
			File.Move(temporary, mFile);
		}

		public void Dispose()
		{
			if (mFile != null)
			{
				File.Delete(mFile);
				mFile = null;
			}
		}
	}

	class BrowsedService : IResolvableService
	{
		private string mFile;

		public BrowsedService(string file)
		{
			mFile = file;
			Name = ServiceFolder.NameOf(file);
		}

		public string Name { get; private set; }
		public IPHostEntry HostEntry { get; private set; }
		public int Port { get; private set; }
		public TxtRecord TxtRecord { get; private set; }

		public event EventHandler<ServiceResolvedEventArgs> Resolved;

		public void Resolve()
		{
			string[] lines = ServiceFolder.ReadLive(mFile);
			if (lines == null)
			{
				return;
			}

			IPHostEntry host = new IPHostEntry();
			host.HostName = "localhost";
			host.AddressList = new IPAddress[] { IPAddress.Loopback };
			HostEntry = host;
			Port = int.Parse(lines[1], CultureInfo.InvariantCulture);
			TxtRecord = new TxtRecord();
			for (int i = 2; i < lines.Length; i++)
			{
				int equals = lines[i].IndexOf('=');
				TxtRecord.Add(lines[i].Substring(0, equals), lines[i].Substring(equals + 1));
			}

			if (Resolved != null)
			{
				Resolved(this, new ServiceResolvedEventArgs(this));
			}
		}
	}

	/// <summary>
	/// Looks at the folder of its service type a few times a second and reports what came and
	/// what went.
	/// </summary>
	public class ServiceBrowser : IDisposable
	{
		private Dictionary<string, BrowsedService> mServices = new Dictionary<string, BrowsedService>();
		private string mFolder;
		private Thread mThread;
		private volatile bool mDisposed;

		public event EventHandler<ServiceBrowseEventArgs> ServiceAdded;
		public event EventHandler<ServiceBrowseEventArgs> ServiceRemoved;

		public void Browse(string regType, string domain)
		{
			mFolder = ServiceFolder.ForType(regType);
			mThread = new Thread(BrowseThread);
			mThread.IsBackground = true;
			mThread.Start();
		}

		private void BrowseThread()
		{
			while (!mDisposed)
			{
				HashSet<string> live = new HashSet<string>();
				foreach (string file in Directory.GetFiles(mFolder, "*.svc"))
				{
					if (ServiceFolder.ReadLive(file) != null)
					{
						live.Add(file);
					}
				}

				foreach (string file in live)
				{
					if (!mServices.ContainsKey(file) && !mDisposed)
					{
						BrowsedService service = new BrowsedService(file);
						mServices[file] = service;
						if (ServiceAdded != null)
						{
							ServiceAdded(this, new ServiceBrowseEventArgs(service));
						}
					}
				}

				foreach (string file in new List<string>(mServices.Keys))
				{
					if (!live.Contains(file) && !mDisposed)
					{
						BrowsedService service = mServices[file];
						mServices.Remove(file);
						if (ServiceRemoved != null)
						{
							ServiceRemoved(this, new ServiceBrowseEventArgs(service));
						}
					}
				}

				Thread.Sleep(200);
			}
		}

		public void Dispose()
		{
			mDisposed = true;
		}
	}
}

namespace Mono.Zeroconf.Providers
{
	/// <summary>
	/// No mDNS daemon to talk to. This stand-in needs none, so it never throws it.
	/// </summary>
	[Serializable]
	public class NoProviderException : Exception
	{
		public NoProviderException(string message) : base(message) {}
	}
}
