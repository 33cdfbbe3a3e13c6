/*
 * Tests the indicator end to end through the stub platform. Each test writes an events CSV, and in
 * some cases a licence, control or feed response, into a temporary user folder. It then builds the
 * indicator through its state changes, renders one fixed chart and matches the recorded draw calls
 * as text. Private fields are read and written by reflection, both to reset the statics before
 * each test and to force a licence verdict or a recheck. Those statics and Globals are
 * process-wide, so tests run one at a time and each starts by pointing Globals at its own folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using NinjaTrader.Core;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.Indicators;
using SharpDX.Direct2D1;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test drives JalreZa as NinjaTrader does (the example's steps) in a fresh user folder, with the platform
// zone set to UTC. The indicator's statics are shared by every instance, so they are reset here as a new
// process would have them.
public class JalreZaTests : IDisposable
{
    /// <summary>
    /// Column order of the calendar; every test row below follows it, so the fourth to eighth
    /// fields are sub, cap_b, stat, impact and stat_spx.
    /// </summary>
    const string Header = "ts_utc,kind,label,sub,cap_b,stat,impact,stat_spx";
    // 60 five-minute bars, the last closing at 16:00 UTC, 10 px apart on an 800 px panel: 210 px are free
    // right of the last bar.
    static readonly DateTime LastBar = new DateTime(2026, 12, 10, 16, 0, 0);
    /// <summary>
    /// Created anew for each test, since xUnit builds a fresh class instance per test, and removed
    /// in Dispose.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("jalreza").FullName;
    /// <summary>
    /// Only the download test starts a listener; Dispose closes it so its port is released even
    /// when an assertion fails.
    /// </summary>
    HttpListener listener;

    public JalreZaTests()
    {
        // Redirected before any indicator is built, so the files each test writes and the
        // indicator reads sit in this test's own folder.
        Globals.UserDataDir = dir;
        // With the platform zone at UTC, the UTC timestamps in the CSV rows line up directly with
        // the UTC bar times.
        Globals.GeneralOptions.TimeZoneInfo = TimeZoneInfo.Utc;
        // Without this reset, each test would see the licence verdict, control state and download
        // time left by the one before.
        var fresh = new Dictionary<string, object> { { "licOk", false }, { "licReason", "nokey" }, { "licExpires", "" }, { "licKeyChecked", "" }, { "licLoaded", false }, { "killed", false }, { "killMessage", "" }, { "controlLoaded", false }, { "lastDownload", DateTime.MinValue } };
        foreach (var f in fresh) Field(f.Key).SetValue(null, f.Value);
    }

    public void Dispose()
    {
        if (listener != null) listener.Close();
        // A file still held open leaves the folder behind instead of failing the test.
        try { Directory.Delete(dir, true); } catch (IOException) { }
    }

    static FieldInfo Field(string name)
    {
        // Static and instance flags together let one lookup serve both the statics reset above and
        // the instance fields note and lastCheck.
        return typeof(JalreZa).GetField(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);
    }

    /// <summary>
    /// Every test that leaves FilePath unset expects the indicator to draw the rows it finds in
    /// this file.
    /// </summary>
    string CsvPath { get { return Path.Combine(dir, "BrileTro", "events.csv"); } }

    static void Csv(string path, params string[] rows)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // The header is always written first, so each row passed in is a data row.
        File.WriteAllLines(path, new[] { Header }.Concat(rows));
    }

    // SetDefaults, the settings, DataLoaded and Historical; a licensed one then begins behind the licence check.
    static JalreZa Indicator(string key, bool licensed, Action<JalreZa> settings = null)
    {
        var indicator = new JalreZa();
        indicator.SetState(State.SetDefaults);
        indicator.LicenseKey = key;
        if (settings != null) settings(indicator);
        indicator.SetState(State.DataLoaded);
        indicator.SetState(State.Historical);
        // Set after the state changes, so any licence verdict reached during them is overwritten.
        if (licensed) Field("licOk").SetValue(null, true);
        return indicator;
    }

    static List<string> Render(JalreZa indicator, BarsPeriodType type = BarsPeriodType.Minute)
    {
        // i runs from 0 to 59, so bar times go from 11:05 to 16:00 in 5-minute steps; bar i sits
        // at x 10*i, and the last bar is at 590.
        var times = Enumerable.Range(0, 60).Select(i => LastBar.AddMinutes(5 * (i - 59))).ToList();
        var panel = new ChartPanel { W = 800, H = 600 };
        var chart = new ChartControl { ChartPanel = panel };
        chart.Properties.BarDistance = 10;
        indicator.ChartPanel = panel;
        // FromIndex stays 0, so x is counted from the first bar; only the bar period type varies
        // between callers.
        indicator.ChartBars = new ChartBars { Bars = new Bars(new BarsPeriod { BarsPeriodType = type, Value = 5 }, times), ToIndex = 59 };
        indicator.RenderTarget = new RenderTarget();
        indicator.Render(chart, new ChartScale());
        return indicator.RenderTarget.Calls;
    }

    // null: the events are drawn; "": nothing at all; else that notice and nothing else.
    static void AssertDraws(List<string> calls, string notice)
    {
        if (notice == null) Assert.Contains(calls, c => c.StartsWith("DrawLine"));
        else if (notice == "") Assert.Empty(calls);
        else
        {
            // A notice is expected as exactly three calls, with its text in the third.
            Assert.Equal(3, calls.Count);
            Assert.Contains(notice, calls[2]);
        }
    }

    // the text of each DrawText call, in order
    static string[] Texts(List<string> calls)
    {
        // Takes the text between the first two quotes, so a call ending in "CPI Nov" gives CPI
        // Nov.
        return calls.Where(c => c.StartsWith("DrawText")).Select(c => c.Split('"')[1]).ToArray();
    }

    static void WaitFor(Func<bool> done)
    {
        // Polls every 100 ms for about 10 s, then fails if the condition still does not hold.
        for (int i = 0; i < 100 && !done(); i++) Thread.Sleep(100);
        Assert.True(done());
    }

    [Fact]
    public void SettingsSurviveASavedChart()
    {
        var indicator = Indicator("", false, i =>
        {
            i.EventBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(1, 2, 3));
            i.UpcomingBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(4, 5, 6));
            i.TagTextBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(7, 8, 9));
            i.EarningsBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(10, 11, 12));
            i.MediumBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(13, 14, 15));
            i.LabelZone = TCEventsTimeZone.Tokyo;
            i.RecordsIndex = TCEventsIndex.SP500;
        });
        var xml = new XmlSerializer(typeof(JalreZa));
        var text = new StringWriter();
        xml.Serialize(text, indicator);
        var back = (JalreZa)xml.Deserialize(new StringReader(text.ToString()));

        // The five brushes are compared through their string forms, the properties whose names end
        // in Serializable.
        var colours = typeof(JalreZa).GetProperties().Where(p => p.Name.EndsWith("Serializable")).ToList();
        Assert.Equal(5, colours.Count);
        foreach (var p in colours) Assert.Equal(p.GetValue(indicator), p.GetValue(back));
        // FromRgb sets alpha to FF, so the colour 1, 2, 3 is expected back as #FF010203.
        Assert.Equal("#FF010203", back.EventBrushSerializable);
        Assert.Equal(TCEventsTimeZone.Tokyo, back.LabelZone);
        Assert.Equal(TCEventsIndex.SP500, back.RecordsIndex);
    }

    /// <summary>
    /// The cached verdict carries a checked time ageDays back. One day old and on the same key, it
    /// lets the events draw. Eight days old or on another key, it gives the unconfirmed notice. A
    /// refused verdict shows its reason.
    /// </summary>
    [Theory]
    [InlineData("", null, 0, "enter your licence key")]
    [InlineData("K1", null, 0, "could not confirm the licence")]
    [InlineData("K1", "key=K1|ok=1|reason=|expires=|checked={0}", 1, null)]
    [InlineData("K1", "key=K1|ok=1|reason=|expires=|checked={0}", 8, "could not confirm the licence")]
    [InlineData("K1", "key=K2|ok=1|reason=|expires=|checked={0}", 1, "could not confirm the licence")]
    [InlineData("K1", "key=K1|ok=0|reason=expired|expires=2026-11-30T00:00:00Z|checked={0}", 1, "expired on 2026-11-30.")]
    [InlineData("K1", "key=K1|ok=0|reason=unknown|expires=|checked={0}", 1, "not recognised")]
    [InlineData("K1", "key=K1|ok=0|reason=seats|expires=|checked={0}", 1, "already in use on another PC")]
    public void LicenceGateDrawsTheEventsOnlyForAFreshVerdictOnItsKey(string key, string cached, int ageDays, string notice)
    {
        Csv(CsvPath, "2026-12-10T14:00:00Z,macro,CPI,,,,high,");
        if (cached != null)
            File.WriteAllText(Path.Combine(dir, "BrileTro", "license.txt"), string.Format(cached, DateTime.UtcNow.AddDays(-ageDays).ToString("o")));
        AssertDraws(Render(Indicator(key, false)), notice);
    }

    /// <summary>
    /// Expected outcomes: enabled=0 shows its message, and enabled=off draws nothing. A min_version
    /// of 1.10.0 asks for a newer version. A # line, an empty enabled value and min_version 1.2.0
    /// together leave drawing on.
    /// </summary>
    [Theory]
    [InlineData("enabled=0\nmessage=Paused for the holidays", "Paused for the holidays")]
    [InlineData("enabled=off", "")]
    [InlineData("min_version=1.10.0", "A newer BrileTro Events is required")]
    [InlineData("# enabled=0\nenabled=\nmin_version=1.2.0", null)]
    public void ProductControlStopsTheDrawing(string control, string notice)
    {
        Csv(CsvPath, "2026-12-10T14:00:00Z,macro,CPI,,,,high,");
        File.WriteAllText(Path.Combine(dir, "BrileTro", "control.txt"), control);
        // Licensed directly, so only the control file can stop the drawing.
        AssertDraws(Render(Indicator("K1", true)), notice);
    }

    /// <summary>
    /// A 200 CSV body, starting with ts_utc, is expected to replace a missing file, whether in the
    /// default place or at FilePath. A 401, or a body that is not CSV, should leave a 48-hour-old
    /// file as it was. A file one hour old should not be fetched at all.
    /// </summary>
    [Theory]
    [InlineData(200, "ts_utc\n2026-12-10T14:00:00Z,macro,NEW,,,,high,\n", false, -1, true)]
    [InlineData(200, "ts_utc\n2026-12-10T14:00:00Z,macro,NEW,,,,high,\n", true, -1, true)]
    [InlineData(401, "ts_utc\n2026-12-10T14:00:00Z,macro,NEW,,,,high,\n", false, 48, false)]
    [InlineData(200, "<html>busy</html>", false, 48, false)]
    [InlineData(200, "ts_utc\n2026-12-10T14:00:00Z,macro,NEW,,,,high,\n", false, 1, false)]
    public void CalendarDownloadReplacesOnlyAStaleFileWithAFeed(int status, string body, bool toFilePath, int ageHours, bool replaced)
    {
        // a feed of the test's own on 127.0.0.1, noting the X-TC-Key of each request
        var probe = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the OS pick a free port; the probe is then stopped so HttpListener can take
        // that port for the feed.
        probe.Start();
        string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        var keys = new List<string>();
        // Serves a single request, which is all the one expected fetch needs.
        Task.Run(() =>
        {
            var context = listener.GetContext();
            // The key header is noted so the test can check that the request carried K1.
            keys.Add(context.Request.Headers["X-TC-Key"]);
            context.Response.StatusCode = status;
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        });

        string path = toFilePath ? Path.Combine(dir, "mine.csv") : CsvPath;
        if (ageHours >= 0)
        {
            Csv(path, "2026-12-10T14:00:00Z,macro,OLD,,,,high,");
            // Backdated so the file is 48 or 1 hours old when the indicator looks at it.
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddHours(-ageHours));
        }
        string old = ageHours >= 0 ? File.ReadAllText(path) : null;
        var indicator = Indicator("K1", true, i => { i.FeedUrl = url + "events.csv"; if (toFilePath) i.FilePath = path; });
        Render(indicator);
        // Under a day old, no request is expected, so there is nothing to wait for.
        if (ageHours >= 0 && ageHours < 24)
        {
            Assert.Empty(keys);
            return;
        }
        // Waits until the private note starts with feed, then checks that one request carried K1
        // and that the file holds the new body or the old text.
        WaitFor(() => ((string)Field("note").GetValue(indicator)).StartsWith("feed"));
        Assert.Equal(new[] { "K1" }, keys);
        Assert.Equal(replaced ? body : old, File.ReadAllText(path));
        // A second render is expected to show the replaced row's label.
        if (replaced) Assert.Contains(Render(indicator), c => c.EndsWith("\"NEW\""));
    }

    [Fact]
    public void CalendarLoadKeepsTheGoodRowsAndReadsAChangedFileAgain()
    {
        // Four rows are expected to survive. The 13:30 row has no label and the noon row has an
        // unreadable time, so both drop out. GDP, with only three fields, stays, and CPI's sub,
        // Nov, joins its label.
        Csv(CsvPath, "2026-12-10T12:00:00Z,macro,CPI,Nov,,,high,", "2026-12-10T12:30:00Z,macro,JOLTS,,,,medium,",
            "2026-12-10T13:00:00Z,earnings,NVDA,,3000,,,", "2026-12-10T13:30:00Z,macro", "noon,macro,BAD,,,,high,",
            "2026-12-10T14:00:00Z,macro,GDP");
        var indicator = Indicator("K1", true);
        var calls = Render(indicator);
        Assert.Equal(new[] { "CPI Nov", "JOLTS", "NVDA", "GDP" }, Texts(calls));
        // GDP at 14:00 is 24 bars before 16:00, which is index 35, so its line sits at x 350; the
        // default line opacity shows as 0.45.
        Assert.Contains("DrawLine 350 0 350 579 1 #FF4D5E@0.45", calls);

        Csv(CsvPath, "2026-12-10T14:00:00Z,macro,NFP,,,,high,");
        // The file time is set a minute ahead and lastCheck is cleared before rendering, and the
        // render is expected to show only the new row.
        File.SetLastWriteTimeUtc(CsvPath, DateTime.UtcNow.AddMinutes(1));
        Field("lastCheck").SetValue(indicator, DateTime.MinValue);
        Assert.Equal(new[] { "NFP" }, Texts(Render(indicator)));
    }

    [Fact]
    public void PastEventsSitOnTheirBarsColouredByKindAndImpact()
    {
        Csv(CsvPath, "2026-12-10T14:02:00Z,macro,CPI,Nov,,,high,", "2026-12-10T14:05:00Z,macro,PPI,,,,high,",
            "2026-12-10T12:00:00Z,macro,JOLTS,,,,medium,", "2026-12-10T13:00:00Z,earnings,NVDA,,3000,,,");
        // LineOpacity 60 and LineWidth 2 are expected in every line as @0.6 and width 2.
        var calls = Render(Indicator("K1", true, i => { i.LineOpacity = 60; i.LineWidth = 2; }));
        // CPI and PPI fall on the 14:05 bar (x 360): PPI's tag stacks 18 px above CPI's
        Assert.Contains("DrawLine 360 0 360 579 2 #FF4D5E@0.6", calls);
        Assert.Contains("DrawLine 360 0 360 561 2 #FF4D5E@0.6", calls);
        // The tag is centred on its line: 331.9 + 56.2 / 2 = 360.
        Assert.Contains("FillRoundedRectangle 331.9 580 56.2 16 #FF4D5E@0.95", calls);
        Assert.Contains("DrawText 331.9 581 56.2 14 #0A0A0F@1 \"CPI Nov\"", calls);
        // JOLTS at 12:00 is bar 11 (x 110) in the medium colour, and NVDA at 13:00 is bar 23 (x
        // 230) in the earnings colour.
        Assert.Contains("DrawLine 110 0 110 579 2 #F59E0B@0.6", calls);
        Assert.Contains("DrawLine 230 0 230 579 2 #B58CFF@0.6", calls);
    }

    [Theory]
    [InlineData("ShowMacro", false, "CPI", false)]
    [InlineData("ShowMedium", false, "JOLTS", false)]
    [InlineData("ShowEarnings", false, "NVDA", false)]
    [InlineData("MinEarningsCapB", 100, "SMALL", false)]
    [InlineData("MinEarningsCapB", 0, "SMALL", true)]
    public void EventFiltersHideTheirKind(string setting, object value, string label, bool shown)
    {
        Csv(CsvPath, "2026-12-10T14:00:00Z,macro,CPI,,,,high,", "2026-12-10T12:00:00Z,macro,JOLTS,,,,medium,",
            "2026-12-10T13:00:00Z,earnings,NVDA,,3000,,,", "2026-12-10T13:30:00Z,earnings,SMALL,,50,,,");
        // The setting is written by name through reflection, so value must already have the
        // property's type.
        var calls = Render(Indicator("K1", true, i => typeof(JalreZa).GetProperty(setting).SetValue(i, value)));
        Assert.Equal(shown, calls.Any(c => c.EndsWith("\"" + label + "\"")));
    }

    [Fact]
    public void UpcomingEventsGetADashedLineOrAPinnedRow()
    {
        Csv(CsvPath, "2026-12-10T16:20:00Z,macro,RETAIL,,,,high,", "2026-12-10T18:00:00Z,macro,M1,,,,medium,",
            "2026-12-10T19:00:00Z,macro,M2,,,,medium,", "2026-12-10T20:00:00Z,macro,H1,,,,high,",
            "2026-12-10T21:05:00Z,earnings,E1,,500,,,");
        // UpcomingCount 2 and the New York zone shape the NEXT row checked below.
        var indicator = Indicator("K1", true, i => { i.UpcomingCount = 2; i.LabelZone = TCEventsTimeZone.NewYork; });

        // 20 minutes past the last bar: four bars right of it, dashed and outlined at 70% of the line opacity
        var drawn = Render(indicator);
        Assert.Contains("DrawLine 630 0 630 4 1 #FF4D5E@0.315", drawn);
        // The outlined tag is centred at 630 (605.2 + 49.6 / 2); the dash's 0.315 is the default
        // 0.45 times 0.7.
        Assert.Contains("DrawRoundedRectangle 605.2 544 49.6 16 1 #FF4D5E@1", drawn);
        // the two medium releases would fill the NEXT row, so it ends on the high-impact one (packed from the right
        // edge, last first); times in New York
        Assert.Equal(new[] { "H1  Thu 10/12 15:00", "M1  Thu 10/12 13:00", "NEXT (New York)", "briletro.example", "E1  Thu 10/12 16:05", "EARNINGS", "RETAIL" }, Texts(drawn));

        indicator.ShowCredit = false;
        Assert.DoesNotContain("briletro.example", Texts(Render(indicator)));
        // Tick bars are expected to draw no event lines and no NEXT row.
        var ticks = Render(indicator, BarsPeriodType.Tick);
        Assert.DoesNotContain(ticks, c => c.StartsWith("DrawLine") || c.Contains("NEXT"));
    }

    /// <summary>
    /// stat is either ;hits;total or a percentage. Hits of at least half show as trend hits/total,
    /// and fewer show as rev (total minus hits)/total, so ;2;5 gives rev 3/5. For a percentage, 40
    /// gives rev 60% and 50 gives trend 50%. ;6;5 and abc show nothing, earnings rows show no
    /// record, and SP500 reads stat_spx instead.
    /// </summary>
    [Theory]
    [InlineData(";3;5", "", TCEventsIndex.Nasdaq100, "trend 3/5")]
    [InlineData(";2;5", "", TCEventsIndex.Nasdaq100, "rev 3/5")]
    [InlineData("40", "", TCEventsIndex.Nasdaq100, "rev 60%")]
    [InlineData("50", "", TCEventsIndex.Nasdaq100, "trend 50%")]
    [InlineData(";6;5", "", TCEventsIndex.Nasdaq100, null)]
    [InlineData("abc", "", TCEventsIndex.Nasdaq100, null)]
    [InlineData("40", ";3;5", TCEventsIndex.SP500, "trend 3/5")]
    public void TrendRecordsShowOnReleases(string stat, string statSpx, TCEventsIndex index, string record)
    {
        Csv(CsvPath, "2026-12-10T14:00:00Z,macro,CPI,,," + stat + ",high," + statSpx, "2026-12-10T13:00:00Z,earnings,NVDA,,3000,77,,77",
            "2026-12-10T22:00:00Z,macro,FOMC,,,,high,");
        var calls = Render(Indicator("K1", true, i => i.RecordsIndex = index));
        var records = Texts(calls).Where(t => t.Contains("trend ") || t.Contains("rev ")).ToArray();
        Assert.Equal(record == null ? new string[0] : new[] { record }, records);
        // The upcoming FOMC row brings up the NEXT title, which is expected to carry S&P when
        // SP500 is chosen.
        Assert.Contains(calls, c => c.EndsWith(index == TCEventsIndex.SP500 ? "\"NEXT S&P\"" : "\"NEXT\""));
    }
}
