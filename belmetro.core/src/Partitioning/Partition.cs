using System;
using System.Collections.Generic;
using belmetro.core.Common;
using belmetro.core.Utils.Crypto;

namespace belmetro.core.Partitioning
{
    /// <summary>
    /// Holds one block of 200 frames and computes its MD5 over the frame data in frame order, so
    /// that it can be checked against the sender's checksum.
    /// </summary>
    internal class Partition : IDisposable
    {
        private HashBuffer _hash;
        private long _counter;
        private readonly Dictionary<uint, byte[]> _messages;
        private readonly List<Message> _messageList;
        private readonly object _messageLock = new object();
        public string CheckSum { get; private set; }

        /// <summary>
        /// The number of frames this partition is expected to hold. The last partition may be
        /// shorter; every other one holds 200.
        /// </summary>
        public long Size { get; set; }
        public long StartPacketNumber { get; set; }
        public long EndPacketNumber { get; set; }
        /// <summary>
        /// The counter stays -1 until the first frame arrives; after that it is the next frame not
        /// yet counted in order. For example, start 200 with counter 400 means all 200 frames are
        /// in.
        /// </summary>
        public bool GotAllMessages => _counter - StartPacketNumber == Size;
        public DateTime LastActivity { get; private set; }
        /// <summary>
        /// The lock only guards fetching the list; the list itself is shared and is not copied.
        /// </summary>
        public List<Message> MessageList { get { lock (_messageLock) return _messageList; } }

        public Partition()
        {
            _hash = new HashBuffer(HashBuffer.HashAlgorithms.MD5);
            _counter = -1;
            _messages = new Dictionary<uint, byte[]>();
            _messageList = new List<Message>();
            CheckSum = string.Empty;
            LastActivity = DateTime.Now;
        }

        public bool Contains(uint packageNr)
        {
            lock (_messageLock)
            {
                return _messages.ContainsKey(packageNr);
            }
        }
        /// <summary>
        /// Lock taken by callers while the partition is being validated and its messages processed or reset.
        /// </summary>
        public object PublicLock { get; } = new object();

        public void AddMessage(Message msg)
        {
            LastActivity = DateTime.Now;
            byte[]? data = null;
            // NB It is very important that the length or capacity of msg.Data is the same as even when size is sent!
            if (msg.DoConfirmChecksum) data = msg.Data;

            lock (_messageLock)
            {
                if (_counter < 0)
                {
                    _counter = StartPacketNumber;
                }
                if (_messages.ContainsKey(msg.PackageNr)) return;
                _messages.Add(msg.PackageNr, data);
                if (msg.DoConfirmChecksum) _messageList.Add(msg);
                // This walks over the frames that are now in order; frames that are held but out
                // of order wait for the gap to fill.
                uint index = (uint)_counter;
                while (true)
                {
                    if (!_messages.ContainsKey(index))
                    {
                        break;
                    }
                    _counter++;
                    if (_messages[index] != null)
                    {
                        _hash.AddData(_messages[index]!, 0, _messages[index]!.Length); //Always make checksum in sequence
                        // The checksum exists only once the last frame of the block has been
                        // hashed; until then it is empty and no match can succeed.
                        if (index == EndPacketNumber) CheckSum = _hash.GetHashKeyBase64();
                        // The key is kept after the data is set to null, so that Contains and
                        // GetMissingPackages still count the frame as received.
                        _messages[index] = null; //No need to keep the data once it is added to the checksum
                    }
                    index++; //Increase index so we don't try to find a hole in messages
                }
            }
            LastActivity = DateTime.Now;
        }

        public void Dispose()
        {
            lock (_messageLock)
            {
                _hash?.Dispose();
            }
        }

        /// <summary>
        /// Start this partition again from nothing: the checksum, the counter and all frames received
        /// so far are dropped.
        /// </summary>
        public void ResetMessages()
        {
            lock (_messageLock)
            {
                CheckSum = string.Empty;
                // The counter goes back to the start rather than -1, so every frame is reported
                // missing again.
                _counter = StartPacketNumber;
                _hash.Dispose();
                _hash = new HashBuffer(HashBuffer.HashAlgorithms.MD5);
                _messages.Clear();
                _messageList.Clear();
            }
        }

        /// <summary>
        /// Gets the missing messages in the partition. It considers everything from the counter and up.
        /// Counter will always hold the last partial count of processed messages ASSUMING
        /// that the messages came in the right order!
        /// </summary>
        /// <param name="fromPacket">Start from this one</param>
        /// <param name="toPacket">To this one only</param>
        /// <returns></returns>
        public List<uint> GetMissingPackages(uint fromPacket, uint toPacket)
        {
            List<uint> missing = new List<uint>();

            //If we have got all messages, then no need to go any further
            if (GotAllMessages) return missing;

            lock (_messageLock)
            {
                // Start from the counter value, or from fromPacket if that is higher.
                var startFromPacketNumber = Math.Max(_counter, fromPacket);
                for (long packageNr = startFromPacketNumber; packageNr <= toPacket; packageNr++)
                {
                    var number = (uint)packageNr;
                    // Key must exist for the package to be considered received
                    if (!_messages.ContainsKey(number))
                    {
                        missing.Add(number);
                    }
                }
            }
            return missing;
        }

        public override string ToString()
        {
            return $"Partition GotAllMessages:{GotAllMessages}. {_messages.Count} of {Size}. Counter value: {_counter}";
        }
    }
}
