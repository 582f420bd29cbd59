/*
 * Fixed-size pool that creates all poolSize items up front and lends them from a concurrent bag.
 * Get blocks, checking every 100 ms, until an item is free. Release returns an item, and GetAll
 * drains the whole pool.
 */
using RabbitMQ.Core.Contracts;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace RabbitMQ.Core
{
    internal class ObjectPool<T> : IObjectPool<T>
    {
        public int PoolSize { get; private set; }

        private readonly ConcurrentBag<T> pool = new ConcurrentBag<T>();

        public ObjectPool(int poolSize, Func<T> itemFactory)
        {
            this.PoolSize = poolSize;
            for (int i = 0; i < poolSize; i++)
            {
                this.pool.Add(itemFactory());
            }
        }

        public IEnumerable<T> GetAll()
        {
            var collection = new Stack<T>();
            var countItems = this.PoolSize;
            while (countItems > 0)
            {
                // Takes exactly PoolSize items, so it waits until every lent item is released and
                // leaves the pool empty.
                collection.Push( this.Get());
                countItems--;
            }

            return collection;
        }

        public T Get()
        {
            T item = default(T);

            do
            {
                this.pool.TryTake(out item);
                if (item == null)
                { // no items in the pool - yield this time slice and retry
                    Thread.Sleep(100);
                }
            } while (item == null);

            return item;
        }

        public void Release(T item)
        {
            // There is no check that the item came from this pool, so releasing an item twice
            // stores it twice.
            this.pool.Add(item);
        }
    }
}
