/*
 * Tells language-change listeners about a new setting. Components registered here are held through
 * weak references and called synchronously. The same event arguments are then published to
 * message-pipe subscribers. The concurrent bag lets registration and notification run on different
 * threads.
 */
using CoreLib.Abstractions;
using CoreLib.Events;
using MessagePipe;
using System;
using System.Collections.Concurrent;

namespace CoreLib.Location
{
    public class LocationManager
    {
        private readonly IAsyncPublisher<SettingChangedEventArgs> publisher;

        /// <summary>
        /// Weak references let registered components be collected; dead entries are skipped but
        /// never removed from the bag.
        /// </summary>
        private ConcurrentBag<WeakReference> changeLocationObjs = new ConcurrentBag<WeakReference>();

        public LocationManager(IAsyncPublisher<SettingChangedEventArgs> publisher)
        {
            this.publisher = publisher ?? throw new ArgumentNullException(nameof(publisher));
        }

        public void AddChangeLocationComponent(IChangeLang service)
        {
            this.changeLocationObjs.Add(new WeakReference(service));
        }

        public void ChangeLocation()
        {
            SettingChangedEventArgs args = new SettingChangedEventArgs();

            foreach (WeakReference item in this.changeLocationObjs)
            {
                if (item.IsAlive)
                {
                    (item.Target as IChangeLang).ChangeLang(args);
                }
            }

            // The returned task is not awaited, so this method returns before asynchronous
            // subscribers finish, and their exceptions do not surface here.
            this.publisher.PublishAsync(args);
        }
    }
}
