/*
 * Keeps one TCP session to the device at IpAddress on port 9199. It polls layers -1 to 4 for their
 * menus and receives images, while other threads send menus, request images or upload a model over
 * the same stream. Start runs RequestLoop, which retries the connection every 100 ms and then
 * hands over to PollForMenus until polling ends. Senders reset pauseEvent so the poll stops at its
 * next round, and they take streamLock so only one side uses the stream, the shared header bytes
 * and the scratch buffer at a time. A separate thread accepts one client on port 9198, and raw
 * menu replies are copied to it.
 */
using galsaRen.Converters.Network;
using galsaRen.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace galsaRen.Connection
{
	class MenuUpdatedArgs : EventArgs
	{
		public LorvoVelMenu Menu { get; set; }
		public int ChannelIndex { get; set; }

		public MenuUpdatedArgs(LorvoVelMenu menu)
		{
			Menu = menu;
		}
	}

	class ConnectionUpdatedArgs : EventArgs
	{
		public short LayerIndex { get; set; }
		public bool IsConnected { get; set; }
	}

	public class ImageHeader
	{
		public int Index { get; set; }
		public int Padding { get; set; }
		public DateTime? Timestamp { get; set; }
		public float PositionX { get; set; }
		public float PositionY { get; set; }
		public float PositionZ { get; set; }
		public string ImageUri { get; set; }
	}

	public class ImageReceivedEventArgs : EventArgs
	{
		public int LayerIndex { get; internal set; }
		public ImageHeader[] ImageHeaders { get; internal set; }
	}

	class TcpConnection
	{
		private static readonly int Port = 9199;
		private static readonly int RedirectionPort = 9198;
		private static readonly uint MenuHeaderChunkSize = LorvoVelMenuParser.MenuSize;
		private static readonly int HeaderSize = 16;

		public uint? IpAddress { get; set; }

		private Thread requestThread;

		/// <summary>
		/// Counts images already saved per layer, indexed by layer + 1 so that layers -1 to 4 map
		/// to slots 0 to 5.
		/// </summary>
		private int[] imagesSaved = new int[6];

		/// <summary>
		/// Scratch space for ClearStream and for menu bodies in ReadMenuStream, used only under
		/// streamLock.
		/// </summary>
		private byte[] buffer = new byte[2048];

		private byte[] headerBuffer = new byte[HeaderSize];

		/// <summary>
		/// Reused request header. Each writer rewrites the id, layer and size fields before
		/// sending, while the chunk count set in the constructor stays 1.
		/// </summary>
		private byte[] menuHeaderBytes = new byte[HeaderSize];

		/// <summary>
		/// The poll's request body asks for a read-back. PollForMenus patches only its layer index
		/// before each send.
		/// </summary>
		private byte[] menuBytes = LorvoVelMenuParser.ConvertToBytes(new LorvoVelMenu { Flags = (uint)Flags.ReadBack, LayerIndex = -1 });

		private bool disconnected = false;

		private ManualResetEvent shutdownEvent = new ManualResetEvent(false);

		private ManualResetEvent pauseEvent = new ManualResetEvent(true);

		private ManualResetEvent listeningPauseEvent = new ManualResetEvent(true);

		private ManualResetEvent listeningShutdownEvent = new ManualResetEvent(false);

		private TcpClient sender;

		// The poll and the senders share the stream and the header buffers: one of them at a time
		private readonly object streamLock = new object();

		private volatile TcpListener redirectListener;
		private volatile TcpClient redirectClient;
		private Thread listeningThread;

		/// <summary>
		/// One flag covers the whole connection, not each layer. The event fires only when the
		/// state flips, and it reports the layer that caused the flip, with IsConnected as the
		/// inverse of value.
		/// </summary>
		private void Disconnected(bool value, short layerIndex)
		{
			if (value != disconnected)
			{
				ConnectionUpdated?.Invoke(this, new ConnectionUpdatedArgs { LayerIndex = layerIndex, IsConnected = !value });
				disconnected = value;
			}
		}

		public event EventHandler<MenuUpdatedArgs> MenuUpdated;
		public event EventHandler<ConnectionUpdatedArgs> ConnectionUpdated;
		public event EventHandler<ImageReceivedEventArgs> ImageReceived;

		public TcpConnection()
		{
			menuHeaderBytes = HeaderToBytes(new TcpHeader
			{
				ChunkId = 0,
				LayerIndex = -1,
				ChunkSize = LorvoVelMenuParser.MenuSize,
				ChunkCount = 1
			});

			listeningThread = new Thread(StartListening);
			listeningThread.Start();
		}

		~TcpConnection()
		{
			AbortEverything();
		}

		public void StartListening()
		{
			try
			{
				redirectListener = new TcpListener(FindIpAddress(), RedirectionPort);
				redirectListener.Start();
			}
			catch (SocketException)
			{
				// No network, or the port is taken: live data is not forwarded
				return;
			}

			while (true)
			{
				listeningPauseEvent.WaitOne(Timeout.Infinite);
				if (listeningShutdownEvent.WaitOne(0))
				{
					break;
				}

				try
				{
					// Each accepted client replaces the previous one. AbortEverything stops the
					// listener so that a blocked accept throws and the loop reaches the shutdown
					// check.
					redirectClient = redirectListener.AcceptTcpClient();
				}
				catch (Exception)
				{
				}
			}
		}

		private IPAddress FindIpAddress()
		{
			// Connecting a UDP socket sends nothing; it only picks the route, so LocalEndPoint
			// then shows this machine's address on the interface that reaches the probe address.
			using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP))
			{
				socket.Connect(Properties.Settings.Default.LocalAddressProbe, 65530);
				return (socket.LocalEndPoint as IPEndPoint).Address;
			}
		}

		public void Start()
		{
			// IpAddress must hold a value before Start, because RequestLoop reads IpAddress.Value
			// on every connection attempt.
			requestThread = new Thread(RequestLoop);
			requestThread.Start();
		}

		public void AbortEverything()
		{
			if (requestThread != null)
			{
				shutdownEvent.Set();
				requestThread.Join();
				sender?.Close();
			}

			if (listeningThread != null)
			{
				// The listener is stopped before the join; otherwise the listening thread could
				// stay blocked in AcceptTcpClient and Join would not return.
				redirectListener?.Stop();
				listeningShutdownEvent.Set();
				listeningThread.Join();
			}
		}

		public void GetImages()
		{
			if (sender == null || !sender.Connected)
			{
				return;
			}
			// Resetting pauseEvent halts the poll at the top of its next round, and the lock then
			// waits for any layer request already in progress.
			pauseEvent.Reset();
			Monitor.Enter(streamLock);
			try
			{
				Thread.Sleep(200);
				NetworkStream stream = sender.GetStream();
				// Asks layers -1 to 4 in turn with a bare header (chunk id 1, the layer, size 0,
				// no body). With ignoreImageCount false, only images beyond those counted in
				// imagesSaved reach disk.
				for (int i = -1; i < 5; i++)
				{
					ClearStream(stream);
					BitConverter.TryWriteBytes(new Span<byte>(menuHeaderBytes, 0, 4), 1);
					BitConverter.TryWriteBytes(new Span<byte>(menuHeaderBytes, 4, 4), i);
					BitConverter.TryWriteBytes(new Span<byte>(menuHeaderBytes, 8, 4), 0);
					stream.Write(menuHeaderBytes);
					ReceiveImages(stream, null, false);
					Thread.Sleep(100);
				}

				ClearStream(stream);
			}
			catch (IOException)
			{
			}
			finally
			{
				Monitor.Exit(streamLock);
				pauseEvent.Set();
			}
		}

		private void ReceiveImages(NetworkStream stream, TcpHeader header = null, bool ignoreImageCount = true)
		{
			if (header == null)
			{
				try
				{
					// The header is taken with a single Read. Fewer than 16 bytes ends the call
					// without an event.
					if (stream.Read(headerBuffer, 0, HeaderSize) != HeaderSize)
					{
						System.Diagnostics.Trace.WriteLine("Didn't get enough bytes for the header!");
						return;
					}
				}
				catch (Exception exc)
				{
					System.Diagnostics.Trace.WriteLine(exc.Message);
					return;
				}
				header = BytesToHeader(headerBuffer);
			}

			int layer = header.LayerIndex;

			if (header.ChunkId == 1)
			{
				// Get Images
				int imageCount = imagesSaved[layer + 1];
				if (header.ChunkCount <= 0)
				{
					return;
				}

				List<ImageHeader> headers = new List<ImageHeader>();
				for (int n = 0; n < header.ChunkCount; n++)
				{
					// Each image starts with a 28-byte header: the index at 0, the timestamp at 8,
					// and three position floats at 16, 20 and 24. Bytes 4 to 7 are not read.
					byte[] imageHeaderBytes = new byte[28];
					try
					{
						for (int read = 0, k; read < imageHeaderBytes.Length; read += k)
						{
							k = stream.Read(imageHeaderBytes, read, imageHeaderBytes.Length - read);
							if (k == 0)
							{
								throw new EndOfStreamException();
							}
						}
					}
					catch (IOException)
					{
						// A failed image-header read ends the loop, but ImageReceived is still
						// raised with the images saved so far.
						break;
					}

					ImageHeader imageHeader = new ImageHeader
					{
						Index = BitConverter.ToInt32(imageHeaderBytes, 0),
						Timestamp = ParsingUtils.TimeFromStamp(BitConverter.ToInt64(imageHeaderBytes, 8)),
						PositionX = BitConverter.ToSingle(imageHeaderBytes, 16),
						PositionY = BitConverter.ToSingle(imageHeaderBytes, 20),
						PositionZ = BitConverter.ToSingle(imageHeaderBytes, 24)
					};

					// The chunk is split evenly between images. For example, ChunkSize 3000 with
					// ChunkCount 2 gives 1500 bytes each, of which 1472 are bitmap data after the
					// header.
					uint chunkSize = header.ChunkSize / header.ChunkCount - 28;
					byte[] data = new byte[(int)chunkSize];

					int progress = 0;
					int toRead = (int)chunkSize;

					while (toRead > 0)
					{
						int k = stream.Read(data, progress, toRead);
						if (k == 0)
						{
							throw new EndOfStreamException();
						}
						progress += k;
						toRead -= k;
					}

					// With imagesSaved at 2 for a layer and ChunkCount 5, images 0 and 1 are read
					// and dropped, images 2 to 4 are saved, and the count becomes 5. imageCount is
					// taken before the loop, so saves inside the loop do not move the cutoff.
					if (ignoreImageCount || n >= imageCount)
					{
						// Save the image
						using (Stream fs = new MemoryStream(data))
						{
							System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(fs);
							string imageName = LorvoVelMenuParser.ApplicationNames[layer + 1] + "_" + imageHeader.Timestamp?.ToString("yyyy_MM_dd_HH_mm_ss") + ".bmp";
							string imagePath = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures) + "\\" + imageName;
							bmp.Save(imagePath);
							imageHeader.ImageUri = imagePath;
							headers.Add(imageHeader);
							imagesSaved[layer + 1]++;
						}
					}
				}

				// Raised even when nothing was saved, in which case it carries an empty array.
				ImageReceived?.Invoke(this, new ImageReceivedEventArgs
				{
					LayerIndex = layer,
					ImageHeaders = headers.ToArray(),
				});
			}
		}

		public void SendDataSingle(LorvoVelMenu menu)
		{
			if (sender == null || !sender.Connected)
			{
				return;
			}
			pauseEvent.Reset();
			Monitor.Enter(streamLock);
			try
			{
				NetworkStream stream = sender.GetStream();

				// The menu's own flags are sent unchanged here, whereas SendData forces Flags.Mask
				// on each menu.
				BitConverter.TryWriteBytes(new Span<byte>(menuHeaderBytes, 0, 4), 0);
				BitConverter.TryWriteBytes(new Span<byte>(menuHeaderBytes, 8, 4), LorvoVelMenuParser.MenuSize);

				BitConverter.TryWriteBytes(new Span<byte>(menuHeaderBytes, 4, 4), (int)menu.LayerIndex);
				// Unread replies are drained before and after the write, so the poll's next Read
				// starts on its own reply.
				ClearStream(stream);
				byte[] menuData = LorvoVelMenuParser.ConvertToBytes(menu);
				stream.Write(menuHeaderBytes);
				stream.Write(menuData);
				ClearStream(stream);

				Thread.Sleep(100);
			}
			catch (IOException)
			{
			}
			finally
			{
				Monitor.Exit(streamLock);
				pauseEvent.Set();
			}
		}

		public void UploadModel(string filename)
		{
			if (sender == null || !sender.Connected)
			{
				return;
			}

			// Takes the lock but leaves pauseEvent set, so the poll keeps competing for the lock
			// between layers during the upload.
			lock (streamLock)
			using (FileStream fs = File.OpenRead(filename))
			{
				// The chunk size covers the file plus the 256-byte name field that precedes the
				// file contents.
				TcpHeader header = new TcpHeader
				{
					ChunkId = 2,
					LayerIndex = -1,
					ChunkSize = (uint)fs.Length + 256,
					ChunkCount = 1
				};
				sender.GetStream().Write(HeaderToBytes(header), 0, HeaderSize);

				// Only the part after the last backslash is sent, zero-padded, with the field's
				// final byte forced to 0.
				string modelName = filename.Substring(filename.LastIndexOf('\\') + 1);

				byte[] modelNameBytes = new byte[256];
				Encoding.ASCII.GetBytes(modelName.ToCharArray(), modelNameBytes);
				modelNameBytes[255] = 0;
				sender.GetStream().Write(modelNameBytes);
				fs.CopyTo(sender.GetStream());
			}
		}

		public void SendData(LorvoVelMenu[] menus)
		{
			if (sender == null || !sender.Connected)
			{
				// Because Disconnected keeps one shared flag, at most the first menu's layer is
				// reported; later calls find the flag already set.
				foreach(LorvoVelMenu menu in menus)
				{
					Disconnected(true, menu.LayerIndex);
				}
				return;
			}
			pauseEvent.Reset();
			Monitor.Enter(streamLock);
			try
			{
				NetworkStream stream = sender.GetStream();

				BitConverter.TryWriteBytes(new Span<byte>(menuHeaderBytes, 0, 4), 0);
				BitConverter.TryWriteBytes(new Span<byte>(menuHeaderBytes, 8, 4), LorvoVelMenuParser.MenuSize);

				foreach (LorvoVelMenu menu in menus)
				{
					ClearStream(stream);
					BitConverter.TryWriteBytes(new Span<byte>(menuHeaderBytes, 4, 4), (int)menu.LayerIndex);
					// The caller's menu objects are changed: Flags becomes Mask, and IsFrozen
					// becomes false after each send.
					menu.Flags = (uint)Flags.Mask;
					byte[] menuData = LorvoVelMenuParser.ConvertToBytes(menu);
					stream.Write(menuHeaderBytes);
					stream.Write(menuData);
					try
					{
						// An IOException while draining after a write is ignored, so the remaining
						// menus are still sent.
						ClearStream(stream);
					}
					catch (IOException)
					{
					}
					menu.IsFrozen = false;
				}

				Thread.Sleep(100);
			}
			catch (IOException)
			{
			}
			finally
			{
				Monitor.Exit(streamLock);
				pauseEvent.Set();
			}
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

				Thread.Sleep(100);

				try
				{
					// A fresh client with 200 ms send and receive timeouts is made on every
					// attempt. A failed connect loops back through the 100 ms sleep.
					sender = NewSender();
					sender.Connect(new IPAddress(IpAddress.Value), Port);
				}
				catch (SocketException)
				{
					continue;
				}

				// Returns on shutdown, on a lost connection or on InvalidOperationException, after
				// which this loop connects again.
				PollForMenus();
			}
		}

		private void PollForMenus()
		{
			while (true)
			{
				pauseEvent.WaitOne(Timeout.Infinite);
				if (shutdownEvent.WaitOne(0))
				{
					return;
				}

				if (!sender.Connected)
				{
					break;
				}

				NetworkStream stream = sender.GetStream();

				// The lock is taken per layer, so senders can get in between layers within one
				// round.
				for (short i = -1; i < 5; i++)
				{
					lock (streamLock)
					{
						// Image data already waiting is consumed first, so the menu reply read
						// below does not start inside it.
						if (sender.Connected && stream.DataAvailable)
						{
							try
							{
								ReceiveImages(stream);
							}
							catch (Exception)
							{
							}
						}

						BitConverter.TryWriteBytes(new Span<byte>(menuHeaderBytes, 0, 4), 0);
						BitConverter.TryWriteBytes(new Span<byte>(menuHeaderBytes, 4, 4), (int)i);
						BitConverter.TryWriteBytes(new Span<byte>(menuHeaderBytes, 8, 4), LorvoVelMenuParser.MenuSize);

						BitConverter.TryWriteBytes(new Span<byte>(menuBytes, LorvoVelMenuParser.LayerIndexOffset, 2), i);

						try
						{
							ClearStream(stream);
							stream.Write(menuHeaderBytes);
							stream.Write(menuBytes);
							// A single Read under the 200 ms timeout. The bytes actually read are
							// forwarded before the header is decoded.
							int headerBytesRead = stream.Read(headerBuffer, 0, HeaderSize);
							RedirectData(headerBuffer, headerBytesRead);
							TcpHeader header = BytesToHeader(headerBuffer);
							if (header.ChunkId == 0)
							{
								LorvoVelMenu menu = ReadMenuStream(stream, (int)header.ChunkSize);
								Disconnected(false, menu.LayerIndex);
								MenuUpdated?.Invoke(this, new MenuUpdatedArgs(menu));
							}
							else if (header.ChunkId == 1)
							{
								ReceiveImages(stream, header);
							}
						}
						catch (IOException)
						{
							// A timeout or broken stream marks the connection down with this
							// layer; the next menu received marks it up again.
							Disconnected(true, i);
						}
						catch (SocketException)
						{
							Disconnected(true, i);
						}
						catch (InvalidOperationException)
						{
							// Leaves polling entirely, so RequestLoop builds a new connection.
							return;
						}


					}
				}
			}
		}

		private void RedirectData(byte[] data, int length)
		{
			// Only the most recently accepted client receives data, and only headers and menu
			// bodies are copied, never image data.
			if (redirectClient != null && redirectClient.Connected)
			{
				redirectClient.GetStream().Write(data, 0, length);
			}
		}

		private static TcpClient NewSender()
		{
			return new TcpClient
			{
				ReceiveTimeout = 200,
				SendTimeout = 200
			};
		}

		private LorvoVelMenu ReadMenuStream(NetworkStream stream, int chunkSize)
		{
			int progress = 0;
			while (progress < chunkSize)
			{
				// Loops because one Read may return part of a menu. A closed stream midway throws
				// EndOfStreamException.
				int k = stream.Read(buffer, progress, chunkSize - progress);
				if (k == 0)
				{
					throw new EndOfStreamException();
				}
				progress += k;
			}
			RedirectData(buffer, progress);
			return LorvoVelMenuParser.ConvertToMenu(buffer);
		}

		private byte[] HeaderToBytes(TcpHeader header)
		{
			// Four 4-byte fields in machine byte order: chunk id, layer index, chunk size and
			// chunk count.
			byte[] msgBytes = new byte[HeaderSize];
			BitConverter.TryWriteBytes(new Span<byte>(msgBytes, 0, 4), header.ChunkId);
			BitConverter.TryWriteBytes(new Span<byte>(msgBytes, 4, 4), header.LayerIndex);
			BitConverter.TryWriteBytes(new Span<byte>(msgBytes, 8, 4), header.ChunkSize);
			BitConverter.TryWriteBytes(new Span<byte>(msgBytes, 12, 4), header.ChunkCount);
			return msgBytes;
		}

		private TcpHeader BytesToHeader(byte[] bytes)
		{
			return new TcpHeader
			{
				ChunkId = BitConverter.ToUInt32(bytes, 0),
				LayerIndex = BitConverter.ToInt32(bytes, 4),
				ChunkSize = BitConverter.ToUInt32(bytes, 8),
				ChunkCount = BitConverter.ToUInt32(bytes, 12)
			};
		}

		private void ClearStream(NetworkStream stream)
		{
			// Discards only what has already arrived; data still in transit is not waited for.
			while (stream.DataAvailable)
			{
				stream.Read(buffer, 0, buffer.Length);
			}
		}
	}
}
