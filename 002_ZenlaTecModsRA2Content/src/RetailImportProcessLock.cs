/*
 * Holds an exclusive inter-process lock on the import lock file and hands out at most one lease
 * for it at a time. RetailImportProcessLock receives the opened file from durable storage.
 * TryAcquire takes the native lock and issues a lease tied to a fresh AcquisitionToken and
 * operation identity. The lease's Dispose calls Release, which unlocks the file and clears the
 * acquisition. Ownership checks rely only on reference identity between lock, acquisition object
 * and lease, and every change to the lock's state happens under its sync object.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace ZenlaTec.Mods.RA2.Content
{
	/// <summary>
	/// Reports the outcome of one TryAcquire call and owns the lease until TakeLease hands it to
	/// the caller; disposing the result releases a lease that was never taken.
	/// </summary>
	internal sealed class RetailImportProcessLockAcquireResult : IDisposable
	{
		RetailImportProcessLockLease? lease;

		internal RetailImportProcessLockAcquireResult(
			RetailImportProcessLockAcquireDisposition disposition,
			RetailImportFailure? failure,
			RetailImportProcessLockLease? lease)
		{
			Disposition = disposition;
			Failure = failure;
			this.lease = lease;
		}

		internal RetailImportProcessLockAcquireDisposition Disposition { get; }

		internal RetailImportFailure? Failure { get; }

		internal bool HasLease
		{
			get { return lease != null; }
		}

		/// <summary>
		/// Transfers the lease only once; a second call throws because the field has been cleared.
		/// </summary>
		internal RetailImportProcessLockLease TakeLease()
		{
			if (lease == null)
				throw new InvalidOperationException("The acquisition did not retain a lease.");
			var result = lease;
			lease = null;
			return result;
		}

		public void Dispose()
		{
			lease?.Dispose();
			lease = null;
		}
	}

	/// <summary>
	/// Carries no data and is compared by reference; each successful acquisition creates a new
	/// instance.
	/// </summary>
	internal sealed class RetailImportOperationIdentity
	{
		private RetailImportOperationIdentity()
		{
		}

		internal static RetailImportOperationIdentity IssueForAcquisition()
		{
			return new RetailImportOperationIdentity();
		}
	}

	internal sealed class RetailImportProcessLock : IDisposable
	{
		readonly RetailImportDurableFileSystem storage;
		readonly FileStream stream;
		bool disposed;
		/// <summary>
		/// Set exactly while a lease is outstanding: TryAcquire refuses while it is set, and
		/// Release and Dispose clear it.
		/// </summary>
		AcquisitionToken? acquisition;
		/// <summary>
		/// Counts successful acquisitions; the checked increment turns overflow into an
		/// OverflowException, which TryAcquire reports as Failed.
		/// </summary>
		long lastAcquisitionEpoch;
		readonly object sync = new object();

		RetailImportProcessLock(RetailImportDurableFileSystem storage, FileStream stream)
		{
			this.storage = storage;
			this.stream = stream;
		}

		internal static RetailOperationResult<RetailImportProcessLock> Open(
			RetailImportDurableFileSystem storage)
		{
			if (storage == null)
				throw new ArgumentNullException(nameof(storage));
			// File materialization and existing-lock-file reconciliation live in the
			// storage owner; this owner receives only the opened lock-file stream and
			// never stores or accepts the operation credential.
			var streamResult = storage.OpenProcessLockFile(RetailImportPaths.ProcessLockPath());
			if (!streamResult.Succeeded)
				return RetailOperationResult<RetailImportProcessLock>.Failed(streamResult.Failure!);
			return RetailOperationResult<RetailImportProcessLock>.Success(
				new RetailImportProcessLock(storage, streamResult.Value!));
		}

		/// <summary>
		/// A call after Dispose, or while a lease is still outstanding, reports Failed; Busy means
		/// only that the native lock is held elsewhere.
		/// </summary>
		internal RetailImportProcessLockAcquireResult TryAcquire()
		{
			lock (sync)
			{
				if (disposed || acquisition != null)
					return new RetailImportProcessLockAcquireResult(
						RetailImportProcessLockAcquireDisposition.Failed, IoFailure(), null);
				try
				{
					if (RetailImportProcessLockNative.TryAcquire(stream))
					{
						// The counter is updated only after the lease has been built, so an
						// exception from IssueLease leaves it unchanged.
						var epoch = checked(lastAcquisitionEpoch + 1);
						var issued = AcquisitionToken.IssueLease(this, storage, epoch);
						lastAcquisitionEpoch = epoch;
						// Once it has been issued and its fields initialized, the inner
						// capability is immutable and its presented reference is read only.
						acquisition = (AcquisitionToken)issued.AcquisitionToken;
						return new RetailImportProcessLockAcquireResult(
							RetailImportProcessLockAcquireDisposition.Acquired, null, issued);
					}
					return new RetailImportProcessLockAcquireResult(
						RetailImportProcessLockAcquireDisposition.Busy, null, null);
				}
				catch (Exception exception) when (
					exception is IOException || exception is UnauthorizedAccessException ||
					exception is ObjectDisposedException || exception is PlatformNotSupportedException ||
					exception is OverflowException)
				{
					return new RetailImportProcessLockAcquireResult(
						RetailImportProcessLockAcquireDisposition.Failed, IoFailure(), null);
				}
			}
		}

		internal bool IsBoundTo(RetailImportDurableFileSystem expectedStorage)
		{
			return ReferenceEquals(storage, expectedStorage) && !disposed;
		}

		/// <summary>
		/// A lease is current only if it is live and holds the same acquisition object the lock has
		/// outstanding, so a lease from an earlier acquisition is rejected after the lock is
		/// reacquired.
		/// </summary>
		internal bool IsCurrentLease(RetailImportProcessLockLease? lease)
		{
			return !disposed && acquisition != null && lease != null &&
				lease.IsLiveAndOwnedBy(this, acquisition);
		}

		internal void Release(RetailImportProcessLockLease lease)
		{
			lock (sync)
			{
				if (disposed || acquisition == null || !lease.IsLiveAndOwnedBy(this, acquisition))
					throw new InvalidOperationException("The process-lock lease does not own this acquisition.");
				try
				{
					RetailImportProcessLockNative.Release(stream);
				}
				finally
				{
					acquisition = null;
				}
			}
		}

		public void Dispose()
		{
			lock (sync)
			{
				if (disposed)
					return;
				try
				{
					// Closing the uniquely owned descriptor releases the native lock; explicit
					// unlock only normalizes tests that retain an independent descriptor.
					if (acquisition != null)
						RetailImportProcessLockNative.Release(stream);
				}
				finally
				{
					acquisition = null;
					disposed = true;
					stream.Dispose();
				}
			}
		}

		static RetailImportFailure IoFailure()
		{
			return new RetailImportFailure(
				RetailImportErrorCode.SanitizedIoFailure, null, null, RetailImportDiagnosticCode.None);
		}

		// Only TryAcquire can construct this object. It embeds the single
		// operation identity allowed by each successful acquisition.
		sealed class AcquisitionToken
		{
			readonly RetailImportDurableFileSystem storage;
			readonly long epoch;
			readonly RetailImportOperationIdentity operationIdentity;

			private AcquisitionToken(
				RetailImportDurableFileSystem storage,
				long epoch,
				RetailImportOperationIdentity operationIdentity)
			{
				this.storage = storage;
				this.epoch = epoch;
				this.operationIdentity = operationIdentity;
			}

			/// <summary>
			/// Builds the operation identity and the acquisition object together and binds both
			/// into the lease; Release and IsCurrentLease later compare the lease against that
			/// acquisition object.
			/// </summary>
			internal static RetailImportProcessLockLease IssueLease(
				RetailImportProcessLock owner,
				RetailImportDurableFileSystem storage,
				long epoch)
			{
				var operationIdentity = RetailImportOperationIdentity.IssueForAcquisition();
				var acquisition = new AcquisitionToken(storage, epoch, operationIdentity);
				return RetailImportProcessLockLease.IssueForAcquisition(
					owner, acquisition, operationIdentity);
			}
		}
	}

	/// <summary>
	/// The acquisition is stored as object, and the only operation on it is a reference comparison.
	/// </summary>
	public sealed class RetailImportProcessLockLease : IDisposable
	{
		readonly RetailImportProcessLock owner;
		readonly object acquisition;
		readonly RetailImportOperationIdentity operationIdentity;
		bool disposed;

		private RetailImportProcessLockLease(
			RetailImportProcessLock owner,
			object acquisition,
			RetailImportOperationIdentity operationIdentity)
		{
			this.owner = owner ?? throw new ArgumentNullException(nameof(owner));
			this.acquisition = acquisition ?? throw new ArgumentNullException(nameof(acquisition));
			this.operationIdentity = operationIdentity ??
				throw new ArgumentNullException(nameof(operationIdentity));
		}

		internal object AcquisitionToken
		{
			get { return acquisition; }
		}

		internal static RetailImportProcessLockLease IssueForAcquisition(
			RetailImportProcessLock owner,
			object acquisition,
			RetailImportOperationIdentity operationIdentity)
		{
			return new RetailImportProcessLockLease(owner, acquisition, operationIdentity);
		}

		internal RetailImportOperationIdentity BorrowOperationIdentity()
		{
			if (disposed)
				throw new ObjectDisposedException(nameof(RetailImportProcessLockLease));
			return operationIdentity;
		}

		internal bool OwnsOperationIdentity(RetailImportOperationIdentity identity)
		{
			return !disposed && ReferenceEquals(operationIdentity, identity);
		}

		internal bool IsLiveAndOwnedBy(RetailImportProcessLock expectedLock, object expectedAcquisition)
		{
			// The only cross-type contract is reference identity. No OS handle, shared file
			// path, acquisition counter, or PID becomes an authority for a lease.
			return !disposed && ReferenceEquals(owner, expectedLock) && ReferenceEquals(acquisition, expectedAcquisition);
		}

		/// <summary>
		/// Requires the lease to be open, the lock to be bound to the same storage, and this lease
		/// to be the lock's current one.
		/// </summary>
		internal bool IsBoundTo(RetailImportDurableFileSystem expectedStorage)
		{
			return !disposed && owner.IsBoundTo(expectedStorage) && owner.IsCurrentLease(this);
		}

		/// <summary>
		/// Release runs first and disposed is set only after it returns, so a throwing release
		/// leaves the lease not marked disposed.
		/// </summary>
		public void Dispose()
		{
			if (disposed)
				return;
			owner.Release(this);
			disposed = true;
		}
	}

	static class RetailImportProcessLockNative
	{
		/// <summary>
		/// These are the flock operation values LOCK_EX, LOCK_NB and LOCK_UN, and the EWOULDBLOCK
		/// errno values on Linux (11) and macOS (35).
		/// </summary>
		const int LockExclusive = 2;
		const int LockNonBlocking = 4;
		const int LockUnlock = 8;
		const int UnixWouldBlock = 11;
		const int MacOsWouldBlock = 35;

		// Use POSIX advisory locks on Darwin/Linux; non-overlapping .NET stream locks
		// are kernel-managed on Windows without persisting incompatible flock entries.
		[DllImport("libc", EntryPoint = "flock", SetLastError = true)]
		static extern int Flock(int descriptor, int operation);

		internal static bool TryAcquire(FileStream stream)
		{
			// On Windows, Lock either locks byte 0 or throws IOException, so contention arrives as
			// an exception that TryAcquire reports as Failed.
			if (OperatingSystem.IsWindows())
			{
				stream.Lock(0, 1);
				return true;
			}
			// An exclusive non-blocking flock returns 0 on success; a would-block error means
			// another holder and yields false, and any other error throws.
			if (Flock(ToDescriptor(stream.SafeFileHandle), LockExclusive | LockNonBlocking) == 0)
				return true;
			var error = Marshal.GetLastWin32Error();
			if (error == UnixWouldBlock || error == MacOsWouldBlock)
				return false;
			throw new IOException("The process lock could not be acquired.");
		}

		internal static void Release(FileStream stream)
		{
			if (OperatingSystem.IsWindows())
			{
				stream.Unlock(0, 1);
				return;
			}
			if (Flock(ToDescriptor(stream.SafeFileHandle), LockUnlock) != 0)
				throw new IOException("The process lock could not be released.");
		}

		/// <summary>
		/// File descriptors are non-negative ints; a handle value outside that range throws instead
		/// of being truncated.
		/// </summary>
		static int ToDescriptor(SafeFileHandle handle)
		{
			var value = handle.DangerousGetHandle().ToInt64();
			if (value < 0 || value > int.MaxValue)
				throw new IOException("The process lock descriptor is invalid.");
			return (int)value;
		}
	}
}
