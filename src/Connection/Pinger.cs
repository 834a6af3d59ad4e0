/*
 * Finds a master device by broadcasting a fixed UDP ping to port 9200 and decoding 12-byte
 * replies. The constructor starts the loop thread at once. The pause event starts set, so pinging
 * runs without a call to StartPinging, and StartPinging and StopPinging only gate the loop between
 * rounds. Each round sends one ping, waits up to 100 ms for one reply and then sleeps 100 ms.
 * ClientFound is raised on that loop thread.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace galsaRen.Connection
{
	public struct PingResponse
	{
		/// <summary>
		/// The reply is read in machine byte order: ushorts at 0 and 2, the uint address at 4, and
		/// ushorts at 8 and 10.
		/// </summary>
		public static readonly int Size = 12;
		public ushort VrpnPort { get; set; }
		public ushort DataPort { get; set; }
		public uint IpAddress { get; set; }
		public ushort ActiveConnections { get; set; }
		public ushort Master { get; set; }
	}

	public class PingSuccessEventArgs : EventArgs
	{
		public PingSuccessEventArgs(PingResponse response)
		{
			Response = response;
		}
		public PingResponse Response { get; set; }
	}

	public class Pinger
	{
		private static readonly int PingPort = 9200;

		private static readonly IPEndPoint broadcastEp = new IPEndPoint(IPAddress.Parse(Properties.Settings.Default.BroadcastAddress), PingPort);

		private UdpClient client;

		public event EventHandler<PingSuccessEventArgs> ClientFound;

		private ManualResetEvent shutdownEvent = new ManualResetEvent(false);

		private ManualResetEvent pauseEvent = new ManualResetEvent(true);

		private Thread loopThread;

		private byte[] ping = Encoding.ASCII.GetBytes("m3dPingPacket");

		public Pinger()
		{
			client = new UdpClient();
			client.EnableBroadcast = true;
			client.Client.ReceiveTimeout = 100;
			client.Client.SendTimeout = 100;
			loopThread = new Thread(RequestLoop);
			loopThread.Start();
		}

		public void StartPinging() => pauseEvent.Set();

		public void StopPinging() => pauseEvent.Reset();

		public void CloseConnections()
		{
			if (loopThread != null)
			{
				shutdownEvent.Set();
				// Setting pause after shutdown wakes a stopped loop, so it sees the shutdown and
				// exits before Join returns.
				pauseEvent.Set();
				loopThread.Join();
			}
			client?.Close();
		}

		private void RequestLoop()
		{
			while (true)
			{
				pauseEvent.WaitOne(Timeout.Infinite);
				if (shutdownEvent.WaitOne(0))
				{
					break;
				}

				try
				{
					client.Send(ping, ping.Length, broadcastEp);
					IPEndPoint ep = new IPEndPoint(IPAddress.Broadcast, PingPort);
					byte[] bytes = client.Receive(ref ep);
					// A receive timeout throws SocketException and just ends the round. Replies
					// that are not exactly 12 bytes, or whose Master is not 1, are ignored.
					if (bytes.Length == PingResponse.Size)
					{
						PingResponse response = BytesToPingResponse(bytes);
						if (response.Master == 1)
						{
							ClientFound?.Invoke(this, new PingSuccessEventArgs(response));
						}
					}
				}
				catch (SocketException)
				{
				}
				Thread.Sleep(100);
			}
		}

		private PingResponse BytesToPingResponse(byte[] data)
		{
			return new PingResponse
			{
				VrpnPort = BitConverter.ToUInt16(data, 0),
				DataPort = BitConverter.ToUInt16(data, 2),
				IpAddress = BitConverter.ToUInt32(data, 4),
				ActiveConnections = BitConverter.ToUInt16(data, 8),
				Master = BitConverter.ToUInt16(data, 10)
			};
		}
	}
}
