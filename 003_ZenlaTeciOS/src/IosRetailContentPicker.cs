/*
 * Shows the system folder picker and runs a caller-supplied import on the chosen folder, reporting
 * the outcome through the completed, cancelled or failed callback. Exceptions from the import or
 * from callbacks are routed to the failed callback or logged, never rethrown. The outer class
 * keeps the current delegate in a field so it stays referenced while the picker is open, and the
 * delegate clears that field itself when it finishes.
 */
using CoreFoundation;

using Foundation;

using UIKit;

using UniformTypeIdentifiers;

namespace ZenlaTec.iOS;

public sealed class IosRetailContentPicker
{
	/// <summary>
	/// Holds the delegate of the picker currently shown. A second Present replaces it.
	/// </summary>
	PickerDelegate? pickerDelegate;

	public void Present(
		UIViewController presenter,
		Func<IReadOnlyList<string>, Task<ZenlaTec.Mods.RA2.Content.RetailImportResult>> importSelection,
		Action<ZenlaTec.Mods.RA2.Content.RetailImportResult> completed,
		Action cancelled,
		Action<Exception> failed)
	{
		var controller = new UIDocumentPickerViewController(
			[UTTypes.Folder.Identifier],
			UIDocumentPickerMode.Open)
		{
			AllowsMultipleSelection = false,
			ModalPresentationStyle = UIModalPresentationStyle.FormSheet,
		};
		var itemDelegate = new PickerDelegate(
			importSelection,
			completed,
			cancelled,
			failed,
			ClearDelegate);
		pickerDelegate = itemDelegate;
		controller.Delegate = itemDelegate;
		presenter.PresentViewController(controller, animated: true, completionHandler: null);
	}

	/// <summary>
	/// Clears the field only if it still points at the delegate that finished, so a late finish
	/// from an older picker does not drop a newer one.
	/// </summary>
	void ClearDelegate(PickerDelegate completedDelegate)
	{
		if (ReferenceEquals(pickerDelegate, completedDelegate))
			pickerDelegate = null;
	}

	sealed class PickerDelegate(
		Func<IReadOnlyList<string>, Task<ZenlaTec.Mods.RA2.Content.RetailImportResult>> importSelection,
		Action<ZenlaTec.Mods.RA2.Content.RetailImportResult> completed,
		Action cancelled,
		Action<Exception> failed,
		Action<PickerDelegate> finished) : UIDocumentPickerDelegate
	{
		public override async void DidPickDocument(
			UIDocumentPickerViewController controller,
			NSUrl[] urls)
		{
			var accessed = new List<NSUrl>();
			ZenlaTec.Mods.RA2.Content.RetailImportResult? result = null;
			Exception? failure = null;
			try
			{
				foreach (var url in urls)
				{
					// Only URLs whose security-scoped access actually started are recorded, so the
					// finally block stops access just for those.
					if (url.StartAccessingSecurityScopedResource())
						accessed.Add(url);
				}

				// Paths are handed over while access is held. The await keeps access open until
				// the import task completes.
				result = await importSelection(urls.Select(url => url.Path!).ToArray());
			}
			catch (Exception exception)
			{
				failure = exception;
			}
			finally
			{
				foreach (var url in accessed)
				{
					try
					{
						url.StopAccessingSecurityScopedResource();
					}
					catch (Exception exception)
					{
						// An import failure takes precedence; an error from stopping access is
						// kept only if nothing failed earlier.
						failure ??= exception;
					}
				}

				FinishSafely();
			}

			// Callbacks run only after access is released and the delegate is cleared. A null
			// result with no exception is also reported as a failure.
			if (failure is not null)
				ReportFailure(failure);
			else if (result is not null)
				CompleteSafely(result);
			else
				ReportFailure(
					new InvalidOperationException("The content import returned no result."));
		}

		public override void WasCancelled(UIDocumentPickerViewController controller)
		{
			FinishSafely();
			try
			{
				cancelled();
			}
			catch (Exception exception)
			{
				ReportFailure(exception);
			}
		}

		void CompleteSafely(ZenlaTec.Mods.RA2.Content.RetailImportResult result)
		{
			try
			{
				completed(result);
			}
			catch (Exception exception)
			{
				ReportFailure(exception);
			}
		}

		void ReportFailure(Exception exception)
		{
			Console.Error.WriteLine(
				$"iOS document picker callback failed: {exception.GetType().Name}");
			try
			{
				failed(exception);
			}
			catch (Exception failureCallbackException)
			{
				Console.Error.WriteLine(
					$"iOS document picker failure callback failed: " +
						failureCallbackException.GetType().Name);
			}
		}

		void FinishSafely()
		{
			try
			{
				finished(this);
			}
			catch (Exception exception)
			{
				Console.Error.WriteLine(
					$"iOS document picker cleanup failed: {exception.GetType().Name}");
			}
		}
	}
}
