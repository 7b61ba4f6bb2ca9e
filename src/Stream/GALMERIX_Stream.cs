/*
 * Keeps a single serial-port or TCP link to a device open, frames outgoing packets and decodes
 * incoming ones on a background thread. Each frame on the wire is a config byte (ID, channel,
 * direction), a 16-bit length, a 16-bit command, the data and a CRC16. The communication thread
 * checks each frame's CRC and routes it by channel and direction: to asynchronous handlers, to a
 * pending terminal Request, or to a Listen loop that answers device-initiated requests. The
 * connection fields, all reads and all writes are serialised by one lock, and ConnectSerialPort or
 * ConnectTCPIP must run before any send, Request, Listen or Ping.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using System.Collections.Generic;
using System.Text;
using BrineVex.DebugConsole;


namespace BrineVex.Stream
{
    public static class GALMERIX_Stream
    {
        /// <summary>
        /// Log source names passed to the debug console: TaskName for normal events and TaskNameErr
        /// for failures. Both are set in the static constructor.
        /// </summary>
        public static readonly string TaskName;
        public static readonly string TaskNameErr;
        public static Encoding Encoding { get; private set; }

        // package comm params
        private static readonly int _package_timeout;	// ms

        // connection params
        private static Socket _socket;
        /// <summary>
        /// At most one of _serial_port and _socket is non-null at a time. Connect* closes the old
        /// link first, and _DestroyConnection sets the open one back to null, which is what
        /// IsConnected and the communication thread test.
        /// </summary>
        private static SerialPort _serial_port;
        private static Thread _thread_communication;
        /// <summary>
        /// Guards the connection fields and every _Read and _Write. It is a Monitor lock, so it is
        /// re-entrant: Ping, Request and Listen can hold it while SendPackage or _Write take it
        /// again on the same thread.
        /// </summary>
        private static object _mutex_connection;
        /// <summary>
        /// Serialises teardown in _DestroyConnection, which can be reached both from the
        /// communication thread and from a sender whose write failed.
        /// </summary>
        private static object _mutex_disconnect;

        // ping params
        private static ManualResetEvent _event_ping;
        /// <summary>
        /// Random token that Ping sends in ASYNCDC_PING. The PONG handler wakes Ping only when the
        /// echoed 4 bytes equal this value.
        /// </summary>
        private static UInt32 _ping_session;

        // statistis
        private static UInt64 _bytes_received;
        /// <summary>
        /// Byte counters for the current connection. They are reset to zero in
        /// _StartConnectionThread, incremented in _Read and _Write, and reported through
        /// EventIOStatisticChanged.
        /// </summary>
        private static UInt64 _bytes_transfered;

        // channels
        public static CChannelAsync ChannelAsync { get; private set; }
        /// <summary>
        /// The terminal channel carries request/response traffic in both directions. Device
        /// responses go to Request, and device requests go to Listen.
        /// </summary>
        public static CChannelReqular ChannelTerminal { get; private set; }

        /// <summary>
        /// True while a serial port or socket is held. It turns false as soon as _DestroyConnection
        /// clears the field, even before the communication thread has noticed.
        /// </summary>
        public static bool IsConnected { get { return ((_serial_port != null) || (_socket != null)); } }

        /// <summary>
        /// Outcome returned by a Listen handler. A NacLow other than NO_ERROR makes Listen send a
        /// NACLOW frame. Otherwise a non-zero NacHigh sends a NACHIGH frame, and (NO_ERROR, 0)
        /// sends nothing extra.
        /// </summary>
        public struct SPackageResult
        {
            public ENacLow NacLow { get; set; }
            public Byte NacHigh { get; set; }

            public SPackageResult(ENacLow nac_low, Byte nac_high)
                : this()
            {
                NacLow = nac_low;
                NacHigh = nac_high;
            }

            public override string ToString()
            {
                return String.Format("{0}.{1}", NacLow, NacHigh);
            }
        }

        /// <summary>
        /// Packs the first frame byte: bits 0–4 hold the ID, bits 5–6 the channel and bit 7 the
        /// direction. For example, REQ (0x1B) on TERMINAL (1) with direction IN (1) gives 0x1B +
        /// 0x20 + 0x80 = 0xBB.
        /// </summary>
        public struct SPackageConfig
        {
            public Byte Cfg { get; set; }

            public EID ID
            {
                get { return (EID)(Cfg & 0x1F); }
                // Clears only the low five bits (mask 0xE0 keeps channel and direction), so
                // setting the ID leaves the other fields intact. The Channel and Direction setters
                // do the same with masks 0x9F and 0x7F.
                set { Cfg = (Byte)((Cfg & 0xE0) | ((Byte)value & 0x1F)); }
            }

            public EChannel Channel
            {
                get { return (EChannel)((Cfg >> 5) & 0x03); }
                set { Cfg = (Byte)((Cfg & 0x9F) | (((Byte)value & 0x03) << 5)); }
            }

            public EDirection Direction
            {
                get { return (EDirection)((Cfg >> 7) & 0x01); }
                set { Cfg = (Byte)((Cfg & 0x7F) | (((Byte)value & 0x01) << 7)); }
            }

            public SPackageConfig(Byte cfg)
                : this()
            {
                Cfg = cfg;
            }

            public SPackageConfig(EID id, EChannel channel, EDirection direction)
                : this()
            {
                // Addition is the same as OR here because each field is masked into its own bit
                // range before shifting, so no carries can cross fields.
                Cfg = (Byte)(((Byte)id & 0x1F) + (((Byte)channel & 0x03) << 5) + (((Byte)direction & 0x01) << 7));
            }

            public override string ToString()
            {
                return String.Format("{0}.{1}.{2}", ID, Channel, Direction);
            }
        }

        /// <summary>
        /// Immutable packet as seen by the program. Data excludes the command, which is kept
        /// separately and written into the header only when the frame is built.
        /// </summary>
        public class CPackage
        {
            private EID _id;
            private EDirection _direction;
            private ECommand _command;
            private Byte[] _data;
            
            public EID ID { get { return _id; } }
            public EDirection Direction { get { return _direction; } }
            public ECommand Command { get { return _command; } }
            public Byte[] Data { get { return _data; } }

            /// <summary>
            /// Concatenates all given arrays in order into one data buffer. Passing no arrays gives
            /// empty data, and a null element throws when its Length is read.
            /// </summary>
            public CPackage(EID id, EDirection direction, ECommand command, params Byte[][] datas)
            {
                _id = id;
                _direction = direction;
                _command = command;

                int buffer_size = 0;
                foreach (Byte[] data in datas)
                {
                    buffer_size += data.Length;
                }
                _data = new Byte[buffer_size];
                int copy_offset = 0;
                foreach (Byte[] data in datas)
                {
                    data.CopyTo(_data, copy_offset);
                    copy_offset += data.Length;
                }
            }



            /// <summary>
            /// Builds the wire frame: 5-byte header (config byte, length, command), then data, then
            /// the CRC. For example, 4 data bytes produce a length field of 6 and an 11-byte buffer
            /// (5 + 4 + 2).
            /// </summary>
            public Byte[] GetPackageBuffer(EChannel channel)
            {
                Byte[] header = new Byte[5];
                header[0] = new SPackageConfig(_id, channel, _direction).Cfg;
                // The length counts the 2 command bytes plus data but not the CRC, which lets the
                // receiver read the command and data together as one body of that length.
                // Multi-byte fields use BitConverter's machine byte order.
                BitConverter.GetBytes((UInt16)(_data.Length + 2)).CopyTo(header, 1);
                BitConverter.GetBytes((UInt16)_command).CopyTo(header, 3);
                // The CRC covers the header and data together, matching the receiver's check over
                // its 3-byte header plus the body (command + data).
                ushort crc16 = _CalculateCrc(header, _data);

                Byte[] buffer = new Byte[header.Length + _data.Length + 2];
                header.CopyTo(buffer, 0);
                _data.CopyTo(buffer, header.Length);
                BitConverter.GetBytes(crc16).CopyTo(buffer, buffer.Length - 2);

                return buffer;
            }
        }

        public abstract class CChannel
        {
            public EChannel Channel { get; private set; }

            internal CChannel(EChannel channel)
            {
                Channel = channel;
            }
        }

        /// <summary>
        /// Channel for fire-and-forget packets. Incoming ones are dispatched by command to a
        /// registered handler, and outgoing ones are written without waiting for any reply.
        /// </summary>
        public class CChannelAsync : CChannel
        {
            private Dictionary<ECommand, Action<EID, Byte[]>> _dict_handlers;
            
            internal CChannelAsync()
                : base(EChannel.ASYNC)
            {
                _dict_handlers = new Dictionary<ECommand, Action<EID, Byte[]>>();
            }


            /// <summary>
            /// Runs on the communication thread, so a handler that blocks stops all frame reading
            /// until it returns. A command with no registered handler is dropped without logging.
            /// </summary>
            internal void ProcessPackage(CPackage package_request)
            {
                Action<EID, Byte[]> handler;
                _dict_handlers.TryGetValue(package_request.Command, out handler);
                if (handler != null) handler(package_request.ID, package_request.Data);
            }



            /// <summary>
            /// A second registration for the same command replaces the first, and only one handler
            /// per command is kept.
            /// </summary>
            public void RegisterHandler(ECommand command, Action<EID, Byte[]> handler)
            {
                _dict_handlers[command] = handler;
            }



            /// <summary>
            /// Throws CConnectionNotEstablishedException when no link is open. Holding
            /// _mutex_connection across the check and the write keeps the link from being swapped
            /// between them.
            /// </summary>
            public void SendPackage(CPackage package, String task_name)
            {
                lock (_mutex_connection)
                {
                    if (!IsConnected) throw new CConnectionNotEstablishedException(task_name);
                    try 
                    {
                        Byte[] buffer = package.GetPackageBuffer(Channel);
                        _Write(buffer);
                    }
                    catch (System.IO.IOException)
                    {
                        // I/O and socket failures are logged and the connection is torn down, but
                        // the exception is not passed to the caller, so SendPackage returns
                        // normally after a failed write.
                        GALMERIX_DebugConsole.DBG(TaskNameErr, "IO exception occurs while ChannelAsync.SendPackage() Communication thread terminated");
                        _DestroyConnection();
                    }
                    catch (SocketException)
                    {
                        GALMERIX_DebugConsole.DBG(TaskNameErr, "Socket exception occurs while ChannelAsync.SendPackage() Communication thread terminated");
                        _DestroyConnection();
                    }
                }
            }
        }

        /// <summary>
        /// Pairs outgoing requests with their responses and hands incoming device requests to a
        /// single Listen loop. The two directions use separate events and locks, so a Request and a
        /// Listen can run at the same time.
        /// </summary>
        public class CChannelReqular : CChannel
        {
            /// <summary>
            /// A response or request is accepted from the communication thread only while the
            /// matching flag is set, and anything arriving otherwise is discarded.
            /// </summary>
            private bool _is_waiting_response;
            private bool _is_listening_request;
            private CPackage _package_response;
            private CPackage _package_request;
            private Dictionary<ECommand, Func<EID, Byte[], Action<bool, Byte[][]>, SPackageResult>> _dict_handlers;
            private AutoResetEvent _event_package_response;
            private AutoResetEvent _event_package_request;
            private object _package_response_mutex;
            private object _package_request_mutex;
            private object _channel_request_mutex;
            private object _channel_listen_mutex;

            internal CChannelReqular(EChannel channel)
                : base(channel)
            {
                _dict_handlers = new Dictionary<ECommand, Func<EID, Byte[], Action<bool, Byte[][]>, SPackageResult>>();
                _event_package_response = new AutoResetEvent(false);
                _event_package_request = new AutoResetEvent(false);
                _package_response_mutex = new object();
                _package_request_mutex = new object();
                _channel_request_mutex = new object();
                _channel_listen_mutex = new object();
            }

            /// <summary>
            /// Stores the first response after Request armed the flag and clears the flag. Any
            /// further response, such as later ACKCONT parts, is dropped until the next Request.
            /// </summary>
            internal void SetResponse(CPackage package)
            {
                lock (_package_response_mutex)
                {
                    if (_is_waiting_response)
                    {
                        _package_response = package;
                        _is_waiting_response = false;
                        _event_package_response.Set();
                    }
                }
            }

            /// <summary>
            /// If the listener has not yet taken a stored request, a newer one overwrites it,
            /// because the auto-reset event stays signalled only once.
            /// </summary>
            internal void SetRequest(CPackage package)
            {
                lock (_package_request_mutex)
                {
                    if (_is_listening_request)
                    {
                        _package_request = package;
                        _event_package_request.Set();
                    }
                }
            }




            /// <summary>
            /// The handler receives the request ID, its data and a reply callback. Calling the
            /// callback with false sends ACKCONT and with true sends ACKEND. The returned
            /// SPackageResult decides whether a NACK follows.
            /// </summary>
            public void RegisterHandler(ECommand command, Func<EID, Byte[], Action<bool, Byte[][]>, SPackageResult> handler)
            {
                _dict_handlers[command] = handler;
            }



            /// <summary>
            /// Sends a request on this channel and waits up to _package_timeout (5000 ms) for the
            /// device's reply. It returns only an ACKEND or ACKCONT package. Timeouts, NACLOW,
            /// NACHIGH and any other ID are turned into exceptions.
            /// </summary>
            public CPackage Request(CPackage package, String task_name, Func<Byte [], object> func_nac1_parser)
            {
                CPackage package_response;

                // Only one Request runs at a time per channel, because a single response slot
                // cannot tell two outstanding requests apart.
                lock (_channel_request_mutex)
                {
                    // set flag for subscribe response channel
                    lock (_package_response_mutex)
                    {
                        // Arming happens before the send so a fast response is not lost. Reset
                        // also clears a late response left over from an earlier timed-out request,
                        // whose flag stayed set.
                        _package_response = null;
                        _is_waiting_response = true;
                        _event_package_response.Reset();
                    }



                    // request channel (send request package)
                    lock (_mutex_connection)
                    {
                        if (!IsConnected) throw new CConnectionNotEstablishedException(task_name);
                        try 
                        {
                            Byte[] buffer = package.GetPackageBuffer(Channel);
                            _Write(buffer);
                        }
                        catch (System.IO.IOException)
                        {
                            // Unlike SendPackage, a failed write here is rethrown as a connection
                            // error, so the caller does not also wait out the response timeout.
                            GALMERIX_DebugConsole.DBG(TaskNameErr, "IO exception occurs while ChannelReqular.Request() Communication thread terminated");
                            _DestroyConnection();
                            throw new CConnectionNotEstablishedException(task_name);
                        }
                        catch (SocketException)
                        {
                            GALMERIX_DebugConsole.DBG(TaskNameErr, "Socket exception occurs while ChannelReqular.Request() Communication thread terminated");
                            _DestroyConnection();
                            throw new CConnectionNotEstablishedException(task_name);
                        }
                    }



                    // wait timeout for response package
                    // package response always received from other thread
                    _event_package_response.WaitOne(_package_timeout);
                    // The slot is read under the lock whether or not the wait succeeded, so a
                    // response arriving just after the timeout can still be picked up here.
                    lock (_package_response_mutex)
                    {
                        package_response = _package_response;
                        _package_response = null;
                    }

                    // response checks
                    if (package_response == null)
                    {
                        throw new CResponseTimeoutException(task_name, package);
                    }
                    else if (package_response.ID == EID.NACLOW)
                    {
                        // The NACLOW reason is the first data byte. An empty body is reported as
                        // 0, which is NO_ERROR.
                        throw new CResponseNacLowException(task_name, package_response, (ENacLow)(package_response.Data.Length > 0 ? package_response.Data[0] : 0));
                    }
                    else if (package_response.ID == EID.NACHIGH)
                    {
                        // The NACHIGH body is passed raw to the caller's parser. Without a parser,
                        // the exception's NacHigh is null.
                        throw new CResponseNacHighException(task_name, package_response, func_nac1_parser != null ? func_nac1_parser(package_response.Data) : null);
                    }
                    else if ((package_response.ID != EID.ACKEND) && (package_response.ID != EID.ACKCONT))
                    {
                        throw new CInvalidIDOfResponseException(task_name, package_response);
                    }
                }




                // Returned packet holds the response ID (ACKEND or ACKCONT), the echoed command
                // and the data without the command.
                return package_response;
            }

            



            /// <summary>
            /// Serves device requests on this channel forever and never returns normally. It ends
            /// only by an exception, for example when the link is down at the moment a request is
            /// taken.
            /// </summary>
            public void Listen(String task_name)
            {
                lock (_channel_listen_mutex)
                {
                    // From here on the communication thread may store requests. The flag is never
                    // cleared, even after Listen has thrown.
                    lock (_package_request_mutex) _is_listening_request = true;
                    while (true)
                    {
                        Action<bool, Byte[][]> reply_datas_processor = null;

                        // Blocks with no timeout until SetRequest signals a new request.
                        _event_package_request.WaitOne();
                        {
                            CPackage _package_request_received = null;
                            lock (_package_request_mutex)
                            {
                                // Taking the request and clearing the slot under one lock keeps
                                // SetRequest from overwriting it mid-read.
                                _package_request_received = _package_request;
                                _package_request = null;
                            }

                            // check if requested connection is active
                            lock (_mutex_connection)
                            {
                                // The check and all replies run under _mutex_connection. The
                                // handler therefore runs with the lock held, which blocks other
                                // senders and the communication thread's reads until it returns.
                                if (!IsConnected) throw new CConnectionNotEstablishedException(task_name);
                                try 
                                {
                                    // getting response data
                                    SPackageResult result = new SPackageResult(ENacLow.UNKNOWN_CMD, 0);
                                    // When no handler is registered the result stays (UNKNOWN_CMD,
                                    // 0), so the device gets a NACLOW UNKNOWN_CMD reply.
                                    Func<EID, Byte[], Action<bool, Byte[][]>, SPackageResult> callback;
                                    _dict_handlers.TryGetValue(_package_request_received.Command, out callback);
                                    if (callback != null)
                                    {
                                        // The reply callback is built fresh for each request, so
                                        // it captures that request's command. Its writes take the
                                        // re-entrant connection lock on the same thread.
                                        result = callback(_package_request_received.ID, _package_request_received.Data, reply_datas_processor ?? (reply_datas_processor = (is_last, datas) =>
                                        {
                                            // send responses acck cont/end
                                            CPackage package_response = new CPackage(is_last ? EID.ACKEND : EID.ACKCONT,
                                                                                     EDirection.IN,
                                                                                     _package_request_received.Command,
                                                                                     datas);

                                            Byte[] buffer = package_response.GetPackageBuffer(Channel);
                                            _Write(buffer);
                                        }));
                                    }

                                    // nac send
                                    if (result.NacLow != ENacLow.NO_ERROR)
                                    {
                                        // NACLOW wins over NACHIGH. The reason byte is the data,
                                        // and the command is echoed so the device can match it.
                                        CPackage package_response = new CPackage(EID.NACLOW,
                                                                                 EDirection.IN,
                                                                                 _package_request_received.Command,
                                                                                 new Byte[] { (Byte)result.NacLow });

                                        Byte[] buffer = package_response.GetPackageBuffer(Channel);
                                        _Write(buffer);
                                    }
                                    else if (result.NacHigh != 0x00)
                                    {
                                        // Sent only when NacLow is NO_ERROR, carrying the
                                        // handler's single NacHigh byte.
                                        CPackage package_response = new CPackage(EID.NACHIGH,
                                                                                 EDirection.IN,
                                                                                 _package_request_received.Command,
                                                                                 new Byte[] { result.NacHigh });

                                        Byte[] buffer = package_response.GetPackageBuffer(Channel);
                                        _Write(buffer);
                                    }
                                }
                                catch (System.IO.IOException)
                                {
                                    GALMERIX_DebugConsole.DBG(TaskNameErr, "IO exception occurs while ChannelReqular.Listen() Communication thread terminated");
                                    // The failure is logged and the link closed, but the loop
                                    // keeps waiting. The next request taken then throws at the
                                    // IsConnected check above.
                                    _DestroyConnection();
                                }
                                catch (SocketException)
                                {
                                    GALMERIX_DebugConsole.DBG(TaskNameErr, "Socket exception occurs while ChannelReqular.Listen() Communication thread terminated");
                                    _DestroyConnection();
                                }
                            }
                        }
                    }
                }
            }
        }



        /// <summary>
        /// Base for every communication error. It keeps the task name and the package involved,
        /// which is null when there is none.
        /// </summary>
        public class CCommunicationException : Exception
        {
            public String TaskName { get; private set; }
            public CPackage Package { get; private set; }
            public override string Message { get { return base.Message; } }

            public CCommunicationException(String task_name, CPackage package, String message)
                : base(message)
            {
                TaskName = task_name;
                Package = package;

                // Every construction writes the message to the debug console, so creating an
                // exception logs it even if it is never thrown.
                GALMERIX_DebugConsole.DBG(task_name, message);
            }

            /// <summary>
            /// Logs the message again under the stored task name.
            /// </summary>
            public void ToDebug()
            {
                GALMERIX_DebugConsole.DBG(TaskName, Message);
            }
        }

        public class CConnectionNotEstablishedException : CCommunicationException
        {
            public CConnectionNotEstablishedException(String task_name)
                : base(task_name, null, GALMERIX_Localization.GetCurrentLocalization("Connection not established"))
            { }
        }
        /// <summary>
        /// The doubled braces in the format text are String.Format escapes and appear as single
        /// literal braces.
        /// </summary>
        public class CInvalidHostAddressException : CCommunicationException
        {
            public CInvalidHostAddressException(String task_name, String host_address)
                : base(task_name, null, String.Format(GALMERIX_Localization.GetCurrentLocalization("Invalid host address: `\nShould be as {{host or IP address}}:{{port}}"), host_address))
            { }
        }
        /// <summary>
        /// Reads package.Command, so the package passed in must not be null.
        /// </summary>
        public class CResponseTimeoutException : CCommunicationException 
        {
            public CResponseTimeoutException(String task_name, CPackage package)
                : base(task_name, package, String.Format(GALMERIX_Localization.GetCurrentLocalization("Response timeout for `"), package.Command))
            { }
        }
        /// <summary>
        /// Keeps the decoded NACLOW reason so callers can branch on it.
        /// </summary>
        public class CResponseNacLowException : CCommunicationException
        {
            public ENacLow NacLow { get; private set; }

            public CResponseNacLowException(String task_name, CPackage package, ENacLow nac_low)
                : base(task_name, package, String.Format(GALMERIX_Localization.GetCurrentLocalization("Response error NACLOW ` for `"), nac_low, package.Command))
            {
                NacLow = nac_low;
            }
        }
        /// <summary>
        /// Holds whatever the caller's parser produced from the NACHIGH body, or null.
        /// </summary>
        public class CResponseNacHighException : CCommunicationException
        {
            public Object NacHigh { get; private set; }

            public CResponseNacHighException(String task_name, CPackage package, Object nac_high)
                : base(task_name, package, String.Format(GALMERIX_Localization.GetCurrentLocalization("Response error NACHIGH ` for `"), nac_high, package.Command))
            {
                NacHigh = nac_high;
            }
        }
        public class CResponseCommandErrorException : CCommunicationException
        {
            public CResponseCommandErrorException(String task_name, CPackage package, String reason)
                : base(task_name, package, String.Format(GALMERIX_Localization.GetCurrentLocalization("Command ` fails: `"), package.Command, reason))
            { }
        }
        public class CResponseInvalidSessionIDException : CCommunicationException
        {
            public CResponseInvalidSessionIDException(String task_name, CPackage package)
                : base(task_name, package, String.Format(GALMERIX_Localization.GetCurrentLocalization("Invalid session ID of response for command `"), package.Command))
            { }
        }
        public class CResponseInvalidDataLengthException : CCommunicationException
        {
            public CResponseInvalidDataLengthException(String task_name, CPackage package)
                : base(task_name, package, String.Format(GALMERIX_Localization.GetCurrentLocalization("Invalid data length of response for command `"), package.Command))
            { }
        }
        public class CInvalidIDOfResponseException : CCommunicationException
        {
            public CInvalidIDOfResponseException(String task_name, CPackage package)
                : base(task_name, package, String.Format(GALMERIX_Localization.GetCurrentLocalization("Invalid ID (`) of response for command `"), package.ID, package.Command))
            { }
        }





        #region private

        /// <summary>
        /// Copying the event into a local keeps a subscriber that unsubscribes between the null
        /// test and the call from causing a null invocation. TaskEx.Run means the caller never
        /// waits for subscribers, and notifications are not guaranteed to arrive in order.
        /// </summary>
        private static void _ConnectionChanged(bool is_connected)
        {
            Action<bool> _event_connection_changed = EventConnectionChanged;
            if (_event_connection_changed != null) System.Threading.Tasks.TaskEx.Run(() => _event_connection_changed(is_connected));
        }

        private static void _IOStatisticChanged(UInt64 bytes_received, UInt64 bytes_transfered)
        {
            Action<UInt64, UInt64> _event_io_statistic_changed = EventIOStatisticChanged;
            if (_event_io_statistic_changed != null) System.Threading.Tasks.TaskEx.Run(() => _event_io_statistic_changed(bytes_received, bytes_transfered));
        }

        /// <summary>
        /// Joins header and body into one array so the checksum runs over them as one stream.
        /// </summary>
        private static UInt16 _CalculateCrc(Byte[] header, Byte[] data)
        {
            Byte[] buffer = new Byte[header.Length + data.Length];
            header.CopyTo(buffer, 0);
            data.CopyTo(buffer, header.Length);
            return _CalculateCrc(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Byte-wise CRC16 starting at 0 with no final XOR. For the single byte 0x01: crc = 1, temp
        /// = (1 ^ 0x10) &amp; 0xFF = 0x11, crc = 0x1100 ^ 0x88 ^ 0x01 = 0x1189. An empty range
        /// yields 0.
        /// </summary>
        private static UInt16 _CalculateCrc(Byte[] buffer, int offset, int length)
        {
            UInt16 crc = 0;
            while (length > 0)
            {
                crc ^= buffer[offset++];
                UInt16 temp = (UInt16)((crc ^ (crc << 4)) & 0xFF);
                crc = (UInt16)(((crc >> 8) ^ (temp << 8)) ^ (temp << 3) ^ (temp >> 4));
                length -= 1;
            }
            return crc;
        }



        /// <summary>
        /// Number of bytes already received and waiting. It is 0 when no link is open.
        /// </summary>
        private static int _Available
        {
            get
            {
                if (_serial_port != null) return _serial_port.BytesToRead;
                if (_socket != null) return _socket.Available;
                return 0;
            }

        }

        /// <summary>
        /// Drops only bytes that have already arrived, so it resynchronises by discarding the rest
        /// of a bad frame.
        /// </summary>
        private static void _DiscardInBuffer()
        {
            if (_serial_port != null)
            {
                _serial_port.DiscardInBuffer();
            }
            else if (_socket != null)
            {
                // The socket is drained in 64-byte chunks until Available reports nothing left.
                Byte[] parts = new byte[64];
                while (_socket.Available > 0) _socket.Receive(parts);
            }
        }

        /// <summary>
        /// Fills exactly count bytes or throws, looping over partial reads. The connection lock is
        /// held for the whole read, so writers wait while a frame is still arriving.
        /// </summary>
        private static void _Read(Byte[] buffer, int offset, int count)
        {
            lock (_mutex_connection)
            {
                if (_serial_port != null)
                {
                    int read;
                    while (count > 0)
                    {
                        // With the 500 ms ReadTimeout set in ConnectSerialPort, a stalled read
                        // throws TimeoutException, which the communication thread turns into a
                        // resync.
                        read = _serial_port.Read(buffer, offset, count);
                        count -= read;
                        offset += read;
                        // Counts every byte read, including bytes of frames later rejected for a
                        // bad CRC.
                        _bytes_received += (UInt64)read;
                    }
                }
                else if (_socket != null)
                {
                    int read;
                    while (count > 0)
                    {
                        read = _socket.Receive(buffer, offset, count, SocketFlags.None);
                        // Nothing read means the device has closed the connection.
                        if (read == 0) throw new SocketException((int)SocketError.ConnectionReset);
                        count -= read;
                        offset += read;
                        _bytes_received += (UInt64)read;
                    }
                }
                else throw new InvalidOperationException("Connection not established.");
            }
            // The statistics event fires after the lock is released, so subscribers never run
            // under it.
            _IOStatisticChanged(_bytes_received, _bytes_transfered);
        }

        private static void _Write(Byte[] buffer)
        {
            _Write(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Writes the whole range in one call to the port or socket and adds count to the sent
        /// total. Without a link it throws InvalidOperationException.
        /// </summary>
        private static void _Write(Byte[] buffer, int offset, int count)
        {
            lock (_mutex_connection)
            {
                if (_serial_port != null)
                {
                    _serial_port.Write(buffer, offset, count);
                    _bytes_transfered += (UInt64)count;
                }
                else if (_socket != null)
                {
                    _socket.Send(buffer, offset, count, SocketFlags.None);
                    _bytes_transfered += (UInt64)count;
                }
                else throw new InvalidOperationException("Connection not established.");
            }
            _IOStatisticChanged(_bytes_received, _bytes_transfered);
        }



        /// <summary>
        /// Called with _mutex_connection held and after the port or socket field is set, which the
        /// new thread reads to know what it serves.
        /// </summary>
        private static void _StartConnectionThread()
        {
            _thread_communication = new Thread(_CommunicationThread);
            _thread_communication.Start();
            _bytes_received = _bytes_transfered = 0;
            _IOStatisticChanged(_bytes_received, _bytes_transfered);
            _ConnectionChanged(true);
        }

        /// <summary>
        /// Closes whichever link is open and sets its field to null. Close errors are swallowed
        /// because the aim is only to release the link. ConnectionChanged(false) is raised even
        /// when nothing was open.
        /// </summary>
        private static void _DestroyConnection()
        {
            lock (_mutex_disconnect)
            {
                if (_serial_port != null)
                {
                    try
                    {
                        if (_serial_port.IsOpen) _serial_port.Close();
                    }
                    catch (Exception)
                    {

                    }
                    finally
                    {
                        _serial_port = null;
                    }
                }
                else if (_socket != null)
                {
                    try
                    {
                        // Disconnect(false) is tried first, but the socket is closed in finally
                        // even if that fails.
                        if (_socket.Connected) _socket.Disconnect(false);
                    }
                    catch (Exception)
                    {

                    }
                    finally
                    {
                        _socket.Close();
                        _socket = null;
                    }
                }
            }
            _ConnectionChanged(false);
        }



        /// <summary>
        /// Body of the reader thread. It polls for frames, validates them and dispatches by
        /// channel. Framing errors and timeouts resynchronise and continue, while I/O, socket and
        /// other failures end the thread and close the link.
        /// </summary>
        private static void _CommunicationThread()
        {
            if (_serial_port != null)
            {
                GALMERIX_DebugConsole.DBG(TaskName, "Communication thread started on {0} (BaudRate:{1}, Parity:{2}, StopBits:{3})", _serial_port.PortName, _serial_port.BaudRate, _serial_port.Parity, _serial_port.StopBits);
            }
            else if (_socket != null)
            {
                IPEndPoint addr = _socket.RemoteEndPoint as IPEndPoint;
                if (addr != null) GALMERIX_DebugConsole.DBG(TaskName, "Communication thread started on TCP/IP socket (Host:{0}, Port:{1})", addr.Address, addr.Port);
            }


            // Bytes received before the thread starts may be part of a frame, so they are dropped
            // to begin on a frame boundary.
            _DiscardInBuffer();
            // The thread serves the connection it was started for, and ends once a failed write
            // elsewhere has torn that one down.
            object connection = (object)_serial_port ?? _socket;
            try
            {
                for (;;)
                {
                    try
                    {
                        DateTime? timeout = null;
                        Byte[] header = null;
                        Byte[] body = null;
                        Byte[] crc = new Byte[2];
                        UInt16 body_length = 0;
                        // Frame reading starts only once the first byte has been seen. The timeout
                        // is measured from that moment, so a frame whose header does not complete
                        // within _package_timeout (5000 ms) raises TimeoutException and the input
                        // is flushed to resynchronise.
                        while (true)
                        {
                            // Returning here skips the catch blocks, so the already torn-down
                            // connection is not destroyed again.
                            if (((object)_serial_port ?? _socket) != connection) return;
                            if (timeout != null)
                            {
                                // timeout
                                if ((DateTime.Now - (DateTime)timeout).TotalMilliseconds > _package_timeout) throw new TimeoutException("Incoming packet receiving timeout");

                                // Waits for the 3-byte config and length fields before committing
                                // to a read. The body and CRC then come through blocking _Read
                                // calls bounded by the 500 ms device timeout.
                                if ((header == null) && (_Available >= 3))
                                {
                                    // header
                                    header = new Byte[3];
                                    _Read(header, 0, 3);
                                    // body_length comes straight from the wire. Up to 65535 bytes
                                    // are allocated and read before the CRC can be checked.
                                    body_length = BitConverter.ToUInt16(header, 1);
                                    body = new Byte[body_length];

                                    // body
                                    _Read(body, 0, body_length);

                                    // crc
                                    _Read(crc, 0, 2);

                                    break;
                                }
                            }
                            else if (_Available > 0)
                            {
                                // pending
                                timeout = DateTime.Now;
                            }
                            // The 1 ms sleep keeps the polling loop from spinning a core while
                            // idle.
                            Thread.Sleep(1);
                        }



                        // checking crc
                        SPackageConfig cfg = new SPackageConfig(header[0]);
                        // The received CRC is compared with one computed over the 3-byte header
                        // and the body, the same bytes GetPackageBuffer covered on the sending
                        // side.
                        UInt16 rcv_crc16 = BitConverter.ToUInt16(crc, 0);
                        UInt16 data_crc16 = _CalculateCrc(header, body);
                        // The command is decoded before the CRC check only so the error logs can
                        // show it. For bodies shorter than 2 bytes it is reported as 0.
                        ECommand command = (ECommand)(body_length >= 2 ? BitConverter.ToUInt16(body, 0) : 0);
                        if (rcv_crc16 == data_crc16)
                        {
                            EChannel channel = cfg.Channel;
                            EDirection direction = cfg.Direction;
                            // A body needs at least the 2 command bytes. Shorter frames pass the
                            // CRC but are logged and the input is flushed.
                            if (body_length >= 2)
                            {
                                // Strips the command, so package data holds only the payload. A
                                // length of 2 gives empty data.
                                Byte[] data = new Byte[body_length - 2];
                                Array.Copy(body, 2, data, 0, body_length - 2);

                                CPackage package = new CPackage(cfg.ID, direction, command, data);

                                // check IN/OUT
                                if (channel == EChannel.ASYNC)
                                {
                                    // Only IN packets on the async channel are handled. OUT
                                    // packets there, and any packet on ECR or USER, are dropped.
                                    if (direction == EDirection.IN)
                                    {
                                        ChannelAsync.ProcessPackage(package);
                                    }
                                }
                                else if (channel == EChannel.TERMINAL)
                                {
                                    // OUT on the terminal channel is a reply to our Request, and
                                    // IN is a device request for Listen.
                                    if (direction == EDirection.OUT) ChannelTerminal.SetResponse(package);
                                    else if (direction == EDirection.IN) ChannelTerminal.SetRequest(package);
                                }
                            }
                            else
                            {
                                GALMERIX_DebugConsole.DBG(TaskNameErr, String.Format("Wrong package length: {0}->{1} - {2:X} <> {3:X}", cfg, command, rcv_crc16, data_crc16));
                                // Flushing drops whatever followed, since the stream position can
                                // no longer be trusted.
                                _DiscardInBuffer();
                            }
                        }
                        else
                        {
                            GALMERIX_DebugConsole.DBG(TaskNameErr, String.Format("Wrong package CRC16: {0}->{1} - {2:X} <> {3:X}", cfg, command, rcv_crc16, data_crc16));
                            _DiscardInBuffer();
                        }
                    }
                    catch (TimeoutException)
                    {
                        // Raised by the 5000 ms frame timeout or a serial read timeout. The
                        // partial frame is discarded and the loop starts on the next frame.
                        GALMERIX_DebugConsole.DBG(TaskNameErr, "Packet receiving timeout");
                        _DiscardInBuffer();
                    }
                    // The socket's receive timeout (WouldBlock under Mono) resynchronises the same
                    // way as the serial port's.
                    catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut || ex.SocketErrorCode == SocketError.WouldBlock)
                    {
                        // The thread stays alive after a socket receive timeout, exactly as after
                        // a serial one.
                        GALMERIX_DebugConsole.DBG(TaskNameErr, "Packet receiving timeout");
                        _DiscardInBuffer();
                    }
                }
            }
            catch (ThreadAbortException)
            {
                // Reached when Disconnect aborts the thread. Closing the link here is what makes
                // IsConnected false once Disconnect's Join returns.
                GALMERIX_DebugConsole.DBG(TaskName, "Communication thread terminated");
                _DestroyConnection();
            }
            catch (System.IO.IOException)
            {
                // Unrecoverable I/O failure ends the thread and closes the link.
                GALMERIX_DebugConsole.DBG(TaskNameErr, "IO exception occurs! Communication thread terminated");
                _DestroyConnection();
            }
            catch (SocketException)
            {
                GALMERIX_DebugConsole.DBG(TaskNameErr, "Socket exception occurs! Communication thread terminated");
                _DestroyConnection();
            }
            catch (Exception ex)
            {
                // Any other error, including one thrown by an async handler, also ends the thread
                // and closes the link.
                GALMERIX_DebugConsole.DBG(TaskNameErr, String.Format("Abnormal communication thread termination: {0}", ex.Message));
                _DestroyConnection();
            }
        }

        #endregion



        #region structs & enums

        /// <summary>
        /// Reason codes sent as the single data byte of a NACLOW frame. Listen reports UNKNOWN_CMD
        /// for commands without a handler.
        /// </summary>
        public enum ENacLow : Byte
        {
            NO_ERROR = 0,	//!< нет ошибкок
            CANNOT_EXECUTE,  	//!< ошибка запуска команды
            CANNOT_PROCESS,	//!< ошибка обработки команды
            UNKNOWN_CMD,	//!< неизвестная команда
            TOO_MUCH_DATA,	//!< слишком много данных
            NOT_ENOUGHT_DATA,	//!< слишком мало данных
            ERROR_IN_DATA,	//!< неверные данные
            UNKNOWN_ID,	//!< неверный идентификатор
            IMPOSSIBLE,	//!< impossible command
        }

        /// <summary>
        /// 16-bit command codes carried in each frame right after the length.
        /// </summary>
        public enum ECommand : UInt16
        {
            UNKNOWN = 0x0000,
            UCFE_GET_VOLUMES = 0xC000,
            UCFE_GET_VOLUME_INFO = 0xC001,
            UCFE_GET_DIRECTORY_CONTENT = 0xC002,
            UCFE_FILE_IO = 0xC003,
            UCFE_FILE_LOCAL_COPY_OR_MOVE = 0xC004,
            UCFE_CREATE_DIRECTORY = 0xC005,
            UCFE_RENAME_OR_MOVE = 0xC006,
            UCFE_REMOVE = 0xC007,
            UCFE_CHANGE_TIMEDATE_ATTRS = 0xC008,
            UCFE_FORMAT_DF_AND_RESET = 0xC0FF,

            ASYNCRC_SCREEN_FRAME = 0xB000,
            ASYNCRC_STATUS_FRAME = 0xB001,
            ASYNCRC_KEYBOARD_FRAME = 0xB002,
            ASYNCRC_SCREEN_REQUEST = 0xB010,
            ASYNCRC_STATUS_REQUEST = 0xB011,

            ASYNCDC_DBG_MESSAGE = 0xF000,
            ASYNCDC_DBG_FLUSH = 0xF001,
            ASYNCDC_CONSOLE_COMMAND = 0xF100,

            ASYNCDC_DENY_DBGU_ALTERNATIVE_FUNCTION = 0xFF00,

            ASYNCDC_ECHO = 0xFFF0,
            ASYNCDC_PING = 0xFFFE,
            ASYNCDC_PONG = 0xFFFF
        }

        /// <summary>
        /// Frame IDs. All values fit in 5 bits, as they must for SPackageConfig's 0x1F mask.
        /// </summary>
        public enum EID : byte
        {
            ERROR = 0x00,
            RESET = 0x01,
            REQ = 0x1B,
            CAN = 0x18,
            NEXT = 0x0C,
            ACKEND = 0x06,
            ACKCONT = 0x1D,
            NACLOW = 0x15,
            NACHIGH = 0x04
        }

        /// <summary>
        /// Stored in a single bit of the config byte.
        /// </summary>
        public enum EDirection
        {
            OUT = 0x00,
            IN = 0x01
        }

        /// <summary>
        /// Stored in two bits of the config byte, so exactly these four values fit.
        /// </summary>
        public enum EChannel
        {
            ECR = 0,
            TERMINAL = 1,
            USER = 2,
            ASYNC = 3
        }

        /// <summary>
        /// Two kinds of link, matching the serial and TCP connect paths.
        /// </summary>
        public enum EConnectionType
        {
            SerialPort = 0,
            TCPIP = 1
        }

        #endregion



        /// <summary>
        /// Runs once before first use of the class. It creates locks, events and both channels and
        /// registers the built-in async handlers, so these exist before any connect call.
        /// </summary>
        static GALMERIX_Stream()
        {
            TaskName = "_sysStream";
            TaskNameErr = "_errStream";

            // One timeout serves both Request's response wait and the incoming frame timeout.
            _package_timeout = 5000;

            // mutexes
            _mutex_connection = new object();
            // Code page 1251 is the Windows Cyrillic encoding exposed through the Encoding
            // property.
            _mutex_disconnect = new object();

            // events
            _event_ping = new ManualResetEvent(false);

            // etc
            Encoding = Encoding.GetEncoding(1251);

            // channels
            ChannelAsync = new CChannelAsync();
            // The terminal channel's Request and Listen are the only request/response path. The
            // async channel is used for unanswered traffic.
            ChannelTerminal = new CChannelReqular(EChannel.TERMINAL);

            // echo,[ping]
            ChannelAsync.RegisterHandler(ECommand.ASYNCDC_ECHO, (id, data) =>
            {
                // Returns the 4-byte echo payload unchanged with direction IN. Payloads of any
                // other length are ignored.
                if (data.Length == 4) ChannelAsync.SendPackage(new CPackage(EID.REQ, EDirection.IN, ECommand.ASYNCDC_ECHO, data), TaskName);
            });
            ChannelAsync.RegisterHandler(ECommand.ASYNCDC_PING, (id, data) =>
            {
                // Answers a device ping with a PONG carrying the same 4 bytes, the mirror of what
                // Ping expects back.
                if (data.Length == 4) ChannelAsync.SendPackage(new CPackage(EID.REQ, EDirection.OUT, ECommand.ASYNCDC_PONG, data), TaskName);
            });


            // debuguart warning
            ChannelAsync.RegisterHandler(ECommand.ASYNCDC_DENY_DBGU_ALTERNATIVE_FUNCTION, (id, data) =>
            {
                // On an empty request, replies with the byte form of the
                // DenyDBGUAlternativeFunction setting.
                if (data.Length == 0) ChannelAsync.SendPackage(new CPackage(EID.REQ, EDirection.OUT, ECommand.ASYNCDC_DENY_DBGU_ALTERNATIVE_FUNCTION, BitConverter.GetBytes(GALMERIX_Settings.DenyDBGUAlternativeFunction)), TaskName);
            });


            // pong
            ChannelAsync.RegisterHandler(ECommand.ASYNCDC_PONG, (id, data) =>
            {
                if (data.Length == 4)
                {
                    // A PONG whose token differs from the current session, such as a reply to an
                    // earlier timed-out ping, is ignored.
                    if (_ping_session == BitConverter.ToUInt32(data, 0)) _event_ping.Set();
                }
            });
        }

        /// <summary>
        /// Chooses TCP when the setting equals the TCP marker. Otherwise the setting's value itself
        /// is used as the serial port name.
        /// </summary>
        public static void ConnectFromSettings()
        {
            String device_connect_using = GALMERIX_Settings.DeviceConnectUsing;
            if (device_connect_using == GALMERIX_Settings.DeviceConnectUsing_TCPIP)      // TCP/IP
            {
                foreach (String host_address in GALMERIX_Settings.DeviceHostAddresses)
                {
                    // Expects exactly one ':' between host and port, so a value with more colons
                    // is rejected. Only the first entry is used: a valid one connects and returns,
                    // and an invalid one throws.
                    String[] host_port = host_address.Split(':');
                    int port = 0;
                    if ((host_port.Length == 2) && int.TryParse(host_port[1], out port))
                    {
                        ConnectTCPIP(host_port[0], port);
                        return;
                    }
                    else throw new CInvalidHostAddressException(TaskName, host_address);
                }
                // Reached only when the address list is empty.
                throw new ArgumentException("Missing host address in settings.");
            }
            else                                        // Serial port
            {
                // Serial links from settings always use no parity and one stop bit, with 8 data
                // bits set in ConnectSerialPort.
                ConnectSerialPort(GALMERIX_Settings.DeviceConnectUsing, GALMERIX_Settings.DeviceSerialPortBaudRate, Parity.None, StopBits.One);
            }
        }

        /// <summary>
        /// Replaces any current link with an open serial port and starts the reader thread. Open
        /// can throw, and the field is set only after it succeeds.
        /// </summary>
        public static void ConnectSerialPort(String com_port, int baud_rate, Parity parity, StopBits stop_bits)
        {
            lock (_mutex_connection)
            {
                // Called under the connection lock, so no write can run between the old link
                // closing and the new one opening.
                Disconnect();

                var port = new SerialPort(com_port, baud_rate, parity, 8, stop_bits);
                // The 500 ms read timeout bounds each blocking _Read, which the reader turns into
                // a resync. Writes wait indefinitely.
                port.ReadTimeout = 500;
                port.WriteTimeout = System.IO.Ports.SerialPort.InfiniteTimeout;

                port.ReadBufferSize = 32768;
                port.WriteBufferSize = 32768;

                port.Open();
                // The field is set before the thread starts because the thread reads it to choose
                // its link.
                _serial_port = port;

                _StartConnectionThread();
            }
        }

        /// <summary>
        /// Replaces any current link with an IPv4 TCP connection and starts the reader thread.
        /// </summary>
        public static void ConnectTCPIP(String host, int port)
        {
            lock (_mutex_connection)
            {
                Disconnect();
                
                // InterNetwork limits the socket to IPv4 addresses.
                Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
                socket.ReceiveTimeout = 500;
                // InfiniteTimeout is -1, which Socket treats as no send timeout.
                socket.SendTimeout = System.IO.Ports.SerialPort.InfiniteTimeout;

                socket.ReceiveBufferSize = 32768;
                socket.SendBufferSize = 32768;

                try
                {
                    socket.Connect(host, port);
                }
                catch
                {
                    // A failed connect closes the socket before rethrowing, so the caller is left
                    // with no link.
                    socket.Close();
                    throw;
                }
                // If Connect returns without the socket connected, no thread is started,
                // IsConnected stays false and the socket is closed.
                if (socket.Connected)
                {
                    _socket = socket;
                    _StartConnectionThread();
                }
                else socket.Close();
            }
        }

        /// <summary>
        /// Stops the reader thread, whose abort handler closes the link. It does nothing when no
        /// link is open.
        /// </summary>
        public static void Disconnect()
        {
            lock (_mutex_connection)
            {
                if (IsConnected)
                {
                    // Join waits until the abort handler has run _DestroyConnection, so a
                    // following connect starts from a closed state.
                    _thread_communication.Abort();
                    _thread_communication.Join();
                }
            }
        }

        /// <summary>
        /// Returns true if a PONG with the matching token arrives within 1000 ms. If the send fails
        /// and SendPackage only logs it, the wait simply times out and returns false.
        /// </summary>
        public static bool Ping()
        {
            bool result;

            lock (_event_ping)
            {
                lock (_mutex_connection)
                {
                    _event_ping.Reset();
                    // The lock on _event_ping makes pings run one at a time, so only one session
                    // token is active when a PONG arrives.
                    _ping_session = (UInt32)new Random().Next(Int32.MinValue, Int32.MaxValue);
                    ChannelAsync.SendPackage(new CPackage(EID.REQ, EDirection.OUT, ECommand.ASYNCDC_PING, BitConverter.GetBytes(_ping_session)), TaskName);
                }
                // The wait happens outside the connection lock, so the communication thread and
                // other senders can run while Ping waits.
                result = _event_ping.WaitOne(1000);
            }

            return result;
        }



        /// <summary>
        /// Both events are raised on a task via TaskEx.Run, never on the thread that changed the
        /// state.
        /// </summary>
        public static event Action<bool> EventConnectionChanged;
        public static event Action<UInt64, UInt64> EventIOStatisticChanged;
    }
}
