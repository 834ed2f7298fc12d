using System;
using System.Collections.Generic;
using belmetro.core.Common;

namespace belmetro.core.Partitioning
{
    /// <summary>
    /// Maps each frame to partition PackageNr / 200. Frame 450 falls in partition 2, which covers
    /// frames 400 to 599.
    /// </summary>
    internal class PartitionHandler
    {
        private readonly Dictionary<long, Partition> _partitions = new();
        private readonly object _partitionsLock = new();
        private bool _validateChecksum;
        private long _lastPartitionNr = -1;
        public bool ValidateChecksum => _validateChecksum;

        public bool Contains(uint packetNr)
        {
            var partitionNr = packetNr / Globals.PARTITION_SIZE;
            lock (_partitionsLock)
            {
                if (_partitions.TryGetValue(partitionNr, out var partition))
                {
                    return partition.Contains(packetNr);
                }
            }
            return false;
        }

        public void AddMessage(Message msg)
        {
            var packageNr = msg.PackageNr;
            long partitionNr = packageNr / Globals.PARTITION_SIZE;
            lock (_partitionsLock)
            {
                if (!_partitions.ContainsKey(partitionNr))
                {
                    // Whether checksums are validated is taken from the frame that creates each
                    // new partition.
                    _validateChecksum = msg.DoConfirmChecksum;
                    var partition = new Partition
                    {
                        StartPacketNumber = partitionNr * Globals.PARTITION_SIZE,
                        EndPacketNumber = partitionNr * Globals.PARTITION_SIZE + Globals.PARTITION_SIZE - 1,
                        Size = Globals.PARTITION_SIZE
                    };
                    _partitions.Add(partitionNr, partition);
                }
                if (msg.IsLastMessage)
                {
                    _lastPartitionNr = partitionNr;
                    // The last frame makes its partition shorter. For example, last frame 450
                    // gives Size 51 and End 450.
                    _partitions[partitionNr].Size = packageNr - (Globals.PARTITION_SIZE * partitionNr) + 1;
                    _partitions[partitionNr].EndPacketNumber = packageNr;
                }
                _partitions[partitionNr].AddMessage(msg);
            }
        }

        public object GetPartitionLock(long partitionNr)
        {
            // This indexes the dictionary directly and throws if the partition is not present.
            lock (_partitionsLock)
            {
                return _partitions[partitionNr].PublicLock;
            }
        }

        /// <summary>
        /// Gets missing packages within this partition (working with frame numbers).
        /// </summary>
        /// <param name="partitionNr">Partition number.</param>
        /// <param name="fromPacket">Starting package number.</param>
        /// <param name="toPacket">Ending package number.</param>
        /// <returns>A list of all missing packages/frames in the partition.</returns>
        public List<uint> GetMissingPackages(long partitionNr, uint fromPacket, uint toPacket)
        {
            // Only partitions that a 32-bit frame number can reach, with 200 frames per partition, are valid.
            if (partitionNr < 0 || partitionNr > (long)uint.MaxValue / Globals.PARTITION_SIZE)
            {
                return new List<uint>();
            }

            // This makes confirm thread keep to within it's partition if it's very confused in its
            // math for some reason
            var partitionBeginningPackageNr = partitionNr * Globals.PARTITION_SIZE;
            var partitionEndingPackageNr = partitionBeginningPackageNr + Globals.PARTITION_SIZE - 1;
            fromPacket = (uint)Math.Max(fromPacket, partitionBeginningPackageNr);
            toPacket = (uint)Math.Min(toPacket, partitionEndingPackageNr);
            // If the new range isen't in this partition return nothing.
            if (fromPacket > toPacket) return new List<uint>();

            lock (_partitionsLock)
            {
                // First, shall we just add all of this partition to the missing packages list? Looks like we don't
                // have the partition at all.
                if (!_partitions.ContainsKey(partitionNr))
                {
                    List<uint> allMessages = [];
                    for (long packageNr = fromPacket; packageNr <= toPacket; packageNr++)
                    {
                        allMessages.Add((uint)packageNr);
                    }
                    return allMessages;
                }

                // Get missing packages
                return _partitions[partitionNr].GetMissingPackages(fromPacket, toPacket);
            }
        }

        public bool GotAllPartitions()
        {
            // This stays false until the frame marked last has arrived.
            if (_lastPartitionNr < 0) return false;
            lock (_partitionsLock)
            {
                for (var partitionNr = 0; partitionNr <= _lastPartitionNr; partitionNr++)
                {
                    if (!_partitions.ContainsKey(partitionNr)) return false;
                    if (!_partitions[partitionNr].GotAllMessages) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Gets the messages held in a group of 200 frames.
        /// </summary>
        /// <param name="partitionNr"></param>
        /// <returns></returns>
        public List<Message> GetPartitionMessages(long partitionNr)
        {
            lock (_partitionsLock)
            {
                return _partitions[partitionNr].MessageList;
            }
        }

        /// <summary>
        /// Compare the local checksum with what the remote end has calculated. An
        /// corrupted partition should be reset and new frames need to be retransfered
        /// </summary>
        /// <param name="partitionNr">Partiton to get checsum from</param>
        /// <param name="checkSum">The CheckSum calculated at the sending side</param>
        /// <returns>True if checksums match. If the local handler does not calculate checksums then always returns true</returns>
        public bool ValidatePartitionChecksum(long partitionNr, string checkSum)
        {
            // Without validation, every partition counts as a match.
            if (_validateChecksum == false) return true;
            lock (_partitionsLock)
            {
                return _partitions[partitionNr].CheckSum == checkSum;
            }
        }

        /// <summary>
        /// If the partition is corrupt, lets reset the partition. A new try should be requested afterwards
        /// </summary>
        /// <param name="partitionNr"></param>
        public void ResetPartition(long partitionNr)
        {
            lock (_partitionsLock)
            {
                _partitions[partitionNr].ResetMessages();
            }
        }

        public void DeletePartition(long partitionNr)
        {
            lock (_partitionsLock)
            {
                if (_partitions.Remove(partitionNr, out var partition))
                {
                    partition.Dispose();
                }
            }
        }

        public DateTime LastActivity(long partitionNr)
        {
            lock (_partitionsLock)
            {
                return _partitions.ContainsKey(partitionNr) ? _partitions[partitionNr].LastActivity : DateTime.MinValue;
            }
        }
    }
}
