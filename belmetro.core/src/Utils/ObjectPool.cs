namespace belmetro.core.Utils
{
    /// <summary>Pool of initialised objects that can be reused.</summary>
    /// <typeparam name="T">The object that the pool will contain.</typeparam>
    public sealed class ObjectPool<T>
        where T : new()
    {
        private readonly int _size;
        private readonly object _lock = new();

        // Store the available instances in a queue.
        private readonly Queue<T> _queue = new();

        /// <summary>Constructor for specifying the size of the object pool.</summary>
        /// <param name="size">The size of the pool, how many objects it is to hold.</param>
        public ObjectPool(int size)
        {
            // Zero or negative sizes are rejected, because such a pool could never hold anything.
            if (size <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(size), size, "The size of the pool must be greater than zero.");
            }

            _size = size;
        }

        /// <summary><c>Get</c> the object from the pool.</summary>
        /// <returns>Object.</returns>
        public T Get()
        {
            lock (_lock)
            {
                if (_queue.Count > 0)
                {
                    // Objects come back in FIFO order and in whatever state they were returned;
                    // the pool never resets them.
                    return _queue.Dequeue();
                }

                // Return a new instance when the pool is empty.
                return new T();
            }
        }

        /// <summary>
        /// <c>Put</c> the object back into the pool so long as the pool is not full.
        /// </summary>
        /// <param name="item">Object we wish to pool.</param>
        public void Put(T item)
        {
            lock (_lock)
            {
                // Once size objects are held, any further returned items are dropped and left to
                // the garbage collector.
                if (_queue.Count < _size)
                {
                    _queue.Enqueue(item);
                }
            }
        }
    }
}
