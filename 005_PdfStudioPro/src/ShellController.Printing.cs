/*
 * Declares the option sets for print color, scan source, OCR quality, page arrangement and PDF
 * print scaling.
 */
using System.Printing;
using System.Windows;
using System.Windows.Controls;

namespace PdfStudioPro;

internal enum PrintColor { Color, Monochrome, Grayscale }
internal enum ScanSource { Flatbed, Feeder, Duplex }
internal enum OcrQuality { Automatic, Small, Medium }
internal enum PrintArrangement { Single, Two, Four, Six, Booklet }
internal enum PdfPrintScale { Fit, ActualSize, Custom }
