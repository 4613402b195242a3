using System;
using System.Collections;
using System.Collections.Generic;

namespace Mimera.GatewayCore.PDC.Queue
{
    /// <summary>
    /// Queue index list used to hold all instances of queue created with a single instance of the queue service.
    /// </summary>
    public class QueueList  : IDisposable,
        IEnumerable<QueueListItem>
    {
        /// <summary>
        /// Keyed by queue guid with the default string comparer, so keys are case-sensitive and a
        /// null guid throws. The list owns its items: RemoveItem, Clear and Dispose all dispose
        /// them.
        /// </summary>
        private readonly IDictionary<string, QueueListItem> mQueueList;

        /// <summary>
        /// Constructs an instance of the queue index map.
        /// </summary>
        public QueueList()
        {
            mQueueList = new Dictionary<string, QueueListItem>();
        }

        /// <summary>
        /// Adds an instance to the queue list.
        /// </summary>
        /// <param name="guid">globally unique identifier associated with a queue instance.</param>
        /// <param name="item">queue instance associated with the identifier.</param>
        public void AddItem(string guid, QueueListItem item)
        {
            // A duplicate guid throws ArgumentException and leaves the existing queue in place.
            mQueueList.Add(guid, item);
        }

        /// <summary>
        /// Queue index list indexer used to remove an instance of the queue list.
        /// </summary>
        /// <param name="guid">globally unique identifier associated with a queue instance.</param>
        public void RemoveItem(string guid)
        {
            if (mQueueList == null ||
                !mQueueList.ContainsKey(guid))
            {
                // An unknown guid is a no-op rather than an error.
                return;
            }

            if (mQueueList.TryGetValue(guid, out var queue))
            {
                // The queue is disposed before its entry is removed, so callers must not keep
                // using a removed queue.
                queue.Dispose();
            }
            mQueueList.Remove(guid);
        }

        /// <summary>
        /// Queue index list indexer used to call an instance of the queue list.
        /// </summary>
        /// <param name="guid">globally unique identifier associated with a queue instance.</param>
        public QueueListItem GetItem(string guid)
        {
            // Returns null instead of throwing when the guid is not indexed.
            return (mQueueList.ContainsKey(guid)) ? mQueueList[guid] : null;
        }

        /// <summary>
        /// Gets total number of queue instance indexed.
        /// </summary>
        public int Count()
        {
            return mQueueList.Count;
        }

        /// <summary>
        /// Clears all instances from the list.
        /// </summary>
        public void Clear()
        {
            // Every queue is disposed before the map is emptied.
            foreach (var item in mQueueList.Values)
            {
                item.Dispose();
            }
            mQueueList.Clear();
        }

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            foreach (var item in mQueueList)
            {
                yield return item;
            }
        }

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        /// <returns>An enumerator that iterates through the collection.</returns>
        IEnumerator<QueueListItem> IEnumerable<QueueListItem>.GetEnumerator()
        {
            // Walks the dictionary values, so order is not guaranteed. Adding or removing items
            // during enumeration makes MoveNext throw InvalidOperationException.
            return new QueueListItemCollectionEnumerator(mQueueList.Values.GetEnumerator());
        }

        /// <summary>
        /// Free resources.
        /// </summary>
        public void Dispose()
        {
            // Calling our helper method to handle disposal.
            Dispose(disposing: true);

            // Request garbage collector not to call destructor on object.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// A common method for releasing managed and, potentially unmanaged, resources.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Only the disposing path releases the queues. Dispose(false) does nothing.
            if (disposing == true)
            {
                // Release managed resources.
                foreach(var item in mQueueList.Values)
                {
                    item.Dispose();
                }
                mQueueList.Clear();
            }
        }

        /// <summary>
        /// Adapts the values enumerator to IEnumerator&lt;QueueListItem&gt; by casting each element
        /// in Current.
        /// </summary>
        private class QueueListItemCollectionEnumerator : IEnumerator<QueueListItem>
        {
            private IEnumerator _Enumerator;

            public QueueListItemCollectionEnumerator(IEnumerator enumerator)
            {
                _Enumerator = enumerator;
            }

            public QueueListItem Current
            {
                get
                {
                    return (QueueListItem)_Enumerator.Current;
                }
            }

            object IEnumerator.Current
            {
                get
                {
                    return _Enumerator.Current;
                }
            }

            public bool MoveNext()
            {
                return _Enumerator.MoveNext();
            }

            public void Reset()
            {
                _Enumerator.Reset();
            }

            public void Dispose()
            {
            }
        }
    }
}
