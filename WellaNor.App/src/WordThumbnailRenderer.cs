using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using log4net;
using Lornetec.HttpListener.Create.Services;
using Word = Microsoft.Office.Interop.Word;

namespace WellaNor.App;

/// <summary>
///     A template's first page drawn by Word itself, for the templates the layout renderer gives
///     up on: a hidden Word opens a copy read-only and hands over page one as a metafile.
///     Null when Word is not installed or cannot open the file.
/// </summary>
internal sealed class WordThumbnailRenderer : ITemplateThumbnailRenderer
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(WordThumbnailRenderer));
    private const int LargeWidth = 1600;
    private const int SmallWidth = 160;

    public Task<TemplateThumbnail> RenderAsync(byte[] docx, CancellationToken cancellationToken)
    {
        var done = new TaskCompletionSource<TemplateThumbnail>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Word's objects are used from one STA thread of their own.
        var thread = new Thread(() =>
        {
            try { done.TrySetResult(Render(docx)!); }
            catch (Exception e) { done.TrySetException(e); }
        }) { IsBackground = true, Name = "Create Word thumbnail" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task.WaitAsync(cancellationToken);
    }

    private static TemplateThumbnail? Render(byte[] docx)
    {
        var type = Type.GetTypeFromProgID("Word.Application");
        if (type is null) return null;

        var path = Path.Combine(Path.GetTempPath(), $"wellanor-thumb-{Guid.NewGuid():N}.docx");
        File.WriteAllBytes(path, docx);
        Word.Application? word = null;
        Word.Document? document = null;
        try
        {
            word = (Word.Application)Activator.CreateInstance(type)!;
            document = word.Documents.Open(FileName: path, ReadOnly: true, AddToRecentFiles: false, Visible: false);
            var bits = (byte[])document.ActiveWindow.ActivePane.Pages[1].EnhMetaFileBits;
            using var stream = new MemoryStream(bits);
            using var page = new Metafile(stream);
            return new TemplateThumbnail(Png(page, LargeWidth), Png(page, SmallWidth));
        }
        catch (Exception e) when (e is COMException or InvalidCastException or ExternalException)
        {
            Log.Info($"Word did not draw the thumbnail: {e.Message}");
            return null;
        }
        finally
        {
            try { document?.Close(SaveChanges: false); } catch (COMException) { }
            try { word?.Quit(SaveChanges: false); } catch (COMException) { }
            if (document is not null && Marshal.IsComObject(document)) Marshal.ReleaseComObject(document);
            if (word is not null && Marshal.IsComObject(word)) Marshal.ReleaseComObject(word);
            File.Delete(path);
        }
    }

    /// <summary>The page on white, <paramref name="width"/> pixels wide, as PNG.</summary>
    private static byte[] Png(Metafile page, int width)
    {
        var height = Math.Max(1, (int)Math.Round((double)page.Height * width / Math.Max(1, page.Width)));
        using var bitmap = new Bitmap(width, height);
        using (var canvas = Graphics.FromImage(bitmap))
        {
            canvas.Clear(Color.White);
            canvas.DrawImage(page, 0, 0, width, height);
        }
        using var png = new MemoryStream();
        bitmap.Save(png, ImageFormat.Png);
        return png.ToArray();
    }
}
