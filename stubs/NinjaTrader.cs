// Stand-in for the NinjaTrader 8 platform: the members JalreZa uses, and what a host needs to drive it
// (SetState, Render and setters for what the host hands in, which are [XmlIgnore] so the settings can be
// saved with XmlSerializer as NinjaTrader saves a chart).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Serialization;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;

namespace NinjaTrader.NinjaScript
{
    public enum State { SetDefaults, DataLoaded, Historical, Terminated }

    public enum Calculate { OnBarClose }

    public abstract class Indicator
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public Calculate Calculate { get; set; }
        public bool IsOverlay { get; set; }
        public bool DrawOnPricePanel { get; set; }
        public bool DisplayInDataBox { get; set; }
        public bool PaintPriceMarkers { get; set; }
        public bool IsAutoScale { get; set; }
        public bool IsSuspendedWhileInactive { get; set; }
        public int BarsRequiredToPlot { get; set; }

        [XmlIgnore] public State State { get; private set; }
        [XmlIgnore] public int ZOrder { get; private set; }
        [XmlIgnore] public bool IsInHitTest { get; private set; }
        [XmlIgnore] public ChartBars ChartBars { get; set; }
        [XmlIgnore] public ChartPanel ChartPanel { get; set; }
        [XmlIgnore] public SharpDX.Direct2D1.RenderTarget RenderTarget { get; set; }

        protected void SetZOrder(int zOrder) { ZOrder = zOrder; }

        public void SetState(State state)
        {
            State = state;
            OnStateChange();
        }

        public void Render(ChartControl chartControl, ChartScale chartScale) { OnRender(chartControl, chartScale); }

        protected virtual void OnStateChange() { }
        protected virtual void OnBarUpdate() { }
        protected virtual void OnRender(ChartControl chartControl, ChartScale chartScale) { }
        public virtual void OnRenderTargetChanged() { }
    }
}

namespace NinjaTrader.Data
{
    public enum BarsPeriodType { Tick, Second, Minute, Day }

    public class BarsPeriod
    {
        public BarsPeriodType BarsPeriodType { get; set; }
        public int Value { get; set; }
    }

    // Bars stamped with their close times, oldest first.
    public class Bars
    {
        private readonly List<DateTime> times;

        public Bars(BarsPeriod period, List<DateTime> times) { BarsPeriod = period; this.times = times; }

        public BarsPeriod BarsPeriod { get; private set; }
        public int Count { get { return times.Count; } }
        public DateTime GetTime(int index) { return times[index]; }

        // The first bar whose time is at or after the time asked, the last bar when none is.
        public int GetBar(DateTime time)
        {
            int i = times.FindIndex(t => t >= time);
            return i < 0 ? times.Count - 1 : i;
        }
    }
}

namespace NinjaTrader.Gui.Chart
{
    public class ChartPanel
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int W { get; set; }
        public int H { get; set; }
    }

    public class ChartBars
    {
        public Bars Bars { get; set; }
        public int FromIndex { get; set; }
        public int ToIndex { get; set; }
    }

    public class ChartScale
    {
    }

    public class ChartControlProperties
    {
        public float BarDistance { get; set; }
    }

    public class ChartControl
    {
        public ChartControl() { Properties = new ChartControlProperties(); }
        public ChartControlProperties Properties { get; private set; }
        public ChartPanel ChartPanel { get; set; }

        // Bars sit BarDistance apart from the panel's left edge, counting from the first bar shown.
        public int GetXByBarIndex(ChartBars chartBars, int barIndex)
        {
            return (int)(ChartPanel.X + (barIndex - chartBars.FromIndex) * Properties.BarDistance);
        }
    }
}

namespace NinjaTrader.Core
{
    public class GeneralOptions
    {
        public TimeZoneInfo TimeZoneInfo { get; set; }
    }

    public static class Globals
    {
        static Globals()
        {
            GeneralOptions = new GeneralOptions { TimeZoneInfo = TimeZoneInfo.Local };
            UserDataDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "NinjaTrader 8");
            DirectWriteFactory = new SharpDX.DirectWrite.Factory();
        }

        public static GeneralOptions GeneralOptions { get; private set; }
        public static string UserDataDir { get; set; }
        public static SharpDX.DirectWrite.Factory DirectWriteFactory { get; private set; }
    }
}

namespace NinjaTrader.Gui
{
    public static class Serialize
    {
        // A solid brush as #AARRGGBB; any other brush as an empty string.
        public static string BrushToString(System.Windows.Media.Brush brush)
        {
            var s = brush as System.Windows.Media.SolidColorBrush;
            if (s == null) return "";
            return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", s.Color.A, s.Color.R, s.Color.G, s.Color.B);
        }

        // #AARRGGBB back into a solid brush; anything else gives no brush.
        public static System.Windows.Media.Brush StringToBrush(string text)
        {
            uint v;
            if (text == null || !uint.TryParse(text.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v)) return null;
            return new System.Windows.Media.SolidColorBrush(new System.Windows.Media.Color { A = (byte)(v >> 24), R = (byte)(v >> 16), G = (byte)(v >> 8), B = (byte)v });
        }
    }
}
