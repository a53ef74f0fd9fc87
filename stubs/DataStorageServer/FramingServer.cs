// Stand-in for the data storage servers: the net.tcp side. No WCF server package is served here,
// so this speaks the .NET Message Framing protocol ([MC-NMF]) itself and reads and writes the SOAP
// messages with the WCF client package's own binary encoders.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel.Channels;
using System.Threading;

namespace DataStorageServer
{
    /// <summary>
    /// Listens on 127.0.0.1 and answers every net.tcp connection, streamed (singleton mode) and
    /// buffered (duplex mode) alike, whatever its via path, through one dispatcher.
    /// </summary>
    public class FramingServer : IDisposable
    {
        private const byte VersionRecord = 0x00, ModeRecord = 0x01, ViaRecord = 0x02, KnownEncodingRecord = 0x03,
            ExtensibleEncodingRecord = 0x04, UnsizedEnvelopeRecord = 0x05, SizedEnvelopeRecord = 0x06,
            EndRecord = 0x07, PreambleAckRecord = 0x0B, PreambleEndRecord = 0x0C;
        private const byte SingletonUnsizedMode = 0x01, BinarySessionEncoding = 0x08;

        private readonly TcpListener mListener;
        private Dispatcher mDispatcher;
        private readonly MessageEncoderFactory mEncoderFactory = new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory();
        private readonly BufferManager mBufferManager = BufferManager.CreateBufferManager(0, int.MaxValue);
        private readonly List<TcpClient> mClients = new List<TcpClient>();
        private volatile bool mStopped;

        /// <summary>
        /// Takes the port at once (0 for any free one), so that Port is known before Start.
        /// </summary>
        public FramingServer(int port)
        {
            mListener = new TcpListener(IPAddress.Loopback, port);
            mListener.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)mListener.LocalEndpoint).Port; }
        }

        public void Start(Dispatcher dispatcher)
        {
            mDispatcher = dispatcher;
            new Thread(AcceptLoop) { IsBackground = true, Name = "StandInAccept" }.Start();
        }

        public void Dispose()
        {
            mStopped = true;
            mListener.Stop();
            lock (mClients)
            {
                foreach (TcpClient client in mClients)
                    client.Close();
                mClients.Clear();
            }
        }

        private void AcceptLoop()
        {
            while (!mStopped)
            {
                TcpClient client;
                try
                {
                    client = mListener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                lock (mClients)
                    mClients.Add(client);
                new Thread(() => Serve(client)) { IsBackground = true, Name = "StandInConnection" }.Start();
            }
        }

        /// <summary>
        /// Reads framing records until the client goes away. Each preamble may start a new session
        /// on the same connection, as pooled streamed connections do.
        /// </summary>
        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                using (Stream stream = client.GetStream())
                {
                    byte mode = 0;
                    MessageEncoder encoder = null;
                    int type;
                    while ((type = stream.ReadByte()) >= 0)
                    {
                        switch (type)
                        {
                            case VersionRecord:
                                // The version bytes are read but not checked, whereas a real
                                // net.tcp listener refuses an unsupported version with a fault
                                // record.
                                ReadExactly(stream, 2);
                                break;
                            case ModeRecord:
                                mode = ReadExactly(stream, 1)[0];
                                break;
                            case ViaRecord:
                            case ExtensibleEncodingRecord:
                                // These records are skipped unread, whereas a real listener
                                // answers an unknown endpoint or content type with a fault record.
                                ReadExactly(stream, ReadSize(stream));
                                break;
                            case KnownEncodingRecord:
                                encoder = ReadExactly(stream, 1)[0] == BinarySessionEncoding
                                    ? mEncoderFactory.CreateSessionEncoder() : mEncoderFactory.Encoder;
                                break;
                            case PreambleEndRecord:
                                // The preamble is acknowledged without any upgrade step, so a
                                // client that asks for stream security sends an upgrade request
                                // record, meets the exception below and loses the connection.
                                stream.WriteByte(PreambleAckRecord);
                                break;
                            case UnsizedEnvelopeRecord:
                                // A streamed request is read whole into memory before dispatch,
                                // and the reply is built whole before writing, unlike a real
                                // streamed service, which handles the body as it arrives.
                                WriteUnsized(stream, Answer(encoder, ReadChunks(stream)));
                                break;
                            case SizedEnvelopeRecord:
                                WriteSized(stream, Answer(encoder, ReadExactly(stream, ReadSize(stream))));
                                break;
                            case EndRecord:
                                // A singleton reply already ended with its own end record.
                                if (mode != SingletonUnsizedMode)
                                    stream.WriteByte(EndRecord);
                                break;
                            default:
                                throw new InvalidDataException("Unexpected framing record " + type);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (!mStopped)
                    Console.Error.WriteLine("Connection ended: " + e.Message);
            }
            finally
            {
                lock (mClients)
                    mClients.Remove(client);
            }
        }

        private byte[] Answer(MessageEncoder encoder, byte[] request)
        {
            byte[] buffer = mBufferManager.TakeBuffer(request.Length);
            Buffer.BlockCopy(request, 0, buffer, 0, request.Length);
            Message message = encoder.ReadMessage(new ArraySegment<byte>(buffer, 0, request.Length), mBufferManager, encoder.ContentType);
            using (Message reply = mDispatcher.Dispatch(message, encoder.MessageVersion))
            {
                ArraySegment<byte> bytes = encoder.WriteMessage(reply, int.MaxValue, mBufferManager);
                byte[] copy = new byte[bytes.Count];
                Buffer.BlockCopy(bytes.Array, bytes.Offset, copy, 0, bytes.Count);
                mBufferManager.ReturnBuffer(bytes.Array);
                return copy;
            }
        }

        private static byte[] ReadChunks(Stream stream)
        {
            MemoryStream message = new MemoryStream();
            int size;
            while ((size = ReadSize(stream)) > 0)
                message.Write(ReadExactly(stream, size), 0, size);
            return message.ToArray();
        }

        private static void WriteUnsized(Stream stream, byte[] message)
        {
            MemoryStream record = new MemoryStream();
            record.WriteByte(UnsizedEnvelopeRecord);
            const int chunk = 64 * 1024;
            for (int offset = 0; offset < message.Length; offset += chunk)
            {
                int count = Math.Min(chunk, message.Length - offset);
                WriteSize(record, count);
                record.Write(message, offset, count);
            }
            record.WriteByte(0x00);
            record.WriteByte(EndRecord);
            record.WriteTo(stream);
        }

        private static void WriteSized(Stream stream, byte[] message)
        {
            MemoryStream record = new MemoryStream();
            record.WriteByte(SizedEnvelopeRecord);
            WriteSize(record, message.Length);
            record.Write(message, 0, message.Length);
            record.WriteTo(stream);
        }

        /// <summary>
        /// Sizes are 7 bits a byte, lowest first, the high bit marking that more follow.
        /// </summary>
        private static int ReadSize(Stream stream)
        {
            int size = 0;
            for (int shift = 0; shift < 35; shift += 7)
            {
                int b = stream.ReadByte();
                if (b < 0)
                    throw new EndOfStreamException();
                size |= (b & 0x7F) << shift;
                if ((b & 0x80) == 0)
                    return size;
            }
            throw new InvalidDataException("Size too long");
        }

        private static void WriteSize(Stream stream, int size)
        {
            while (size >= 0x80)
            {
                stream.WriteByte((byte)(size | 0x80));
                size >>= 7;
            }
            stream.WriteByte((byte)size);
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] bytes = new byte[count];
            stream.ReadExactly(bytes, 0, count);
            return bytes;
        }
    }
}
