/*
 * Keeps one pack's named values in a thread-safe dictionary tagged with a Guid, normally stamped
 * with its creation time in Unix milliseconds. Clone copies the pack, GetSnapshot re-stamps such a
 * copy, and Dispose releases the disposable values.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
namespace ValmeTor.Internals
{
    internal class RawDataPack : ConcurrentDictionary<string, object>, IDisposable
    {
        private bool disposedValue;

        public RawDataPack(Guid id)
        {
            this.Id = id;
            this.TryAdd("MT_Timestamp", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        }

        /// <summary>
        /// The flag is never read; this overload simply leaves the timestamp out.
        /// </summary>
        public RawDataPack(Guid id, bool withoutTimestamp)
        {
            this.Id = id;
        }

        public RawDataPack(Guid id, IDictionary<string, object> keyValues) : base(keyValues)
        {
            this.Id = id;
        }

        public Guid Id { get; }

        public RawDataPack GetSnapshot(long? timestamp)
        {
            // Re-stamping a clone leaves this pack's own timestamp unchanged.
            var re = this.Clone();
            if (timestamp != null)
            {
                // Sets the key whether or not the clone already has it; a null timestamp keeps the
                // copied value.
                re.AddOrUpdate("MT_Timestamp", timestamp, (k, v) => timestamp);
            }

            return re;
        }

        public RawDataPack Clone()
        {
            var items = this.ToDictionary(i => i.Key, i =>
            {
                // Only RawPointData values are copied; all other values are shared with the clone,
                // so disposing either pack disposes them for both.
                if (i.Value is RawPointData)
                {
                    return (object)((RawPointData)i.Value).Clone();
                }
                return i.Value;
            });
            return new RawDataPack(this.Id, items);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposedValue)
            {
                if (disposing)
                {
                    foreach (var item in this.Values)
                    {
                        if (item is IDisposable m)
                        {
                            m.Dispose();
                        }
                    }

                    this.Clear();
                }

                // Setting the flag on the first call makes later Dispose calls do nothing.
                this.disposedValue = true;
            }
        }

        public void Dispose()
        {
            // 不要更改此代码。请将清理代码放入“Dispose(bool disposing)”方法中
            this.Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }

}
