/*
 * Holds the state of one file transfer: the request object it serves, counters of bytes sent and
 * received, completion and error flags, an open stream, and start and end times. The average speed
 * is worked out from those times on each read rather than stored.
 */
using System;
using System.IO;
using belmetro.server.FileServer.CommunicationObjects;
using belmetro.server.FileServer.Controllers;
using belmetro.core.Utils;

namespace belmetro.server.FileServer
{
    public class FileTransferItem
    {
        public required FileReceiverInit FileObject { get; set; }

        public uint SendId { get; set; }

        public ulong SentBytes { get; set; }

        public string? ErrorText { get; set; }
        public bool HasError { get; set; }

        public bool IsDone { get; set; }
        public bool AllSent { get; set; }
        public bool Landed { get; set; }

        public DateTime AllSentAt { get; set; }

        public Stream? FileStream { get; set; }
        public long LastSendBytes { get; set; }

        internal BandwidthCounter Speed { get; } = new();

        public long BytesReceived { get; set; }

        public DateTime StartDownloadTime { get; set; }

        public DateTime EndDownloadTime { get; set; }

        public double AverageBytesPerSecond
        {
            get
            {
                var downloadTimeSpan = EndDownloadTime - StartDownloadTime;
                var downloadSeconds = downloadTimeSpan.TotalSeconds;

                // Zero when the end time is not after the start, such as an end still at its
                // default, or when nothing arrived, so the division never runs on zero seconds;
                // 10,000,000 bytes over 4 s gives 2,500,000.
                if (downloadSeconds <= 0 || BytesReceived == 0)
                    return 0;

                return BytesReceived / downloadSeconds;
            }
        }

        public double CurrentBytesPerSecond { get; set; }

        public long Offset { get; set; }
    }
}
