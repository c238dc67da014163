/*
 * Drives a progress dialog. Show fills in the title, message and range, enables cancelling and
 * raises RequestShow so the view opens. It then creates a cancellation source and returns a
 * ProgressBeacon built from that token, the OnReportProgress callback, Close and an optional
 * dispatcher. Progress reports come back through OnReportProgress and update the bound properties.
 * The cancel command cancels the token, disposes the source and closes the dialog. ShowAsync
 * always throws.
 */
using TorneTor.Tray.ViewModelBehavior;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorneTor.Utils;

namespace TorneTor.Tray.Windows.Dialog;

public sealed partial class ProgressDialogViewModel
	: ObservableObject, IProgressDialogViewModel, IShowableViewBehavior, ICloseableViewBehavior
{
	[ObservableProperty]
	private string _progressMessage;

	[ObservableProperty]
	private string _title;

	[ObservableProperty]
	private double _progress;

	[ObservableProperty]
	private double _progressMin;

	[ObservableProperty]
	private double _progressMax;

	[ObservableProperty]
	private bool _cancelEnabled;

	[ObservableProperty]
	private bool _canBeCanceled = true;

	[ObservableProperty]
	private bool _isIndeterminate;

	private CancellationTokenSource? _tokenSource;

	public event Action? RequestShow;
	public event Action? RequestClose;

	public ProgressBeacon Show(string title, string progressMessage,
		double progressMin = 0, double progressMax = 100, Dispatcher? dispatcher = null)
	{
		Title = title;
		ProgressMessage = progressMessage;
		ProgressMin = progressMin;
		ProgressMax = progressMax;
		CancelEnabled = true;

		RequestShow?.Invoke();

		_tokenSource = new CancellationTokenSource();

		return new ProgressBeacon(_tokenSource.Token,
			OnReportProgress, Close, dispatcher);
	}

	public Task ShowAsync()
	{
		throw new InvalidOperationException(
			"Use Show to open the ProgressDialogWindow.");
	}

	public void Close() => RequestClose?.Invoke();

	private void OnReportProgress(string? message, double progress, bool? canBeCanceled)
	{
		// A null or empty message keeps the text that was shown before.
		if (!string.IsNullOrEmpty(message))
			ProgressMessage = message;

		if (canBeCanceled.HasValue)
			CanBeCanceled = canBeCanceled.Value;

		// A negative value means the progress is indeterminate. For example, -1 gives Progress 0
		// and IsIndeterminate true, while 40 gives Progress 40 and IsIndeterminate false.
		Progress = Math.Max(progress, 0);
		IsIndeterminate = progress < 0;
	}

	[RelayCommand]
	private async Task OnCancelClickAsync()
	{
		CancelEnabled = false;

		// After cancelling, the source is disposed and cleared, so Dispose finds nothing left to
		// release.
		await _tokenSource?.CancelAsync()!;
		_tokenSource?.Dispose();
		_tokenSource = null;

		Close();
	}

	public void Dispose()
	{
		_tokenSource?.Dispose();
		_tokenSource = null;
	}
}
