// Stand-in for iOS CoreFoundation: the main dispatch queue that the text device's main loop drains.
namespace CoreFoundation;

public sealed class DispatchQueue
{
	readonly Queue<Action> work = new();
	int pendingOperations;

	public static DispatchQueue MainQueue { get; } = new();

	public void DispatchAsync(Action action)
	{
		lock (work)
		{
			work.Enqueue(action);
			Monitor.PulseAll(work);
		}
	}

	/// <summary>Runs queued work, including work queued while draining.</summary>
	internal void Drain()
	{
		while (true)
		{
			Action next;
			lock (work)
			{
				if (work.Count == 0)
					return;
				next = work.Dequeue();
			}
			next();
		}
	}

	internal bool HasWork
	{
		get { lock (work) return work.Count > 0; }
	}

	/// <summary>True while work is queued or async work (an async void handler, say) has not finished.</summary>
	internal bool Busy
	{
		get { lock (work) return work.Count > 0 || pendingOperations > 0; }
	}

	internal void WaitForWork()
	{
		lock (work)
			while (work.Count == 0 && pendingOperations > 0)
				Monitor.Wait(work);
	}

	internal void OperationStarted()
	{
		lock (work)
			pendingOperations++;
	}

	internal void OperationCompleted()
	{
		lock (work)
		{
			pendingOperations--;
			Monitor.PulseAll(work);
		}
	}
}

/// <summary>Awaits on the main thread resume on the main queue, as on iOS.</summary>
sealed class MainQueueSynchronizationContext : SynchronizationContext
{
	public override void Post(SendOrPostCallback d, object state) => DispatchQueue.MainQueue.DispatchAsync(() => d(state));
	public override void OperationStarted() => DispatchQueue.MainQueue.OperationStarted();
	public override void OperationCompleted() => DispatchQueue.MainQueue.OperationCompleted();
	public override SynchronizationContext CreateCopy() => this;
}
