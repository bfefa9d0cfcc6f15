/*
 * Receives variable updates over UDP. Start binds a UdpClient to the port and runs a
 * BackgroundWorker loop that reads each datagram, checks its frame markers and deserializes the
 * body with protobuf-net as a list of PDataMessage. Each message's values are then copied into the
 * matching entry of the shared Core.Server.alldata dictionary. Stop signals the event and closes
 * the socket.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Dynamic;

using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;

using Ixvino.IMR.Model;
using System.ComponentModel;
using Ixvino.IMR.Protocol;

namespace Ixvino.IMR.Self
{
    public class SelfServer
    {
        private Core.Server coreserver;
        private int selfport;

        private UdpClient udpclient;
        private BackgroundWorker cancelworker;

        /// <summary>
        /// Polled with WaitOne(0), which never blocks; on an AutoResetEvent a successful poll also
        /// clears the signal.
        /// </summary>
        private AutoResetEvent resetevent;

        private UdpClient sendclient = new UdpClient();

        public SelfServer(Core.Server coreserver)
        {

            this.coreserver = coreserver;
        }


        /// <summary>
        /// 在nport上接收自定义协议(SelfProtocol)发来的数据帧，更新帧中所列变量的值
        /// </summary>
        public void Start(int nport)
        {
            selfport = nport;
            resetevent = new AutoResetEvent(false);
            udpclient = new UdpClient(nport);
            cancelworker = new BackgroundWorker();
            cancelworker.DoWork += (sender, e) =>
            {
                var remote = new IPEndPoint(IPAddress.Any, 0);
                while (!resetevent.WaitOne(0))
                {
                    try
                    {
                        var buffer = udpclient.Receive(ref remote);
                        // A frame needs at least four bytes, with 0x29 0x21 first and 0x37 0x52
                        // last; anything else is dropped without a log. For a 10-byte datagram,
                        // the body read is bytes 2 through 7.
                        if (buffer.Length < 4 || buffer[0] != 0x29 || buffer[1] != 0x21 || buffer[buffer.Length - 2] != 0x37 || buffer[buffer.Length - 1] != 0x52) continue;
                        using (var ms = new MemoryStream(buffer, 2, buffer.Length - 4))
                        {
                            foreach (var message in ProtoBuf.Serializer.Deserialize<List<PDataMessage>>(ms))
                            {
                                // Messages with a null FullName, or with a name absent from
                                // alldata, are ignored; no entries are added.
                                if (message.FullName != null && Core.Server.alldata.TryGetValue(message.FullName, out PData data))
                                {
                                    data.Value = message.Value;
                                    data.CalcValue = message.CalcValue;
                                    data.Quality = message.Quality;
                                    data.Timestamp = message.TimeStamp;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors are logged only while the stop event is unset, so the exception
                        // raised by Stop closing the socket is not logged.
                        if (!resetevent.WaitOne(0)) LogHelper.Error(ex, "SelfServer接收数据失败");
                    }
                }
            };
            cancelworker.RunWorkerAsync();
        }

        public void Stop()
        {
            // The null-conditional calls make Stop before Start a no-op.
            resetevent?.Set();
            udpclient?.Close();
        }

    }


}
