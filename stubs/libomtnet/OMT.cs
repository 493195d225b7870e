// Stand-in for libomtnet, the Open Media Transport library, which no package registry serves.
// Written from Seldenix's own calls, with only the members it uses. It moves real frames between
// processes on this machine: a sender listens on a TCP port on 127.0.0.1 and registers its name in
// a folder under the temp directory; a receiver finds the sender by that name and connects to it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

namespace libomtnet
{
    [Flags]
    public enum OMTFrameType { Video = 1, Audio = 2 }

    public enum OMTPreferredVideoFormat { UYVYorBGRA }

    public enum OMTReceiveFlags { None }

    public enum OMTQuality { Medium }

    /// <summary>One video or audio frame. Audio is planar float (FPA1); Data points at DataLength bytes.</summary>
    public struct OMTMediaFrame
    {
        public OMTFrameType Type;
        public int Codec;
        public int Width, Height, Stride;
        public int FrameRateN, FrameRateD;
        public float AspectRatio;
        public IntPtr Data;
        public int DataLength;
        public long Timestamp;
        public int SampleRate, Channels, SamplesPerChannel;
    }

    public sealed class OMTDiscovery
    {
        private static readonly OMTDiscovery Instance = new OMTDiscovery();

        /// <summary>One file per sender, named "pid-port", holding the sender's name.</summary>
        internal static readonly string Folder = Path.Combine(Path.GetTempPath(), "omt-senders");

        public static OMTDiscovery GetInstance() => Instance;

        public string[] GetAddresses() => Senders().Select(s => s.Name).Distinct().ToArray();

        /// <summary>The senders whose process is still running; entries of ended processes are removed.</summary>
        internal static List<(string Name, int Port)> Senders()
        {
            var found = new List<(string, int)>();
            if (!Directory.Exists(Folder)) return found;
            foreach (var file in Directory.GetFiles(Folder))
            {
                var parts = Path.GetFileName(file).Split('-');
                if (parts.Length != 2 || !int.TryParse(parts[0], out int pid) || !int.TryParse(parts[1], out int port))
                    continue;
                try
                {
                    if (IsRunning(pid)) found.Add((ReadName(file), port));
                    else File.Delete(file);
                }
                catch (IOException) { }
            }
            return found;
        }

        /// <summary>Shares the file fully, so a sender writing or removing its entry is not refused.</summary>
        private static string ReadName(string file)
        {
            using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
            return reader.ReadToEnd();
        }

        private static bool IsRunning(int pid)
        {
            try { return !Process.GetProcessById(pid).HasExited; }
            catch (ArgumentException) { return false; }
        }
    }

    public sealed class OMTSend : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private readonly string _entry;

        public OMTSend(string name, OMTQuality quality)
        {
            _listener.Start();
            Directory.CreateDirectory(OMTDiscovery.Folder);
            int port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _entry = Path.Combine(OMTDiscovery.Folder, Process.GetCurrentProcess().Id + "-" + port);
            File.WriteAllText(_entry, name);
            new Thread(Accept) { IsBackground = true, Name = "OMT accept " + name }.Start();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    client.NoDelay = true;
                    // A receiver that stops reading is dropped rather than stalling the sender.
                    client.SendTimeout = 2000;
                    lock (_clients) _clients.Add(client);
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        /// <summary>Sends the frame's header and its DataLength bytes to every connected receiver.</summary>
        public void Send(OMTMediaFrame frame)
        {
            var packet = Wire.Pack(frame);
            lock (_clients)
            {
                foreach (var client in _clients.ToArray())
                {
                    try { client.GetStream().Write(packet, 0, packet.Length); }
                    catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException)
                    {
                        client.Close();
                        _clients.Remove(client);
                    }
                }
            }
        }

        public void Dispose()
        {
            try { File.Delete(_entry); } catch (IOException) { }
            _listener.Stop();
            lock (_clients)
            {
                foreach (var client in _clients) client.Close();
                _clients.Clear();
            }
        }
    }

    public sealed class OMTReceive : IDisposable
    {
        private readonly string _address;
        private readonly OMTFrameType _types;
        private readonly Slot _video = new Slot(), _audio = new Slot();
        private volatile bool _closed;
        private TcpClient? _client;

        public OMTReceive(string address, OMTFrameType frameTypes, OMTPreferredVideoFormat format, OMTReceiveFlags flags)
        {
            _address = address;
            _types = frameTypes;
            new Thread(Run) { IsBackground = true, Name = "OMT receive " + address }.Start();
        }

        /// <summary>
        /// Waits up to timeoutMilliseconds for the next frame of the given type. Its Data stays valid
        /// until the next Receive of that type.
        /// </summary>
        public bool Receive(OMTFrameType frameTypes, int timeoutMilliseconds, ref OMTMediaFrame frame) =>
            SlotOf(frameTypes).Take(timeoutMilliseconds, ref frame);

        private Slot SlotOf(OMTFrameType type) => (type & OMTFrameType.Audio) != 0 ? _audio : _video;

        /// <summary>Connects to the sender of that name, and again whenever it is gone, until disposed.</summary>
        private void Run()
        {
            while (!_closed)
            {
                var sender = OMTDiscovery.Senders().LastOrDefault(s => s.Name == _address);
                if (sender.Name == null)
                {
                    Thread.Sleep(200);
                    continue;
                }
                try
                {
                    using var client = new TcpClient();
                    client.Connect(IPAddress.Loopback, sender.Port);
                    _client = client;
                    var reader = new BinaryReader(new BufferedStream(client.GetStream()));
                    while (!_closed)
                    {
                        var frame = Wire.Read(reader, out var data);
                        if ((frame.Type & _types) != 0) SlotOf(frame.Type).Put(frame, data);
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException)
                {
                    Thread.Sleep(200);
                }
            }
        }

        public void Dispose()
        {
            _closed = true;
            _client?.Close();
            _video.Release();
            _audio.Release();
        }

        /// <summary>Frames of one type waiting to be received; the oldest is dropped when it is full.</summary>
        private sealed class Slot
        {
            private const int Capacity = 8;
            private readonly Queue<(OMTMediaFrame Frame, byte[] Data)> _queue = new Queue<(OMTMediaFrame, byte[])>();
            private GCHandle _pin;

            public void Put(OMTMediaFrame frame, byte[] data)
            {
                lock (_queue)
                {
                    if (_queue.Count >= Capacity) _queue.Dequeue();
                    _queue.Enqueue((frame, data));
                    Monitor.PulseAll(_queue);
                }
            }

            public bool Take(int timeoutMs, ref OMTMediaFrame frame)
            {
                lock (_queue)
                {
                    int deadline = Environment.TickCount + timeoutMs;
                    while (_queue.Count == 0)
                    {
                        int left = deadline - Environment.TickCount;
                        if (left <= 0) return false;
                        Monitor.Wait(_queue, left);
                    }
                    var next = _queue.Dequeue();
                    Release();
                    _pin = GCHandle.Alloc(next.Data, GCHandleType.Pinned);
                    frame = next.Frame;
                    frame.Data = _pin.AddrOfPinnedObject();
                    return true;
                }
            }

            public void Release()
            {
                lock (_queue)
                    if (_pin.IsAllocated) _pin.Free();
            }
        }
    }

    /// <summary>Frame layout on the socket: the header fields in order, then DataLength bytes.</summary>
    internal static class Wire
    {
        public static byte[] Pack(OMTMediaFrame f)
        {
            int length = f.Data == IntPtr.Zero ? 0 : Math.Max(0, f.DataLength);
            var ms = new MemoryStream(64 + length);
            var w = new BinaryWriter(ms);
            w.Write((int)f.Type); w.Write(f.Codec);
            w.Write(f.Width); w.Write(f.Height); w.Write(f.Stride);
            w.Write(f.FrameRateN); w.Write(f.FrameRateD); w.Write(f.AspectRatio);
            w.Write(f.Timestamp);
            w.Write(f.SampleRate); w.Write(f.Channels); w.Write(f.SamplesPerChannel);
            w.Write(length);
            w.Flush();
            var packet = new byte[ms.Length + length];
            Array.Copy(ms.GetBuffer(), packet, ms.Length);
            if (length > 0) Marshal.Copy(f.Data, packet, (int)ms.Length, length);
            return packet;
        }

        public static OMTMediaFrame Read(BinaryReader r, out byte[] data)
        {
            var f = new OMTMediaFrame
            {
                Type = (OMTFrameType)r.ReadInt32(), Codec = r.ReadInt32(),
                Width = r.ReadInt32(), Height = r.ReadInt32(), Stride = r.ReadInt32(),
                FrameRateN = r.ReadInt32(), FrameRateD = r.ReadInt32(), AspectRatio = r.ReadSingle(),
                Timestamp = r.ReadInt64(),
                SampleRate = r.ReadInt32(), Channels = r.ReadInt32(), SamplesPerChannel = r.ReadInt32(),
                DataLength = r.ReadInt32(),
            };
            data = r.ReadBytes(f.DataLength);
            if (data.Length != f.DataLength) throw new EndOfStreamException();
            return f;
        }
    }
}
