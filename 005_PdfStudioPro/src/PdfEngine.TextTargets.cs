/*
 * Defines the data carried while editing text on PDF pages: single text runs, multi-line text
 * boxes, links, and the pixels and recognition results of scanned areas. It also wraps a font that
 * PDFium loads into a document, keeping its handle until disposal.
 */
using Microsoft.Win32;
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media.Imaging;

#pragma warning disable SYSLIB1054
namespace PdfStudioPro;

internal static partial class PdfEngine
{
    /// <summary>
    /// Only Index, Text, Bounds, Size and FontName must be given; the rest default to black,
    /// left-aligned plain text with no paragraph, table or scan details.
    /// </summary>
    internal record TextTarget(
        int Index,
        string Text,
        Rect Bounds,
        double Size,
        string FontName,
        byte R = 0,
        byte G = 0,
        byte B = 0,
        int[]? Paragraph = null,
        double LineHeight = 0,
        BoxAlignment Alignment = BoxAlignment.Left,
        string? Block = null,
        Rect? SavedBox = null,
        bool Bold = false,
        bool Italic = false,
        bool UnmappedText = false,
        InlineParagraph[]? Rich = null,
        bool ScanText = false,
        Rect? Cell = null,
        TableTarget? Table = null,
        bool SharedCellText = false,
        double? Baseline = null,
        bool OcrRows = false);

    /// <summary>
    /// Holds text already split into Lines for a box, with font, size and colour required.
    /// </summary>
    internal record BoxText(
        Rect Bounds,
        string[] Lines,
        string Font,
        double Size,
        byte R,
        byte G,
        byte B,
        int[]? Paragraph = null,
        double LineHeight = 0,
        BoxAlignment Alignment = BoxAlignment.Left,
        string? EditableContent = null,
        bool Bold = false,
        bool Italic = false,
        InlineRow[]? InlineRows = null,
        InlineParagraph[]? InlineParagraphs = null,
        bool ScanText = false);

    /// <summary>
    /// The font handle stays open until Dispose calls FPDFFont_Close.
    /// </summary>
    private sealed class EmbeddedTextFont : IDisposable
    {
        internal nint Handle { get; }

        internal EmbeddedTextFont(nint document, string font)
        {
            // The font name is resolved to a file, and its whole contents are passed with their
            // byte length.
            byte[] bytes = File.ReadAllBytes(TextFace.ResolveFontFile(font));
            // Font type 2 is TrueType; the last argument loads it as a CID font.
            Handle = Require(FPDFText_LoadFont(document, bytes, (uint)bytes.Length, 2, 1));
        }

        public void Dispose() => FPDFFont_Close(Handle);
    }

    internal sealed record InternalLink(Rect Area, int Target, Point? Position);

    /// <summary>
    /// ScanContent groups, for one source, recognized paragraphs as arrays of lines, plus tables
    /// and figure rectangles.
    /// </summary>
    private sealed record ScanSource(int Index, Rect Field, BitmapSource Pixels);
    private sealed partial record ScanContent(ScanSource Source, ImageRecognition.TextLine[][] Paragraphs,
        RecognizedTable[] Tables, Rect[] Figures);
}
