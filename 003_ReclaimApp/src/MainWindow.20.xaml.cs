/*
 * Brings attachments into a PickedFiles collection, from the clipboard or from a file picker, and
 * shows content dialogs one after another. A clipboard paste either copies the bytes of each
 * storage file or re-encodes the clipboard bitmap as a PNG whose name comes from counting earlier
 * screenshot entries. The picker path reads each chosen file's bytes the same way. Both attachment
 * paths catch every exception and log it through App.Note instead of throwing. ShowDialogAsync
 * waits on _dialogGate before showing and releases it in finally, whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace Reclaim.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Adds what the clipboard holds to the attachments: its files when there are files,
    /// otherwise its bitmap, re-encoded as a numbered PNG screenshot.
    /// </summary>
    static async Task PasteAttachmentsAsync(DataPackageView view, bool files, PickedFiles picked)
    {
        try
        {
            if (files)
            {
                IReadOnlyList<IStorageItem> items = await view.GetStorageItemsAsync();
                foreach (IStorageItem item in items)
                {
                    // Items that are not files, such as folders, are skipped silently.
                    if (item is not StorageFile file) continue;
                    byte[] content = await File.ReadAllBytesAsync(file.Path);
                    picked.Add(file.Name, content, file.ContentType);
                }
                // Returning here keeps a file paste from also pulling the bitmap.
                return;
            }

            RandomAccessStreamReference reference = await view.GetBitmapAsync();
            using IRandomAccessStreamWithContentType source = await reference.OpenReadAsync();
            BitmapDecoder decoder = await BitmapDecoder.CreateAsync(source);
            using SoftwareBitmap bitmap = await decoder.GetSoftwareBitmapAsync(
                BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
            using var png = new InMemoryRandomAccessStream();
            BitmapEncoder encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, png);
            encoder.SetSoftwareBitmap(bitmap);
            // The PNG bytes are only complete in png after the flush, so png.Size is read
            // afterwards.
            await encoder.FlushAsync();

            byte[] bytes = new byte[png.Size];
            using (var reader = new DataReader(png.GetInputStreamAt(0)))
            {
                // The stream is read from position 0 because the encoder leaves its position at
                // the end.
                await reader.LoadAsync((uint)png.Size);
                reader.ReadBytes(bytes);
            }

            // With screenshot.png and screenshot-2.png already present the count is 2, so this
            // gives screenshot-3.png; any name starting with "screenshot" counts, in any case.
            int number = picked.Items.Count(
                i => i.Item1.StartsWith("screenshot", StringComparison.OrdinalIgnoreCase)) + 1;
            picked.Add(number == 1 ? "screenshot.png" : $"screenshot-{number}.png", bytes, "image/png");
        }
        catch (Exception ex)
        {
            // Files added before a failure stay in picked.
            App.Note("Pasting an attachment: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>Lets the user pick images and documents and adds each to the attachments.</summary>
    async Task PickFilesAsync(PickedFiles picked)
    {
        try
        {
            var picker = new FileOpenPicker
            {
                ViewMode = PickerViewMode.Thumbnail,
                SuggestedStartLocation = PickerLocationId.PicturesLibrary
            };
            // A desktop WinUI picker needs the owning window handle before it can show.
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
            foreach (string type in Support.Images.Concat(Support.Documents))
                picker.FileTypeFilter.Add(type);

            IReadOnlyList<StorageFile> files = await picker.PickMultipleFilesAsync();
            // A null result is treated as nothing picked.
            if (files == null) return;
            foreach (StorageFile file in files)
            {
                byte[] content = await File.ReadAllBytesAsync(file.Path);
                picked.Add(file.Name, content, file.ContentType);
            }
        }
        catch (Exception ex)
        {
            App.Note("Picking files: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Shows a dialog once no other dialog is open; a dialog that cannot be shown
    /// counts as dismissed.
    /// </summary>
    async Task<ContentDialogResult> ShowDialogAsync(ContentDialog dialog)
    {
        await _dialogGate.WaitAsync();
        try
        {
            App.Note($"Dialog: {dialog.Title}");
            return await dialog.ShowAsync();
        }
        catch (COMException ex)
        {
            // The failure becomes ContentDialogResult.None, so callers handle it as a dismissed
            // dialog.
            App.Warn($"Dialog \"{dialog.Title}\" could not be shown", ex);
            return ContentDialogResult.None;
        }
        finally
        {
            _dialogGate.Release();
        }
    }
}
