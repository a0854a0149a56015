namespace CydeVan.Graphics;

internal abstract partial class ColorSpace
{
    private sealed partial class TintSpace
    {
        /// <summary>Beyond this many remembered colours the cache starts over.</summary>
        private const int CacheLimit = 4096;

        public override Rgb ToRgb(ReadOnlySpan<double> c)
        {
            // Up to seven tints are quantised to 8 bits each and packed into the cache key; the
            // transform then sees the quantised tints, so a cached colour equals a computed one.
            Span<double> tints = stackalloc double[_components];
            var cacheable = _components <= 7;
            long key = 0;
            for (var i = 0; i < _components; i++)
            {
                var v = i < c.Length && double.IsFinite(c[i]) ? Math.Clamp(c[i], 0, 1) : 0;
                if (cacheable)
                {
                    var q = (int)Math.Round(v * 255);
                    key = (key << 8) | (long)q;
                    v = q / 255d;
                }
                tints[i] = v;
            }
            if (cacheable && _cache.TryGetValue(key, out var cached)) return cached;

            var n = _alternate.Components;
            Span<double> output = stackalloc double[Math.Max(1, Math.Max(n, _tint.Outputs))];
            _tint.Evaluate(tints, output);
            var rgb = _alternate.ToRgb(output[..n]);
            if (cacheable)
            {
                if (_cache.Count >= CacheLimit) _cache.Clear();
                _cache[key] = rgb;
            }
            return rgb;
        }
    }
}
