// Stand-in for the NAPS2 scanning SDK (NAPS2.Sdk, NAPS2.Images.Wpf), which the package source here
// does not serve. It holds only what PdfStudioPro's TwainScanner calls. A scanner is a device and
// is not rebuilt: this stand-in reaches no TWAIN data source manager, so it finds no TWAIN device,
// and a request for a device's capabilities or a scan fails as it does for a device that is gone.
// The real SDK (with its 32-bit worker and a TWAIN DSM) replaces this project in a Windows build.
using NAPS2.Images;

namespace NAPS2.Images
{
    public abstract class ImageContext
    {
    }

    public enum ImageFileFormat { Unknown, Png }

    public interface IMemoryImage : IDisposable
    {
        float HorizontalResolution { get; }
        float VerticalResolution { get; }
        void Save(string path, ImageFileFormat imageFormat = ImageFileFormat.Unknown);
    }

    /// <summary>A scanned page as the scanner delivered it.</summary>
    public sealed class ProcessedImage : IDisposable
    {
        private readonly IMemoryImage image;

        internal ProcessedImage(IMemoryImage image) => this.image = image;

        public IMemoryImage Render() => image;

        public void Dispose() => image.Dispose();
    }
}

namespace NAPS2.Images.Wpf
{
    /// <summary>Images held as WPF bitmaps.</summary>
    public class WpfImageContext : ImageContext
    {
    }
}

namespace NAPS2.Scan
{
    public enum Driver { Twain }

    public enum TwainDsm { New, NewX64, Old }

    public enum PaperSource { Flatbed, Feeder, Duplex }

    public enum BitDepth { Color, Grayscale, BlackAndWhite }

    public sealed class TwainOptions
    {
        public TwainDsm Dsm { get; set; }
    }

    public sealed record PageSize
    {
        public static PageSize A4 { get; } = new();
    }

    public sealed record ScanDevice(string ID, string Name);

    public sealed class ScanOptions
    {
        public Driver Driver { get; set; }
        public TwainOptions TwainOptions { get; set; } = new();
        public ScanDevice? Device { get; set; }
        public PaperSource PaperSource { get; set; }
        public int Dpi { get; set; }
        public PageSize? PageSize { get; set; }
        public BitDepth BitDepth { get; set; }
    }

    public sealed record PaperSourceCaps(bool SupportsFlatbed, bool SupportsFeeder, bool SupportsDuplex);

    public sealed record DpiCaps(int[] Values);

    public sealed record PageSizeCaps(PageSize? ScanArea);

    public sealed record PerSourceCaps(DpiCaps? DpiCaps, PageSizeCaps? PageSizeCaps);

    public sealed record ScanCaps(PaperSourceCaps? PaperSourceCaps, PerSourceCaps? FlatbedCaps, PerSourceCaps? FeederCaps, PerSourceCaps? DuplexCaps);

    /// <summary>What scanning needs for the whole session: image handling and, on Windows, the
    /// worker process that reaches 32-bit TWAIN drivers.</summary>
    public sealed class ScanningContext : IDisposable
    {
        public ScanningContext(ImageContext imageContext)
        {
        }

        /// <summary>The stand-in has no worker executable to start.</summary>
        public void SetUpWin32Worker()
        {
        }

        public void Dispose()
        {
        }
    }

    public sealed class ScanController
    {
        public ScanController(ScanningContext scanningContext)
        {
        }

        /// <summary>Lists the devices the driver's source manager reports: none here, since no
        /// TWAIN source manager is reachable.</summary>
        public Task<List<ScanDevice>> GetDeviceList(ScanOptions options) => Task.FromResult(new List<ScanDevice>());

        public Task<ScanCaps> GetCaps(ScanOptions options, CancellationToken cancelToken = default) =>
            Task.FromException<ScanCaps>(Missing(options));

        public async IAsyncEnumerable<ProcessedImage> Scan(ScanOptions options,
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancelToken = default)
        {
            foreach (var page in await Task.FromException<ProcessedImage[]>(Missing(options)).WaitAsync(cancelToken))
                yield return page;
        }

        private static InvalidOperationException Missing(ScanOptions options) =>
            new($"The scanning device {options.Device?.Name ?? "(none)"} is not available ({options.Driver}).");
    }
}
