/*
 * Wraps the libc and kernel32 calls that the content store and runtime checks use, and builds a
 * directory root on them whose files are leased by descriptor. TryGetCurrentLayout picks open
 * flags and stat field offsets for Linux on arm64 or x64 and for Apple platforms on arm64; any
 * other platform gets no layout. IosRuntimeResourceRoot holds a reference-counted directory
 * descriptor. Each lease takes one reference, walks its path one component at a time with openat,
 * and keeps the final descriptor, so later reads and checks reach the same node. The directory
 * descriptor is closed only after the root and every lease from it have released their references.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace ZenlaTec.Mods.RA2.Content;

/// <summary>The open flags and stat layout of the running Unix platform.</summary>
internal readonly struct IosUnixFileLayout
{
	internal int DirectoryFlags { get; init; }
	internal int FileFlags { get; init; }
	internal int ReadWrite { get; init; }
	internal int WriteOnly { get; init; }
	internal int Create { get; init; }
	internal int Exclusive { get; init; }
	internal int RemoveDirectory { get; init; }
	internal int StatSize { get; init; }
	internal bool Darwin { get; init; }
	internal bool WideInodeLinks { get; init; }
}

/// <summary>The node a descriptor refers to, read with fstat.</summary>
internal readonly struct IosUnixFileIdentity
{
	/// <summary>
	/// Masks st_mode down to its file-type bits, which IsDirectory and IsRegular compare with the
	/// standard directory and regular-file type values.
	/// </summary>
	const int TypeMask = 0xF000;

	internal ulong Device { get; init; }
	internal ulong Inode { get; init; }
	internal int Mode { get; init; }
	internal long LinkCount { get; init; }
	internal long Length { get; init; }

	internal bool IsDirectory => (Mode & TypeMask) == 0x4000;
	internal bool IsRegular => (Mode & TypeMask) == 0x8000;

	/// <summary>
	/// Only device, inode and file type are compared; permission bits, link count and length are
	/// not.
	/// </summary>
	internal bool SameNodeAndType(IosUnixFileIdentity other) =>
		Device == other.Device && Inode == other.Inode && (Mode & TypeMask) == (other.Mode & TypeMask);
}

internal readonly struct RetailManagedFileIdentity
{
	internal ulong Device { get; }
	internal ulong Inode { get; }
	internal bool IsDirectory { get; }
	internal long Length { get; }

	internal RetailManagedFileIdentity(ulong device, ulong inode, bool isDirectory, long length)
	{
		Device = device;
		Inode = inode;
		IsDirectory = isDirectory;
		Length = length;
	}

	/// <summary>
	/// The same rule as the Unix identity: device, inode and directory-ness, with length left to
	/// the caller.
	/// </summary>
	internal bool SameNodeAndType(RetailManagedFileIdentity other) =>
		Device == other.Device && Inode == other.Inode && IsDirectory == other.IsDirectory;
}

/// <summary>libc descriptor calls: open, openat, close, dup and fstat.</summary>
internal static class IosRuntimeUnixNative
{
	[DllImport("libc", EntryPoint = "open", SetLastError = true)]
	static extern int NativeOpen(string path, int flags, int mode);

	[DllImport("libc", EntryPoint = "openat", SetLastError = true)]
	static extern int NativeOpenAt(int directory, string path, int flags, int mode);

	[DllImport("libc", EntryPoint = "close", SetLastError = true)]
	static extern int NativeClose(int descriptor);

	[DllImport("libc", EntryPoint = "dup", SetLastError = true)]
	static extern int NativeDup(int descriptor);

	[DllImport("libc", EntryPoint = "fstat", SetLastError = true)]
	static extern int NativeFstat(int descriptor, byte[] buffer);

	/// <summary>
	/// Returns false on any other OS or architecture, such as 32-bit x86 Linux or an x64 Mac, and
	/// layout then stays default.
	/// </summary>
	internal static bool TryGetCurrentLayout(out IosUnixFileLayout layout)
	{
		layout = default;
		var arm64 = RuntimeInformation.ProcessArchitecture == Architecture.Arm64;
		if (OperatingSystem.IsLinux() && (arm64 || RuntimeInformation.ProcessArchitecture == Architecture.X64))
		{
			// O_DIRECTORY and O_NOFOLLOW differ between the two Linux ABIs.
			var directory = arm64 ? 0x4000 : 0x10000;
			var noFollow = arm64 ? 0x8000 : 0x20000;
			const int closeOnExec = 0x80000;
			// Every descriptor flag set includes noFollow and closeOnExec, so a symbolic link as
			// the final component fails to open and descriptors are not inherited by child
			// processes. DirectoryFlags also demands a directory, so a walk fails when a middle
			// component is not one.
			layout = new IosUnixFileLayout
			{
				DirectoryFlags = directory | noFollow | closeOnExec,
				FileFlags = noFollow | closeOnExec,
				ReadWrite = 2 | noFollow | closeOnExec,
				WriteOnly = 1 | noFollow | closeOnExec,
				Create = 0x40,
				Exclusive = 0x80,
				RemoveDirectory = 0x200,
				StatSize = arm64 ? 128 : 144,
				WideInodeLinks = !arm64,
			};
			return true;
		}

		// Apple platforms are accepted only on arm64, and their stat reads always take the Darwin
		// branch.
		if ((OperatingSystem.IsMacOS() || OperatingSystem.IsIOS() || OperatingSystem.IsMacCatalyst()) && arm64)
		{
			const int noFollow = 0x100, closeOnExec = 0x1000000;
			layout = new IosUnixFileLayout
			{
				DirectoryFlags = 0x100000 | noFollow | closeOnExec,
				FileFlags = noFollow | closeOnExec,
				ReadWrite = 2 | noFollow | closeOnExec,
				WriteOnly = 1 | noFollow | closeOnExec,
				Create = 0x200,
				Exclusive = 0x800,
				RemoveDirectory = 0x80,
				StatSize = 144,
				Darwin = true,
			};
			return true;
		}

		return false;
	}

	internal static int Open(string path, int flags, int mode) => NativeOpen(path, flags, mode);

	internal static int OpenAt(int directory, string name, int flags, int mode) => NativeOpenAt(directory, name, flags, mode);

	internal static void Close(int descriptor) => NativeClose(descriptor);

	internal static int Dup(int descriptor) => NativeDup(descriptor);

	internal static bool TryReadIdentity(int descriptor, IosUnixFileLayout layout, out IosUnixFileIdentity identity)
	{
		identity = default;
		// A fixed 256-byte buffer is given to fstat; a negative descriptor or a nonzero fstat
		// result returns false with a default identity.
		var buffer = new byte[256];
		if (descriptor < 0 || NativeFstat(descriptor, buffer) != 0)
			return false;
		var span = buffer.AsSpan();
		// Darwin reads a 32-bit device, 16-bit mode and link count, and a 64-bit inode. Linux x64
		// (WideInodeLinks) has a 64-bit link count at 16 and mode at 24, while Linux arm64 has
		// mode at 16 and a 32-bit link count at 20.
		identity = layout.Darwin
			? new IosUnixFileIdentity
			{
				Device = (uint)BitConverter.ToInt32(span[0..]),
				Mode = BitConverter.ToUInt16(span[4..]),
				LinkCount = BitConverter.ToUInt16(span[6..]),
				Inode = BitConverter.ToUInt64(span[8..]),
				Length = BitConverter.ToInt64(span[96..]),
			}
			: new IosUnixFileIdentity
			{
				Device = BitConverter.ToUInt64(span[0..]),
				Inode = BitConverter.ToUInt64(span[8..]),
				LinkCount = layout.WideInodeLinks ? BitConverter.ToInt64(span[16..]) : BitConverter.ToUInt32(span[20..]),
				Mode = layout.WideInodeLinks ? BitConverter.ToInt32(span[24..]) : BitConverter.ToInt32(span[16..]),
				Length = BitConverter.ToInt64(span[48..]),
			};
		return true;
	}
}

/// <summary>libc calls of the durable store: create, mode, mkdir, rename, unlink, fsync and directory listing.</summary>
internal static class RetailDurableUnixNative
{
	[DllImport("libc", EntryPoint = "openat", SetLastError = true)]
	static extern int NativeOpenAt(int directory, string path, int flags, int mode);

	[DllImport("libc", EntryPoint = "fchmod", SetLastError = true)]
	static extern int NativeChangeMode(int descriptor, int mode);

	[DllImport("libc", EntryPoint = "mkdirat", SetLastError = true)]
	static extern int NativeMkdirAt(int directory, string path, int mode);

	[DllImport("libc", EntryPoint = "renameat", SetLastError = true)]
	static extern int NativeRenameAt(int fromDirectory, string from, int toDirectory, string to);

	[DllImport("libc", EntryPoint = "unlinkat", SetLastError = true)]
	static extern int NativeUnlinkAt(int directory, string path, int flags);

	[DllImport("libc", EntryPoint = "fsync", SetLastError = true)]
	static extern int NativeSync(int descriptor);

	[DllImport("libc", EntryPoint = "fdopendir", SetLastError = true)]
	static extern IntPtr NativeOpenDirectory(int descriptor);

	[DllImport("libc", EntryPoint = "rewinddir")]
	static extern void NativeRewindDirectory(IntPtr directory);

	[DllImport("libc", EntryPoint = "readdir", SetLastError = true)]
	static extern IntPtr NativeReadDirectory(IntPtr directory);

	[DllImport("libc", EntryPoint = "closedir", SetLastError = true)]
	static extern int NativeCloseDirectory(IntPtr directory);

	/// <summary>
	/// Recomputed on each access; it throws PlatformNotSupportedException where no layout exists,
	/// so every flag property below throws there too.
	/// </summary>
	static IosUnixFileLayout Layout =>
		IosRuntimeUnixNative.TryGetCurrentLayout(out var layout) ? layout : throw new PlatformNotSupportedException();

	internal static int OpenReadWriteFlags => Layout.ReadWrite;
	/// <summary>
	/// Create together with exclusive makes openat fail when the name already exists, instead of
	/// opening the existing file.
	/// </summary>
	internal static int CreateNewReadWriteFlags => Layout.ReadWrite | Layout.Create | Layout.Exclusive;
	internal static int CreateNewWriteFlags => Layout.WriteOnly | Layout.Create | Layout.Exclusive;
	internal static int RemoveDirectoryFlag => Layout.RemoveDirectory;

	/// <summary>
	/// These wrappers return libc's raw result, negative on failure, so callers must check it
	/// themselves.
	/// </summary>
	internal static int OpenAt(int directory, string name, int flags, int mode) => NativeOpenAt(directory, name, flags, mode);
	internal static int ChangeMode(int descriptor, int mode) => NativeChangeMode(descriptor, mode);
	internal static int MkdirAt(int directory, string name, int mode) => NativeMkdirAt(directory, name, mode);
	internal static int RenameAt(int fromDirectory, string from, int toDirectory, string to) =>
		NativeRenameAt(fromDirectory, from, toDirectory, to);
	internal static int UnlinkAt(int directory, string name, int flags) => NativeUnlinkAt(directory, name, flags);
	internal static int Sync(int descriptor) => NativeSync(descriptor);

	/// <summary>The names in the directory, without "." and "..", read through a duplicate descriptor.</summary>
	internal static List<string> EnumerateDirectoryNames(int directory)
	{
		// fdopendir takes over the descriptor it is given and closedir later closes it, so listing
		// works on a duplicate and the caller's descriptor stays open.
		var duplicate = IosRuntimeUnixNative.Dup(directory);
		if (duplicate < 0)
			throw new IOException("The directory could not be listed.");
		var stream = NativeOpenDirectory(duplicate);
		if (stream == IntPtr.Zero)
		{
			// Until fdopendir succeeds, the duplicate is still closed here by hand.
			IosRuntimeUnixNative.Close(duplicate);
			throw new IOException("The directory could not be listed.");
		}

		try
		{
			// The duplicate shares the position of the original descriptor, so start from the top.
			NativeRewindDirectory(stream);
			// The byte offset of the name within each readdir record on the running platform.
			var nameOffset = Layout.Darwin ? 21 : 19;
			var names = new List<string>();
			// Reading stops at the first null entry, which readdir returns at the end of the
			// directory or on an error.
			for (var entry = NativeReadDirectory(stream); entry != IntPtr.Zero; entry = NativeReadDirectory(stream))
				if (Marshal.PtrToStringUTF8(entry + nameOffset) is { } name and not ("." or ".."))
					names.Add(name);
			return names;
		}
		finally
		{
			// closedir also closes the duplicate descriptor.
			NativeCloseDirectory(stream);
		}
	}
}

/// <summary>kernel32 calls the path-only (Windows) mode of the durable store makes.</summary>
internal static class RetailDurableWindowsNative
{
	[DllImport("kernel32", SetLastError = true)]
	static extern bool FlushFileBuffers(SafeFileHandle handle);

	[DllImport("kernel32", SetLastError = true)]
	static extern bool GetFileInformationByHandle(SafeFileHandle handle, out ByHandleFileInformation information);

	[DllImport("kernel32", EntryPoint = "CreateFileW", SetLastError = true, CharSet = CharSet.Unicode)]
	static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security, uint disposition,
		uint flags, IntPtr template);

	/// <summary>
	/// Sequential layout in the field order of the kernel32 by-handle file information record, with
	/// the three time values read as longs.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	struct ByHandleFileInformation
	{
		public uint Attributes;
		public long Created, Accessed, Written;
		public uint VolumeSerialNumber, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
	}

	/// <summary>Opens without following reparse points; directories need backup semantics.</summary>
	internal static SafeFileHandle Open(string path, bool directory)
	{
		// Read access, all share modes and open-existing: nothing is created and other handles are
		// not blocked. An invalid handle is returned as null.
		const uint read = 0x80000000, shareAll = 7, openExisting = 3, backupSemantics = 0x02000000, openReparsePoint = 0x00200000;
		var handle = CreateFile(path, read, shareAll, IntPtr.Zero, openExisting,
			openReparsePoint | (directory ? backupSemantics : 0), IntPtr.Zero);
		return handle.IsInvalid ? null : handle;
	}

	internal static bool Sync(SafeFileHandle handle) => FlushFileBuffers(handle);

	internal static bool TryReadIdentity(SafeFileHandle handle, out RetailManagedFileIdentity identity)
	{
		identity = default;
		if (!GetFileInformationByHandle(handle, out var information))
			return false;
		// The 64-bit file index and size are rebuilt from their 32-bit halves; for example,
		// IndexHigh 1 and IndexLow 2 give 0x1_0000_0002. The volume serial stands in as the
		// device, and the directory attribute bit sets IsDirectory.
		identity = new RetailManagedFileIdentity(information.VolumeSerialNumber,
			((ulong)information.IndexHigh << 32) | information.IndexLow, (information.Attributes & 0x10) != 0,
			((long)information.SizeHigh << 32) | information.SizeLow);
		return true;
	}
}

/// <summary>An opened directory descriptor shared by reference count; the last release closes it.</summary>
internal sealed class IosRuntimeRootDirectoryOwner
{
	readonly object sync = new();
	/// <summary>
	/// Starts at one, the reference held by whoever created the owner.
	/// </summary>
	int references = 1;

	internal int Descriptor { get; }
	internal IosUnixFileLayout Layout { get; }
	internal IosUnixFileIdentity Identity { get; }

	internal IosRuntimeRootDirectoryOwner(int descriptor, IosUnixFileLayout layout, IosUnixFileIdentity identity)
	{
		Descriptor = descriptor;
		Layout = layout;
		Identity = identity;
	}

	/// <summary>
	/// Fails once the count has reached zero, so a descriptor that was already closed is never
	/// handed out again.
	/// </summary>
	internal bool TryRetain()
	{
		lock (sync)
		{
			if (references == 0)
				return false;
			references++;
			return true;
		}
	}

	internal void Release()
	{
		lock (sync)
		{
			// Releases after zero are ignored. Only the call that brings the count to zero goes on
			// to close, outside the lock. For example: created (1), retained (2), released (1),
			// released (0, closes), and then TryRetain returns false.
			if (references == 0 || --references > 0)
				return;
		}

		IosRuntimeUnixNative.Close(Descriptor);
	}
}

internal static class IosRuntimeResourcePath
{
	/// <summary>A canonical relative path ("a/b.bin") split into its components.</summary>
	internal static bool TrySplit(string canonicalRelativePath, out string[] components)
	{
		// A path that fails canonical validation with an ArgumentException returns false and
		// leaves components null.
		components = null;
		try
		{
			RetailImportPaths.ValidateCanonicalRelativePath(canonicalRelativePath, nameof(canonicalRelativePath));
		}
		catch (ArgumentException)
		{
			return false;
		}

		// For example, "a/b.bin" splits into "a" and "b.bin".
		components = canonicalRelativePath.Split('/');
		return true;
	}
}

public interface IIosRuntimeResourceLease : IDisposable
{
	string CanonicalRelativePath { get; }
	long Length { get; }
	Stream OpenVerifiedRead();
	/// <summary>Throws when the file is no longer the node, length and content state first leased.</summary>
	void VerifyUnchanged();
}

public interface IIosRuntimeResourceRoot
{
	RetailOperationResult<IIosRuntimeResourceLease> AcquireRegularFile(string canonicalRelativePath);
}

/// <summary>
/// A directory (the app bundle, or an imported generation) whose regular files are leased by
/// descriptor walks that never follow links.
/// </summary>
internal sealed class IosRuntimeResourceRoot : IIosRuntimeResourceRoot, IDisposable
{
	IosRuntimeRootDirectoryOwner? owner;

	IosRuntimeResourceRoot(IosRuntimeRootDirectoryOwner owner) => this.owner = owner;

	internal static RetailOperationResult<IosRuntimeResourceRoot> Open(string absolutePath)
	{
		try
		{
			// The capability is disposed when Open returns, and the directory owner taken from it
			// moves into the new root.
			using var capability = new RetailCandidateSourceRootCapability(absolutePath);
			return RetailOperationResult<IosRuntimeResourceRoot>.Success(new IosRuntimeResourceRoot(capability.TakeRoot()));
		}
		catch (Exception exception) when (IsBoundaryException(exception))
		{
			// Only the exceptions IsBoundaryException lists become a typed I/O failure; any other
			// exception propagates.
			return RetailOperationResult<IosRuntimeResourceRoot>.Failed(RetailImportDurableFileSystem.TypedIoFailure());
		}
	}

	public RetailOperationResult<IIosRuntimeResourceLease> AcquireRegularFile(string canonicalRelativePath)
	{
		// Read without a lock; a root disposed concurrently is caught by TryRetain failing once
		// the count has reached zero.
		var root = Volatile.Read(ref owner);
		// An invalid path or a disposed root fails before any descriptor is touched. A retained
		// reference passes to AcquireRegularFileRetained, which either hands it to a lease or
		// releases it.
		if (root is null || !IosRuntimeResourcePath.TrySplit(canonicalRelativePath, out var components) || !root.TryRetain())
			return RetailOperationResult<IIosRuntimeResourceLease>.Failed(RetailImportDurableFileSystem.TypedIoFailure());
		return AcquireRegularFileRetained(root, canonicalRelativePath, components);
	}

	/// <summary>Takes over one reference of the root, which the lease (or a failure) releases.</summary>
	internal static RetailOperationResult<IIosRuntimeResourceLease> AcquireRegularFileRetained(
		IosRuntimeRootDirectoryOwner root, string canonicalRelativePath, string[] components)
	{
		var current = -1;
		try
		{
			// The walk starts on a duplicate, so closing each step's descriptor never closes the
			// root's own.
			current = IosRuntimeUnixNative.Dup(root.Descriptor);
			for (var index = 0; index < components.Length && current >= 0; index++)
			{
				var last = index == components.Length - 1;
				// Each component is opened relative to the previous descriptor, middle ones with
				// DirectoryFlags and the last with FileFlags, and the previous one is closed right
				// after. For example, "a/b.bin" runs dup(root), openat(dup, "a"), close(dup),
				// openat(a, "b.bin"), close(a). A failed openat leaves current negative and ends
				// the loop.
				var next = IosRuntimeUnixNative.OpenAt(current, components[index],
					last ? root.Layout.FileFlags : root.Layout.DirectoryFlags, 0);
				IosRuntimeUnixNative.Close(current);
				current = next;
			}

			// The final descriptor must be readable with fstat and must be a regular file;
			// anything else that opened still fails.
			if (current < 0 || !IosRuntimeUnixNative.TryReadIdentity(current, root.Layout, out var identity) ||
				!identity.IsRegular)
				return RetailOperationResult<IIosRuntimeResourceLease>.Failed(RetailImportDurableFileSystem.TypedIoFailure());
			var lease = new Lease(root, canonicalRelativePath, current, identity);
			// Clearing current and root hands the descriptor and the root reference to the lease,
			// so the finally block neither closes nor releases them.
			current = -1;
			root = null;
			return RetailOperationResult<IIosRuntimeResourceLease>.Success(lease);
		}
		finally
		{
			// On failure or an exception, the open descriptor is closed and the root reference is
			// given back.
			if (current >= 0)
				IosRuntimeUnixNative.Close(current);
			root?.Release();
		}
	}

	/// <summary>
	/// The interop load errors are listed so that a missing libc library or entry point surfaces
	/// from Open as a failure result, not an exception.
	/// </summary>
	internal static bool IsBoundaryException(Exception exception) =>
		exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException
			or ObjectDisposedException or InvalidOperationException or DllNotFoundException or EntryPointNotFoundException;

	/// <summary>
	/// Exchange makes Dispose run its release once and stops new acquisitions. Leases already out
	/// hold their own references, so the descriptor stays open until they are disposed too.
	/// </summary>
	public void Dispose() => Interlocked.Exchange(ref owner, null)?.Release();

	sealed class Lease : IIosRuntimeResourceLease
	{
		/// <summary>
		/// Null once disposed; until then it holds the root reference taken at acquisition and
		/// supplies the layout for stat reads.
		/// </summary>
		IosRuntimeRootDirectoryOwner? root;
		readonly SafeFileHandle handle;
		readonly IosUnixFileIdentity identity;

		public string CanonicalRelativePath { get; }
		public long Length => identity.Length;

		public Lease(IosRuntimeRootDirectoryOwner root, string path, int descriptor, IosUnixFileIdentity identity)
		{
			this.root = root;
			CanonicalRelativePath = path;
			// The SafeFileHandle owns the leased descriptor and closes it when disposed.
			handle = new SafeFileHandle(new IntPtr(descriptor), true);
			this.identity = identity;
		}

		/// <summary>A stream over a duplicate of the leased descriptor, from its start.</summary>
		public Stream OpenVerifiedRead()
		{
			ObjectDisposedException.ThrowIf(root is null, this);
			// A duplicate is wrapped so that disposing the stream leaves the lease's descriptor
			// open. Because a duplicate shares its file offset with the original, Position is
			// reset to 0.
			var duplicate = IosRuntimeUnixNative.Dup((int)handle.DangerousGetHandle());
			if (duplicate < 0)
				throw new IOException("The leased file could not be read.");
			return new FileStream(new SafeFileHandle(new IntPtr(duplicate), true), FileAccess.Read, 81920, false)
				{ Position = 0 };
		}

		public void VerifyUnchanged()
		{
			ObjectDisposedException.ThrowIf(root is null, this);
			// Re-reads fstat through the leased descriptor itself, and throws when the node, file
			// type or length differs from the values taken at lease time.
			if (!IosRuntimeUnixNative.TryReadIdentity((int)handle.DangerousGetHandle(), root.Layout, out var now) ||
				!now.SameNodeAndType(identity) || now.Length != identity.Length)
				throw new IOException("The leased file changed.");
		}

		public void Dispose()
		{
			// Exchange closes the handle and releases the root reference at most once, even when
			// Dispose runs twice or concurrently.
			if (Interlocked.Exchange(ref root, null) is { } released)
			{
				handle.Dispose();
				released.Release();
			}
		}
	}
}
