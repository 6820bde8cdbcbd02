namespace Meltavex.Instrumentation
{
using System;
using System.Security;
using System.Threading;
using System.Collections.Generic;
using Meltavex.Common.Remoting;

/// <summary>
/// A server class that provides a basic implementation of a distributed event dispatcher. This class is not passive. Once called the thread
/// that stores the items starts and doesn't go away. Use RemoteAddress and RemotePort to define the remote server that the items should be sent
/// to. Use the RemoteFilter property to specify what items should be distributed remotely. By default, this queue will not send anything priority
/// 6 or greater.
/// Example usage:
///  - To specify limit state distribution to statistics only and to one remove server use:
///	  dispatcher.RemoteFilter = new Predicate&lt;object &gt;(delegate(object item) { return item is Statistic })
/// </summary>
public class BasicStore<Item, ItemFilter> : IItemWriter<Item, ItemFilter>, IDisposable
    where ItemFilter : IItemFilter<Item>
{
    /// <summary> Location that remote events should be sent to. If not specified, events will not be sent. </summary>
    public string RemoteAddress;

    /// <summary> The remote port that the remote server is monitoring for remote events. </summary>
    public int? RemotePort;
    

    Queue<Item> _uploadQueue = new Queue<Item>();
    Thread _uploadThread;
    ManualResetEvent _quitEvent = new ManualResetEvent(false);

    bool _isDisposed;
    /// <summary>
    /// By default, events with priority above 5 are kept local. Events with no priority, and all
    /// audits and statistics, pass the filter.
    /// </summary>
    Predicate<Item> _remoteFilter = new Predicate<Item>(delegate(Item item)
    {
	 	if (item is Event)
	 	{
            var @event = (Event)(object)item;
            if (@event.Priority > 5)
                return false;
	 	}
	    return true;
	});

    /// <summary>
    /// Gets or sets the remote filter. This function allows controlling what items are distributed remotely. See remarks
    /// for an example.
    /// </summary>
    /// <value>The remote filter.</value>
    /// <remarks>
    /// Example usage:
    /// 
    ///  To specify limit state distribution to statistics only and to one remove server use:
    ///	 dispatcher.RemoteFilter = new Predicate&lt;object &gt;(delegate(object item) { return item is Statistic });
    /// </remarks>
    public Predicate<Item> RemoteFilter
    {
        get { return _remoteFilter; }
        set { _remoteFilter = value; }
    }

    public ItemFilter Filter { get; set; }
    public ItemFilter GetFilter() { return Filter; }
    public void SetFilter(ItemFilter value) { Filter = value; }

    public Action<Item> CustomItemHandler { get; set; }

    #region IEventDispatcher Members

    /// <summary>
    /// A null Filter accepts every item. Tracing and CustomItemHandler run even for items that are
    /// not sent remotely.
    /// </summary>
    public void Add(Item newItem)
    {
        if (Filter != null)
        if (!Filter.Matches(newItem))
        {
            return;
        }

        TraceItem(newItem);
        if (CustomItemHandler != null) CustomItemHandler(newItem);

        // A null RemoteFilter sends every item that passed Filter.
        if (_remoteFilter == null || _remoteFilter(newItem))
            StoreItem(newItem);
    }

    public void AddRange(Item[] newItems)
    {
        // A null array throws. Each item is filtered separately, as if Add had been called for it.
        foreach (var item in newItems)
            Add(item);
    }

    #endregion
    
    void TraceItem(Item item)
    {
        System.Diagnostics.Trace.WriteLine(item.ToString());
    }

    /// <summary> Called by the <i>Add</i> function to save an item. Starts the listening thread if it is not already running. </summary>
    void StoreItem(Item item)
    {
        // start the thread if not running
        if (_uploadThread == null)
        {
            // The check is repeated under the lock so that concurrent first calls start only one
            // upload thread.
            lock (this)
            {
                if (_uploadThread == null)
                {
                    _uploadThread = new Thread(ItemUploader);
                    // It is a background thread so that it does not keep the process alive when
                    // the application exits.
                    _uploadThread.IsBackground = true;
                    _uploadThread.Priority = ThreadPriority.BelowNormal;
                    _uploadThread.Name = string.Format("{0} uploader", typeof(Item).Name);
                    _uploadThread.Start();
                }
            }
        }
        // Items are queued even when no RemoteAddress is set. The uploader then dequeues them and
        // discards them.
        lock (_uploadQueue)
            _uploadQueue.Enqueue(item);
    }

    /// <summary> Defines a primary worker thread for storing items remotely. The thread goes to sleep when there is nothing to do. </summary>
    void ItemUploader()
    {
        var quit = false;
        while (!quit)
        {
            // The uploader wakes every 5 seconds, or as soon as quit is signalled, and drains
            // everything queued so far.
            quit = _quitEvent.WaitOne(TimeSpan.FromSeconds(5), true);
            while (_uploadQueue.Count > 0)
            {
                Item item;
                lock (_uploadQueue)
                    item = _uploadQueue.Dequeue();
                // A failed send loses the item, because it has already been dequeued and is not
                // put back.
                if (item != null && RemoteAddress != null && RemotePort.HasValue)
                    try
                    {
                        // Lookup the remote service
                        var service = RemotingHelper.GetRemoteObject <IItemWriter<Item, ItemFilter>>(StoreName, RemoteAddress, RemotePort.Value);
                        service.Add(item);
                    }
                    catch (Exception)
                    {
                        // if we are quitting, bail, otherwise keep trying. Most likely this means that the remote
                        // server is not available and we will need to wait until it is up to successfully create
                        // object proxies.
                        if (quit)
                            break;
                    }
            }
        }
    }

    /// <summary>
    /// Performs application-defined tasks associated with freeing,
    /// releasing, or resetting unmanaged resources.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Releases unmanaged and - optionally - managed resources
    /// </summary>
    /// <param name="disposing">
    /// <c>true</c> to release both managed and unmanaged resources; <c>false</c>
    /// to releases only unmanaged resources.
    /// </param>
    protected virtual void Dispose(bool disposing)
    {
        if (!_isDisposed)
        {
            if (_quitEvent != null)
                _quitEvent.Set();
            // Join waits until the uploader finishes its current drain, which can include slow
            // remote calls.
            if (_uploadThread != null)
                _uploadThread.Join();
            _quitEvent = null;
            _uploadThread = null;
        }
        _isDisposed = true;
    }

	string StoreName
	{
		get { return string.Format("{0}{1}", typeof(Item).Name, "Service"); }
	}
}

}
