/*
 * Runs offline OCR and page-structure analysis on a WPF bitmap with ONNX Runtime models that load
 * lazily from a folder beside the executable. Analyze turns the bitmap into a BGR OpenCV matrix
 * and finds text boxes from a probability map. It straightens each box and decodes it with CTC
 * into lines whose areas are fractions (0..1) of the image. When structure is asked for and the
 * image is big enough, a layout model labels blocks, and tables come from vector grids or from a
 * table-structure model. Table cells take text from lines already read, or from a fresh OCR pass
 * on the cell. A one-slot semaphore lets only one Analyze call run at a time, so the shared
 * sessions serve one page at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Threading;
using YamlDotNet.RepresentationModel;
using Rect = System.Windows.Rect;
using Point = System.Windows.Point;

namespace PdfStudioPro;

// Stack OCR offline PP-OCRv6 + controllo strutturale pagina in Paddle ONNX.
// Runtime: ONNX Runtime in-process con ottimizzazioni grafo complete.
static internal class PaddleVision
{
    /// <summary>
    /// Each model lives in a subfolder of this path that holds inference.yml for labels and
    /// inference.onnx for the graph.
    /// </summary>
    static string Root => Path.Combine(AppContext.BaseDirectory, "PaddleOCR");
    /// <summary>
    /// Nothing loads until the first Value access, so a profile that never needs a model never pays
    /// for it. In its default mode, Lazy&lt;T&gt; caches a factory exception, so a missing folder
    /// fails every later access the same way.
    /// </summary>
    static readonly Lazy<Model> SmallDetector = new(() => new("PP-OCRv6_small_det_onnx"));
    static readonly Lazy<Model> SmallReader = new(() => new("PP-OCRv6_small_rec_onnx"));
    static readonly Lazy<Model> MediumDetector = new(() => new("PP-OCRv6_medium_det_onnx"));
    static readonly Lazy<Model> MediumReader = new(() => new("PP-OCRv6_medium_rec_onnx"));
    static readonly Lazy<Model> PageLayout = new(() => new("PP-DocLayout_plus-L_onnx"));
    static readonly Lazy<Model> TableLayout = new(() => new("SLANet_plus_onnx"));
    /// <summary>
    /// One slot: this is the only gate around the shared sessions and the static state.
    /// </summary>
    static readonly SemaphoreSlim Queue = new(1, 1);
    /// <summary>
    /// Unit rectangle used to clip normalized areas back into the page.
    /// </summary>
    static readonly Rect Full = new(0, 0, 1, 1);
    /// <summary>
    /// Mean and Std are the detector and SLANet normalization. With them, byte 255 in the first
    /// channel becomes (1 - .485) / .229 ≈ 2.25.
    /// </summary>
    static readonly float[] Mean = [0.485F, 0.456F, 0.406F];
    static readonly float[] Std = [0.229F, 0.224F, 0.225F];
    /// <summary>
    /// Half maps bytes to -1..1 for the recognizers (0 → -1, 255 → 1). Zero with One leaves
    /// byte/255 for the layout model.
    /// </summary>
    static readonly float[] Half = [0.5F, 0.5F, 0.5F];
    static readonly float[] Zero = new float[3];
    static readonly float[] One = [1F, 1F, 1F];

    /// <summary>
    /// Area is normalized to the analyzed image. Confidence is the mean probability of the emitted
    /// CTC symbols.
    /// </summary>
    internal sealed record Line(string Text, Rect Area, double Baseline, float Confidence);
    internal sealed record Block(string Type, Rect Area, float Confidence);
    internal sealed record Page(Line[] Lines, Block[] Blocks, RecognizedTable[] Tables);

    static internal Page Analyze(
        BitmapSource bitmap, OcrQuality profile, bool structure, CancellationToken token)
    {
        // Wait sits outside the try so a cancellation while waiting throws without reaching
        // Release, which would otherwise free a slot never taken.
        Queue.Wait(token);
        try
        {
            using Mat image = PixelMatrix(bitmap);
            Line[] lines = DetectAndRead(image, profile, token);
            // Below 150×100 pixels, layout and table models are skipped, and the lines come back
            // with empty block and table arrays.
            if (!structure || image.Width < 150 || image.Height < 100) return new(lines, [], []);
            token.ThrowIfCancellationRequested();
            Block[] blocks = ReadLayout(image, token);
            // Tables need the bitmap for the vector-grid search and the matrix for cropping and
            // OCR.
            RecognizedTable[] tables = DetectTables(bitmap, image, blocks, lines, profile, token);
            return new(lines, blocks, tables);
        }
        finally
        {
            Queue.Release();
        }
    }

    /// <summary>
    /// Converts any WPF pixel format to packed 24-bit BGR, the channel order the rest of the file
    /// assumes.
    /// </summary>
    static Mat PixelMatrix(BitmapSource bitmap)
    {
        FormatConvertedBitmap converted = new(bitmap, PixelFormats.Bgr24, null, 0);
        Mat image = new(converted.PixelHeight, converted.PixelWidth, MatType.CV_8UC3);
        // The stride is width × 3 with no padding, matching the freshly allocated continuous Mat.
        // The checked product throws OverflowException instead of wrapping; a 1000×800 page needs
        // 2,400,000 bytes.
        converted.CopyPixels(new(0, 0, converted.PixelWidth, converted.PixelHeight),
            image.Data, checked(converted.PixelWidth * converted.PixelHeight * 3), converted.PixelWidth * 3);
        return image; // BGR
    }

    /// <summary>
    /// Builds an NCHW tensor with value = (byte / 255 − mean) / std, computed as byte × scale +
    /// offset. When a canvas size is given, the resized image fills its top-left corner and the
    /// rest stays 0, which after normalization stands for the mean color, not black.
    /// </summary>
    static unsafe DenseTensor<float> TensorFor(
        Mat source, int height, int width, float[] mean, float[] std, bool rgb = false,
        int canvasHeight = 0, int canvasWidth = 0, InterpolationFlags interpolation = InterpolationFlags.Linear)
    {
        // Il tensore segue la forma interna del modello: il ridimensionamento
        // avviene prima dello scambio da HWC a CHW, quindi il raster non viene
        // mai ruotato o attraversato due volte da OpenCV.Transpose.
        using Mat resized = new();
        // OpenCV sizes are (width, height), the reverse of the tensor's height-then-width order.
        Cv2.Resize(source, resized, new(width, height), 0, 0, interpolation);
        int pageWidth = canvasWidth == 0 ? width : canvasWidth;
        int pageHeight = canvasHeight == 0 ? height : canvasHeight;
        DenseTensor<float> tensor = new([1, 3, pageHeight, pageWidth]);
        Span<float> values = tensor.Buffer.Span;
        int plane = pageHeight * pageWidth;
        for (int c = 0; c < 3; c++)
        {
            float scale = 1F / (255F * std[c]);
            float offset = -mean[c] / std[c];
            // With rgb set, tensor channel 0 reads source channel 2, reversing the BGR order.
            int sourceChannel = rgb ? 2 - c : c;
            for (int y = 0; y < height; y++)
            {
                // Reading row by row through Ptr keeps the loop correct whatever the stride of the
                // resized matrix.
                byte* row = (byte*)resized.Ptr(y);
                Span<float> target = values.Slice(c * plane + y * pageWidth, width);
                for (int x = 0; x < width; x++)
                    target[x] = row[x * 3 + sourceChannel] * scale + offset;
            }
        }
        return tensor;
    }

    /// <summary>
    /// Binds the tensor to the model's first input only, so this overload suits single-input
    /// graphs.
    /// </summary>
    static IDisposableReadOnlyCollection<DisposableNamedOnnxValue> Run(
        Model model, DenseTensor<float> input, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        return Run(model, [NamedOnnxValue.CreateFromTensor(model.Session.InputNames[0], input)], token);
    }

    static IDisposableReadOnlyCollection<DisposableNamedOnnxValue> Run(
        Model model, NamedOnnxValue[] inputs, CancellationToken token)
    {
        // The registration sets Terminate so ONNX Runtime aborts a running inference. The
        // registration is declared after the options, so it is disposed first and its callback
        // cannot touch disposed options.
        token.ThrowIfCancellationRequested();
        using RunOptions options = new();
        using CancellationTokenRegistration registration = token.Register(
            () => options.Terminate = true);
        try
        {
            // The caller owns and must dispose the returned outputs.
            return model.Session.Run(inputs, model.Session.OutputNames, options);
        }
        catch (OnnxRuntimeException) when (token.IsCancellationRequested)
        {
            // Only a runtime failure seen while the token is cancelled becomes
            // OperationCanceledException; other failures propagate as they are.
            throw new OperationCanceledException(token);
        }
    }

    // PaddleOCR usa la classe 0 per CTC blank e l'ultima per lo spazio.
    static Line[] DetectAndRead(Mat image, OcrQuality profile, CancellationToken token)
    {
        // Medium uses the medium detector; every other profile starts with the small one.
        bool accurate = profile == OcrQuality.Medium;
        Point2f[][] boxes = Detect(image, accurate ? MediumDetector.Value : SmallDetector.Value, token);
        // Se il detector rapido non trova testo, la pagina viene riesaminata con il modello medio.
        if (boxes.Length == 0 && profile == OcrQuality.Small)
            boxes = Detect(image, MediumDetector.Value, token);

        List<Line> lines = new(boxes.Length);
        foreach (Point2f[] box in boxes)
        {
            token.ThrowIfCancellationRequested();
            using Mat line = CropLine(image, box);
            // Skipped crops and rejected lines simply produce fewer lines; they never fail the
            // page.
            if (line.Empty()) continue;
            (string text, float reading) = ReadLine(line, profile, token);
            // Lines with empty text or mean confidence below .42 are dropped.
            if (text.Length == 0 || reading < 0.42F) continue;
            Rect area = ToArea(box, image.Width, image.Height);
            if (!area.IsEmpty)
                lines.Add(new(text, area, area.Bottom - area.Height * .15, reading));
        }
        // Reading order is by top edge, then by left edge.
        return [.. lines.OrderBy(line => line.Area.Top).ThenBy(line => line.Area.Left)];
    }

    static Point2f[][] Detect(Mat source, Model model, CancellationToken token)
    {
        const int LongEdge = 1536;
        // Images are only shrunk, never enlarged. A 3000×2000 page gives shrink .512 and an input
        // of 1536×1024. A 100×40 strip keeps scale 1 and becomes 96×32, since each side is rounded
        // to a multiple of 32 with a minimum of 32.
        double shrink = Math.Min(1D, LongEdge / (double)Math.Max(source.Width, source.Height));
        int width = Math.Max(32, (int)Math.Round(source.Width * shrink / 32) * 32);
        int height = Math.Max(32, (int)Math.Round(source.Height * shrink / 32) * 32);
        using IDisposableReadOnlyCollection<DisposableNamedOnnxValue> outputs = Run(
            model, TensorFor(source, height, width, Mean, Std), token);
        // The first output is read as the probability map, its last two dimensions being height
        // and width.
        Tensor<float> output = outputs.First().AsTensor<float>();
        int mapWidth = output.Dimensions[^1], mapHeight = output.Dimensions[^2];
        using Mat probability = new(mapHeight, mapWidth, MatType.CV_32FC1);
        // Only mapWidth × mapHeight values are copied, so any leading batch and channel dimensions
        // are taken to be 1.
        Marshal.Copy(output.ToArray(), 0, probability.Data, mapWidth * mapHeight);
        // Binarizzazione della mappa di probabilità con soglia 0.2.
        using Mat masked = new();
        // Pixels with probability above 0.2 become 255 and the rest 0, giving the 8-bit mask
        // FindContours expects.
        Cv2.Compare(probability, 0.2, masked, CmpTypes.GT);
        Cv2.FindContours(masked, out OpenCvSharp.Point[][] contours, out _,
            RetrievalModes.List, ContourApproximationModes.ApproxSimple);
        List<Point2f[]> result = [];
        // Only the 3000 largest contours by area are examined, which bounds the work on noisy
        // pages.
        foreach (OpenCvSharp.Point[] contour in contours.OrderByDescending(contour => Cv2.ContourArea(contour)).Take(3000))
        {
            token.ThrowIfCancellationRequested();
            // Contours under three points or 8 square pixels, or with a rotated box thinner than 3
            // pixels, are noise.
            if (contour.Length < 3 || Cv2.ContourArea(contour) < 8) continue;
            RotatedRect rect = Cv2.MinAreaRect(contour);
            if (Math.Min(rect.Size.Width, rect.Size.Height) < 3) continue;
            OpenCvSharp.Rect region = Cv2.BoundingRect(contour);
            using Mat mask = new(region.Height, region.Width, MatType.CV_8UC1, Scalar.All(0));
            // The contour is shifted into its bounding box so the filled mask lines up with the
            // probability crop.
            Cv2.FillPoly(mask, [contour.Select(point => new OpenCvSharp.Point(point.X - region.X, point.Y - region.Y)).ToArray()], Scalar.All(255));
            using Mat scored = new(probability, region);
            // CV_32FC1: la media del contorno riusa la stessa matrice OpenCV del detector.
            if (Cv2.Mean(scored, mask).Val0 < .45) continue;
            // Expands the box by area × 1.4 / perimeter on every side. A 100×10 box gives 1400 /
            // 220 ≈ 6.36 and grows to about 112.7×22.7.
            float padding = (float)(rect.Size.Width * rect.Size.Height * 1.4 /
                (2F * (rect.Size.Width + rect.Size.Height)));
            rect.Size = new(rect.Size.Width + padding * 2, rect.Size.Height + padding * 2);
            // Points are scaled from map size to source size and clamped inside the image,
            // whatever stride the model output uses.
            result.Add(rect.Points().Select(point => new Point2f(
                (float)Math.Clamp(point.X * source.Width / mapWidth, 0, source.Width - 1),
                (float)Math.Clamp(point.Y * source.Height / mapHeight, 0, source.Height - 1))).ToArray());
        }
        return [.. result];
    }

    static Mat CropLine(Mat source, Point2f[] box)
    {
        // Sorts the corners by X, then each half by Y, to get top-left, top-right, bottom-right
        // and bottom-left for the perspective mapping.
        Point2f[] xSorted = [.. box.OrderBy(point => point.X)];
        Point2f[] left = [.. xSorted[..2].OrderBy(point => point.Y)];
        Point2f[] right = [.. xSorted[2..].OrderBy(point => point.Y)];
        Point2f[] ordered = [left[0], right[0], right[1], left[1]];
        // Width and height take the longer of each pair of opposite edges, with at least 2 pixels,
        // so slanted boxes are not shortened.
        int width = Math.Max(2, (int)Math.Ceiling(Math.Max(Distance(ordered[0], ordered[1]), Distance(ordered[2], ordered[3]))));
        int height = Math.Max(2, (int)Math.Ceiling(Math.Max(Distance(ordered[1], ordered[2]), Distance(ordered[3], ordered[0]))));
        Point2f[] target = [new(0, 0), new(width - 1, 0), new(width - 1, height - 1), new(0, height - 1)];
        using Mat matrix = Cv2.GetPerspectiveTransform(ordered, target);
        Mat crop = new();
        // Cubic interpolation keeps glyph edges smooth; replicated borders avoid black fringes
        // where the box reaches past the image.
        Cv2.WarpPerspective(source, crop, matrix, new(width, height), InterpolationFlags.Cubic, BorderTypes.Replicate);
        // Un riquadro alto viene ruotato in una riga orizzontale prima del riconoscimento.
        if (height >= width * 1.55) Cv2.Rotate(crop, crop, RotateFlags.Rotate90Counterclockwise);
        return crop;
    }

    static double Distance(Point2f a, Point2f b) => Math.Sqrt(Math.Pow(a.X - b.X, 2) + Math.Pow(a.Y - b.Y, 2));

    /// <summary>
    /// Solo la variante Veloce conserva una seconda passata.
    /// </summary>
    static (string Text, float Confidence) ReadLine(Mat image, OcrQuality profile, CancellationToken token)
    {
        // Medium reads once with the medium recognizer. Other profiles read with the small one,
        // and only Small may retry.
        if (profile == OcrQuality.Medium) return Recognize(image, MediumReader.Value, token);
        var fast = Recognize(image, SmallReader.Value, token);
        // A retry runs below .87 confidence, or below .94 when the text has an ASCII digit. For
        // example, "12" at .90 is retried.
        if (profile == OcrQuality.Small &&
            (fast.Confidence < .87F || fast.Confidence < .94F && fast.Text.Any(char.IsAsciiDigit)))
        {
            var accurate = Recognize(image, MediumReader.Value, token);
            // The medium result wins if it is not empty and at most .015 less confident: against
            // .90, .885 or more is enough.
            if (accurate.Confidence >= fast.Confidence - .015F && accurate.Text.Length > 0)
                return accurate;
        }
        return fast;
    }

    static (string Text, float Confidence) Recognize(
        Mat image, Model model, CancellationToken token)
    {
        // Scales the crop to height 48 and keeps its aspect, capped at 3200 columns. A 300×60 crop
        // reads 240 wide on a canvas of 256, since the canvas is rounded up to 32 with a minimum
        // of 160.
        int read = Math.Clamp((int)Math.Ceiling(image.Width * (48D / image.Height)), 1, 3_200);
        int width = Math.Max(160, (read + 31) / 32 * 32);
        using var outputs = Run(model, TensorFor(
            image, 48, read, Half, Half, canvasWidth: width), token);
        Tensor<float> output = outputs.First().AsTensor<float>();
        int steps = output.Dimensions[^2], classes = output.Dimensions[^1];
        // The data is copied into a flat array so that rows can be sliced by step × classes.
        float[] values = output is DenseTensor<float> dense
            ? dense.Buffer.Span.ToArray() : output.ToArray();
        StringBuilder text = new();
        int previous = -1, selected = 0;
        float confidence = 0;
        for (int step = 0; step < steps; step++)
        {
            Span<float> row = values.AsSpan(step * classes, classes);
            // Greedy CTC decoding takes the most likely class at each time step.
            int label = ArgMax(row);
            // CTC: la classe 0 separa "a-a" da "aa" e viene sempre scartata.
            if (label != 0 && label != previous)
            {
                // Class k maps to label k − 1 because class 0 is the blank.
                int index = label - 1;
                // L'ultima classe è lo spazio documentato da PaddleOCR, non una classe dizionario.
                if (index < model.Labels.Length) text.Append(model.Labels[index]);
                else if (index == model.Labels.Length) text.Append(' ');
                // Every emitted symbol adds to the confidence, including a class past the space
                // that appends nothing.
                confidence += row[label];
                selected++;
            }
            previous = label;
        }
        // The text is trimmed and normalized to Unicode form C. With no symbols, the confidence is
        // 0, which falls below every threshold above.
        return (text.ToString().Trim().Normalize(), selected > 0 ? confidence / selected : 0);
    }

    static int ArgMax(ReadOnlySpan<float> values)
    {
        int result = 0;
        // Ties keep the lowest index; an empty span returns 0.
        for (int i = 1; i < values.Length; i++) if (values[i] > values[result]) result = i;
        return result;
    }

    /// <summary>
    /// Takes the axis-aligned bounds of any point set, divides by the image size and clips to the
    /// unit square. A box entirely outside becomes Rect.Empty.
    /// </summary>
    static Rect ToArea(Point2f[] box, int width, int height)
    {
        double x1 = box.Min(point => point.X) / width, x2 = box.Max(point => point.X) / width;
        double y1 = box.Min(point => point.Y) / height, y2 = box.Max(point => point.Y) / height;
        Rect rect = new(x1, y1, x2 - x1, y2 - y1);
        rect.Intersect(Full);
        return rect;
    }

    static Block[] ReadLayout(Mat image, CancellationToken token)
    {
        Model model = PageLayout.Value;
        // Each graph input is filled by name: an 800×800 RGB image scaled to 0..1 with area
        // interpolation, the input shape, and the height-then-width scale factors. Any other input
        // name throws.
        NamedOnnxValue[] inputs = [.. model.Session.InputNames.Select(name => name switch
        {
            "image" => NamedOnnxValue.CreateFromTensor(name, TensorFor(
                image, 800, 800, Zero, One, true, interpolation: InterpolationFlags.Area)),
            "im_shape" => NamedOnnxValue.CreateFromTensor(name,
                new DenseTensor<float>(new float[] { 800, 800 }, [1, 2])),
            "scale_factor" => NamedOnnxValue.CreateFromTensor(name, new DenseTensor<float>(
                new[] { 800F / image.Height, 800F / image.Width }, [1, 2])),
            _ => throw new InvalidDataException("Input inatteso nel modello PaddleOCR di impaginazione."),
        })];
        using IDisposableReadOnlyCollection<DisposableNamedOnnxValue> outputs = Run(model, inputs, token);
        // Con scale_factor i riquadri restituiti sono già nelle coordinate originali.
        float[] boxes = outputs
            .Where(item => item.ElementType == TensorElementType.Float)
            .Select(item => item.AsTensor<float>())
            .First(item => item.Rank >= 2 && item.Dimensions[^1] == 6)
            .ToArray();

        List<Block> blocks = [];
        // The loop only reads complete six-value records, so a trailing partial record is ignored.
        for (int offset = 0; offset + 5 < boxes.Length; offset += 6)
        {
            int label = (int)boxes[offset];
            float score = boxes[offset + 1];
            // Drops records whose label is outside the label list or whose score is below .47.
            if (label < 0 || label >= model.Labels.Length || score < .47) continue;
            Rect area = ToArea([
                new(boxes[offset + 2], boxes[offset + 3]),
                new(boxes[offset + 4], boxes[offset + 5])], image.Width, image.Height);
            // Slivers are dropped: on a 1000-pixel-wide page, .005 is 5 pixels.
            if (!area.IsEmpty && area.Width > .005 && area.Height > .004)
                blocks.Add(new(model.Labels[label], area, score));
        }
        // The highest-confidence blocks come first.
        return [.. blocks.OrderByDescending(block => block.Confidence)];
    }

    static RecognizedTable[] DetectTables(
        BitmapSource bitmap, Mat image, Block[] blocks, Line[] lines,
        OcrQuality profile, CancellationToken token)
    {
        List<RecognizedTable> result = [];
        // The vector grids are compared directly with normalized areas below, so their coordinates
        // are used in the same 0..1 space.
        IReadOnlyList<(double[] Vertical, double[] Horizontal)> vectorLines = TableRecognition.FindAll(bitmap, token);

        // I blocchi tabella del layout senza una griglia vettoriale vengono letti con SLANet_plus.
        foreach (Block block in blocks.Where(item => item.Type == "table" &&
            item.Area.Width >= .05 && item.Area.Height >= .026))
        {
            token.ThrowIfCancellationRequested();
            // "Overlapping" here means two thirds of either area lies in the other. It keeps one
            // table per region and lets a model table suppress a grid in the second pass.
            if (result.Any(table => ContainsMost(table.Bounds, block.Area) ||
                ContainsMost(block.Area, table.Bounds))) continue;
            var ruled = vectorLines.FirstOrDefault(grid => ContainsMost(block.Area, GridArea(grid)));
            // FirstOrDefault on a tuple yields null arrays when nothing matches. A non-null grid
            // is left for the grid pass, which reads cells from the drawn lines.
            if (ruled.Vertical is not null) continue;
            // The block is grown by .012 of the page on each side so the model also sees the
            // table's outer borders.
            var model = ReadTableModel(image, Expand(block.Area, .012), lines, profile, token);
            if (model is { IsValid: true }) result.Add(model);
        }

        // In assenza di una bbox tabella del layout, una griglia vettoriale è comunque una
        // struttura dichiarata dal PDF. Le celle coincidono con le linee disegnate.
        foreach (var grid in vectorLines)
        {
            Rect area = GridArea(grid);
            if (result.Any(table => ContainsMost(table.Bounds, area) ||
                ContainsMost(area, table.Bounds))) continue;
            // N horizontal and M vertical rules give (N−1)×(M−1) cells, each bounded by
            // consecutive coordinates.
            var cells = NewCells(grid.Horizontal.Length - 1, grid.Vertical.Length - 1);
            for (int row = 0; row < cells.Length; row++)
                for (int column = 0; column < cells[row].Length; column++)
                {
                    Rect cellArea = new(
                        new Point(grid.Vertical[column], grid.Horizontal[row]),
                        new Point(grid.Vertical[column + 1], grid.Horizontal[row + 1]));
                    cells[row][column] = CellText(image, cellArea, lines, profile, token);
                }
            // A grid is kept only when at least three cells have text, which filters out boxes and
            // frames.
            if (cells.SelectMany(row => row).Count(text => text.Length > 0) >= 3)
                result.Add(new(grid.Vertical, grid.Horizontal, cells, null, true));
        }
        return [.. result];
    }

    static string CellText(
        Mat image, Rect area, Line[] all, OcrQuality profile, CancellationToken token)
    {
        // Lines at least two thirds inside the cell belong to it.
        Line[] owned = [.. all.Where(line => ContainsMost(area, line.Area))];
        // Existing lines are reused only when no other line covers at least 15% of its own area
        // with the cell. Otherwise the cell is read again, since a line crossing the border would
        // carry text from neighbouring cells.
        if (owned.Length > 0 && !all.Any(line =>
            !ContainsMost(area, line.Area) && CoversAreaAtLeast(area, line.Area, .15)))
            return ShortText(owned);
        OpenCvSharp.Rect pixels = PixelRect(image, area);
        // Cells under 12 pixels on a side are treated as empty.
        if (pixels.Width < 12 || pixels.Height < 12) return "";
        // Shrinks the crop by 1/25 of each side, 2 to 5 pixels, to keep ruling lines out: a
        // 100-pixel-wide cell loses 4 pixels on each side.
        pixels.Inflate(-Math.Clamp(pixels.Width / 25, 2, 5), -Math.Clamp(pixels.Height / 25, 2, 5));
        using Mat cell = new(image, pixels);
        // The cell is an OpenCV region of the page matrix, and the full detect-and-read pass runs
        // on it.
        return ShortText(DetectAndRead(cell, profile, token));
    }

    static string ShortText(IEnumerable<Line> lines)
    {
        string text = string.Join("\n", lines.OrderBy(line => line.Area.Top)
            .ThenBy(line => line.Area.Left).Select(line => line.Text));
        // Cell text is capped at 500 characters, then trailing whitespace is trimmed.
        return text.Length > 500 ? text[..500].TrimEnd() : text;
    }

    static RecognizedTable? ReadTableModel(
        Mat image, Rect region, Line[] lines,
        OcrQuality profile, CancellationToken token)
    {
        Model model = TableLayout.Value;
        using Mat crop = new(image, PixelRect(image, region));
        // The long side is scaled to 488: a 976×488 crop becomes 488×244 in the top-left corner of
        // the 488×488 canvas.
        double resize = 488.0 / Math.Max(crop.Width, crop.Height);
        int width = Math.Max(1, (int)Math.Round(crop.Width * resize));
        int height = Math.Max(1, (int)Math.Round(crop.Height * resize));
        // SLANet riceve una tela 488×488 con il ritaglio ridimensionato in INTER_LINEAR.
        using var outputs = Run(model, TensorFor(
            crop, height, width, Mean, Std, canvasHeight: 488, canvasWidth: 488), token);
        var tensors = outputs.Select(item => item.AsTensor<float>()).ToArray();
        // The rank-3 output ending in 8 holds four corner points per step. The one ending in more
        // than 8 holds the tag probabilities.
        Tensor<float>? coordinates = tensors.FirstOrDefault(tensor => tensor.Rank == 3 && tensor.Dimensions[^1] == 8);
        Tensor<float>? structure = tensors.FirstOrDefault(tensor => tensor.Rank == 3 && tensor.Dimensions[^1] > 8);
        if (coordinates == null || structure == null) return null;
        // The decoding dictionary is "sos", the labels without "<td>", then "<td></td>" and "eos".
        // Its length must equal the class count, or the table is refused.
        string[] dictionary = ["sos", .. model.Labels.Where(label => label != "<td>"),
            "<td></td>", "eos"];
        if (structure.Dimensions[^1] != dictionary.Length) return null;
        float[] values = structure.ToArray();
        float[] boxes = coordinates.ToArray();
        List<Rect> normalized = [];
        StringBuilder html = new();
        int steps = structure.Dimensions[^2];
        double confidence = 0;
        int confident = 0;
        for (int step = 0; step < steps; step++)
        {
            Span<float> probabilities = values.AsSpan(step * dictionary.Length, dictionary.Length);
            int symbol = ArgMax(probabilities);
            // "eos" ends decoding, and "sos" steps are skipped without counting toward confidence.
            if (symbol == dictionary.Length - 1) break;
            if (symbol == 0) continue;
            string tag = dictionary[symbol];
            confidence += probabilities[symbol];
            confident++;
            // Each cell-opening tag takes the coordinate box from the same step, so boxes line up
            // with cells in document order.
            if (tag is "<td" or "<td></td>")
            {
                if (step * 8 + 7 >= boxes.Length) return null;
                // Multiplying by 488 / width turns a fraction of the canvas into a fraction of the
                // crop: with width 244, .25 becomes .5.
                Rect area = ToArea(Enumerable.Range(0, 4).Select(j => new Point2f(
                    boxes[step * 8 + j * 2] * 488 / width,
                    boxes[step * 8 + j * 2 + 1] * 488 / height)).ToArray(), 1, 1);
                normalized.Add(area);
            }
            html.Append(tag);
        }
        // Struttura respinta con probabilità media < .73 o con meno di quattro celle.
        if (confident < 6 || confidence / confident < .73 || normalized.Count < 4) return null;

        string structureHtml = html.ToString();
        List<CellShape> shapes = [];
        HashSet<(int Row, int Column)> covered = [];
        int row = 0, column = 0, slot = 0;
        // Partial tags such as "<td" and colspan attributes were appended as separate tokens, so
        // the regex sees whole tags like <td colspan="2"> in the joined HTML.
        foreach (Match tag in Regex.Matches(structureHtml, "<tr>|</tr>|<td(?:\\s[^>]*)?>"))
        {
            if (tag.Value == "<tr>") { column = 0; continue; }
            if (tag.Value == "</tr>") { row++; continue; }
            // A cell with no box left, or at row 40 or beyond, voids the whole table.
            if (slot >= normalized.Count || row >= 40) return null;
            while (covered.Contains((row, column))) column++;
            int rows = Span(tag.Value, "rowspan");
            int columns = Span(tag.Value, "colspan");
            // Tables are limited to 40 rows and 20 columns. Two cells claiming the same slot void
            // the table.
            if (row + rows > 40 || column + columns > 20) return null;
            shapes.Add(new CellShape(row, column, rows, columns, normalized[slot++]));
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < columns; c++)
                    if (!covered.Add((row + r, column + c))) return null;
            column += columns;
        }
        // At least four cells and two closed rows are needed.
        if (shapes.Count < 4 || row < 2) return null;
        int gridWidth = shapes.Max(slot => slot.Column + slot.Columns);
        int gridHeight = shapes.Max(slot => slot.Row + slot.Rows);
        // The grid size is capped at 240 slots, which bounds the number of per-cell OCR passes.
        if (gridWidth < 2 || gridHeight < 2 || gridWidth * gridHeight > 240) return null;
        var x = Axis(gridWidth, shapes, true);
        var y = Axis(gridHeight, shapes, false);
        if (x is null || y is null) return null;
        // Edges are normalized to the crop and mapped into page space through the region's origin
        // and size.
        double[] left = x.Select(value => region.Left + value * region.Width).ToArray();
        double[] top = y.Select(value => region.Top + value * region.Height).ToArray();
        var cells = NewCells(gridHeight, gridWidth);
        List<TableSpan> spans = [];
        foreach (var shape in shapes)
        {
            Rect cellArea = new(new Point(left[shape.Column], top[shape.Row]),
                new Point(left[shape.Column + shape.Columns], top[shape.Row + shape.Rows]));
            // A spanned cell's text goes in its top-left slot; the slots it covers stay empty.
            cells[shape.Row][shape.Column] = CellText(image, cellArea, lines, profile, token);
            if (shape.Rows > 1 || shape.Columns > 1)
                spans.Add(new(shape.Row, shape.Column, shape.Rows, shape.Columns));
        }
        if (cells.SelectMany(items => items).Count(cell => cell.Length > 0) < 3) return null;
        return new(left, top, cells, spans.ToArray(), false);
    }

    static int Span(string tag, string attribute)
    {
        Match match = Regex.Match(tag, $"{attribute}=\"([0-9]+)\"");
        // Returns 1 when the attribute is absent, so plain cells span one row and one column.
        return int.TryParse(match.Groups[1].Value, out int value) ? value : 1;
    }

    static double[]? Axis(int count, List<CellShape> cells, bool horizontal)
    {
        // Ogni bordo prende la mediana dei valori osservati; i bordi interni
        // mancanti vengono interpolati tra i vicini noti.
        var buckets = Enumerable.Range(0, count + 1).Select(_ => new List<double>()).ToArray();
        foreach (var cell in cells.Where(cell => !cell.Area.IsEmpty))
        {
            int first = horizontal ? cell.Column : cell.Row;
            int size = horizontal ? cell.Columns : cell.Rows;
            buckets[first].Add(horizontal ? cell.Area.Left : cell.Area.Top);
            buckets[first + size].Add(horizontal ? cell.Area.Right : cell.Area.Bottom);
        }
        // For an even count this picks the upper median: {.1, .2, .3, .4} gives .3.
        double[] result = buckets.Select(bucket => bucket.Count == 0 ?
            double.NaN : bucket.Order().ElementAt(bucket.Count / 2)).ToArray();
        // Both outer edges must be known and at least .15 of the crop apart.
        if (!double.IsFinite(result[0]) || !double.IsFinite(result[^1]) || result[^1] - result[0] < .15)
            return null;
        for (int i = 1; i < result.Length - 1; i++)
            if (!double.IsFinite(result[i]))
            {
                // FindIndex always finds a value, because the last edge is known. [0, NaN, NaN,
                // .9] becomes [0, .3, .6, .9].
                int next = Array.FindIndex(result, i + 1, double.IsFinite);
                // Each gap gets an equal share of the distance to the next known edge.
                result[i] = result[i - 1] + (result[next] - result[i - 1]) / (next - i + 1);
            }
        // Bordi degeneri: la tabella non è misurabile.
        if (!result.Zip(result.Skip(1), (a, b) => b - a).All(delta => delta > .003)) return null;
        return result;
    }

    // Vero se almeno due terzi dell'area interna cadono nel rettangolo esterno.
    static bool ContainsMost(Rect outer, Rect inner) =>
        CoversAreaAtLeast(outer, inner, .66);

    static bool CoversAreaAtLeast(Rect outer, Rect inner, double threshold) =>
        Coverage(outer, inner) >= threshold;

    /// <summary>
    /// Returns the fraction of inner's area that lies inside outer. It is 0 for a missing
    /// intersection or a zero-area inner, and edges that only touch also give 0 area.
    /// </summary>
    static double Coverage(Rect outer, Rect inner)
    {
        Rect intersection = Rect.Intersect(outer, inner);
        if (intersection.IsEmpty || inner.Width * inner.Height <= 0) return 0;
        return intersection.Width * intersection.Height /
            (inner.Width * inner.Height);
    }

    /// <summary>
    /// The first and last rules on each axis bound the grid; the two-point Rect constructor orders
    /// the corners itself.
    /// </summary>
    static Rect GridArea((double[] Vertical, double[] Horizontal) grid) =>
        new(new Point(grid.Vertical[0], grid.Horizontal[0]),
            new Point(grid.Vertical[^1], grid.Horizontal[^1]));

    /// <summary>
    /// Every slot starts as an empty string, so cells that are skipped or unread stay blank.
    /// </summary>
    static string[][] NewCells(int rows, int columns) =>
        Enumerable.Range(0, rows).Select(_ => Enumerable.Repeat("", columns).ToArray()).ToArray();

    /// <summary>
    /// The left and top edges are rounded down and the right and bottom edges up, with at least one
    /// pixel each way. On a 1000-pixel width, .1 to .35 gives columns 100 to 350.
    /// </summary>
    static OpenCvSharp.Rect PixelRect(Mat image, Rect bounds)
    {
        int x1 = Math.Clamp((int)(bounds.X * image.Width), 0, image.Width - 1);
        int y1 = Math.Clamp((int)(bounds.Y * image.Height), 0, image.Height - 1);
        int x2 = Math.Clamp((int)Math.Ceiling(bounds.Right * image.Width), x1 + 1, image.Width);
        int y2 = Math.Clamp((int)Math.Ceiling(bounds.Bottom * image.Height), y1 + 1, image.Height);
        return new(x1, y1, x2 - x1, y2 - y1);
    }

    static Rect Expand(Rect area, double amount)
    {
        // Grows each side by amount, then clips back to the page.
        area.Inflate(amount, amount);
        area.Intersect(Full);
        return area;
    }

    private sealed record CellShape(int Row, int Column, int Rows, int Columns, Rect Area);

    private sealed class Model
    {
        internal InferenceSession Session { get; }
        internal string[] Labels { get; }
        internal Model(string name)
        {
            string folder = Path.Combine(Root, name);
            using (SessionOptions options = new())
            {
                options.InterOpNumThreads = 1;
                // Half the processors, between 1 and 6 threads: 16 cores give 6, 2 cores give 1.
                options.IntraOpNumThreads = Math.Clamp(Environment.ProcessorCount / 2, 1, 6);
                options.GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL;
                using StreamReader reader = File.OpenText(Path.Combine(folder, "inference.yml"));
                YamlStream yaml = new();
                yaml.Load(reader);
                YamlMappingNode root = (YamlMappingNode)yaml.Documents[0].RootNode;
                // Labels come from top-level label_list, else from PostProcess.character_dict.
                // With neither, Labels is empty.
                YamlSequenceNode? list = root.Children.TryGetValue("label_list", out YamlNode? labels)
                    ? labels as YamlSequenceNode
                    : root.Children.TryGetValue("PostProcess", out YamlNode? post) && post is YamlMappingNode process &&
                      process.Children.TryGetValue("character_dict", out YamlNode? characters)
                        ? characters as YamlSequenceNode
                        : null;
                // Each entry must be a scalar node, or the cast throws. A null value becomes an
                // empty string.
                Labels = list?.Select(item => ((YamlScalarNode)item).Value ?? "").ToArray() ?? [];
                Session = new InferenceSession(Path.Combine(folder, "inference.onnx"), options);
            }
        }
    }
}
