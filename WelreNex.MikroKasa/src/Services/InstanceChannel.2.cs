/*
 * Sends one request to a running instance over a local named pipe and reads one reply. Each frame
 * is a four-byte length followed by the UTF-8 text. WriteMessage and ReadMessage are also used by
 * the server side, and ReadFully joins partial reads from the stream into whole frames.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;

namespace WelreNex.MikroKasa.Services
{
    /// <summary>
    /// Komunikace s běžící instancí programu přes pojmenovanou rouru. Každá zpráva je text v UTF-8
    /// s předřazenou délkou (4 bajty).
    /// </summary>
    public static class InstanceChannel
    {
        /// <summary>
        /// Nejvyšší přípustná délka zprávy; delší rámec je známkou závadného nebo cizího klienta.
        /// </summary>
        public const int MAX_MESSAGE_LENGTH = 4 * 1024 * 1024;

        /// <summary>
        /// Connect waits at most the given number of milliseconds; a null reply, meaning the peer
        /// closed without sending data, becomes an IOException.
        /// </summary>
        public static string Send(string pipeName, string message, int connectTimeoutMilliseconds)
        {
            using (var stream = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.None))
            {
                stream.Connect(connectTimeoutMilliseconds);
                WriteMessage(stream, message);
                return ReadMessage(stream)
                       ?? throw new IOException("Běžící instance programu ukončila spojení bez odpovědi.");
            }
        }

        public static void WriteMessage(Stream stream, string message)
        {
            // A null message is sent as an empty one.
            var payload = s_encoding.GetBytes(message ?? string.Empty);
            // Example: a 5-byte payload gives a 9-byte frame; the length bytes come from
            // BitConverter in the machine's byte order.
            var frame = new byte[sizeof(int) + payload.Length];
            BitConverter.GetBytes(payload.Length).CopyTo(frame, 0);
            payload.CopyTo(frame, sizeof(int));

            stream.Write(frame, 0, frame.Length);
            stream.Flush();
        }

        /// <returns>Přijatá zpráva; <c>null</c>, protějšek ukončil spojení bez dat.</returns>
        public static string ReadMessage(Stream stream)
        {
            var header = new byte[sizeof(int)];
            int read = ReadFully(stream, header);
            // Receiving no bytes at all is a clean close, while a partial header is a broken
            // frame.
            if (read == 0)
                return null;
            if (read < header.Length)
                throw new IOException("Neúplná zpráva.");

            int length = BitConverter.ToInt32(header, 0);
            // Lengths outside 0 to 4,194,304 are rejected before any buffer is allocated.
            if (length < 0 || length > MAX_MESSAGE_LENGTH)
                throw new IOException(string.Format("Neplatná délka zprávy ({0}).", length));

            var payload = new byte[length];
            if (ReadFully(stream, payload) < length)
                throw new IOException("Neúplná zpráva.");

            try
            {
                return s_encoding.GetString(payload);
            }
            catch (DecoderFallbackException ex)
            {
                throw new IOException("Zpráva není platný text v UTF-8.", ex);
            }
        }

        /// <returns>Skutečně přečtený počet bajtů (méně než <paramref name="buffer"/> = ukončení protějškem).</returns>
        private static int ReadFully(Stream stream, byte[] buffer)
        {
            int position = 0;
            while (position < buffer.Length)
            {
                // Read may return fewer bytes than asked for, so the loop continues; zero means
                // the stream has ended.
                int count = stream.Read(buffer, position, buffer.Length - position);
                if (count == 0)
                    break;
                position += count;
            }
            return position;
        }

        /// <summary>
        /// No byte order mark is written, and invalid bytes throw instead of being replaced, which
        /// ReadMessage turns into an IOException.
        /// </summary>
        private static readonly Encoding s_encoding = new UTF8Encoding(false, true);
    }
}
