/*
 * Reads stock screenshots or photos with the built-in Windows OCR engine and returns each
 * recognized word with its box mapped back to original-image pixels. Check decides whether OCR can
 * run and which language tag to use. RecognizeAsync calls it, then RecognizeCoreAsync, which
 * decodes and upscales the image, recognizes it and divides the word boxes by the scale. When no
 * word is read, RecognizeAsync retries once on a temporary PNG with its alpha filled in, built by
 * TryWriteFlattenedCopy through FlattenAlphaIfAllTransparent, and then deletes that copy.
 * RecognizeStockItemsAsync parses the words into stock rows and, while the parser asks for it,
 * re-reads at each AssistUpscales scale and merges the rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;

namespace Norvetra;

/// <summary>
/// 截图 / 照片识别货架库存。
///
/// 用的是 Windows 10 自带的 Windows.Media.Ocr 引擎（不需要装任何软件、不需要联网）。
/// 拿到的不是一大段乱文字，而是每个词在截图里的位置（X、Y、宽、高）。
/// </summary>
public static class StockImageOcr
{
    /// <summary>简体中文识别语言标记。</summary>
    public const string ChineseTag = "zh-Hans-CN";

    /// <summary>截图一般偏小（1920×1080 这种），放大一点再识别，小字才能认得出来。</summary>
    public const double Upscale = 4.0;

    /// <summary>引擎对单边尺寸有上限（10000 像素左右），放大倍数会被压到这个范围内。</summary>
    private const uint MaxSide = 10000;

    /// <summary>
    /// 这台机器到底能不能识别图片；不能的话返回给软件操作员看的原因。
    ///
    /// 系统要装过「光学字符识别」语言包（设置 → 时间和语言 → 语言和区域 → 中文(简体) → 语言选项 →
    /// 下载光学字符识别）。
    /// 就算没装中文包，只装了英文包也能识别数字和字母，所以这里能识别就只提醒「中文 ID 没识别准
    /// 也要核对」，不阻止导入。
    /// </summary>
    public static OcrAvailability Check()
    {
        try
        {
            // Non-Windows systems return here, before any WinRT OCR type is touched.
            if (!OperatingSystem.IsWindows())
            {
                return new OcrAvailability(false, "", "当前系统不是 Windows，系统自带识别不可用，请继续用 CSV 导入或手工输入。");
            }

            // Build 19041 is the Windows 10 20H1 release named in the message.
            if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041, 0))
            {
                return new OcrAvailability(
                    false,
                    "",
                    "这台电脑的系统低于 Windows 10 20H1，系统自带识别不可用。请升级系统后重试，或继续用 CSV 导入 / 手工输入（功能不受影响）。");
            }

            var available = OcrEngine.AvailableRecognizerLanguages;
            // Any installed tag starting with "zh", in any case, is preferred over every other
            // language.
            var zh = available.FirstOrDefault(item => item.LanguageTag.StartsWith("zh", StringComparison.OrdinalIgnoreCase));
            if (zh is not null)
            {
                return new OcrAvailability(true, zh.LanguageTag, "本机系统识别可用（" + zh.LanguageTag + "）");
            }

            // Without a Chinese recognizer, the first installed language is used and Ok stays
            // true, so import goes on with only a warning.
            if (available.Count > 0)
            {
                var tag = available[0].LanguageTag;
                return new OcrAvailability(
                    true,
                    tag,
                    "本机没有中文识别组件，只能用 " + tag + " 识别数字和字母：货架号、商品 ID 可以识别，中文商品名会不准。\n" +
                    "要补装：设置 → 时间和语言 → 语言和区域 → 中文(简体) → 语言选项 → 下载「光学字符识别」。");
            }

            return new OcrAvailability(
                false,
                "",
                "这台电脑没有安装任何系统识别语言，图片识别暂时用不了。\n" +
                "补装方法：设置 → 时间和语言 → 语言和区域 → 中文(简体) → 语言选项 → 下载「光学字符识别」，装完重开软件即可。\n" +
                "现在仍然可以用 CSV 导入或手工输入。");
        }
        catch (Exception ex)
        {
            // Any exception becomes a not-available result, so callers of Check never see it
            // throw.
            return new OcrAvailability(false, "", "系统识别组件不可用：" + ex.Message + "\n" + "可以继续用 CSV 导入或手工输入。");
        }
    }

    /// <summary>
    /// 把截图（或照片）解码成一页页的字和它们在图里的位置。
    /// </summary>
    public static async Task<OcrReadResult> RecognizeAsync(string path, CancellationToken token, double upscaleOverride = 0)
    {
        // Check runs on every call, so each assist round re-checks availability.
        var availability = Check();
        if (!availability.Ok)
        {
            return new OcrReadResult(false, availability.Message, new List<OcrWord>(), 0, 0);
        }

        var first = await RecognizeCoreAsync(path, availability, token, upscaleOverride);
        // 完全识别不出任何字时，检查一下原图是不是「alpha 通道全 0」（整图透明像素）。
        // 是的话写一份把 alpha 全填 255 的临时副本再识别一遍，原始文件一字不改。
        if (first.Words.Count > 0)
        {
            return first;
        }

        // An empty path means no copy was written: the image had visible alpha, was over the size
        // limit, or failed to decode.
        var fixedPath = TryWriteFlattenedCopy(path);
        if (fixedPath.Length == 0)
        {
            return first;
        }

        try
        {
            var second = await RecognizeCoreAsync(fixedPath, availability, token, upscaleOverride);
            // The retry only replaces the first result when it read words; otherwise the first
            // failure message is kept.
            return second.Words.Count > 0 ? second : first;
        }
        finally
        {
            // A failed delete is logged and swallowed so it can't hide the recognition result.
            try
            {
                File.Delete(fixedPath);
            }
            catch (Exception e)
            {
                AppLog.WriteIgnored(e);
            }
        }
    }

    /// <summary>读图 + 自动兜底重识的完整流程：主识别对账不上时，换几个放大倍率再认一遍（见 StockImageParser.NeedsSecondPass）。</summary>
    public static async Task<StockOcrOutcome> RecognizeStockItemsAsync(string path, CancellationToken token, Action<string>? progress = null)
    {
        // The first read passes no override, so it uses the default Upscale of 4.
        var read = await RecognizeAsync(path, token);
        if (!read.Ok)
        {
            return new StockOcrOutcome(read, new List<ImageStockItem>(), read.Message);
        }
        var detailText = "";
        var parsed = StockImageParser.Parse(read.Words, out detailText);
        var round = 0;
        // Scales are tried in array order, 2.5 then 3, 5 and 6, stopping as soon as
        // NeedsSecondPass is false.
        foreach (var upscale in AssistUpscales)
        {
            if (!StockImageParser.NeedsSecondPass(parsed)) break;
            // The round number counts every attempted scale, including rounds later skipped for a
            // failed read or no parsed rows.
            round++;
            progress?.Invoke($"正在兜底识别（第 {round} 轮：换 {upscale:0.#} 倍再认一遍）…");
            var second = await RecognizeAsync(path, token, upscaleOverride: upscale);
            if (!second.Ok) continue;
            var parsedAux = StockImageParser.Parse(second.Words, out var detailAux);
            if (parsedAux.Count == 0) continue;
            // Each round merges into the accumulated rows, so later rounds are compared against
            // earlier merges, not only the first parse.
            parsed = StockImageParser.MergeScales(parsed, parsedAux, out var mergeNote);
            if (mergeNote.Length > 0) detailText = detailText + "；" + mergeNote;
        }
        // The returned read result is always the first 4× read, even when rows came from assist
        // rounds.
        return new StockOcrOutcome(read, parsed, detailText);
    }

    private static async Task<OcrReadResult> RecognizeCoreAsync(string path, OcrAvailability availability, CancellationToken token, double upscaleOverride)
    {
        try
        {
            var file = await StorageFile.GetFileFromPathAsync(path);
            using var stream = await file.OpenAsync(FileAccessMode.Read);
            var decoder = await BitmapDecoder.CreateAsync(stream);
            var originalWidth = (int)decoder.PixelWidth;
            var originalHeight = (int)decoder.PixelHeight;
            if (originalWidth <= 0 || originalHeight <= 0)
            {
                return new OcrReadResult(false, "图片尺寸读取失败。", new List<OcrWord>(), 0, 0);
            }

            // An override only counts above 1.0; the default 0 or any value up to 1 falls back to
            // Upscale.
            var wantedScale = upscaleOverride > 1.0 ? upscaleOverride : Upscale;
            // Cap the scale so neither side passes MaxSide, e.g. 1920×1080 at 4× gives 7680×4320,
            // which fits; a 3000-wide image is capped at about 3.33×. An image already wider or
            // taller than MaxSide gets a scale below 1, so it is shrunk to fit the engine's limit.
            var scale = Math.Min(wantedScale, Math.Min(MaxSide / (double)originalWidth, MaxSide / (double)originalHeight));

            var transform = new BitmapTransform
            {
                ScaledWidth = (uint)Math.Round(originalWidth * scale),
                ScaledHeight = (uint)Math.Round(originalHeight * scale),
                InterpolationMode = BitmapInterpolationMode.Fant
            };

            // Pixels come out as premultiplied BGRA8 at the capped scaled size.
            using var softwareBitmap = await decoder.GetSoftwareBitmapAsync(
                BitmapPixelFormat.Bgra8,
                BitmapAlphaMode.Premultiplied,
                transform,
                ExifOrientationMode.RespectExifOrientation,
                ColorManagementMode.DoNotColorManage);

            // Cancellation is checked only here, after decoding and before recognition starts.
            token.ThrowIfCancellationRequested();

            // If the tag from Check can't build an engine, the user's profile languages are tried
            // next.
            var engine = OcrEngine.TryCreateFromLanguage(new Language(availability.Language))
                         ?? OcrEngine.TryCreateFromUserProfileLanguages();
            if (engine is null)
            {
                return new OcrReadResult(false, "系统识别引擎创建失败，请在「设置 → 时间和语言」里确认中文语言包已装好。", new List<OcrWord>(), originalWidth, originalHeight);
            }

            var ocrResult = await engine.RecognizeAsync(softwareBitmap);
            var words = new List<OcrWord>();
            foreach (var line in ocrResult.Lines)
            {
                foreach (var word in line.Words)
                {
                    var rect = word.BoundingRect;
                    // Dividing by the scale maps boxes back to original pixels; at 4×, a word at
                    // X=400 in the scaled bitmap is reported at X=100.
                    words.Add(new OcrWord(word.Text, rect.X / scale, rect.Y / scale, rect.Width / scale, rect.Height / scale));
                }
            }

            // Zero words counts as a failure, and this empty list is what makes RecognizeAsync try
            // the alpha-fixed copy.
            if (words.Count == 0)
            {
                return new OcrReadResult(false, "这张图里没有识别到文字，换一张更清晰的截图再试。", new List<OcrWord>(), originalWidth, originalHeight);
            }

            return new OcrReadResult(true, "", words, originalWidth, originalHeight);
        }
        catch (Exception ex)
        {
            // Errors report 0×0 dimensions, unlike the engine and no-text failures, which keep the
            // original size.
            return new OcrReadResult(false, "识别失败：" + ex.Message, new List<OcrWord>(), 0, 0);
        }
    }

    /// <summary>
    /// 不少「PNG 编辑器 / 截图工具」会把整张图的 alpha 写满 0，识别引擎一个字都读不出来。
    /// 把 alpha 填 255 的副本写到临时目录后再交给引擎即可，原图一字不改。
    /// </summary>
    private static string TryWriteFlattenedCopy(string path)
    {
        try
        {
            // OnLoad caching reads all pixels before the stream is disposed at the end of the
            // method.
            using var input = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var decoder = System.Windows.Media.Imaging.BitmapFrame.Create(input,
                System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
            var flattened = FlattenAlphaIfAllTransparent(decoder);
            // Getting the same instance back means the alpha wasn't all zero, so no copy is
            // needed.
            if (ReferenceEquals(flattened, decoder))
            {
                return "";
            }

            // Time plus a GUID keeps concurrent retries from writing the same temp file.
            var temporaryPath = Path.Combine(Path.GetTempPath(),
                $"norvetra-ocr-fixed-{DateTime.Now:HHmmssfff}-{Guid.NewGuid():N}.png");
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(flattened));
            using (var output = File.Create(temporaryPath))
            {
                encoder.Save(output);
            }
            AppLog.Write("图片识别：检测到整图透明（alpha 全 0），已还原文字内容后重试（" + Path.GetFileName(path) + "）");
            return temporaryPath;
        }
        catch (Exception e)
        {
            AppLog.WriteIgnored(e);
            return "";
        }
    }

    public static System.Windows.Media.Imaging.BitmapSource FlattenAlphaIfAllTransparent(System.Windows.Media.Imaging.BitmapSource source)
    {
        try
        {
            // Converting to Bgra32 puts alpha at byte offset 3 of every 4-byte pixel, which both
            // loops rely on.
            var converted = source.Format == System.Windows.Media.PixelFormats.Bgra32
                ? source
                : new System.Windows.Media.Imaging.FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            var width = converted.PixelWidth;
            var height = converted.PixelHeight;
            if (width <= 0 || height <= 0)
            {
                return source;
            }
            var stride = width * 4;
            var totalBytes = (long)stride * height;
            // Buffers over 256 MiB are skipped; for example, 10000×7000×4 is 280,000,000 bytes,
            // above 268,435,456, so the source is returned unchanged.
            if (totalBytes > 256L * 1024 * 1024)
            {
                return source;
            }
            var buffer = new byte[totalBytes];
            converted.CopyPixels(buffer, stride, 0);
            var allTransparent = true;
            // The scan stops at the first nonzero alpha, so most normal images exit after a few
            // pixels.
            for (var index = 3; index < buffer.Length; index += 4)
            {
                if (buffer[index] != 0)
                {
                    allTransparent = false;
                    break;
                }
            }
            if (!allTransparent)
            {
                return source;
            }
            // Only alpha is rewritten to 255; the colour bytes stay as decoded.
            for (var index = 3; index < buffer.Length; index += 4)
            {
                buffer[index] = 255;
            }
            var flattened = System.Windows.Media.Imaging.BitmapSource.Create(width, height, source.DpiX, source.DpiY,
                System.Windows.Media.PixelFormats.Bgra32, null, buffer, stride);
            // Freezing makes the bitmap immutable and usable from threads other than the one that
            // created it.
            flattened.Freeze();
            return flattened;
        }
        catch (Exception e)
        {
            AppLog.WriteIgnored(e);
            return source;
        }
    }
    /// <summary>
    /// These scales are used only as assist reads, and the default 4× is left out because the first
    /// pass already used it.
    /// </summary>
    public static readonly double[] AssistUpscales = { 2.5, 3.0, 5.0, 6.0 };
}
