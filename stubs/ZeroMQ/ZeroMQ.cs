// Stands in for the clrzmq binding (namespace ZeroMQ), which is not served. Only the members that
// CSPhone.Controller.NMQServer and NMQClient call, written from those callers; the sockets are NetMQ's.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NetMQ;
using NetMQ.Sockets;

namespace ZeroMQ {
    public enum SocketType {
        ROUTER,
        DEALER
    }

    public enum SendStatus {
        Sent,
        TryAgain
    }

    public class ZmqContext {
        public static ZmqContext Create() {
            return new ZmqContext();
        }

        public ZmqSocket CreateSocket(SocketType socketType) {
            return new ZmqSocket(socketType == SocketType.ROUTER ? (NetMQSocket)new RouterSocket() : new DealerSocket());
        }
    }

    public class SocketEventArgs : EventArgs {
    }

    /// <summary>
    /// NetMQ sockets are not thread-safe, while the callers send from one thread and poll from
    /// another: every use of the socket is locked on it.
    /// </summary>
    public class ZmqSocket : IDisposable {
        private readonly NetMQSocket socket;
        private bool closed;

        internal ZmqSocket(NetMQSocket socket) {
            this.socket = socket;
        }

        public event EventHandler<SocketEventArgs> ReceiveReady;

        public TimeSpan Linger {
            set { lock (socket) socket.Options.Linger = value; }
        }

        public string LastEndpoint {
            get { lock (socket) return socket.Options.LastEndpoint; }
        }

        public void Bind(string endpoint) {
            lock (socket) socket.Bind(endpoint);
        }

        public void Connect(string endpoint) {
            lock (socket) socket.Connect(endpoint);
        }

        public void Disconnect(string endpoint) {
            lock (socket) socket.Disconnect(endpoint);
        }

        /// <summary>
        /// Returns an empty message when nothing arrives within the timeout.
        /// </summary>
        public ZmqMessage ReceiveMessage(TimeSpan timeout) {
            NetMQMessage received = null;
            lock (socket) {
                socket.TryReceiveMultipartMessage(timeout, ref received);
            }
            ZmqMessage message = new ZmqMessage();
            if (received != null) {
                foreach (NetMQFrame frame in received) {
                    message.Frames.Add(new Frame(frame.ToByteArray()));
                }
            }
            return message;
        }

        /// <summary>
        /// Does not block: a message that cannot be queued now is reported as TryAgain.
        /// </summary>
        public SendStatus SendMessage(ZmqMessage message) {
            lock (socket) {
                return socket.TrySendMultipartMessage(new NetMQMessage(message.Frames.Select(f => f.Buffer))) ? SendStatus.Sent : SendStatus.TryAgain;
            }
        }

        internal bool PollIn() {
            lock (socket) {
                return !closed && socket.Poll(PollEvents.PollIn, TimeSpan.Zero).HasIn();
            }
        }

        internal void RaiseReceiveReady() {
            EventHandler<SocketEventArgs> handler = ReceiveReady;
            if (handler != null) handler(this, new SocketEventArgs());
        }

        public void Close() {
            Dispose();
        }

        public void Dispose() {
            lock (socket) {
                if (closed) return;
                closed = true;
                socket.Dispose();
            }
        }
    }

    /// <summary>
    /// Waits for input on its sockets and raises their ReceiveReady on the polling thread. Setting
    /// Pulse ends a Poll early.
    /// </summary>
    public class Poller : IDisposable {
        // The sockets are checked in short slices, so sends from other threads get the socket lock
        // in between.
        private static readonly TimeSpan slice = TimeSpan.FromMilliseconds(10);
        private readonly List<ZmqSocket> sockets = new List<ZmqSocket>();

        public AutoResetEvent Pulse { get; private set; }

        public Poller() {
            Pulse = new AutoResetEvent(false);
        }

        public void AddSocket(ZmqSocket socket) {
            lock (sockets) sockets.Add(socket);
        }

        public void ClearSockets() {
            lock (sockets) sockets.Clear();
        }

        /// <summary>
        /// Returns the number of sockets whose ReceiveReady was raised; 0 on timeout or Pulse.
        /// </summary>
        public int Poll(TimeSpan timeout) {
            DateTime end = DateTime.UtcNow + timeout;
            while (true) {
                List<ZmqSocket> ready;
                lock (sockets) ready = sockets.Where(s => s.PollIn()).ToList();
                foreach (ZmqSocket socket in ready) {
                    socket.RaiseReceiveReady();
                }
                TimeSpan left = end - DateTime.UtcNow;
                if (ready.Count > 0 || left <= TimeSpan.Zero || Pulse.WaitOne(left < slice ? left : slice)) {
                    return ready.Count;
                }
            }
        }

        public void Dispose() {
            ClearSockets();
        }
    }

    public class Frame {
        public byte[] Buffer { get; private set; }

        internal Frame(byte[] buffer) {
            Buffer = buffer;
        }
    }

    public class ZmqMessage {
        internal readonly List<Frame> Frames = new List<Frame>();

        /// <summary>
        /// Adds a frame in front of the others.
        /// </summary>
        public void Push(byte[] buffer) {
            Frames.Insert(0, new Frame(buffer));
        }

        /// <summary>
        /// Takes off the first frame, and the empty delimiter frame after it if there is one.
        /// Returns null when no frame is left.
        /// </summary>
        public Frame Unwrap() {
            if (Frames.Count == 0) return null;
            Frame first = Frames[0];
            Frames.RemoveAt(0);
            if (Frames.Count > 0 && Frames[0].Buffer.Length == 0) Frames.RemoveAt(0);
            return first;
        }
    }
}
