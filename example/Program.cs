// Does NinjaTrader's part for one chart: creates the indicator, moves it through its states, hands it two days
// of 5-minute bars up to now, renders once and prints every draw call the stand-in RenderTarget recorded.
// dotnet run --project example -- EVENTS.csv [LICENCE-KEY]
using System;
using System.Collections.Generic;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.Indicators;
using SharpDX.Direct2D1;

class Program
{
    static void Main(string[] args)
    {
        var indicator = new JalreZa();
        indicator.SetState(State.SetDefaults);
        indicator.FilePath = args.Length > 0 ? args[0] : "";
        indicator.LicenseKey = args.Length > 1 ? args[1] : "";
        indicator.SetState(State.DataLoaded);
        indicator.SetState(State.Historical);

        // Bars are stamped with their close time in the platform's zone; the last one closes now.
        DateTime now = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, NinjaTrader.Core.Globals.GeneralOptions.TimeZoneInfo);
        var times = new List<DateTime>();
        for (int i = 2 * 288 - 1; i >= 0; i--) times.Add(now.AddMinutes(-5 * i));
        var bars = new Bars(new BarsPeriod { BarsPeriodType = BarsPeriodType.Minute, Value = 5 }, times);

        // 2 px a bar on a 1400 px panel leaves room for about ten hours right of the last bar.
        var panel = new ChartPanel { X = 0, Y = 0, W = 1400, H = 600 };
        var chart = new ChartControl { ChartPanel = panel };
        chart.Properties.BarDistance = 2;
        indicator.ChartPanel = panel;
        indicator.ChartBars = new ChartBars { Bars = bars, FromIndex = 0, ToIndex = bars.Count - 1 };
        indicator.RenderTarget = new RenderTarget();
        indicator.Render(chart, new ChartScale());

        foreach (string call in indicator.RenderTarget.Calls) Console.WriteLine(call);
        indicator.SetState(State.Terminated);
    }
}
