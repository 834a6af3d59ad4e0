/*
 * Keeps menu state in step with devices over UDP broadcast. The constructor starts a background
 * thread that repeatedly waits on pauseEvent, stops if shutdownEvent is set, polls layers -1
 * through 4, and then waits 100 ms. Each poll broadcasts a read request carrying the layer index
 * and waits up to 100 ms for a reply. A valid reply raises MenuUpdated, while ConnectionUpdated
 * fires only when the connected state flips. SendData pauses the next poll, broadcasts the given
 * menus with the Mask flag, and then resumes polling.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using galsaRen.Converters.Network;
using galsaRen.Extensions;
using galsaRen.Models;

namespace galsaRen.Connection
{
    class UdpConnection
    {
        private const int serverPort = 9199;
        /// <summary>
        /// Built once when the type is first used, from the BroadcastAddress setting.
        /// </summary>
        private static IPEndPoint broadcastEp = new IPEndPoint(IPAddress.Parse(Properties.Settings.Default.BroadcastAddress), serverPort);
        private UdpClient client;

        private Thread loopThread;
        private ManualResetEvent shutdownEvent = new ManualResetEvent(false);
        private ManualResetEvent pauseEvent = new ManualResetEvent(true);
        /// <summary>
        /// Request template reused by every poll. SetMenuBytes replaces it, and PollForMenus
        /// overwrites its layer field in place.
        /// </summary>
        private byte[] menuReadBytes = new LorvoVelMenu { Flags = (uint)Flags.ReadBack }.ConvertToBytes();
        private bool disconnected;

        public LorvoVelMenu Menu { get; set; }

        public UdpConnection()
        {
            client = new UdpClient();
            client.EnableBroadcast = true;
            // A 100 ms receive timeout makes Receive throw SocketException when no device answers,
            // and that exception is what marks the connection as lost.
            client.Client.ReceiveTimeout = 100;
            client.Client.SendTimeout = 100;
            loopThread = new Thread(RequestLoop);
            loopThread.Start();
        }

        /// <summary>
        /// Signals the loop to stop and waits for its thread before closing the socket.
        /// </summary>
        ~UdpConnection()
        {
            shutdownEvent.Set();
            loopThread.Join();
            client.Close();
        }

        /// <summary>
        /// Only the menu passed in gets the request flag. Its bytes then become the template used
        /// for every later poll.
        /// </summary>
        public void SetMenuBytes(LorvoVelMenu value, Flags requestType = Flags.ReadBack)
        {
            Menu = value;
            value.Flags = (uint)requestType;
            menuReadBytes = value.ConvertToBytes();
        }

        /// <summary>
        /// Resetting pauseEvent stops the loop at its next wait, but a poll already running
        /// finishes first. The 100 ms sleep leaves time before polling resumes.
        /// </summary>
        public void SendData(LorvoVelMenu[] menus)
        {
            pauseEvent.Reset();
            foreach (var menu in menus)
            {
                menu.Flags = (uint)Flags.Mask;
                byte[] dataBytes = menu.ConvertToBytes();
                client.Send(dataBytes, dataBytes.Length, broadcastEp);
                menu.IsFrozen = false;
            }
            Thread.Sleep(100);
            pauseEvent.Set();
        }

        public event EventHandler<MenuUpdatedArgs> MenuUpdated;

        private async void RequestLoop()
        {
            while (true)
            {
                pauseEvent.WaitOne(Timeout.Infinite);
                if (shutdownEvent.WaitOne(0)) break;
                PollForMenus();
                await Task.Delay(100);
            }
        }

        private void PollForMenus()
        {
            // Six requests per pass, for layers -1 to 4. Each one rewrites the two-byte layer
            // field at LayerIndexOffset.
            for (short layerNumber = -1; layerNumber < 5; layerNumber++)
            {
                BitConverter.TryWriteBytes(new Span<byte>(menuReadBytes, LorvoVelMenuParser.LayerIndexOffset, sizeof(short)), layerNumber);
                client.Send(menuReadBytes, menuReadBytes.Length, broadcastEp);

                try
                {
                    IPEndPoint       resEp = new IPEndPoint(IPAddress.Broadcast, serverPort);
                    byte[]           resBytes = client.Receive(ref resEp);
                    // Replies of the wrong length are dropped without changing the connection
                    // state.
                    if (resBytes.Length == LorvoVelMenuParser.MenuSize)
                    {
                        var menu = resBytes.ConvertToMenu();
                        // A wrong magic value skips the connection update as well.
                        if (menu.Magic != LorvoVelMenu.MagicBabes) continue;
                        MenuUpdated?.Invoke(this, new MenuUpdatedArgs(menu) { ChannelIndex = menu.LayerIndex });
                        Disconnected(false, layerNumber);
                    }
                }
                catch (SocketException e)
                {
                    Disconnected(true, layerNumber);
                }
            }
        }

        public event EventHandler<ConnectionUpdatedArgs> ConnectionUpdated;

        /// <summary>
        /// Raises ConnectionUpdated only when the state changes, tagged with the layer being polled
        /// at that moment.
        /// </summary>
        private void Disconnected(bool value, short layerIndex)
        {
            if (value != disconnected)
            {
                ConnectionUpdated?.Invoke(this, new ConnectionUpdatedArgs() { LayerIndex = layerIndex, IsConnected = !value });
                disconnected = value;
            }
        }
    }
}
