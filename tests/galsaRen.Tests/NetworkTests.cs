using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using galsaRen.Connection;
using galsaRen.Converters.Network;
using galsaRen.Models;
using VrHost;
using Xunit;

// The tests share fixed ports (9198, 9199, 9200): one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace galsaRen.Tests
{
    /// <summary>
    /// The stand-in VR host on 127.0.0.1, and TcpConnection and Pinger joined the way MainWindow joins them.
    /// </summary>
    sealed class Session : IDisposable
    {
        public readonly Host Host;
        public Pinger Pinger;
        public readonly TcpConnection Tcp;
        /// <summary>
        /// Latest menu per layer, written by MenuUpdated handlers outside the test thread, hence a
        /// concurrent dictionary.
        /// </summary>
        public readonly ConcurrentDictionary<short, LorvoVelMenu> Menus = new ConcurrentDictionary<short, LorvoVelMenu>();

        [ModuleInitializer]
        internal static void UseLoopback()
        {
            Properties.Settings.Default["BroadcastAddress"] = "127.0.0.1";
            Properties.Settings.Default["LocalAddressProbe"] = "127.0.0.1";
        }

        public Session(Dictionary<int, string[]> screenshots = null, bool connect = true)
        {
            // Null screenshots become an empty map, so every layer answers a screenshot request
            // with zero images.
            Host = new Host(IPAddress.Loopback, screenshots ?? new Dictionary<int, string[]>());
            Host.Start();
            Tcp = new TcpConnection();
            Tcp.MenuUpdated += (sender, e) => Menus[e.Menu.LayerIndex] = e.Menu;
            // Port 9198 is opened by the TcpConnection, not by the host; waiting for its listener
            // lets a test connect a tool there before polling begins.
            WaitUntil(() => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(ep => ep.Port == 9198));
            if (connect)
            {
                Connect();
            }
        }

        public void Connect()
        {
            Pinger = new Pinger();
            // The handler stops pinging after the first host found, so the connection is started
            // once.
            Pinger.ClientFound += (sender, e) =>
            {
                Tcp.IpAddress = e.Response.IpAddress;
                Tcp.Start();
                Pinger.StopPinging();
            };
            WaitUntil(() => Menus.Count == 6);
        }

        public LorvoVelMenu NextMenu(short layer)
        {
            // Removing the stored menu first makes the wait end only on a menu polled after this
            // call, not on one already held.
            Menus.TryRemove(layer, out _);
            LorvoVelMenu menu = null;
            WaitUntil(() => Menus.TryGetValue(layer, out menu));
            return menu;
        }

        public static void WaitUntil(Func<bool> condition)
        {
            // Up to 100 tries 50 ms apart, about five seconds, then a last check that fails the
            // test through an assertion if the condition still does not hold.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
            Assert.True(condition());
        }

        public void Dispose()
        {
            Tcp.AbortEverything();
            // Null-conditional because Pinger exists only after Connect, and sessions made with
            // connect false may never call it.
            Pinger?.CloseConnections();
            Host.Dispose();
        }
    }

    /// <summary>
    /// A host on 9199 that answers as each test writes it: answer gets the connection's number, the stream,
    /// each request's header and chunk, and returns false to drop the connection.
    /// </summary>
    sealed class ScriptedHost : IDisposable
    {
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 9199);
        readonly Thread thread;

        public ScriptedHost(Func<int, NetworkStream, byte[], byte[], bool> answer)
        {
            listener.Start();
            thread = new Thread(() =>
            {
                try
                {
                    // Connections are numbered from 0 in the order accepted, and a new one is
                    // taken only after the previous ends, so a test can answer a reconnect
                    // differently from the first try.
                    for (int connection = 0; ; connection++)
                    {
                        using TcpClient client = listener.AcceptTcpClient();
                        NetworkStream stream = client.GetStream();
                        var header = new byte[16];
                        // An IOException from a client that closes mid-read ends only this
                        // connection; the accept loop goes on.
                        try
                        {
                            while (true)
                            {
                                stream.ReadExactly(header);
                                // The chunk length comes from offset 8 of the header, and the
                                // whole chunk is read before answer sees it.
                                var chunk = new byte[BitConverter.ToInt32(header, 8)];
                                stream.ReadExactly(chunk);
                                if (!answer(connection, stream, header, chunk))
                                {
                                    // Leaving the loop disposes the client, closing the
                                    // connection, and the next connection is accepted.
                                    break;
                                }
                            }
                        }
                        catch (IOException)
                        {
                        }
                    }
                }
                catch (Exception e) when (e is SocketException || e is InvalidOperationException)
                {
                }
            }) { IsBackground = true };
            thread.Start();
        }

        /// <summary>
        /// Four 32-bit integers in machine byte order make the 16-byte header: chunk id, layer,
        /// chunk size and item count. Header(1, -1, 0, 0), for example, is a screenshot answer for
        /// layer -1 with nothing in it.
        /// </summary>
        public static byte[] Header(int chunkId, int layer, int size, int count) =>
            new[] { chunkId, layer, size, count }.SelectMany(BitConverter.GetBytes).ToArray();

        /// <summary>The answer to a request for the menu of the layer in its header, as the host gives it.</summary>
        public static byte[] MenuAnswer(byte[] header) =>
            Header(0, BitConverter.ToInt32(header, 4), 1304, 1).Concat(LorvoVelMenuParser.ConvertToBytes(new LorvoVelMenu { LayerIndex = BitConverter.ToInt16(header, 4) })).ToArray();

        /// <summary>A TcpConnection polling this host, as MainWindow starts it once the host is found.</summary>
        public static TcpConnection Connect(ConcurrentDictionary<short, LorvoVelMenu> menus)
        {
            // The loopback bytes read as one integer, the same form Pinger hands over from a
            // host's answer.
            var tcp = new TcpConnection { IpAddress = BitConverter.ToUInt32(IPAddress.Loopback.GetAddressBytes()) };
            tcp.MenuUpdated += (sender, e) => menus[e.Menu.LayerIndex] = e.Menu;
            // Start comes after MenuUpdated is wired, so no early menu is missed.
            tcp.Start();
            return tcp;
        }

        public void Dispose()
        {
            // Stopping the listener makes the pending accept throw, which ends the thread so Join
            // returns.
            listener.Stop();
            thread.Join();
        }
    }

    public class NetworkTests
    {
        [Fact]
        public void DiscoveryConnectsAndPollsEveryLayer()
        {
            // The constructor already waited for all six layers, so the checks run on menus that
            // have arrived.
            using var session = new Session();

            Assert.Equal(new short[] { -1, 0, 1, 2, 3, 4 }, session.Menus.Keys.OrderBy(layer => layer));
            Assert.All(session.Menus.Values, menu => Assert.True(menu.IsConnected));
            // Each menu is stored under the layer index it carries, so this checks that each poll
            // answer was for the layer asked.
            Assert.All(session.Menus, pair => Assert.Equal(pair.Key, pair.Value.LayerIndex));
        }

        [Fact]
        public void PingerTakesOnlyTheMasterAnswer()
        {
            // The test takes the host's UDP port itself, so the pinger's pings arrive here and the
            // answers can be shaped by hand.
            using var host = new System.Net.Sockets.UdpClient(new IPEndPoint(IPAddress.Loopback, 9200));
            host.Client.ReceiveTimeout = 5000;
            var found = new BlockingCollection<PingResponse>();
            var pinger = new Pinger();
            pinger.ClientFound += (sender, e) => { pinger.StopPinging(); found.Add(e.Response); };
            try
            {
                // Two pings are answered: the first from a non-master at address value 100, the
                // second from a master at 101. Receiving the second ping also shows the pinger
                // keeps pinging after an answer it does not take.
                foreach (ushort master in new ushort[] { 0, 1 })
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    Assert.Equal("m3dPingPacket", System.Text.Encoding.ASCII.GetString(host.Receive(ref from)));
                    var answer = new byte[12];
                    BitConverter.TryWriteBytes(new Span<byte>(answer, 4, 4), 100u + master);
                    BitConverter.TryWriteBytes(new Span<byte>(answer, 10, 2), master);
                    host.Send(answer, answer.Length, from);
                }

                // Only the master's address 101 comes through, and no second ClientFound follows
                // within 300 ms.
                Assert.True(found.TryTake(out PingResponse response, 5000));
                Assert.Equal(101u, response.IpAddress);
                Assert.False(found.TryTake(out _, 300));
            }
            finally
            {
                pinger.CloseConnections();
            }
        }

        [Fact]
        public void SentMenuComesBackOnTheNextPollAndIsNoLongerFrozen()
        {
            using var session = new Session();
            // IsFrozen starts true so the test can see SendData clear it.
            var menu = new LorvoVelMenu
            {
                LayerIndex = 2,
                Position = new[] { 1f, 2f, 3f },
                Scale = 4f,
                ApplicationName = "Viewer",
                Laser = true,
                IsFrozen = true,
            };

            session.Tcp.SendData(new[] { menu });

            // The flag is cleared on the very object passed, by the time SendData returns.
            Assert.False(menu.IsFrozen);
            LorvoVelMenu polled = session.NextMenu(2);
            Assert.Equal(new[] { 1f, 2f, 3f }, polled.Position);
            Assert.Equal(4f, polled.Scale);
            Assert.Equal("Viewer", polled.ApplicationName);
            Assert.True(polled.Laser);
        }

        [Fact]
        public void PollingAndScreenshotsGoOnAfterTheHostDropsInTheMiddleOfAnAnswer()
        {
            // The first connection is dropped halfway through a menu, the second halfway through a screenshot
            using var host = new ScriptedHost((connection, stream, header, chunk) =>
            {
                // Chunk id 1 asks for screenshots; any other request is answered as a menu request
                // here.
                bool screenshots = BitConverter.ToInt32(header, 0) == 1;
                // Connection 1 answers screenshots with a header announcing one 1028-byte image;
                // later connections answer them with an empty header for the layer asked, and menu
                // requests get a full menu answer.
                byte[] answer = screenshots && connection == 1 ? ScriptedHost.Header(1, -1, 1028, 1).Concat(new byte[1028]).ToArray()
                              : screenshots ? ScriptedHost.Header(1, BitConverter.ToInt32(header, 4), 0, 0) : ScriptedHost.MenuAnswer(header);
                // Connection 0 is cut on its first answer of any kind, and connection 1 on its
                // first screenshot answer. That answer is 1044 bytes with its header, so it stops
                // after 522 bytes, partway into the image data.
                bool drop = connection == 0 || (connection == 1 && screenshots);
                stream.Write(answer, 0, drop ? answer.Length / 2 : answer.Length);
                return !drop;
            });
            var menus = new ConcurrentDictionary<short, LorvoVelMenu>();
            TcpConnection tcp = ScriptedHost.Connect(menus);
            try
            {
                // A menu can arrive only once the client has reconnected after the first drop.
                Session.WaitUntil(() => menus.Count > 0);
                var received = new ConcurrentBag<ImageReceivedEventArgs>();
                tcp.ImageReceived += (sender, e) => received.Add(e);

                // GetImages must return within five seconds even though its first screenshot
                // answer breaks off.
                Assert.True(Task.Run(tcp.GetImages).Wait(5000));

                // Clearing and waiting again shows polling still delivers menus after the second
                // drop.
                menus.Clear();
                Session.WaitUntil(() => menus.Count > 0);
                // No image survives from the cut answer, and the later empty answers add none.
                Assert.All(received, e => Assert.Empty(e.ImageHeaders));
            }
            finally
            {
                tcp.AbortEverything();
            }
        }

        [Fact]
        public void SendDataWithoutConnectionReportsTheLayerDisconnected()
        {
            // Without Connect the TcpConnection was never started and has no host address.
            using var session = new Session(connect: false);
            var updates = new List<ConnectionUpdatedArgs>();
            session.Tcp.ConnectionUpdated += (sender, e) => updates.Add(e);

            // The list is checked right after the call and is not synchronised, so the update is
            // raised before SendData returns.
            session.Tcp.SendData(new[] { new LorvoVelMenu { LayerIndex = 3 } });

            ConnectionUpdatedArgs update = Assert.Single(updates);
            Assert.Equal(3, update.LayerIndex);
            Assert.False(update.IsConnected);
        }

        [Fact]
        public void FlagCommandsReachTheHostForTheActiveLayer()
        {
            using var session = new Session();
            // The compositor menu on layer -1 carries ActiveLayer 3; reading it back gives the
            // layer the flag commands are aimed at.
            session.Tcp.SendData(new[] { new LorvoVelMenu { LayerIndex = -1, ActiveLayer = 3 } });
            LorvoVelMenu compositor = session.NextMenu(-1);

            // As MainWindow.FlagAverage and FlagHighlight build them
            session.Tcp.SendDataSingle(new LorvoVelMenu { LayerIndex = compositor.ActiveLayer, Flags = (uint)Flags.FlagAverage });
            session.Tcp.SendDataSingle(new LorvoVelMenu { LayerIndex = compositor.ActiveLayer, Flags = (uint)Flags.FlagHighlight });

            Session.WaitUntil(() => session.Host.Commands.Length == 2);
            Assert.Equal(new[] { (3, "FlagAverage"), (3, "FlagHighlight") }, session.Host.Commands);
        }

        [Fact]
        public void GetImagesSavesEachScreenshotOnce()
        {
            // HOME points at a fresh temporary directory for the test and is restored, and the
            // directory deleted, in finally; the screenshot files are written there too.
            string home = Directory.CreateTempSubdirectory().FullName;
            string oldHome = Environment.GetEnvironmentVariable("HOME");
            Environment.SetEnvironmentVariable("HOME", home);
            try
            {
                string[] shots = { Path.Combine(home, "a.bmp"), Path.Combine(home, "b.bmp") };
                for (int i = 0; i < shots.Length; i++)
                {
                    File.WriteAllBytes(shots[i], Bitmap(2, 2, (byte)(100 * i)));
                    File.SetLastWriteTimeUtc(shots[i], new DateTime(2026, 12, 1, 8, 0, i, DateTimeKind.Utc));
                }
                // Only layer 1 has screenshots; the other layers answer with none.
                using var session = new Session(new Dictionary<int, string[]> { [1] = shots });
                var received = new List<ImageReceivedEventArgs>();
                session.Tcp.ImageReceived += (sender, e) => received.Add(e);

                session.Tcp.GetImages();

                // One event, for layer 1: layers that send zero images raise no event here.
                ImageReceivedEventArgs first = Assert.Single(received);
                Assert.Equal(1, first.LayerIndex);
                Assert.Equal(new[] { 0, 1 }, first.ImageHeaders.Select(header => header.Index));
                Assert.Equal(new DateTime(2026, 12, 1, 8, 0, 1, DateTimeKind.Utc), first.ImageHeaders[1].Timestamp?.ToUniversalTime());
                // Each saved file starts with the bitmap signature.
                Assert.All(first.ImageHeaders, header => Assert.Equal("BM", File.ReadAllText(header.ImageUri).Substring(0, 2)));
                // The two screenshots are saved to two different files.
                Assert.Equal(2, first.ImageHeaders.Select(header => header.ImageUri).Distinct().Count());

                received.Clear();
                session.Tcp.GetImages();

                Assert.Empty(Assert.Single(received).ImageHeaders);
            }
            finally
            {
                Environment.SetEnvironmentVariable("HOME", oldHome);
                Directory.Delete(home, true);
            }
        }

        [Fact]
        public void GetImagesReadsAnImageHeaderSentInPartsAndNothingFromLayersThatDoNotAnswer()
        {
            // A 28-byte image header with index 7 at offset 0 and a timestamp in Unix seconds at
            // offset 8; the other bytes stay zero.
            byte[] imageHeader = new byte[28];
            BitConverter.TryWriteBytes(new Span<byte>(imageHeader, 0, 4), 7);
            BitConverter.TryWriteBytes(new Span<byte>(imageHeader, 8, 8), new DateTimeOffset(2026, 12, 1, 8, 0, 0, TimeSpan.Zero).ToUnixTimeSeconds());
            byte[] image = Bitmap(2, 2, 50);
            using var host = new ScriptedHost((connection, stream, header, chunk) =>
            {
                // Menu polls are answered for every layer, but a screenshot request gets a reply
                // only for layer -1. Other layers get none while their connection stays open.
                if (BitConverter.ToInt32(header, 0) == 0)
                {
                    stream.Write(ScriptedHost.MenuAnswer(header));
                }
                else if (BitConverter.ToInt32(header, 4) == -1)
                {
                    // The answer is split after the first 12 bytes of the image header, with a
                    // pause, so the client must wait for the rest of the header in a later read.
                    stream.Write(ScriptedHost.Header(1, -1, 28 + image.Length, 1).Concat(imageHeader.Take(12)).ToArray());
                    Thread.Sleep(50);
                    stream.Write(imageHeader.Skip(12).Concat(image).ToArray());
                }
                return true;
            });
            var menus = new ConcurrentDictionary<short, LorvoVelMenu>();
            TcpConnection tcp = ScriptedHost.Connect(menus);
            try
            {
                Session.WaitUntil(() => menus.Count > 0);
                var received = new List<ImageReceivedEventArgs>();
                tcp.ImageReceived += (sender, e) => received.Add(e);

                // GetImages returns even though most layers never answer it.
                tcp.GetImages();

                ImageReceivedEventArgs only = Assert.Single(received);
                Assert.Equal(-1, only.LayerIndex);
                ImageHeader saved = Assert.Single(only.ImageHeaders);
                Assert.Equal(7, saved.Index);
                Assert.Equal(new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc), saved.Timestamp?.ToUniversalTime());
                Assert.Equal("BM", File.ReadAllText(saved.ImageUri).Substring(0, 2));
                // The saved file is removed by hand, since this test does not redirect HOME.
                File.Delete(saved.ImageUri);
            }
            finally
            {
                tcp.AbortEverything();
            }
        }

        [Fact]
        public void UploadedModelIsHeldByTheHost()
        {
            string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "model.obj");
            // Large enough that the poll, still running, would write into the middle of it
            byte[] model = System.Text.Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("v 0 0 0\nv 1 0 0\nv 0 1 0\nf 1 2 3\n", 600000)));
            File.WriteAllBytes(file, model);
            using var session = new Session();

            session.Tcp.UploadModel(file);

            Session.WaitUntil(() => session.Host.Models.Count == 1);
            var held = session.Host.Models.Single();
            Assert.EndsWith("model.obj", held.Key);
            // The whole model, 32 bytes times 600000, is 19,200,000 bytes, and it must arrive
            // unchanged.
            Assert.True(model.SequenceEqual(held.Value));
        }

        [Fact]
        public void ToolOnPort9198ReceivesTheHeadersAndMenusTheClientReads()
        {
            using var session = new Session(connect: false);
            // A tool connects to the client's port 9198 before discovery, and the pause lets the
            // client accept it before polling starts.
            using var tool = new System.Net.Sockets.TcpClient("127.0.0.1", 9198);
            Thread.Sleep(100);
            session.Connect();

            var bytes = new byte[16 + LorvoVelMenuParser.MenuSize];
            // The first thing forwarded is one polled answer: a 16-byte header and a full menu.
            tool.GetStream().ReadExactly(bytes);

            int layer = BitConverter.ToInt32(bytes, 4);
            Assert.Equal(0u, BitConverter.ToUInt32(bytes, 0));
            Assert.Equal(LorvoVelMenuParser.MenuSize, BitConverter.ToUInt32(bytes, 8));
            Assert.Equal(session.Host.Menu(layer), bytes.Skip(16).ToArray());
        }

        /// <summary>
        /// Builds a minimal uncompressed 24-bit BMP: a 14-byte file header and a 40-byte info
        /// header, then rows padded to a multiple of four bytes, with every pixel byte set to
        /// shade.
        /// </summary>
        static byte[] Bitmap(int width, int height, byte shade)
        {
            // For width 2 a row is 6 bytes, padded to a stride of 8, so a 2 by 2 image is 54 + 16
            // = 70 bytes.
            int stride = (width * 3 + 3) / 4 * 4;
            var bmp = new byte[54 + stride * height];
            bmp[0] = (byte)'B';
            bmp[1] = (byte)'M';
            BitConverter.TryWriteBytes(new Span<byte>(bmp, 2, 4), bmp.Length);
            bmp[10] = 54;
            bmp[14] = 40;
            BitConverter.TryWriteBytes(new Span<byte>(bmp, 18, 4), width);
            BitConverter.TryWriteBytes(new Span<byte>(bmp, 22, 4), height);
            bmp[26] = 1;
            bmp[28] = 24;
            Array.Fill(bmp, shade, 54, stride * height);
            return bmp;
        }
    }
}
