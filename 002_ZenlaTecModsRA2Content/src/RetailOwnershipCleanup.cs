using System;
using System.Collections.Generic;

namespace ZenlaTec.Mods.RA2.Content;

internal static class RetailOwnershipCleanup
{
	/// <summary>
	/// Exceptions from Dispose are swallowed and null is ignored.
	/// </summary>
	public static void Dispose(IDisposable? value)
	{
		try
		{
			value?.Dispose();
		}
		catch
		{
			// Cleanup must not replace the original exact import failure.
		}
	}

	/// <summary>
	/// One failing Dispose does not stop the rest.
	/// </summary>
	public static void DisposeAll<T>(IEnumerable<T> values)
		where T : IDisposable
	{
		foreach (var value in values)
			Dispose(value);
	}
}
