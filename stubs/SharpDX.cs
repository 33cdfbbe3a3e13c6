// Stand-in for the Direct2D/DirectWrite renderer (SharpDX.Direct2D1, SharpDX.DirectWrite), which needs Windows.
// The RenderTarget draws nothing: it records each call as one line of text in Calls, the call's name, its
// coordinates, the brush's colour as #RRGGBB with its opacity at that moment, and any text in quotes.
using System;
using System.Collections.Generic;
using System.Globalization;
using SharpDX.DirectWrite;

namespace SharpDX.Direct2D1
{
    public enum AntialiasMode { PerPrimitive, Aliased }

    public struct RoundedRectangle
    {
        public RectangleF Rect;
        public float RadiusX, RadiusY;
    }

    public class Brush : IDisposable
    {
        public float Opacity { get; set; }
        /// <summary>
        /// Dispose does nothing in this stub, whereas SharpDX releases the native brush.
        /// </summary>
        public void Dispose() { }
    }

    public class SolidColorBrush : Brush
    {
        /// <summary>
        /// The render target argument is ignored here; in SharpDX the brush is created as a native
        /// resource on that target.
        /// </summary>
        public SolidColorBrush(RenderTarget renderTarget, Color4 color) { Color = color; Opacity = 1f; }
        public Color4 Color { get; set; }
    }

    public class RenderTarget
    {
        public readonly List<string> Calls = new List<string>();
        public AntialiasMode AntialiasMode { get; set; }

        private void Record(string name, string text, Brush brush, params float[] coords)
        {
            var line = new List<string> { name };
            foreach (float c in coords) line.Add(c.ToString("0.##", CultureInfo.InvariantCulture));
            var s = brush as SolidColorBrush;
            if (s != null)
                line.Add(string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}@{3:0.###}",
                    (int)Math.Round(s.Color.Red * 255), (int)Math.Round(s.Color.Green * 255), (int)Math.Round(s.Color.Blue * 255), s.Opacity));
            if (text != null) line.Add("\"" + text + "\"");
            Calls.Add(string.Join(" ", line));
        }

        public void PushAxisAlignedClip(RectangleF r, AntialiasMode mode) { Record("PushAxisAlignedClip", null, null, r.X, r.Y, r.Width, r.Height); }
        public void PopAxisAlignedClip() { Record("PopAxisAlignedClip", null, null); }
        public void FillRectangle(RectangleF r, Brush b) { Record("FillRectangle", null, b, r.X, r.Y, r.Width, r.Height); }
        public void DrawRectangle(RectangleF r, Brush b, float width) { Record("DrawRectangle", null, b, r.X, r.Y, r.Width, r.Height, width); }
        public void FillRoundedRectangle(RoundedRectangle r, Brush b) { Record("FillRoundedRectangle", null, b, r.Rect.X, r.Rect.Y, r.Rect.Width, r.Rect.Height); }
        public void DrawRoundedRectangle(RoundedRectangle r, Brush b, float width) { Record("DrawRoundedRectangle", null, b, r.Rect.X, r.Rect.Y, r.Rect.Width, r.Rect.Height, width); }
        public void DrawLine(Vector2 from, Vector2 to, Brush b, float width) { Record("DrawLine", null, b, from.X, from.Y, to.X, to.Y, width); }
        public void DrawText(string text, TextFormat format, RectangleF r, Brush b) { Record("DrawText", text, b, r.X, r.Y, r.Width, r.Height); }
        public void DrawTextLayout(Vector2 at, TextLayout layout, Brush b) { Record("DrawTextLayout", layout.Text, b, at.X, at.Y); }
    }
}

namespace SharpDX.DirectWrite
{
    public class Factory
    {
    }

    public enum FontWeight { Normal, Bold }
    public enum FontStyle { Normal }
    public enum WordWrapping { Wrap, NoWrap }
    public enum TextAlignment { Leading, Trailing, Center }

    public class TextFormat : IDisposable
    {
        public TextFormat(Factory factory, string family, float size) : this(factory, family, FontWeight.Normal, FontStyle.Normal, size) { }
        /// <summary>
        /// Family, weight and style are ignored and only the size is kept, where DirectWrite builds
        /// the format from all of them.
        /// </summary>
        public TextFormat(Factory factory, string family, FontWeight weight, FontStyle style, float size) { FontSize = size; }
        public float FontSize { get; private set; }
        public WordWrapping WordWrapping { get; set; }
        public TextAlignment TextAlignment { get; set; }
        public void Dispose() { }
    }

    public struct TextMetrics
    {
        public float Width;
    }

    public class TextLayout : IDisposable
    {
        // The width is estimated at 0.55 em a character, up to the most the layout may take.
        public TextLayout(Factory factory, string text, TextFormat format, float maxWidth, float maxHeight)
        {
            Text = text;
            Metrics = new TextMetrics { Width = Math.Min(maxWidth, text.Length * format.FontSize * 0.55f) };
        }
        public string Text { get; private set; }
        public TextMetrics Metrics { get; private set; }
        public TextAlignment TextAlignment { get; set; }
        public void Dispose() { }
    }
}
