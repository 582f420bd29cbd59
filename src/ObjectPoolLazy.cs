/*
 * Bounded pool that creates items only on demand, up to PoolSize, and keeps returned items in a
 * concurrent bag for reuse. countItems counts the items created and not yet drained by GetAll. Get
 * never returns null: when nothing is free and the cap is reached, it checks again every 100 ms.
 */
using RabbitMQ.Core.Contracts;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace RabbitMQ.Core
{   
    internal class ObjectPoolLazy<T> : IObjectPool<T>
    {
        public int PoolSize { get; private set; }

        private readonly ConcurrentBag<T> pool = new ConcurrentBag<T>();
        private int countItems = 0;
        private readonly Func<T> itemFactory;
        public ObjectPoolLazy(int poolSize, Func<T> itemFactory)
        {
            this.PoolSize = poolSize;
            this.itemFactory = itemFactory;
        }

        public IEnumerable<T> GetAll()
        {
            var collection = new Stack<T>();
            // Drains without creating. With PoolSize 100, three items created and one still lent,
            // it takes two at once and waits for the third. countItems ends at 0, so later Get
            // calls may create new items.
            while (this.countItems > 0)
            {
                collection.Push(this.Get(false));
                this.countItems--;
            }

            return collection;
        }

        private T Get( bool ifEmptyCreateNew)
        {
            T item = default(T);

            do
            {
                this.pool.TryTake(out item);
                // The lock covers the cap check and the increment together, so two threads cannot
                // both create the last allowed item.
                lock (this.pool)
                if (ifEmptyCreateNew && item == null && this.countItems < PoolSize)
                {
                    this.countItems++;
                    item = this.itemFactory();
                }

                if (item == null)
                { // no items in the pool - yield this time slice and retry
                    Thread.Sleep(100);
                }
            } while (item == null);

            return item;
        }

        public T Get()
        {
            return Get(true);
        }

        public void Release(T item)
        {
            this.pool.Add(item);
        }
    }
}
