// Stand-in for the VR host, the compositor that renders the layers: the real one is a
// host program that cannot be had here. It does what galsaRen's connection code asks of
// it and nothing more: it answers the discovery ping, keeps one menu per layer, records
// the flag commands, sends the screenshots given to it at start and stores uploaded models.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace VrHost
{
    public class Host : IDisposable
    {
        public const int PingPort = 9200;
        public const int Port = 9199;
        public const int MenuSize = 1304;
        const int HeaderSize = 16;
        const int ImageHeaderSize = 28;
        const int ModelNameSize = 256;
        const int LayerIndexOffset = 1264;
        const int FlagsOffset = 1292;
        const int MagicOffset = 1296;
        const uint ReadBack = 1, Mask = 0x7FFF, FlagAverage = 32768, FlagHighlight = 65536;

        readonly IPAddress address;
        readonly Dictionary<int, string[]> screenshots;
        readonly Dictionary<int, byte[]> menus = new Dictionary<int, byte[]>();
        readonly List<(int Layer, string Command)> commands = new List<(int, string)>();
        readonly Dictionary<string, byte[]> models = new Dictionary<string, byte[]>();
        readonly List<TcpClient> clients = new List<TcpClient>();
        readonly List<Thread> threads = new List<Thread>();
        UdpClient ping;
        TcpListener listener;

        /// <param name="screenshots">The image files to send for each layer, all of one size.</param>
        public Host(IPAddress address, Dictionary<int, string[]> screenshots)
        {
            this.address = address;
            this.screenshots = screenshots;
            for (short layer = -1; layer < 5; layer++)
            {
                var menu = new byte[MenuSize];
                BitConverter.TryWriteBytes(new Span<byte>(menu, LayerIndexOffset, 2), layer);
                BitConverter.TryWriteBytes(new Span<byte>(menu, MagicOffset, 2), unchecked((short)0xBABE));
                menus[layer] = menu;
            }
        }

        public byte[] Menu(int layer)
        {
            lock (menus) return (byte[])menus[layer].Clone();
        }

        public (int Layer, string Command)[] Commands
        {
            get { lock (commands) return commands.ToArray(); }
        }

        public Dictionary<string, byte[]> Models
        {
            get { lock (models) return new Dictionary<string, byte[]>(models); }
        }

        public void Start()
        {
            ping = new UdpClient(new IPEndPoint(address, PingPort));
            listener = new TcpListener(address, Port);
            listener.Start();
            Run(AnswerPings);
            Run(AcceptClients);
            Console.WriteLine($"VR host stand-in on {address}: ping on UDP {PingPort}, menus on TCP {Port}");
        }

        public void Dispose()
        {
            ping?.Close();
            listener?.Stop();
            lock (clients) clients.ForEach(client => client.Close());
            Thread[] running;
            lock (threads) running = threads.ToArray();
            Array.ForEach(running, thread => thread.Join());
        }

        void Run(ThreadStart loop)
        {
            var thread = new Thread(loop) { IsBackground = true };
            lock (threads) threads.Add(thread);
            thread.Start();
        }

        void AnswerPings()
        {
            try
            {
                while (true)
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] request = ping.Receive(ref from);
                    if (Encoding.ASCII.GetString(request) != "m3dPingPacket")
                    {
                        continue;
                    }
                    var response = new byte[12];
                    BitConverter.TryWriteBytes(new Span<byte>(response, 2, 2), (ushort)Port);
                    address.GetAddressBytes().CopyTo(response, 4);
                    lock (clients) BitConverter.TryWriteBytes(new Span<byte>(response, 8, 2), (ushort)clients.Count);
                    BitConverter.TryWriteBytes(new Span<byte>(response, 10, 2), (ushort)1);
                    ping.Send(response, response.Length, from);
                    Console.WriteLine($"ping from {from} answered");
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
            }
        }

        void AcceptClients()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    lock (clients) clients.Add(client);
                    Console.WriteLine($"client {client.Client.RemoteEndPoint} connected");
                    Run(() => Serve(client));
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
            }
        }

        void Serve(TcpClient client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                var header = new byte[HeaderSize];
                while (true)
                {
                    stream.ReadExactly(header);
                    uint chunkId = BitConverter.ToUInt32(header, 0);
                    int layer = BitConverter.ToInt32(header, 4);
                    var chunk = new byte[BitConverter.ToUInt32(header, 8)];
                    stream.ReadExactly(chunk);
                    switch (chunkId)
                    {
                        case 0:
                            HandleMenu(stream, layer, chunk);
                            break;
                        case 1:
                            SendScreenshots(stream, layer);
                            break;
                        case 2:
                            StoreModel(chunk);
                            break;
                        default:
                            Console.WriteLine($"unknown chunk {chunkId}: connection closed");
                            return;
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
            {
            }
            finally
            {
                lock (clients) clients.Remove(client);
                client.Close();
            }
        }

        void HandleMenu(NetworkStream stream, int layer, byte[] menu)
        {
            uint flags = menu.Length == MenuSize ? BitConverter.ToUInt32(menu, FlagsOffset) : 0;
            if (!menus.ContainsKey(layer))
            {
                Console.WriteLine($"menu for unknown layer {layer} ignored");
                return;
            }
            switch (flags)
            {
                case ReadBack:
                    var answer = new byte[HeaderSize + MenuSize];
                    BitConverter.TryWriteBytes(new Span<byte>(answer, 4, 4), layer);
                    BitConverter.TryWriteBytes(new Span<byte>(answer, 8, 4), MenuSize);
                    BitConverter.TryWriteBytes(new Span<byte>(answer, 12, 4), 1);
                    Menu(layer).CopyTo(answer, HeaderSize);
                    stream.Write(answer);
                    Console.WriteLine($"menu of layer {layer} read");
                    break;
                case Mask:
                    lock (menus) menus[layer] = menu;
                    Console.WriteLine($"menu of layer {layer} set");
                    break;
                case FlagAverage:
                case FlagHighlight:
                    string command = flags == FlagAverage ? "FlagAverage" : "FlagHighlight";
                    lock (commands) commands.Add((layer, command));
                    Console.WriteLine($"{command} on layer {layer}");
                    break;
                default:
                    Console.WriteLine($"menu with flags {flags} for layer {layer} ignored");
                    break;
            }
        }

        void SendScreenshots(NetworkStream stream, int layer)
        {
            string[] files = screenshots.TryGetValue(layer, out var given) ? given : new string[0];
            byte[] position = menus.ContainsKey(layer) ? Menu(layer).Take(12).ToArray() : new byte[12];
            var answer = new MemoryStream();
            answer.Write(new byte[HeaderSize]);
            for (int index = 0; index < files.Length; index++)
            {
                var imageHeader = new byte[ImageHeaderSize];
                BitConverter.TryWriteBytes(new Span<byte>(imageHeader, 0, 4), index);
                BitConverter.TryWriteBytes(new Span<byte>(imageHeader, 8, 8), new DateTimeOffset(File.GetLastWriteTimeUtc(files[index])).ToUnixTimeSeconds());
                position.CopyTo(imageHeader, 16);
                answer.Write(imageHeader);
                answer.Write(File.ReadAllBytes(files[index]));
            }
            byte[] bytes = answer.ToArray();
            BitConverter.TryWriteBytes(new Span<byte>(bytes, 0, 4), 1);
            BitConverter.TryWriteBytes(new Span<byte>(bytes, 4, 4), layer);
            BitConverter.TryWriteBytes(new Span<byte>(bytes, 8, 4), bytes.Length - HeaderSize);
            BitConverter.TryWriteBytes(new Span<byte>(bytes, 12, 4), files.Length);
            stream.Write(bytes);
            Console.WriteLine($"{files.Length} screenshots of layer {layer} sent");
        }

        void StoreModel(byte[] chunk)
        {
            int nameLength = Array.IndexOf(chunk, (byte)0, 0, ModelNameSize);
            string name = Encoding.ASCII.GetString(chunk, 0, nameLength < 0 ? ModelNameSize : nameLength);
            lock (models) models[name] = chunk.Skip(ModelNameSize).ToArray();
            Console.WriteLine($"model {name} stored ({chunk.Length - ModelNameSize} bytes)");
        }
    }
}
