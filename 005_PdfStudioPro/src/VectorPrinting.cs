/*
 * Prints a PDF by drawing each page directly into a GDI printer device context, returning false
 * before opening anything when the document has forms or the job is monochrome, so the caller can
 * take another route. Submit converts the print ticket to a device mode, opens the context and
 * brackets the document with StartDoc and EndDoc, aborting the job on any exception and always
 * deleting the context. PrintSheets walks the imposition plan: for each copy, each sheet is one
 * printed side, and each filled slot is clipped to its printable area and the page rendered scaled
 * into its target rectangle. Layout coordinates are in 96-per-inch units, converted to device
 * pixels minus the physical offset.
 */
using System.ComponentModel;
using System.Printing;
using System.Runtime.InteropServices;
using static PdfStudioPro.PdfEngine;

namespace PdfStudioPro;

/// <summary>Esegue immagine, bordi e ordine di stampa su un contesto GDI del driver Windows, senza convertire la pagina.</summary>
internal static class VectorPrinting
{
	/// <summary>
	/// SetLastError lets ThrowPrinterError read the failure code of these calls.
	/// </summary>
	[DllImport("gdi32.dll", CharSet = CharSet.Unicode, EntryPoint = "CreateDCW", SetLastError = true)]
	private static extern nint CreateDC(string driver, string? device, string? port, byte[] mode);

	[DllImport("gdi32.dll", CharSet = CharSet.Unicode, EntryPoint = "StartDocW", SetLastError = true)]
	private static extern int StartDoc(nint dc, ref DocumentInfo info);

	[DllImport("gdi32.dll", EntryPoint = "StartPage", SetLastError = true)]
	private static extern int StartPage(nint dc);

	[DllImport("gdi32.dll", EntryPoint = "EndPage", SetLastError = true)]
	private static extern int EndPage(nint dc);

	[DllImport("gdi32.dll", EntryPoint = "EndDoc", SetLastError = true)]
	private static extern int EndDoc(nint dc);

	[DllImport("gdi32.dll", EntryPoint = "AbortDoc")]
	private static extern int AbortDoc(nint dc);

	[DllImport("gdi32.dll", EntryPoint = "DeleteDC")]
	private static extern int DeleteDC(nint dc);

	[DllImport("gdi32.dll", EntryPoint = "GetDeviceCaps")]
	private static extern int GetDeviceCaps(nint dc, int index);

	[DllImport("gdi32.dll", EntryPoint = "SaveDC", SetLastError = true)]
	private static extern int SaveDC(nint dc);

	[DllImport("gdi32.dll", EntryPoint = "RestoreDC")]
	private static extern int RestoreDC(nint dc, int saved);

	[DllImport("gdi32.dll", EntryPoint = "IntersectClipRect", SetLastError = true)]
	private static extern int IntersectClipRect(nint dc, int left, int top, int right, int bottom);

	internal static bool Submit(string path, string? password, string name, WindowsPrinting.Job job, PrintTicket ticket, int copies, CancellationToken cancellation)
	{
		using var source = new PrintSource(path, password);
		if (source.HasForms || job.Settings.Layout.Ink == PrintColor.Monochrome)
			return false;
		using var converter = new System.Printing.Interop.PrintTicketConverter(job.Printer, System.Printing.Interop.PrintTicketConverter.MaxPrintSchemaVersion);
		// The converted device mode is handed to CreateDC so the ticket's settings apply to the
		// context.
		var mode = converter.ConvertPrintTicketToDevMode(ticket, System.Printing.Interop.BaseDevModeType.UserDefault);
		var dc = CreateDC("WINSPOOL", job.Printer, null, mode);
		if (dc == 0)
			ThrowPrinterError();
		try
		{
			var info = new DocumentInfo { Size = Marshal.SizeOf<DocumentInfo>(), Name = name };
			if (StartDoc(dc, ref info) <= 0)
				ThrowPrinterError();
			try
			{
				PrintSheets(dc, source, job, copies, cancellation);
				if (EndDoc(dc) <= 0)
					ThrowPrinterError();
			}
			catch
			{
				// Any failure, cancellation included, aborts the spooled job so no partial
				// document prints; the finally block still deletes the context.
				AbortDoc(dc);
				throw;
			}
		}
		finally
		{
			DeleteDC(dc);
		}
		return true;
	}

	private static void PrintSheets(nint dc, PrintSource source, WindowsPrinting.Job job, int copies, CancellationToken cancellation)
	{
		var plan = new PrintImposition(job.Pages, job.Arrangement);
		// Dividing by 96 gives device pixels per layout unit, e.g. 600 dpi yields 6.25, so 96
		// units (one inch) become 600 pixels.
		var dpiX = GetDeviceCaps(dc, 88) / 96.0;
		var dpiY = GetDeviceCaps(dc, 90) / 96.0;
		var offsetX = GetDeviceCaps(dc, 112);
		var offsetY = GetDeviceCaps(dc, 113);
		// The offset is subtracted because the context's origin is offset from the paper corner;
		// e.g. X(96) at 6.25 with offset 50 gives 600 - 50 = 550.
		int X(double dip) => (int)Math.Round(dip * dpiX) - offsetX;
		int Y(double dip) => (int)Math.Round(dip * dpiY) - offsetY;
		void BeginSide()
		{
			cancellation.ThrowIfCancellationRequested();
			if (StartPage(dc) <= 0)
				ThrowPrinterError();
		}
		void FinishSide()
		{
			if (EndPage(dc) <= 0)
				ThrowPrinterError();
		}
		// The whole plan repeats per copy, so copies come out collated.
		for (var group = 0; group < copies; group++)
		{
			for (var sheet = 0; sheet < plan.Sheets.Length; sheet++)
			{
				var slots = plan.Sheets[sheet];
				// A per-sheet frame, when present, replaces the layout's framing for that sheet
				// only.
				var layout = job.Frames?.TryGetValue(sheet, out var frame) == true
					? job.Settings.Layout with { Framing = frame }
					: job.Settings.Layout;
				BeginSide();
				for (var slotIndex = 0; slotIndex < slots.Length; slotIndex++)
				{
					cancellation.ThrowIfCancellationRequested();
					var pageIndex = slots[slotIndex];
					// Negative indexes mark empty slots, which print nothing.
					if (pageIndex < 0)
						continue;
					var configuredSlot = plan.Slot(layout, slotIndex);
					var target = configuredSlot.Place(source.Dimensions(pageIndex), job.Scale);
					var printable = configuredSlot.Printable;
					// Saving and restoring the context keeps each slot's clip from narrowing the
					// next slot's.
					var state = SaveDC(dc);
					if (state == 0)
						ThrowPrinterError();
					try
					{
						if (IntersectClipRect(dc, X(printable.Left), Y(printable.Top), X(printable.Right), Y(printable.Bottom)) == 0)
							ThrowPrinterError();
						// Width and height are held at least one pixel so a tiny target still
						// renders.
						source.RenderToDevice(pageIndex, dc, X(target.Left), Y(target.Top), Math.Max(1, X(target.Right) - X(target.Left)), Math.Max(1, Y(target.Bottom) - Y(target.Top)), configuredSlot.Ink == PrintColor.Grayscale);
					}
					finally
					{
						RestoreDC(dc, state);
					}
				}
				FinishSide();
			}
			// With duplex and an odd sheet count, a blank side is added between copies so the next
			// copy starts on a fresh sheet; none is added after the last copy.
			if (job.Settings.Duplex && group + 1 < copies && plan.Sheets.Length % 2 != 0)
			{
				BeginSide();
				FinishSide();
			}
		}
	}

	private static void ThrowPrinterError() => throw new Win32Exception(Marshal.GetLastWin32Error(), "Windows non ha completato l’invio vettoriale alla stampante.");

	/// <summary>
	/// Size must be set to the structure size before StartDoc; Output and DataType left null keep
	/// the defaults.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private struct DocumentInfo
	{
		public int Size; public string Name; public string? Output; public string? DataType; public int Flags;
	}
}
