/*
 * Runs the iOS root view controller. It locks the screen to landscape and shows a status label
 * over an optional menu backdrop. On every layout pass it publishes the view size and safe-area
 * insets, and it holds back a caller's start action until the view is wider than tall. It can also
 * overlay a content-import card that shows which archive files are imported, with buttons wired to
 * caller callbacks. It can replace that card with full-screen startup-failure text. The pending
 * start action, the started flag and the current card live in instance fields that UIKit callbacks
 * read and change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CoreGraphics;
using Foundation;
using ZenlaTec.Primitives;
using UIKit;

namespace ZenlaTec.iOS
{
	/// <summary>
	/// Only Importing is tested in this controller: it removes the choose-files button and its
	/// minimum-height constraint.
	/// </summary>
	public enum IosContentImportState
	{
		Checking,
		NeedsBase,
		Importing,
		NeedsYuriOptional,
		Ready,
		Error
	}

	public sealed class ViewController : UIViewController
	{
		readonly IosNativeStrings strings;
		/// <summary>
		/// Holds the start action until the view is landscape. It is cleared when the action is
		/// handed off.
		/// </summary>
		Action startWhenLandscape;
		/// <summary>
		/// Once set, this flag stops any later start action from running, so the game starts at
		/// most once.
		/// </summary>
		bool didStart;
		/// <summary>
		/// The card currently on screen, if any. Each new wizard or a startup failure removes it
		/// first.
		/// </summary>
		UIView contentWizard;

		public override bool PrefersStatusBarHidden() => true;

		public override UIInterfaceOrientation PreferredInterfaceOrientationForPresentation()
		{
			return UIInterfaceOrientation.LandscapeRight;
		}

		public override UIInterfaceOrientationMask GetSupportedInterfaceOrientations()
		{
			return UIInterfaceOrientationMask.Landscape;
		}

		/// <summary>
		/// Lines = 0 lets the label wrap to as many lines as the text needs.
		/// </summary>
		readonly UILabel status = new()
		{
			TextColor = UIColor.White,
			TextAlignment = UITextAlignment.Center,
			Lines = 0
		};

		public ViewController(IosNativeStrings strings)
		{
			this.strings = strings ?? throw new ArgumentNullException(nameof(strings));
			status.Text = strings.Running;
		}

		public override void ViewDidLoad()
		{
			base.ViewDidLoad();
			View.BackgroundColor = UIColor.Black;
			InstallMenuBackdrop();

			// Leaves a 24-point margin on each side: a view 844 wide gives a label 796 wide.
			status.Frame = new CGRect(24, 24, View.Bounds.Width - 48, 80);
			status.AutoresizingMask = UIViewAutoresizing.FlexibleWidth | UIViewAutoresizing.FlexibleBottomMargin;

			View.AddSubview(status);
		}

		void InstallMenuBackdrop()
		{
			var resourcePath = NSBundle.MainBundle.ResourcePath;
			if (string.IsNullOrEmpty(resourcePath))
				return;

			// If the resource path or the image is missing, the screen keeps only its black
			// background.
			var image = UIImage.FromFile(Path.Combine(resourcePath, "mods", "ra2", "uibits", "NUCLEAR-CRISIS-BG-02.png"));
			if (image == null)
				return;

			var backdrop = new UIImageView(image)
			{
				Frame = View.Bounds,
				AutoresizingMask = UIViewAutoresizing.FlexibleWidth | UIViewAutoresizing.FlexibleHeight,
				ContentMode = UIViewContentMode.ScaleAspectFill,
				ClipsToBounds = true
			};

			// Index 0 puts the backdrop behind every existing subview, including the status label.
			View.InsertSubview(backdrop, 0);
		}

		public override void ViewDidAppear(bool animated)
		{
			base.ViewDidAppear(animated);

			// Do not hide the status bar here: keeping visibility stable avoids a
			// second layout change while ZenlaTec is creating Metal views. iOS hides it through
			// PrefersStatusBarHidden().
			if (OperatingSystem.IsIOSVersionAtLeast(16))
			{
				// On iOS 16 and later, asks the system to read the supported orientations again,
				// then asks the window scene for landscape geometry. A failed request is only
				// logged.
				SetNeedsUpdateOfSupportedInterfaceOrientations();
				// If the view has no window scene yet, no geometry request is made.
				if (View?.Window?.WindowScene is not { } scene)
					return;

				var preferences = new UIWindowSceneGeometryPreferencesIOS(UIInterfaceOrientationMask.Landscape);
				scene.RequestGeometryUpdate(preferences, error =>
				{
					Console.WriteLine("ZenlaTec landscape request failed: " + error.LocalizedDescription);
				});
			}
		}

		public override void ViewDidLayoutSubviews()
		{
			base.ViewDidLayoutSubviews();
			if (View != null)
			{
				var bounds = View.Bounds;
				var insets = View.SafeAreaInsets;
				// Rounds each side to whole points and clamps it to at least 1, so a zero-width
				// bounds publishes 1.
				IosScreenMetrics.Publish(
					new Size(Math.Max(1, (int)Math.Round(bounds.Width)), Math.Max(1, (int)Math.Round(bounds.Height))),
					new IosSafeAreaInsets(insets.Left, insets.Top, insets.Right, insets.Bottom));
			}

			// A rotation to landscape triggers layout, so each pass retries the deferred start.
			TryStartInLandscape();
		}

		public void StartInLandscape(Action start)
		{
			// Replaces any earlier pending action. If the game has already started, the stored
			// action never runs.
			startWhenLandscape = start;
			TryStartInLandscape();
		}

		void TryStartInLandscape()
		{
			// Requires width strictly greater than height, so a square view still waits.
			if (didStart || startWhenLandscape == null || View == null || View.Bounds.Width <= View.Bounds.Height)
				return;

			// The flag is set and the field cleared before dispatch, so a layout pass that
			// re-enters this method cannot run the action twice.
			didStart = true;
			var start = startWhenLandscape;
			startWhenLandscape = null;
			// Queues the action on the main thread instead of running it inside the current layout
			// callback.
			BeginInvokeOnMainThread(start);
		}

		public void ShowContentImportWizard(IosContentWizardModel model, Action chooseFiles, Action continueGame)
		{
			// Removing the old card first means repeated calls replace the wizard rather than
			// stacking cards.
			contentWizard?.RemoveFromSuperview();
			status.Hidden = true;

			var card = new UIView { TranslatesAutoresizingMaskIntoConstraints = false };
			card.BackgroundColor = UIColor.FromRGB(17, 22, 28);
			card.Layer.BorderColor = UIColor.FromRGB(190, 57, 39).CGColor;
			card.Layer.BorderWidth = 2;
			card.Layer.CornerRadius = 14;

			var title = Label(model.Title, UIFontTextStyle.Title1, UIColor.FromRGB(246, 202, 92));
			var msg = Label(model.Message, UIFontTextStyle.Body, UIColor.White);
			msg.Lines = 0;
			var requiredStatus = new UIStackView(new UIView[]
			{
				RequiredFileStatus("ra2.mix", model.Ra2Imported),
				RequiredFileStatus("language.mix", model.LanguageImported),
				RequiredFileStatus("theme.mix（RA2 背景音乐）", model.Ra2MusicImported)
			})
			{
				Axis = UILayoutConstraintAxis.Vertical,
				Alignment = UIStackViewAlignment.Fill,
				Spacing = 4
			};
			var yuriTitle = Label("尤里的复仇（可选）", UIFontTextStyle.Subheadline, UIColor.FromRGB(196, 205, 214));
			var yuriStatus = new UIStackView(new UIView[]
			{
				RequiredFileStatus("ra2md.mix（YR）", model.Ra2MdImported),
				RequiredFileStatus("langmd.mix（YR）", model.LangMdImported),
				RequiredFileStatus("thememd.mix（YR 音乐包，可选）", model.YuriMusicImported)
			})
			{
				Axis = UILayoutConstraintAxis.Vertical,
				Alignment = UIStackViewAlignment.Fill,
				Spacing = 4
			};

			var buttonRow = new UIStackView()
			{
				Axis = UILayoutConstraintAxis.Horizontal,
				Alignment = UIStackViewAlignment.Fill,
				Distribution = UIStackViewDistribution.FillEqually,
				Spacing = 12,
				TranslatesAutoresizingMaskIntoConstraints = false
			};
			// While Importing, only Continue can appear, and only if continueGame is non-null. The
			// row can therefore be empty.
			if (model.State != IosContentImportState.Importing)
				buttonRow.AddArrangedSubview(Button(strings.ChooseFiles, chooseFiles));
			if (continueGame != null)
				buttonRow.AddArrangedSubview(Button(strings.ContinueGame, continueGame));

			var stack = new UIStackView(new UIView[]
			{
				title,
				msg,
				requiredStatus,
				yuriTitle,
				yuriStatus,
				buttonRow
			})
			{
				Axis = UILayoutConstraintAxis.Vertical,
				Alignment = UIStackViewAlignment.Fill,
				Distribution = UIStackViewDistribution.Fill,
				Spacing = 18,
				TranslatesAutoresizingMaskIntoConstraints = false
			};

			// The stack is pinned to the content guide and its width to the frame guide, so the
			// card scrolls only vertically when the text overflows.
			var scroll = new UIScrollView { TranslatesAutoresizingMaskIntoConstraints = false, AlwaysBounceVertical = false };
			card.AddSubview(scroll);
			scroll.AddSubview(stack);
			View.AddSubview(card);
			contentWizard = card;
			// The card is pinned to the safe area with 24-point sides and 12-point top and bottom.
			// The equality constraints already fix its size.
			var constraints = new List<NSLayoutConstraint>
			{
				card.LeadingAnchor.ConstraintEqualTo(View.SafeAreaLayoutGuide.LeadingAnchor, 24),
				card.TrailingAnchor.ConstraintEqualTo(View.SafeAreaLayoutGuide.TrailingAnchor, -24),
				card.TopAnchor.ConstraintEqualTo(View.SafeAreaLayoutGuide.TopAnchor, 12),
				card.BottomAnchor.ConstraintEqualTo(View.SafeAreaLayoutGuide.BottomAnchor, -12),
				card.TopAnchor.ConstraintGreaterThanOrEqualTo(View.SafeAreaLayoutGuide.TopAnchor, 12),
				card.BottomAnchor.ConstraintLessThanOrEqualTo(View.SafeAreaLayoutGuide.BottomAnchor, -12),
				scroll.LeadingAnchor.ConstraintEqualTo(card.LeadingAnchor, 24),
				scroll.TrailingAnchor.ConstraintEqualTo(card.TrailingAnchor, -24),
				scroll.TopAnchor.ConstraintEqualTo(card.TopAnchor, 24),
				scroll.BottomAnchor.ConstraintEqualTo(card.BottomAnchor, -24),
				stack.LeadingAnchor.ConstraintEqualTo(scroll.ContentLayoutGuide.LeadingAnchor),
				stack.TrailingAnchor.ConstraintEqualTo(scroll.ContentLayoutGuide.TrailingAnchor),
				stack.TopAnchor.ConstraintEqualTo(scroll.ContentLayoutGuide.TopAnchor),
				stack.BottomAnchor.ConstraintEqualTo(scroll.ContentLayoutGuide.BottomAnchor),
				stack.WidthAnchor.ConstraintEqualTo(scroll.FrameLayoutGuide.WidthAnchor)
			};
			// The 58-point minimum height is added only when the choose-files button is present.
			if (model.State != IosContentImportState.Importing)
				constraints.Add(buttonRow.HeightAnchor.ConstraintGreaterThanOrEqualTo(58));
			NSLayoutConstraint.ActivateConstraints(constraints.ToArray());
		}

		public void DismissContentImportWizard()
		{
			// Clearing the field as well lets a later failure or wizard call skip the removal.
			contentWizard?.RemoveFromSuperview();
			contentWizard = null;
		}

		/// <summary>
		/// Builds a bullet line ending in an imported or not-imported marker: green text when
		/// imported, red when not.
		/// </summary>
		static UILabel RequiredFileStatus(string filename, bool imported)
		{
			var color = imported ? UIColor.FromRGB(92, 214, 115) : UIColor.FromRGB(231, 92, 92);
			var state = imported ? "已导入" : "未导入";
			return Label("● " + filename + "  " + state, UIFontTextStyle.Headline, color);
		}

		/// <summary>
		/// The preferred font plus AdjustsFontForContentSizeCategory makes the label follow the
		/// user's Dynamic Type size.
		/// </summary>
		static UILabel Label(string text, UIFontTextStyle style, UIColor color)
		{
			return new UILabel
			{
				Text = text,
				TextColor = color,
				Font = UIFont.GetPreferredFontForTextStyle(style),
				AdjustsFontForContentSizeCategory = true
			};
		}

		/// <summary>
		/// Builds a bordered button that calls the given action on TouchUpInside. The title wraps
		/// to at most two lines.
		/// </summary>
		static UIButton Button(string title, Action action)
		{
			var button = new UIButton(UIButtonType.System);
			button.SetTitle(title, UIControlState.Normal);
			button.SetTitleColor(UIColor.White, UIControlState.Normal);
			button.BackgroundColor = UIColor.FromRGB(49, 58, 68);
			button.Layer.BorderColor = UIColor.FromRGB(190, 57, 39).CGColor;
			button.Layer.BorderWidth = 1;
			button.Layer.CornerRadius = 8;
			button.TitleLabel!.Font = UIFont.GetPreferredFontForTextStyle(UIFontTextStyle.Headline);
			button.TitleLabel.AdjustsFontForContentSizeCategory = true;
			button.TitleLabel.Lines = 2;
			button.TitleLabel.TextAlignment = UITextAlignment.Center;
			button.TitleLabel.LineBreakMode = UILineBreakMode.WordWrap;
			button.TouchUpInside += (_, _) => action();
			return button;
		}

		public void ShowStartupFailure(string message)
		{
			// Removes the wizard and reuses the status label to show the error.
			contentWizard?.RemoveFromSuperview();
			contentWizard = null;

			status.Hidden = false;
			status.Text = strings.StartupFailureTitle + "\n\n" + strings.StartupFailureMessage + "\n\n" + message;
			// Uses Menlo at 12 points when that font is available, otherwise the 12-point system
			// font.
			status.Font = UIFont.FromName("Menlo", 12) ?? UIFont.SystemFontOfSize(12);
			status.TextAlignment = UITextAlignment.Left;
			status.LineBreakMode = UILineBreakMode.WordWrap;
			// Sets margins of 24 at the left, right and bottom and 48 at the top: an 844×390 view
			// gives a 796×318 label.
			status.Frame = new CGRect(24, 48, View.Bounds.Width - 48, View.Bounds.Height - 72);
			status.AutoresizingMask = UIViewAutoresizing.FlexibleWidth | UIViewAutoresizing.FlexibleHeight;
			// Brings the label in front of the backdrop and any other views added later.
			View.BringSubviewToFront(status);
		}
	}
}
