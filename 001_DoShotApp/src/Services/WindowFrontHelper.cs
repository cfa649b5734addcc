/*
 * Shows message boxes, modal dialogs and plain windows so they appear above an owner that may be
 * topmost. The modal helpers clear the owner's Topmost while the call blocks, then in finally
 * restore it and reactivate the owner, even if showing throws.
 */
using System.Windows;

namespace DoShot.App.Services;

public static class WindowFrontHelper
{
	public static MessageBoxResult ShowMessage(
		Window owner,
		string message,
		string caption,
		MessageBoxButton button = MessageBoxButton.OK,
		MessageBoxImage icon = MessageBoxImage.None)
	{
		var ownerTopmost = owner.Topmost;
		owner.Topmost = false;
		try
		{
			return MessageBox.Show(owner, message, caption, button, icon);
		}
		finally
		{
			owner.Topmost = ownerTopmost;
			owner.Activate();
		}
	}

	public static bool? ShowDialog(Window owner, Window dialog)
	{
		dialog.Owner = owner;
		dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
		// The dialog is made topmost itself so it stays above other windows while the owner's flag
		// is off.
		dialog.Topmost = true;
		dialog.ShowInTaskbar = false;

		var ownerTopmost = owner.Topmost;
		owner.Topmost = false;
		try
		{
			return dialog.ShowDialog();
		}
		finally
		{
			owner.Topmost = ownerTopmost;
			owner.Activate();
		}
	}

	public static void Show(Window? owner, Window window)
	{
		if (owner is not null)
		{
			window.Owner = owner;
			window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
		}
		else
		{
			window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
		}

		window.Topmost = true;
		window.Show();
		window.Activate();
	}
}
