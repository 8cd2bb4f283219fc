// Stand-in for iOS UIKit: views, controllers and the application object of the text-mode device
// (TextDevice.cs runs the main loop, prints the view tree and turns input lines into taps).
using System.Runtime.InteropServices;
using CoreAnimation;
using CoreGraphics;
using Foundation;

namespace UIKit;

public enum UIInterfaceOrientation { Unknown, Portrait, PortraitUpsideDown, LandscapeLeft, LandscapeRight }

[Flags]
public enum UIInterfaceOrientationMask { Portrait = 2, LandscapeLeft = 16, LandscapeRight = 8, Landscape = 24 }

public enum UITextAlignment { Left, Center, Right, Justified, Natural }

[Flags]
public enum UIViewAutoresizing
{
	None = 0, FlexibleLeftMargin = 1, FlexibleWidth = 2, FlexibleRightMargin = 4,
	FlexibleTopMargin = 8, FlexibleHeight = 16, FlexibleBottomMargin = 32
}

public enum UIViewContentMode { ScaleToFill, ScaleAspectFit, ScaleAspectFill }

public enum UIFontTextStyle { Title1, Headline, Subheadline, Body }

public enum UILayoutConstraintAxis { Horizontal, Vertical }

public enum UIStackViewAlignment { Fill, Leading, Center, Trailing }

public enum UIStackViewDistribution { Fill, FillEqually }

public enum UIButtonType { Custom, System }

public enum UIControlState { Normal }

public enum UILineBreakMode { WordWrap, CharacterWrap, Clip }

public enum UIDocumentPickerMode { Import, Open }

public enum UIModalPresentationStyle { FullScreen, PageSheet, FormSheet }

public class UIResponder : NSObject
{
}

public class UIApplication : UIResponder
{
	internal UIApplication()
	{
	}

	public bool IdleTimerDisabled { get; set; }

	/// <summary>Creates the delegate, launches it and runs the device's main loop until input ends.</summary>
	public static void Main(string[] args, Type? principalClass, Type? delegateType) =>
		TextDevice.Run((UIApplicationDelegate)Activator.CreateInstance(delegateType!)!);
}

public class UIApplicationDelegate : UIResponder
{
	public virtual UIWindow? Window { get; set; }
	public virtual bool FinishedLaunching(UIApplication application, NSDictionary? launchOptions) => true;
	public virtual void DidEnterBackground(UIApplication application) { }
	public virtual void OnActivated(UIApplication application) { }
	public virtual void WillTerminate(UIApplication application) { }
}

public class UIScreen : NSObject
{
	public static UIScreen MainScreen { get; } = new();
	/// <summary>A landscape phone screen, in points.</summary>
	public CGRect Bounds => new(0, 0, 844, 390);
}

public struct UIEdgeInsets(NFloat top, NFloat left, NFloat bottom, NFloat right)
{
	public NFloat Top { get; set; } = top;
	public NFloat Left { get; set; } = left;
	public NFloat Bottom { get; set; } = bottom;
	public NFloat Right { get; set; } = right;
}

public class UIColor : NSObject
{
	UIColor(int red, int green, int blue) => CGColor = new CGColor(red, green, blue);
	public static UIColor White { get; } = new(255, 255, 255);
	public static UIColor Black { get; } = new(0, 0, 0);
	public static UIColor FromRGB(int red, int green, int blue) => new(red, green, blue);
	public CGColor CGColor { get; }
}

public class UIFont : NSObject
{
	UIFont(string name, NFloat size) => (Name, PointSize) = (name, size);
	public string Name { get; }
	public NFloat PointSize { get; }
	/// <summary>
	/// Every text style gives 17 points here; UIKit gives, for instance, larger type for Title1
	/// than for Body.
	/// </summary>
	public static UIFont GetPreferredFontForTextStyle(UIFontTextStyle style) => new(style.ToString(), 17);
	/// <summary>
	/// Never null here; UIKit returns null for a font name it doesn't know.
	/// </summary>
	public static UIFont? FromName(string name, NFloat size) => new(name, size);
	public static UIFont SystemFontOfSize(NFloat size) => new("System", size);
}

public class UIImage : NSObject
{
	UIImage(string path) => Path = path;
	public string Path { get; }
	/// <summary>Null when the file is absent, as on iOS.</summary>
	public static UIImage? FromFile(string path) => File.Exists(path) ? new UIImage(path) : null;
}

public class NSLayoutAnchor : NSObject
{
	public NSLayoutConstraint ConstraintEqualTo(NSLayoutAnchor anchor, NFloat constant = default) => new(this, anchor, constant);
	public NSLayoutConstraint ConstraintGreaterThanOrEqualTo(NSLayoutAnchor anchor, NFloat constant = default) => new(this, anchor, constant);
	public NSLayoutConstraint ConstraintLessThanOrEqualTo(NSLayoutAnchor anchor, NFloat constant = default) => new(this, anchor, constant);
}

public class NSLayoutDimension : NSLayoutAnchor
{
	public NSLayoutConstraint ConstraintGreaterThanOrEqualTo(NFloat constant) => new(this, null, constant);
}

/// <summary>Kept, not solved: the text device prints views in tree order.</summary>
public class NSLayoutConstraint : NSObject
{
	internal NSLayoutConstraint(NSLayoutAnchor first, NSLayoutAnchor? second, NFloat constant) =>
		(First, Second, Constant) = (first, second, constant);
	public NSLayoutAnchor First { get; }
	public NSLayoutAnchor? Second { get; }
	public NFloat Constant { get; }
	public bool Active { get; set; }
	public static void ActivateConstraints(NSLayoutConstraint[] constraints)
	{
		foreach (var constraint in constraints)
			constraint.Active = true;
	}
}

public class UILayoutGuide : NSObject
{
	public NSLayoutAnchor LeadingAnchor { get; } = new();
	public NSLayoutAnchor TrailingAnchor { get; } = new();
	public NSLayoutAnchor TopAnchor { get; } = new();
	public NSLayoutAnchor BottomAnchor { get; } = new();
	public NSLayoutDimension WidthAnchor { get; } = new();
	public NSLayoutDimension HeightAnchor { get; } = new();
}

public class UIView : UIResponder
{
	readonly List<UIView> subviews = new();
	CGRect frame;

	public UIView()
	{
	}

	public UIView(CGRect frame) => Frame = frame;

	public CGRect Frame
	{
		get => frame;
		// Only stores the rectangle; unlike UIKit, changing it resizes no subviews, whatever their
		// AutoresizingMask.
		set => frame = value;
	}

	public CGRect Bounds => new(0, 0, frame.Width, frame.Height);
	public UIView? Superview { get; private set; }
	public IReadOnlyList<UIView> Subviews => subviews;
	public bool Hidden { get; set; }
	public UIColor? BackgroundColor { get; set; }
	public UIViewAutoresizing AutoresizingMask { get; set; }
	public UIViewContentMode ContentMode { get; set; }
	public bool ClipsToBounds { get; set; }
	public bool TranslatesAutoresizingMaskIntoConstraints { get; set; } = true;
	public CALayer Layer { get; } = new();
	/// <summary>A landscape phone's notch and home indicator.</summary>
	public UIEdgeInsets SafeAreaInsets => new(0, 47, 21, 47);
	public UILayoutGuide SafeAreaLayoutGuide { get; } = new();
	public NSLayoutAnchor LeadingAnchor { get; } = new();
	public NSLayoutAnchor TrailingAnchor { get; } = new();
	public NSLayoutAnchor TopAnchor { get; } = new();
	public NSLayoutAnchor BottomAnchor { get; } = new();
	public NSLayoutDimension WidthAnchor { get; } = new();
	public NSLayoutDimension HeightAnchor { get; } = new();

	public UIWindow? Window
	{
		get
		{
			for (var view = this; view != null; view = view.Superview)
				if (view is UIWindow window)
					return window;
			return null;
		}
	}

	public void AddSubview(UIView view) => InsertSubview(view, subviews.Count);

	public void InsertSubview(UIView view, nint index)
	{
		view.RemoveFromSuperview();
		subviews.Insert((int)Math.Min(index, subviews.Count), view);
		view.Superview = this;
	}

	public void RemoveFromSuperview()
	{
		Superview?.subviews.Remove(this);
		Superview = null;
	}

	public void BringSubviewToFront(UIView view)
	{
		if (subviews.Remove(view))
			subviews.Add(view);
	}
}

public class UILabel : UIView
{
	public string? Text { get; set; }
	public UIColor? TextColor { get; set; }
	public UITextAlignment TextAlignment { get; set; }
	public nint Lines { get; set; } = 1;
	public UIFont? Font { get; set; }
	public bool AdjustsFontForContentSizeCategory { get; set; }
	public UILineBreakMode LineBreakMode { get; set; }
}

public class UIButton : UIView
{
	public UIButton(UIButtonType type) => ButtonType = type;
	public UIButtonType ButtonType { get; }
	public UILabel? TitleLabel { get; } = new();
	public UIColor? TitleColor { get; private set; }
	public event EventHandler? TouchUpInside;

	/// <summary>
	/// One title serves every state, since the state is ignored; UIKit keeps a separate title for
	/// each control state.
	/// </summary>
	public void SetTitle(string? title, UIControlState state) => TitleLabel!.Text = title;
	public void SetTitleColor(UIColor? color, UIControlState state) => TitleColor = color;

	/// <summary>A finger lifted inside the button.</summary>
	internal void Tap() => TouchUpInside?.Invoke(this, EventArgs.Empty);
}

public class UIImageView : UIView
{
	public UIImageView(UIImage? image) => Image = image;
	public UIImage? Image { get; set; }
}

public class UIStackView : UIView
{
	public UIStackView()
	{
	}

	public UIStackView(UIView[] views)
	{
		foreach (var view in views)
			AddArrangedSubview(view);
	}

	public UILayoutConstraintAxis Axis { get; set; }
	public UIStackViewAlignment Alignment { get; set; }
	public UIStackViewDistribution Distribution { get; set; }
	public NFloat Spacing { get; set; }
	/// <summary>
	/// Only adds the view as a subview; UIKit would also size and position it along Axis with
	/// Spacing.
	/// </summary>
	public void AddArrangedSubview(UIView view) => AddSubview(view);
}

public class UIScrollView : UIView
{
	public bool AlwaysBounceVertical { get; set; }
	public UILayoutGuide ContentLayoutGuide { get; } = new();
	public UILayoutGuide FrameLayoutGuide { get; } = new();
}

public class UIWindow : UIView
{
	UIViewController? rootViewController;

	public UIWindow(CGRect frame) : base(frame)
	{
	}

	/// <summary>
	/// Never set, so always null; on iOS a window shown on screen belongs to a window scene.
	/// </summary>
	public UIWindowScene? WindowScene { get; }

	public UIViewController? RootViewController
	{
		get => rootViewController;
		set
		{
			rootViewController = value;
			if (value != null)
			{
				value.View!.Frame = Bounds;
				AddSubview(value.View);
			}
		}
	}

	public void MakeKeyAndVisible() => TextDevice.KeyWindow = this;
}

public class UIWindowScene : UIResponder
{
	/// <summary>
	/// Always calls the error handler at once, whereas iOS applies the requested orientations and
	/// calls it only when the update fails.
	/// </summary>
	public void RequestGeometryUpdate(UIWindowSceneGeometryPreferences preferences, Action<NSError> errorHandler) =>
		errorHandler(new NSError("The text device has no window scenes."));
}

public class UIWindowSceneGeometryPreferences : NSObject
{
}

public class UIWindowSceneGeometryPreferencesIOS(UIInterfaceOrientationMask mask) : UIWindowSceneGeometryPreferences
{
	public UIInterfaceOrientationMask InterfaceOrientations { get; } = mask;
}

public class UIViewController : UIResponder
{
	UIView? view;

	/// <summary>Loaded on first use, then ViewDidLoad runs.</summary>
	public UIView? View
	{
		get
		{
			if (view == null)
			{
				view = new UIView(UIScreen.MainScreen.Bounds);
				ViewDidLoad();
			}
			return view;
		}
	}

	internal bool Appeared { get; set; }
	public UIViewController? PresentedViewController { get; private set; }
	public UIViewController? PresentingViewController { get; private set; }
	public UIModalPresentationStyle ModalPresentationStyle { get; set; }

	public virtual void ViewDidLoad() { }
	public virtual void ViewDidAppear(bool animated) { }
	public virtual void ViewDidLayoutSubviews() { }
	public virtual bool PrefersStatusBarHidden() => false;
	public virtual UIInterfaceOrientation PreferredInterfaceOrientationForPresentation() => UIInterfaceOrientation.Portrait;
	/// <summary>
	/// Portrait only by default; on iOS an iPhone's controller defaults to every orientation except
	/// upside down.
	/// </summary>
	public virtual UIInterfaceOrientationMask GetSupportedInterfaceOrientations() => UIInterfaceOrientationMask.Portrait;
	public void SetNeedsUpdateOfSupportedInterfaceOrientations() { }

	public void PresentViewController(UIViewController viewControllerToPresent, bool animated, Action? completionHandler)
	{
		// Only links the two controllers: the presented controller's view is not loaded or shown
		// here and gets no ViewDidAppear, and the completion is queued rather than run after a
		// transition.
		PresentedViewController = viewControllerToPresent;
		viewControllerToPresent.PresentingViewController = this;
		if (completionHandler != null)
			BeginInvokeOnMainThread(completionHandler);
	}

	public void DismissViewController(bool animated, Action? completionHandler)
	{
		var presenter = PresentingViewController ?? this;
		if (presenter.PresentedViewController != null)
			presenter.PresentedViewController.PresentingViewController = null;
		presenter.PresentedViewController = null;
		if (completionHandler != null)
			BeginInvokeOnMainThread(completionHandler);
	}
}

public class UIDocumentPickerDelegate : NSObject
{
	public virtual void DidPickDocument(UIDocumentPickerViewController controller, NSUrl[] urls) { }
	public virtual void WasCancelled(UIDocumentPickerViewController controller) { }
}

/// <summary>On the text device, a line of input is the picked folder path; an empty line cancels.</summary>
public class UIDocumentPickerViewController : UIViewController
{
	public UIDocumentPickerViewController(string[] allowedUtis, UIDocumentPickerMode mode) =>
		(AllowedUtis, Mode) = (allowedUtis, mode);

	public string[] AllowedUtis { get; }
	public UIDocumentPickerMode Mode { get; }
	public bool AllowsMultipleSelection { get; set; }
	public UIDocumentPickerDelegate? Delegate { get; set; }
}
