/*
 * Routes received messages to the receiver they belong to. A client routes by the message's client
 * roundtrip id and a server by the server roundtrip id. A message without that id goes to the
 * default receiver registered for its ServiceId. SubscribeMessages gives each receiver a free id
 * from 100 upward. The dictionaries are touched only under one lock, and receivers are called
 * after it is released.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using belmetro.core.Utils;

namespace belmetro.core.Common
{
    internal class MessageProxy
    {
        public enum RoleType
        {
            Client,
            Server
        }
        /// <summary>
        /// Chooses which of the two roundtrip ids in a message this proxy routes by.
        /// </summary>
        private readonly RoleType _roleType;
        /// <summary>
        /// Receivers keyed by the roundtrip id SubscribeMessages gave them.
        /// </summary>
        private readonly Dictionary<uint, IMessageReceiver> _dictSubscribers = new();
        /// <summary>
        /// One default receiver per ServiceId.
        /// </summary>
        private readonly Dictionary<ushort, IMessageReceiver> _defaultReceivers = new();
        private readonly object _lockObj = new();
        private static readonly ILogger Log = CoreLog.For("MessageProxy");
        /// <summary>
        /// Added to 100 to give where the search for a free id starts; it grows by one per new
        /// subscription.
        /// </summary>
        private uint _incrementor = 0;

        public MessageProxy(RoleType roleType)
        {
            _roleType = roleType;
        }

        public void PushMessage(Message message)
        {
            uint? roundtripId;
            switch (_roleType)
            {
                case RoleType.Client when message.HasClientRoundTripId:
                    roundtripId = message.ClientRoundtripId;
                    break;
                case RoleType.Server when message.HasServerRoundTripId:
                    roundtripId = message.ServerRoundtripId;
                    break;
                // Also reached when the role's id flag is clear. With no default receiver for the
                // ServiceId, the message is dropped without a log entry.
                default:
                    IMessageReceiver? defaultReceiver;
                    lock (_lockObj)
                        _defaultReceivers.TryGetValue(message.ServiceId, out defaultReceiver);
                    if (defaultReceiver != null)
                        defaultReceiver.ReceiveMessage(message);
                    return;
            }

            // The flag was set, but the id carries no value.
            if (roundtripId == null)
            {
                Log.LogWarning("roundtripId is null when it's not supposed to be null");
                return;
            }

            // Looked up under the lock, but the receiver runs after the lock is released, so other
            // threads can route and register meanwhile.
            IMessageReceiver? messageReceiver = null;
            lock (_lockObj)
                if (_dictSubscribers.ContainsKey(roundtripId.Value)) messageReceiver = _dictSubscribers[roundtripId.Value];

            if (messageReceiver != null)
            {
                messageReceiver.ReceiveMessage(message);
            }
            else
            {
                Log.LogWarning("No Message receiver owns this roundtrip ID");
                return;
            }
        }

        // Routes a stream-stop notice to the receiver owning this role's roundtrip ID, or to every
        // default receiver when the notice carries none.
        public void PushStopMessage(uint? clientRoundtripId, uint? serverRoundtripId, uint sendId, uint messageId, uint commandId)
        {
            uint? roundtripId =
                _roleType == RoleType.Client && clientRoundtripId.HasValue ? clientRoundtripId :
                _roleType == RoleType.Server && serverRoundtripId.HasValue ? serverRoundtripId :
                null;

            if (roundtripId == null)
            {
                // The defaults are copied under the lock and iterated outside it.
                List<IMessageReceiver> receivers;
                lock (_lockObj)
                    receivers = new List<IMessageReceiver>(_defaultReceivers.Values);
                foreach (var receiver in receivers)
                    receiver.SendStreamStopped(sendId, messageId, commandId);
                return;
            }

            IMessageReceiver? messageReceiver = null;
            lock (_lockObj)
                if (_dictSubscribers.ContainsKey(roundtripId.Value)) messageReceiver = _dictSubscribers[roundtripId.Value];

            if (messageReceiver != null)
                messageReceiver.SendStreamStopped(sendId, messageId, commandId);
            else
                Log.LogWarning("No Message Receiver owns this roundtrip ID");
        }

        /// <summary>
        /// Replaces any receiver already set for this service id. The receiver then gets its sender
        /// and is initialized outside the lock.
        /// </summary>
        public void SetDefaultMessageReceiver(ushort serviceId, IMessageReceiver imr, IMessageSender ims)
        {
            lock (_lockObj)
            {
                _defaultReceivers[serviceId] = imr;
            }

            imr.Communicator = ims;
            imr.Initialize();
        }

        public void SubscribeMessages(IMessageReceiver imr, IMessageSender ims)
        {
            lock (_lockObj)
            {
                if (imr == null)
                {
                    throw new ArgumentException("IMessageReceiver cannot be null", nameof(imr));
                }
                // Keeps 100 + _incrementor below uint.MaxValue.
                if (_incrementor > uint.MaxValue - 100)
                {
                    _incrementor = 0;
                }

                // A receiver already registered keeps its id and is not initialized again.
                if (_dictSubscribers.ContainsValue(imr))
                {
                    Log.LogWarning("Trying to register a Message Receiver that is already registered");
                    return;
                }

                // Takes the first free id from the start point up. After two subscriptions the
                // search starts at 102, and if 102 is held the new receiver gets 103. Ids below
                // 100 are never given out.
                for (var i = (uint)100 + _incrementor; i < uint.MaxValue; i++)
                {
                    if (!_dictSubscribers.ContainsKey(i))
                    {
                        imr.RoundtripId = i;
                        imr.Communicator = ims;
                        _dictSubscribers.Add(imr.RoundtripId, imr);
                        break;
                    }
                }

                _incrementor++;
            }

            // Runs once the receiver is registered and the lock is released.
            imr.Initialize();
        }

        public void UnSubscribeMessages(IMessageReceiver imr)
        {
            lock (_lockObj)
            {
                if (imr == null)
                {
                    throw new ArgumentException("IMessageReceiver cannot be null", nameof(imr));
                }

                // The sender is cleared even for a receiver that is not registered; the id is
                // reset to 0 only when it was found.
                imr.Communicator = null;
                if (!_dictSubscribers.ContainsKey(imr.RoundtripId)) return;
                _dictSubscribers.Remove(imr.RoundtripId);
                imr.RoundtripId = 0;
            }
        }

        /// <summary>
        /// Sets every subscribed receiver's id to 0 and empties the table; default receivers stay
        /// in place.
        /// </summary>
        public void UnSubscribeAll()
        {
            lock (_lockObj)
            {
                foreach (var (_, value) in _dictSubscribers)
                    value.RoundtripId = 0;
                _dictSubscribers.Clear();
            }
        }
    }
}
