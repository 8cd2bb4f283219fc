/*
 * Turns the picked paths into a stream of source entries that is read one entry at a time. List
 * walks the roots in order. A root that is a directory and not a link is crawled depth-first, with
 * each directory's children sorted by ordinal name. Any other root becomes a single SelectedFile
 * entry. Enumeration wraps that lazy sequence and charges each entry to the discovery budget as it
 * is read. ResolvePath maps an id back to a full path using the same directory-or-file test on the
 * root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ZenlaTec.Mods.RA2.Content;

/// <summary>
/// The picked paths as import sources. A picked file is one entry; a picked folder is crawled, and
/// each file in it is an entry relative to that folder. Links are listed as links and never followed.
/// </summary>
public sealed class RetailFolderImportSourceSession : IRetailImportSourceSession
{
	readonly IReadOnlyList<string> pickedPaths;

	public RetailFolderImportSourceSession(IReadOnlyList<string> pickedPaths)
	{
		this.pickedPaths = pickedPaths ?? throw new ArgumentNullException(nameof(pickedPaths));
	}

	/// <summary>The full path of an entry this session listed.</summary>
	public string ResolvePath(RetailSourceId id)
	{
		var root = pickedPaths[id.RootIndex];
		// A root that is a real directory gets the id's slash-separated relative path joined onto
		// it. Any other root is itself the entry, so for a picked file the relative path, which is
		// just its name, is not used.
		return Directory.Exists(root) && !IsLink(new DirectoryInfo(root))
			? Path.Combine(root, id.CanonicalRelativePath.Replace('/', Path.DirectorySeparatorChar))
			: root;
	}

	public ValueTask<RetailOperationResult<IRetailSourceEnumeration>> OpenEnumerationAsync(RetailDiscoveryBudget budget,
		CancellationToken cancellationToken)
	{
		if (budget is null)
			throw new ArgumentNullException(nameof(budget));
		cancellationToken.ThrowIfCancellationRequested();
		// Nothing is read from disk here. List runs lazily, one step per ReadNextAsync, so a
		// missing source surfaces from a later read.
		return ValueTask.FromResult(RetailOperationResult<IRetailSourceEnumeration>.Success(
			new Enumeration(budget, List(budget).GetEnumerator())));
	}

	static bool IsLink(FileSystemInfo info) => info.LinkTarget is not null;

	IEnumerable<(RetailSourceEntry? Entry, int Depth, RetailImportFailure? Failure)> List(RetailDiscoveryBudget budget)
	{
		for (var rootIndex = 0; rootIndex < pickedPaths.Count; rootIndex++)
		{
			var path = pickedPaths[rootIndex];
			var directory = new DirectoryInfo(path);
			if (directory.Exists && !IsLink(directory))
			{
				foreach (var item in Crawl(budget, rootIndex, directory, "", 0))
					yield return item;
				continue;
			}

			var file = new FileInfo(path);
			if (!file.Exists && !directory.Exists)
				throw new FileNotFoundException("A picked source is missing.");
			var link = IsLink(file) || IsLink(directory);
			// For a picked file the relative path is its name alone. A link, or a path that only
			// exists as a directory, gets no length.
			yield return (new RetailSourceEntry(new RetailSourceId(rootIndex, file.Name), file.Name,
				RetailSourceKind.SelectedFile, link || !file.Exists ? null : file.Length, link), 0, null);
		}
	}

	static IEnumerable<(RetailSourceEntry? Entry, int Depth, RetailImportFailure? Failure)> Crawl(
		RetailDiscoveryBudget budget, int rootIndex, DirectoryInfo directory, string prefix, int depth)
	{
		// The budget is checked before the directory is listed. A directory that is too deep
		// yields one failure item, and none of its contents are listed.
		var entered = budget.TryEnterDirectory(depth);
		if (!entered.Succeeded)
		{
			yield return (null, depth, entered.Failure);
			yield break;
		}

		var children = directory.GetFileSystemInfos();
		// An ordinal sort keeps the order the same from run to run; for example "B.mix" comes
		// before "a.mix".
		Array.Sort(children, (left, right) => StringComparer.Ordinal.Compare(left.Name, right.Name));
		foreach (var child in children)
		{
			var relative = prefix + child.Name;
			if (IsLink(child) || child is FileInfo)
			{
				var link = IsLink(child);
				yield return (new RetailSourceEntry(new RetailSourceId(rootIndex, relative), child.Name,
					RetailSourceKind.DirectoryDiscoveredFile, link ? null : ((FileInfo)child).Length, link), depth, null);
			}
			else
			{
				foreach (var item in Crawl(budget, rootIndex, (DirectoryInfo)child, relative + "/", depth + 1))
					yield return item;
			}
		}
	}

	sealed class Enumeration(
		RetailDiscoveryBudget budget,
		IEnumerator<(RetailSourceEntry? Entry, int Depth, RetailImportFailure? Failure)> items) : IRetailSourceEnumeration
	{
		public ValueTask<RetailOperationResult<RetailSourceRead>> ReadNextAsync(CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();
			if (!items.MoveNext())
				return ValueTask.FromResult(RetailOperationResult<RetailSourceRead>.Success(RetailSourceRead.Complete()));
			var (entry, depth, failure) = items.Current;
			if (failure is not null)
				return ValueTask.FromResult(RetailOperationResult<RetailSourceRead>.Failed(failure));
			// Entry is non-null here because every item List yields has either an entry or a
			// failure. The depth and the length (null for links) are charged to the budget only
			// when the entry is read.
			var accepted = budget.TryAcceptEntry(depth, entry!.Length);
			return ValueTask.FromResult(accepted.Succeeded
				? RetailOperationResult<RetailSourceRead>.Success(RetailSourceRead.Item(entry))
				: RetailOperationResult<RetailSourceRead>.Failed(accepted.Failure!));
		}

		public ValueTask DisposeAsync()
		{
			items.Dispose();
			return ValueTask.CompletedTask;
		}
	}
}
