/*
 * Immutable records that carry OCR output: recognized words with their boxes, engine availability,
 * a read result with image size, and stock items built from a read.
 */
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Norvetra;

public sealed record OcrWord(string Text, double X, double Y, double Width, double Height);
public sealed record OcrAvailability(bool Ok, string Language, string Message);
public sealed record OcrReadResult(bool Ok, string Message, List<OcrWord> Words, int Width, int Height);
public sealed record StockOcrOutcome(OcrReadResult Read, List<ImageStockItem> Items, string Detail);
