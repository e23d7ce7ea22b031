/*
 * Handles a dialog that pairs a keyword with one image or video file, chosen by file picker or
 * drag and drop. Both paths go through SelectFileAsync. It cancels any earlier load, shows a
 * preview, and records the full path only after the load succeeds. Register is enabled only when a
 * path is recorded, the keyword has visible text, and the dialog is still open. Result is filled
 * when the user registers.
 */
using Microsoft.Win32;
using System.IO;
using System.Windows;
using ZalreLia.Controls;
using ZalreLia.Models;
using ZalreLia.UI.Shared;
using ZalreLia.UI.Shared.Controls;
using Wpf.Ui.Controls;

namespace ZalreLia;

public partial class KeywordMediaDialog : CPopupWindowBase
{
	/// <summary>
	/// Holds the token source of the newest load; older loads compare against it to learn that they
	/// were superseded.
	/// </summary>
	private CancellationTokenSource? selection;
	private string? selectedPath;
	private bool closed;

	internal KeywordMediaEntry? Result { get; private set; }

	public KeywordMediaDialog() : base(false)
	{
		InitializeComponent();
		Loaded += (_, _) => KeywordInput.Focus();
		Closed += (_, _) => { closed = true; selection?.Cancel(); };
	}

	private void CloseDialog(object sender, RoutedEventArgs e) => Close();

	private void KeywordChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => UpdateRegistration();

	private void UpdateRegistration()
	{
		// RegisterButton is declared after KeywordInput in the XAML, so the null check covers a
		// TextChanged that fires before the field is connected.
		if (RegisterButton != null)
			RegisterButton.IsEnabled = !closed && selectedPath != null && !string.IsNullOrWhiteSpace(KeywordInput.Text);
	}

	private async void ChooseFile(object sender, RoutedEventArgs e)
	{
		var dialog = new OpenFileDialog { Filter = "画像・動画|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.mp4;*.wmv;*.avi;*.mov;*.m4v", CheckFileExists = true, Multiselect = false };
		if (dialog.ShowDialog(this) == true)
			await SelectFileAsync(dialog.FileName);
	}

	internal async Task SelectFileAsync(string path)
	{
		selection?.Cancel();
		using var request = new CancellationTokenSource();
		selection = request;
		// The old path and preview are cleared first, so Register stays disabled while the new
		// file loads.
		selectedPath = null;
		Preview.Source = null;
		FileName.Text = "読み込み中…";
		UpdateRegistration();
		try
		{
			var image = await KeywordMediaLoader.LoadAsync(path, request.Token);
			// A newer selection or closing the dialog cancels this request, so its result is
			// dropped instead of overwriting newer state.
			if (closed || request.IsCancellationRequested) return;
			selectedPath = Path.GetFullPath(path);
			Preview.Source = image;
			FileName.Text = Path.GetFileName(path);
			FileName.ToolTip = selectedPath;
		}
		catch (OperationCanceledException) { }
		catch (Exception)
		{
			if (closed || request.IsCancellationRequested) return;
			FileName.Text = "ファイル未選択";
			AppSnackbarService.Show("ファイルを読み込めません。対応する画像・動画を選択してください。動画にはWindowsで対応するコーデックが必要です。", this, ControlAppearance.Light);
		}
		finally
		{
			// Only the newest request resets the field and refreshes the button; a superseded
			// request must leave the newer load's state alone.
			if (selection == request)
			{
				selection = null;
				UpdateRegistration();
			}
		}
	}

	private void MediaDragOver(object sender, DragEventArgs e)
	{
		// Accepts only when the source allows Copy and TryGetDrop yields a path; the Tag value
		// drives the XAML border colour triggers.
		bool accepted = (e.AllowedEffects & DragDropEffects.Copy) != 0 && KeywordMediaLoader.TryGetDrop(e.Data, out _);
		e.Effects = accepted ? DragDropEffects.Copy : DragDropEffects.None;
		DropZone.Tag = accepted ? "Accept" : "Reject";
		e.Handled = true;
	}

	private void MediaDragLeave(object sender, DragEventArgs e)
	{
		DropZone.Tag = null;
		e.Handled = true;
	}

	private async void MediaDrop(object sender, DragEventArgs e)
	{
		DropZone.Tag = null;
		e.Handled = true;
		e.Effects = DragDropEffects.None;
		if ((e.AllowedEffects & DragDropEffects.Copy) == 0 || !KeywordMediaLoader.TryGetDrop(e.Data, out var path))
		{
			AppSnackbarService.Show("対応する画像・動画ファイルを1つだけ選択してください。", this, ControlAppearance.Light);
			return;
		}
		e.Effects = DragDropEffects.Copy;
		await SelectFileAsync(path);
	}

	private void Register(object sender, RoutedEventArgs e)
	{
		// Register is the default button, so Enter can reach it; rechecking IsEnabled keeps an
		// incomplete entry from being returned.
		if (!RegisterButton.IsEnabled) return;
		Result = new KeywordMediaEntry { Keyword = KeywordInput.Text.Trim(), MediaPath = selectedPath };
		// Setting DialogResult closes a dialog that was opened with ShowDialog.
		DialogResult = true;
	}
}
