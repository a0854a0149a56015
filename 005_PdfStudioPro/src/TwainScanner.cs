/*
 * Lists TWAIN scanners through NAPS2 and scans from them, querying three driver-manager variants
 * and tagging each device with the variant that found it. A caller lists devices with ListAsync,
 * reads one device's sources and resolutions with OptionsAsync, then scans with AcquireAsync,
 * which saves each page as a PNG in a given folder. OptionsAsync caches the last device's
 * capabilities in two fields that AcquireAsync reuses, and refreshes them when a different device
 * is passed. The instance owns a scanning context with a Win32 worker and must be disposed.
 */
using System.Collections.Concurrent;
using NAPS2.Images;
using NAPS2.Images.Wpf;
using NAPS2.Scan;

namespace PdfStudioPro;

/// <summary>Scanner TWAIN locale tramite NAPS2: 32 bit, 64 bit e compatibilità.</summary>
internal sealed class TwainScanner : IDisposable
{
	private readonly NAPS2.Scan.ScanningContext context = new(new WpfImageContext());
	private readonly ScanController controller;
	/// <summary>
	/// Set together by OptionsAsync; Device is a record, so AcquireAsync's comparison is by value
	/// and an equal Device reuses the cache.
	/// </summary>
	private ScanCaps? capabilities;
	private Device? viewed;

	internal TwainScanner()
	{
		try
		{
			// If the worker setup or the controller constructor throws, no instance exists to
			// dispose the context, so it is disposed here before rethrowing.
			context.SetUpWin32Worker();
			controller = new ScanController(context);
		}
		catch
		{
			context.Dispose();
			throw;
		}
	}

	internal async Task<ScanDevice[]> ListAsync()
	{
		var devices = new List<ScanDevice>();
		var errors = new List<Exception>();
		// Each driver manager is queried on its own; a failure is recorded instead of aborting, so
		// devices found by the others are still returned.
		foreach (var dsm in new[] { TwainDsm.New, TwainDsm.NewX64, TwainDsm.Old })
			try
			{
				var found = await controller.GetDeviceList(Options(dsm));
				var api = dsm switch { TwainDsm.NewX64 => "64 bit", TwainDsm.Old => "32 bit compatibilità", _ => "32 bit" };
				// The same scanner can appear once per driver manager; the suffix tells the
				// entries apart and the Device record keeps which manager to reopen it with.
				devices.AddRange(found.Select(device => new ScanDevice(device.ID, $"{device.Name} · {api}", new Device(device, dsm))));
			}
			catch (Exception exception)
			{
				errors.Add(exception);
			}
		// Throws only when all three queries failed; if any succeeded, even with no devices, the
		// result is an array, possibly empty.
		return errors.Count == 3
			? throw new InvalidOperationException(UiText.Get("Impossibile rilevare gli scanner TWAIN."), new AggregateException(errors))
			: [.. devices];
	}

	internal async Task<ScanOptions?> OptionsAsync(Device device)
	{
		var options = Options(device.Dsm);
		options.Device = device.Source;
		using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
		var caps = await controller.GetCaps(options, timeout.Token);
		List<ScanSource> sources = [];
		// Flatbed is offered when the driver reports no paper-source capabilities at all, so such
		// a device still has one source.
		if (caps.PaperSourceCaps is null || caps.PaperSourceCaps.SupportsFlatbed)
			sources.Add(ScanSource.Flatbed);
		if (caps.PaperSourceCaps?.SupportsFeeder == true)
			sources.Add(ScanSource.Feeder);
		if (caps.PaperSourceCaps?.SupportsDuplex == true)
		{
			// Duplex runs through the feeder, so Feeder is added if missing, without duplicating
			// it.
			if (!sources.Contains(ScanSource.Feeder))
				sources.Add(ScanSource.Feeder);
			sources.Add(ScanSource.Duplex);
		}
		capabilities = caps;
		viewed = device;
		// The resolution list merges the values of all three sources.
		return new ScanOptions([.. sources], ResolutionValues(capabilities.FlatbedCaps, capabilities.FeederCaps, capabilities.DuplexCaps));
	}

	internal async Task<ScanPage[]> AcquireAsync(Device device, ScanSource source, int dpi, int intent, string folder, CancellationToken cancellation, IProgress<int> progress)
	{
		if (viewed != device || capabilities is null)
			await OptionsAsync(device);
		// Duplex falls back to feeder capabilities when the driver reports none for duplex.
		var paper = source switch { ScanSource.Flatbed => capabilities?.FlatbedCaps, ScanSource.Duplex => capabilities?.DuplexCaps ?? capabilities?.FeederCaps, _ => capabilities?.FeederCaps };
		var values = ResolutionValues(paper);
		var options = Options(device.Dsm);
		options.Device = device.Source;
		options.PaperSource = source switch { ScanSource.Feeder => PaperSource.Feeder, ScanSource.Duplex => PaperSource.Duplex, _ => PaperSource.Flatbed };
		// The requested dpi is kept when listed or when the source reports no dpi capabilities;
		// otherwise the nearest listed value wins, e.g. 250 against [200, 300] ties at 50 and
		// MinBy returns the first, 200.
		options.Dpi = values.Contains(dpi) ? dpi : paper?.DpiCaps is null ? dpi : values.MinBy(value => Math.Abs(value - dpi));
		options.PageSize = paper?.PageSizeCaps?.ScanArea ?? PageSize.A4;
		options.BitDepth = intent switch { 2 => BitDepth.Grayscale, 4 => BitDepth.BlackAndWhite, _ => BitDepth.Color };
		var acquired = new List<ScanPage>();
		try
		{
			await foreach (var image in controller.Scan(options, cancellation).WithCancellation(cancellation))
			using (image)
			{
				cancellation.ThrowIfCancellationRequested();
				using var bitmap = image.Render();
				var path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".png");
				try
				{
					bitmap.Save(path, ImageFileFormat.Png);
				}
				catch
				{
					// A partly written file is removed before the error propagates.
					File.Delete(path);
					throw;
				}
				// A bitmap resolution below 30 is treated as missing and the dpi sent to the
				// scanner is used instead.
				var horizontal = bitmap.HorizontalResolution >= 30 ? (int)Math.Round(bitmap.HorizontalResolution) : options.Dpi;
				var vertical = bitmap.VerticalResolution >= 30 ? (int)Math.Round(bitmap.VerticalResolution) : options.Dpi;
				acquired.Add(new ScanPage(path, horizontal, vertical, default));
				progress.Report(acquired.Count);
			}
			// Catches a cancellation that ended the stream without an exception, so those pages
			// are discarded too.
			cancellation.ThrowIfCancellationRequested();
			return [.. acquired];
		}
		catch
		{
			// On any failure or cancellation every page saved so far is deleted, so the caller
			// gets all files or none.
			foreach (var page in acquired)
				File.Delete(page.Path);
			throw;
		}
	}

	/// <summary>
	/// Merges dpi lists, keeps 40 to 2400, removes duplicates and sorts; if nothing remains, a
	/// fixed list of four common resolutions is used.
	/// </summary>
	private static int[] ResolutionValues(params PerSourceCaps?[] caps) => caps.SelectMany(cap => cap?.DpiCaps?.Values ?? []).Where(dpi => dpi is >= 40 and <= 2400).Distinct().Order().ToArray() is { Length: > 0 } values
			? values
			: [150, 200, 300, 600];

	private static NAPS2.Scan.ScanOptions Options(TwainDsm dsm) => new() { Driver = Driver.Twain, TwainOptions = new TwainOptions { Dsm = dsm } };

	public void Dispose() => context.Dispose();

	internal sealed record Device(NAPS2.Scan.ScanDevice Source, TwainDsm Dsm);
}
