/*
 * Draws scheduled economic releases and company earnings on a NinjaTrader price chart as vertical
 * lines with tags, read from a comma-separated calendar file on disk. Display depends on two kinds
 * of shared static state, both filled from cached files and refreshed by background web requests:
 * a control text that can disable the indicator, and a licence verdict. DataLoaded runs the
 * control check, the licence check, the file load and the download in that order, and OnRender
 * repeats them at most once a minute. Background tasks set lastCheck to DateTime.MinValue so the
 * next render reloads at once. OnRender then draws either a notice box or, in two passes, the
 * pinned upcoming rows followed by every visible line and tag.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Serialization;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;

namespace NinjaTrader.NinjaScript.Indicators
{
    /// <summary>
    /// All drawing happens in OnRender, and OnBarUpdate is empty, so the indicator produces no plot
    /// values and only paints over the chart.
    /// </summary>
    public class JalreZa : Indicator
    {
        // ---- settings ----
        [Display(Name = "Licence key (from briletro.example/nt)", Order = 0, GroupName = "Licence")]
        public string LicenseKey { get; set; }

        /// <summary>
        /// Applies to macro rows whose impact letter is anything other than 'M'. ShowMedium covers
        /// the 'M' rows.
        /// </summary>
        [Display(Name = "Macro releases - High impact (red)", Order = 1, GroupName = "Events")]
        public bool ShowMacro { get; set; }

        [Display(Name = "Macro releases - Medium impact (orange)", Order = 11, GroupName = "Events")]
        public bool ShowMedium { get; set; }

        [Display(Name = "Company earnings", Order = 2, GroupName = "Events")]
        public bool ShowEarnings { get; set; }

        /// <summary>
        /// Compared with each earnings row's CapB column, and rows below it are skipped. A row
        /// whose cap is missing or does not parse gets 0, so it appears only when this is set to 0.
        /// </summary>
        [Range(0, 5000), Display(Name = "Earnings: smallest company to show, market cap in $ billions (0 = every company in the feed, from $20B up)", Order = 9, GroupName = "Events")]
        public int MinEarningsCapB { get; set; }

        /// <summary>
        /// Covers events later than the newest bar. They are only placed when BarSpanTicks gives a
        /// non-zero bar length.
        /// </summary>
        [Display(Name = "Upcoming events right of the last bar", Order = 3, GroupName = "Events")]
        public bool ShowUpcoming { get; set; }

        /// <summary>
        /// The most off-screen macro releases collected for the bottom pinned row. 0 leaves that
        /// row empty.
        /// </summary>
        [Range(0, 10), Display(Name = "Next releases pinned at the right edge (bottom row, when off screen)", Order = 6, GroupName = "Events")]
        public int UpcomingCount { get; set; }

        [Range(0, 10), Display(Name = "Next earnings pinned at the right edge (row above, when off screen)", Order = 7, GroupName = "Events")]
        public int UpcomingEarningsCount { get; set; }

        /// <summary>
        /// Clamped to 5-100 when drawing and multiplied by 0.7 for upcoming lines. For example, 45
        /// gives 0.45 past and 0.315 upcoming.
        /// </summary>
        [Range(5, 100), Display(Name = "Line opacity - %", Order = 4, GroupName = "Events")]
        public int LineOpacity { get; set; }

        /// <summary>
        /// Blank means PathToCsv falls back to the default file under the user data folder, and the
        /// download task writes to whichever path PathToCsv returns.
        /// </summary>
        [Browsable(false), Display(Name = "Events file (empty = Documents\\NinjaTrader 8\\BrileTro\\events.csv)", Order = 5, GroupName = "Events")]
        public string FilePath { get; set; }

        /// <summary>
        /// Only the times printed in the pinned rows and the row header use this zone; placing
        /// lines uses platformTz.
        /// </summary>
        [Display(Name = "Time zone of the times shown (lines always sit on the chart's own bars)", Order = 0, GroupName = "Events")]
        public TCEventsTimeZone LabelZone { get; set; }

        /// <summary>
        /// Read once per download attempt, before the background task starts.
        /// </summary>
        [Browsable(false), Display(Name = "Feed address", Order = 7, GroupName = "Events")]
        public string FeedUrl { get; set; }

        [Display(Name = "Show briletro.example next to the upcoming events", Order = 8, GroupName = "Events")]
        public bool ShowCredit { get; set; }

        [Display(Name = "Trend / reversal % on each release line (how often the first 5 minutes held to the close; a record, not a forecast)", Order = 10, GroupName = "Events")]
        public bool ShowTrendStats { get; set; }

        /// <summary>
        /// Chooses which stat column StatText reads: column 7 (StatSpx) for SP500, column 5 (Stat)
        /// for anything else.
        /// </summary>
        [Display(Name = "Records measured on (Nasdaq 100 for NQ / MNQ, S&P 500 for ES / MES)", Order = 11, GroupName = "Events")]
        public TCEventsIndex RecordsIndex { get; set; }

        [XmlIgnore, Display(Name = "High-impact colour (line and tag)", Order = 1, GroupName = "Look")]
        public System.Windows.Media.Brush EventBrush { get; set; }
        /// <summary>
        /// The brush itself is excluded from XML, so this string property carries it through saved
        /// templates and workspaces using NinjaTrader's brush/string helpers. The other colour
        /// settings below follow the same pattern. Only a solid brush's colour is used later, in
        /// FromWpf.
        /// </summary>
        [Browsable(false)] public string EventBrushSerializable { get { return NinjaTrader.Gui.Serialize.BrushToString(EventBrush); } set { EventBrush = NinjaTrader.Gui.Serialize.StringToBrush(value); } }

        [XmlIgnore, Display(Name = "Upcoming high-impact colour (dashed line and outlined tags)", Order = 2, GroupName = "Look")]
        public System.Windows.Media.Brush UpcomingBrush { get; set; }
        [Browsable(false)] public string UpcomingBrushSerializable { get { return NinjaTrader.Gui.Serialize.BrushToString(UpcomingBrush); } set { UpcomingBrush = NinjaTrader.Gui.Serialize.StringToBrush(value); } }

        [XmlIgnore, Display(Name = "Tag text colour", Order = 3, GroupName = "Look")]
        public System.Windows.Media.Brush TagTextBrush { get; set; }
        [Browsable(false)] public string TagTextBrushSerializable { get { return NinjaTrader.Gui.Serialize.BrushToString(TagTextBrush); } set { TagTextBrush = NinjaTrader.Gui.Serialize.StringToBrush(value); } }
        [XmlIgnore, Display(Name = "Earnings colour (line and tag)", Order = 4, GroupName = "Look")]
        public System.Windows.Media.Brush EarningsBrush { get; set; }
        [Browsable(false)] public string EarningsBrushSerializable { get { return NinjaTrader.Gui.Serialize.BrushToString(EarningsBrush); } set { EarningsBrush = NinjaTrader.Gui.Serialize.StringToBrush(value); } }

        [XmlIgnore, Display(Name = "Medium-impact colour (line and tag, past and upcoming)", Order = 6, GroupName = "Look")]
        public System.Windows.Media.Brush MediumBrush { get; set; }
        [Browsable(false)] public string MediumBrushSerializable { get { return NinjaTrader.Gui.Serialize.BrushToString(MediumBrush); } set { MediumBrush = NinjaTrader.Gui.Serialize.StringToBrush(value); } }

        /// <summary>
        /// Clamped again to 1-6 at draw time.
        /// </summary>
        [Range(1, 6), Display(Name = "Line width - pixels", Order = 5, GroupName = "Look")]
        public int LineWidth { get; set; }

        // ---- state ----
        private TimeZoneInfo platformTz;
        /// <summary>
        /// Set in DataLoaded. Until then DrawPinnedRow falls back to platformTz.
        /// </summary>
        private TimeZoneInfo labelTz;
        /// <summary>
        /// Load always replaces this list with a freshly built one and never edits it in place, so
        /// the render loop walks a complete list.
        /// </summary>
        private List<Ev> events = new List<Ev>();

        /// <summary>
        /// Last-write time of the file that produced events. Load skips reparsing while the file's
        /// stamp still equals it.
        /// </summary>
        private DateTime fileStamp = DateTime.MinValue;
        /// <summary>
        /// Throttle for the once-a-minute work in OnRender. Setting it to MinValue makes the next
        /// render run that work immediately.
        /// </summary>
        private DateTime lastCheck = DateTime.MinValue;
        /// <summary>
        /// Status text set by Load and by the download task.
        /// </summary>
        private string note = "";

        /// <summary>
        /// One calendar row. Columns by index: 0 UTC time, 1 type ("macro", anything else is
        /// earnings), 2 label, 3 sub-label, 4 market cap in billions, 5 stat, 6 impact letter, 7
        /// S&amp;P stat.
        /// </summary>
        private struct Ev
        {
            public DateTime Utc;
            public bool Macro;
            public string Label;
            public string Sub;
            public string Stat;
            public string StatSpx;
            public int CapB;
            /// <summary>
            /// Upper-cased first character of column 6, defaulting to 'H' when the column is absent
            /// or blank. Only 'M' is treated differently anywhere.
            /// </summary>
            public char Imp;
        }

        /// <summary>
        /// SetDefaults fills settings; DataLoaded prepares zones, gates and data; Historical sets
        /// drawing order; Terminated frees render resources.
        /// </summary>
        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
            {
                Description = "BrileTro Events - US macro releases on the chart, coloured by impact as on briletro.example: High in red (CPI, NFP, FOMC, PCE, GDP, PPI, retail sales), Medium in orange (JOLTS, durable goods, housing starts, new home sales, trade balance, import prices, productivity): a thin line and a tag at each release, the next ones pinned at the right edge. Schedule from the BLS, BEA, Census Bureau and Federal Reserve calendars via briletro.example, updated automatically once a day. Optionally, at the top of each release's line, how often the Nasdaq 100's first five minutes held to the close (trend) or not (rev), from briletro.example's own record: a count of the past, not a forecast. Needs a licence key from briletro.example/nt.";
                LicenseKey = "";
                Name = "JalreZa";
                Calculate = Calculate.OnBarClose;
                IsOverlay = true;
                DrawOnPricePanel = true;
                DisplayInDataBox = false;
                PaintPriceMarkers = false;
                // Off, so the event lines play no part in the chart's price scale.
                IsAutoScale = false;
                IsSuspendedWhileInactive = true;
                BarsRequiredToPlot = 0;

                ShowMacro = true;
                ShowMedium = true;
                ShowEarnings = true;
                MinEarningsCapB = 100;
                ShowUpcoming = true;
                LineOpacity = 45;
                UpcomingCount = 4;
                UpcomingEarningsCount = 3;
                FilePath = "";
                FeedUrl = "https://briletro.example/nt/events.csv";
                ShowCredit = true;
                ShowTrendStats = true;
                LabelZone = TCEventsTimeZone.NinjaTrader;
                RecordsIndex = TCEventsIndex.Nasdaq100;
                EventBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0x4D, 0x5E));
                UpcomingBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0x4D, 0x5E));
                TagTextBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x0A, 0x0A, 0x0F));
                EarningsBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xB5, 0x8C, 0xFF));
                // Five brushes set here; each one is converted to a Direct2D brush by EnsureDx.
                MediumBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF5, 0x9E, 0x0B)); LineWidth = 1;
            }
            else if (State == State.DataLoaded)
            {
                // The platform's general time zone is the one the chart's bar times use. If it
                // cannot be read, the machine's local zone stands in.
                try { platformTz = NinjaTrader.Core.Globals.GeneralOptions.TimeZoneInfo; }
                catch { platformTz = TimeZoneInfo.Local; }
                labelTz = ResolveZone(LabelZone, platformTz);
                // Control before licence, so a disabled state is known first. At this point licOk
                // can only come from the cached verdict applied inside CheckLicense, because the
                // server answer arrives later on a background task and then clears lastCheck so
                // the next render loads and downloads.
                CheckControl();
                CheckLicense();
                // Load runs whatever the licence state. OnRender still hides the lines until licOk
                // is true.
                Load();
                MaybeDownload();
            }
            else if (State == State.Historical)
            {
                // A negative z-order puts the event lines behind the price bars.
                SetZOrder(-1);
            }
            else if (State == State.Terminated)
            {
                // Direct2D brushes and text formats are unmanaged and are released here as well as
                // on render-target changes.
                DisposeDx();
            }
        }

        protected override void OnBarUpdate()
        {
            // OnRender draws
        }

        /// <summary>
        /// Shared by Load and MaybeDownload, so the reader and the writer always agree on the file.
        /// </summary>
        private string PathToCsv()
        {
            if (!string.IsNullOrWhiteSpace(FilePath)) return FilePath;
            return System.IO.Path.Combine(NinjaTrader.Core.Globals.UserDataDir, "BrileTro", "events.csv");
        }

        /// <summary>
        /// Rows are split on every comma with no quoting. Any read error only sets note and leaves
        /// events and fileStamp untouched, so the next call tries again.
        /// </summary>
        private void Load()
        {
            try
            {
                string p = PathToCsv();
                // A missing file clears the events, so nothing is drawn until the download task
                // writes one.
                if (!File.Exists(p)) { note = "waiting for the feed"; events = new List<Ev>(); return; }
                DateTime stamp = File.GetLastWriteTimeUtc(p);
                // The file is unchanged since the last parse, so the current list stands.
                if (stamp == fileStamp) return;
                var list = new List<Ev>();
                foreach (string line in File.ReadAllLines(p))
                {
                    string[] f = line.Split(',');
                    DateTime t;
                    // Skips the header row, which starts with "ts_utc", and any row with fewer
                    // than three columns.
                    if (f.Length < 3 || f[0] == "ts_utc") continue;
                    // A time with no offset is taken as UTC, and one with an offset is converted
                    // to UTC. For example, a value ending "+01:00" is moved one hour earlier.
                    if (!DateTime.TryParse(f[0], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out t)) continue;
                    int cap = 0;
                    // cap stays 0 when column 4 is missing or not an integer.
                    if (f.Length > 4) int.TryParse(f[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out cap);
                    char imp = f.Length > 6 && f[6].Trim().Length > 0 ? char.ToUpperInvariant(f[6].Trim()[0]) : 'H';
                    // Kind is forced to Utc because TimeZoneInfo.ConvertTimeFromUtc in OnRender
                    // rejects a time whose Kind is Local.
                    list.Add(new Ev { Utc = DateTime.SpecifyKind(t, DateTimeKind.Utc), Macro = f[1] == "macro", Label = f[2], Sub = f.Length > 3 ? f[3] : "", CapB = cap, Stat = f.Length > 5 ? f[5].Trim() : "", StatSpx = f.Length > 7 ? f[7].Trim() : "", Imp = imp });
                }
                // The list is swapped in only after the whole file parsed, and then the stamp is
                // recorded so an unchanged file is skipped next time.
                events = list;
                fileStamp = stamp;
                note = string.Format("{0} events, file {1:dd/MM HH:mm}", list.Count, stamp.ToLocalTime());
            }
            catch (Exception e) { note = "read failed: " + e.Message; }
        }

        // ------------------------------------------------------------------ product control

        private static readonly object ctlLock = new object();
        /// <summary>
        /// Static, so one remote control check every six hours serves every instance in the
        /// process.
        /// </summary>
        private static DateTime lastControl = DateTime.MinValue;
        /// <summary>
        /// Volatile because the background download writes it while render threads read it.
        /// </summary>
        private static volatile bool killed = false;
        private static volatile string killMessage = "";
        /// <summary>
        /// The saved control file is applied only once per process. Later updates come from the
        /// remote fetch.
        /// </summary>
        private static bool controlLoaded = false;
        /// <summary>
        /// Compared with the control text's min_version value.
        /// </summary>
        private const string Version = "1.2.0";
        private const string ControlUrl = "https://briletro.example/nt/control.txt";

        private static string ControlPath()
        {
            return System.IO.Path.Combine(NinjaTrader.Core.Globals.UserDataDir, "BrileTro", "control.txt");
        }

        /// <summary>
        /// Parses key=value lines. Lines starting with '#' and lines with no '=' or a leading '='
        /// are skipped, and keys are case-insensitive. Each call starts from enabled=true, so a
        /// text without an enabled line re-enables.
        /// </summary>
        private static void ApplyControl(string text)
        {
            bool enabled = true;
            string message = "";
            string minVer = "";
            foreach (string raw in text.Split('\n'))
            {
                string l = raw.Trim();
                int eq = l.IndexOf('=');
                if (l.StartsWith("#") || eq <= 0) continue;
                string k = l.Substring(0, eq).Trim().ToLowerInvariant(), v = l.Substring(eq + 1).Trim();
                // "0", "false" and "off" (the words in any case) disable; every other value
                // enables.
                if (k == "enabled") enabled = v != "0" && v.ToLowerInvariant() != "false" && v.ToLowerInvariant() != "off";
                else if (k == "message") message = v;
                else if (k == "min_version") minVer = v;
            }
            System.Version minimum, current;
            // Compared with System.Version. For example, min_version=1.3 against 1.2.0: the majors
            // are equal and minor 2 < 3, so outdated is true. An empty or unparsable min_version
            // never marks the build outdated.
            bool outdated = minVer.Length > 0 && System.Version.TryParse(minVer, out minimum) && System.Version.TryParse(Version, out current) && current < minimum;
            killed = !enabled || outdated;
            // When disabled, the message is used as given, even empty. When outdated, the message
            // is used, or a default text if it is empty. Otherwise there is no message.
            killMessage = !enabled ? message : (outdated ? (message.Length > 0 ? message : "A newer BrileTro Events is required - briletro.example") : "");
        }

        /// <summary>
        /// The lock only guards the static flags and timestamp. The web request runs outside it.
        /// </summary>
        private void CheckControl()
        {
            lock (ctlLock)
            {
                if (!controlLoaded)
                {
                    controlLoaded = true;
                    try { if (File.Exists(ControlPath())) ApplyControl(File.ReadAllText(ControlPath())); } catch { }
                }
                // lastControl is stamped before the fetch, so a failed fetch still waits the full
                // six hours.
                if ((DateTime.UtcNow - lastControl).TotalHours < 6) return;
                lastControl = DateTime.UtcNow;
            }
            Task.Run(() =>
            {
                try
                {
                    // OR-ing the flag adds TLS 1.2 to whatever protocols the process already
                    // allows, without removing any.
                    System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                    using (var wc = new WebClient())
                    {
                        wc.Headers.Add("User-Agent", "JalreZa/" + Version + " (NinjaTrader 8)");
                        string txt = wc.DownloadString(ControlUrl);
                        // A reply that does not contain "enabled" anywhere is neither applied nor
                        // cached, so the previous state stands.
                        if (txt.IndexOf("enabled", StringComparison.OrdinalIgnoreCase) < 0) return;
                        // Applied first, then saved, so the next process start reads this same
                        // text in the controlLoaded branch.
                        ApplyControl(txt);
                        Directory.CreateDirectory(Path.GetDirectoryName(ControlPath()));
                        File.WriteAllText(ControlPath(), txt);
                        // When the fetched text disables the indicator, the calendar at the
                        // default location is deleted, and Load then reports no file.
                        if (killed) { try { System.IO.File.Delete(PathToCsvStatic()); } catch { } }
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// Same default path as PathToCsv with FilePath blank, usable from this static context.
        /// </summary>
        private static string PathToCsvStatic()
        {
            return System.IO.Path.Combine(NinjaTrader.Core.Globals.UserDataDir, "BrileTro", "events.csv");
        }

        // ------------------------------------------------------------------ licence

        private const string LicenseUrl = "https://briletro.example/nt/license";
        /// <summary>
        /// A cached ok verdict counts only while its checked time is at most this many days old.
        /// </summary>
        private const int GraceDays = 7;

        private static volatile bool licOk = false;            // true once the server (or a fresh cached answer) says ok for this key
        private static volatile string licReason = "nokey";    // why not: nokey, expired, unknown, seats, server
        private static volatile string licExpires = "";
        private static volatile string licKeyChecked = "";
        /// <summary>
        /// Set once the first key has been handled, so later calls only redo the cache step when
        /// the key changes.
        /// </summary>
        private static bool licLoaded = false;
        /// <summary>
        /// Time of the last server ask. MinValue forces an ask on the next CheckLicense.
        /// </summary>
        private static DateTime lastLicense = DateTime.MinValue;
        private static string machineId = null;
        private static readonly object licLock = new object();

        private static string LicensePath()
        {
            return System.IO.Path.Combine(NinjaTrader.Core.Globals.UserDataDir, "BrileTro", "license.txt");
        }

        // A stable id for this PC, hashed - never sent raw: machine + user + OS guid.
        private static string MachineId()
        {
            // Computed once and then reused for every later licence request.
            if (machineId != null) return machineId;
            string guid = "";
            try
            {
                // Registry read failures leave guid empty, and the id is still built from the
                // machine and user names.
                using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    if (k != null) guid = Convert.ToString(k.GetValue("MachineGuid")) ?? "";
            }
            catch { }
            string raw = Environment.MachineName + "|" + Environment.UserName + "|" + guid;
            try
            {
                using (var sha = System.Security.Cryptography.SHA256.Create())
                {
                    var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                    var sb = new StringBuilder();
                    // Keeps the first 16 bytes of the SHA-256 hash as 32 lowercase hex characters.
                    for (int i = 0; i < 16; i++) sb.Append(bytes[i].ToString("x2"));
                    machineId = sb.ToString();
                }
            }
            catch { machineId = "0000000000000000"; }
            return machineId;
        }

        // Minimal JSON value pull: "key":"x", "key":true, "key":123
        private static string Field(string json, string name)
        {
            // Matches the first occurrence of "name": followed by a quoted string with no embedded
            // quotes, true, false or unsigned digits. Group 2 is the string without its quotes.
            // For example, {"ok":false,"reason":"seats"} gives "false" for ok and "seats" for
            // reason. Anything else, such as a negative or decimal number, gives "".
            var m = System.Text.RegularExpressions.Regex.Match(json, "\"" + name + "\"\\s*:\\s*(\"([^\"]*)\"|true|false|[0-9]+)");
            if (!m.Success) return "";
            return m.Groups[2].Success ? m.Groups[2].Value : m.Groups[1].Value;
        }

        // Read the cached verdict. Honoured while fresh so a flaky connection doesn't cut paying traders off.
        private static void ApplyCachedLicense(string key)
        {
            try
            {
                if (!File.Exists(LicensePath())) return;
                string ck = "", reason = "nokey", exp = "", checkedAt = "";
                bool okFlag = false;
                foreach (string part in File.ReadAllText(LicensePath()).Trim().Split('|'))
                {
                    int eq = part.IndexOf('=');
                    if (eq <= 0) continue;
                    string k = part.Substring(0, eq), v = part.Substring(eq + 1);
                    if (k == "key") ck = v; else if (k == "ok") okFlag = v == "1"; else if (k == "reason") reason = v; else if (k == "expires") exp = v; else if (k == "checked") checkedAt = v;
                }
                // The saved verdict belongs to another key and is ignored.
                if (ck != key) return;  // stale cache for a different key
                // fresh fails when checked does not parse or is older than GraceDays. For example,
                // ok=1 checked eight days ago gives licOk false with reason "server", which shows
                // the connection notice.
                DateTime t; bool fresh = DateTime.TryParse(checkedAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out t) && (DateTime.UtcNow - t).TotalDays <= GraceDays;
                licOk = okFlag && fresh;
                licReason = okFlag && !fresh ? "server" : reason;
                licExpires = exp;
                licKeyChecked = key;
            }
            catch { }
        }

        /// <summary>
        /// Writes the line ApplyCachedLicense reads back. The "o" format round-trips through its
        /// invariant, UTC-assuming parse.
        /// </summary>
        private static void SaveLicense(string key, bool ok, string reason, string expires)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LicensePath()));
                File.WriteAllText(LicensePath(), "key=" + key + "|ok=" + (ok ? "1" : "0") + "|reason=" + reason + "|expires=" + expires + "|checked=" + DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
            }
            catch { }
        }

        // Licence check: on load, in the background. Heartbeat re-checks every 6h while valid.
        private void CheckLicense()
        {
            string key = (LicenseKey ?? "").Trim();
            lock (licLock)
            {
                if (key.Length == 0) return;
                if (!licLoaded || licKeyChecked != key)
                {
                    licLoaded = true; licKeyChecked = key; licOk = false; licReason = "server"; ApplyCachedLicense(key);
                    lastLicense = DateTime.MinValue; // force one fresh ask
                }
                // The server is asked every 360 minutes while valid and every 10 minutes
                // otherwise. With lastLicense at MinValue the difference is huge, so the ask goes
                // ahead.
                if ((DateTime.UtcNow - lastLicense).TotalMinutes < (licOk ? 360 : 10)) return;
                lastLicense = DateTime.UtcNow;
            }
            Task.Run(() =>
            {
                try
                {
                    System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                    using (var wc = new WebClient())
                    {
                        wc.Headers.Add("User-Agent", "JalreZa/" + Version + " (NinjaTrader 8)");
                        // The key is URL-escaped and the machine is identified only by its hash.
                        string url = LicenseUrl + "?key=" + Uri.EscapeDataString(key) + "&m=" + MachineId();
                        string json = wc.DownloadString(url);
                        string okS = Field(json, "ok");
                        // A reply without a clear true or false leaves the current verdict in
                        // place and is not cached.
                        if (okS != "true" && okS != "false") return; // no verdict: keep whatever we had
                        bool ok = okS == "true";
                        // reason is empty on success. On failure it falls back to "unknown" when
                        // the server names none.
                        string reason = ok ? "" : (Field(json, "reason").Length > 0 ? Field(json, "reason") : "unknown");
                        string exp = Field(json, "expires_at");
                        licOk = ok; licReason = reason; licExpires = exp;
                        SaveLicense(key, ok, reason, exp);
                        // Makes the next render run Load and MaybeDownload at once instead of
                        // waiting out the minute.
                        if (ok) lastCheck = DateTime.MinValue; // pull the feed now we are licensed
                    }
                }
                catch { } // network down: the cached verdict and its 7-day grace are what count
            });
        }

        /// <summary>
        /// noKey overrides any stored reason. Unrecognised reasons are shown as given in the
        /// default branch.
        /// </summary>
        private static string LicenseNotice(bool noKey)
        {
            switch (noKey ? "nokey" : licReason)
            {
                case "nokey": return "BrileTro Events: enter your licence key in the indicator settings. No key yet? 30 days free at briletro.example/nt";
                case "unknown": return "BrileTro Events: this licence key is not recognised. Check it in the indicator settings, or get one at briletro.example/nt";
                // Shows the first ten characters of expires, the date part of an ISO timestamp,
                // only when at least that many exist.
                case "expired": return "BrileTro Events: this licence expired" + (licExpires.Length >= 10 ? " on " + licExpires.Substring(0, 10) : "") + ". Renew at briletro.example/nt";
                case "seats": return "BrileTro Events: this licence key is already in use on another PC. One key, one PC; to move it, write to briletro.example/nt";
                case "server": return "BrileTro Events: could not confirm the licence with briletro.example. Check the connection; the key is checked again every 6 hours";
                default: return "BrileTro Events: this licence is " + licReason + ". briletro.example/nt";
            }
        }

        /// <summary>
        /// Guards lastDownload across instances.
        /// </summary>
        private static readonly object dlLock = new object();
        /// <summary>
        /// Static, so download attempts are spaced at least 30 minutes apart across every instance
        /// in the process.
        /// </summary>
        private static DateTime lastDownload = DateTime.MinValue;

        // Fetch a fresh calendar at most once a day
        private void MaybeDownload()
        {
            string key = (LicenseKey ?? "").Trim();
            if (killed) return;
            if (!licOk || key.Length == 0) return; // no licence, no feed
            string p = PathToCsv();
            try
            {
                if (System.IO.File.Exists(p))
                {
                    TimeSpan age = DateTime.UtcNow - System.IO.File.GetLastWriteTimeUtc(p);
                    if (age.TotalHours < 24) return;
                }
                lock (dlLock)
                {
                    // Stamped before the request, so a failed download also waits 30 minutes.
                    if ((DateTime.UtcNow - lastDownload).TotalMinutes < 30) return;
                    lastDownload = DateTime.UtcNow;
                }
            }
            catch { return; }
            string url = FeedUrl;
            Task.Run(() =>
            {
                try
                {
                    System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                    using (var wc = new System.Net.WebClient())
                    {
                        wc.Headers.Add("User-Agent", "JalreZa/" + Version + " (NinjaTrader 8)");
                        // Always true here, because key was checked as non-empty above.
                        if (key.Length > 0) wc.Headers.Add("X-TC-Key", key);
                        string csv;
                        try { csv = wc.DownloadString(url); }
                        catch (WebException we)
                        {
                            var resp = we.Response as HttpWebResponse;
                            // A 401 clears lastLicense so the next CheckLicense asks the server
                            // straight away.
                            if (resp != null && resp.StatusCode == HttpStatusCode.Unauthorized) { note = "feed: licence required"; lastLicense = DateTime.MinValue; return; }
                            throw;
                        }
                        // The body must begin with the same "ts_utc" header that Load skips, or
                        // the file on disk is left alone.
                        if (!csv.StartsWith("ts_utc")) { note = "feed: unexpected content"; return; }
                        Directory.CreateDirectory(Path.GetDirectoryName(p));
                        // write to a temp file and move it, so the reader never sees a half-written file
                        string tmp = p + ".tmp";
                        System.IO.File.WriteAllText(tmp, csv);
                        if (System.IO.File.Exists(p)) System.IO.File.Delete(p);
                        System.IO.File.Move(tmp, p);
                        // lastCheck is cleared so the next render calls Load, which sees the new
                        // write stamp and reparses.
                        lastCheck = DateTime.MinValue; // reload on next render
                        note = "feed updated";
                    }
                }
                catch (Exception e) { note = "feed download failed: " + e.Message; }
            });
        }

        // ---- rendering ----
        protected override void OnRender(ChartControl chartControl, ChartScale chartScale)
        {
            if (IsInHitTest || ChartBars == null || ChartBars.Bars == null || RenderTarget == null) return;

            // Control, licence, load and download run here at most once a minute, or sooner when a
            // background task has cleared lastCheck.
            if ((DateTime.UtcNow - lastCheck).TotalSeconds > 60)
            {
                bool noKey = (LicenseKey ?? "").Trim().Length == 0;
                lastCheck = DateTime.UtcNow;
                // the control check comes before the licence check
                CheckControl();
                CheckLicense();
                // The file is only reloaded and refreshed while not disabled and licensed with a
                // key.
                if (!killed && licOk && !noKey) { Load(); MaybeDownload(); }
            }

            // licence / killed notice instead of the lines
            if (killed || (LicenseKey ?? "").Trim().Length == 0 || !licOk)
            {
                string msg = killed ? killMessage : LicenseNotice((LicenseKey ?? "").Trim().Length == 0);
                if (!string.IsNullOrEmpty(msg) && ChartPanel != null)
                {
                    EnsureDx();
                    // The layout is limited to the panel width less 24 px, and the box width
                    // follows the measured text plus 14 px of padding.
                    using (var layout = new TextLayout(NinjaTrader.Core.Globals.DirectWriteFactory, msg, fmt, ChartPanel.W - 24, 16))
                    { layout.TextAlignment = TextAlignment.Leading;
                        var b = new RectangleF(ChartPanel.X + 6, ChartPanel.Y + 22, layout.Metrics.Width + 14, 20);
                        RenderTarget.FillRectangle(b, darkDx); RenderTarget.DrawRectangle(b, macroDx, 1f); RenderTarget.DrawTextLayout(new Vector2(b.X + 7, b.Y + 4), layout, mutedDx); }
                }
                return;
            }
            Bars bars = ChartBars.Bars;
            // Needs at least two bars and one parsed event.
            if (bars.Count < 2 || events.Count == 0) return;
            EnsureDx();

            // Visible bar indexes clamped to the loaded bars.
            int firstBar = Math.Max(0, ChartBars.FromIndex);
            int lastBar = Math.Min(bars.Count - 1, ChartBars.ToIndex);
            int newestBar = bars.Count - 1;
            // Starts one bar before the first visible one, so an event timed after that earlier
            // bar still counts toward the first visible bar.
            DateTime rangeStart = bars.GetTime(Math.Max(0, firstBar - 1));
            DateTime rangeEnd = bars.GetTime(lastBar);
            DateTime dataEnd = bars.GetTime(newestBar);

            // Bar spacing in pixels, at least 1, used to project future events past the last bar.
            float barW = Math.Max(1f, chartControl.Properties.BarDistance);
            float left = ChartPanel.X, right = ChartPanel.X + ChartPanel.W, top = ChartPanel.Y, bottom = ChartPanel.Y + ChartPanel.H;
            long span = BarSpanTicks(bars);
            float xNew = chartControl.GetXByBarIndex(ChartBars, newestBar);
            var mode = RenderTarget.AntialiasMode;
            // Drawing is clipped to the panel. The previous antialias mode is restored in finally,
            // even after an exception.
            RenderTarget.PushAxisAlignedClip(new RectangleF(left, top, ChartPanel.W, ChartPanel.H), AntialiasMode.PerPrimitive);
            try
            {
                // Aliased mode keeps the vertical lines crisp at whole-pixel widths.
                RenderTarget.AntialiasMode = AntialiasMode.Aliased;
                var placed = new List<RectangleF>();      // tag boxes already placed (the pinned rows first)
                var statBoxes = new List<RectangleF>();   // the dim per-line record boxes
                var upcoming = new List<KeyValuePair<Ev, DateTime>>();        // next releases, for the pinned row
                var upcomingE = new List<KeyValuePair<Ev, DateTime>>();       // next earnings, the row above it
                KeyValuePair<Ev, DateTime>? beyond = null;                    // the first high-impact release past the count, shown last if the row holds only medium ones

                // Two passes: the first only collects the off-screen upcoming events, the second draws the pinned rows
                // and then every line and tag, so the tags can only sit in the spaces the pinned rows leave.
                float pinY = bottom - 20; // tags start on the bottom row and are nudged up from there
                // In pass 0 both pinned lists are still empty, so the DrawPinnedRow calls do
                // nothing. In pass 1 they draw first and fill placed, and the event tags then
                // avoid those boxes.
                for (int pass = 0; pass < 2; pass++)
                {
                    // If every collected release is medium impact, the last slot gives way to the
                    // first later high-impact one. For example, with a count of 4 and the next
                    // four all 'M', slot 4 becomes the next 'H' release.
                    if (pass == 1 && beyond.HasValue && upcoming.Count > 0 && !upcoming.Any(u => u.Key.Imp != 'M')) upcoming[upcoming.Count - 1] = beyond.Value;

                    // the one row header naming what the pinned tags are; each tag carries its own time in the chosen zone
                    string hdrZone = LabelZone == TCEventsTimeZone.NinjaTrader ? "" : " (" + ZoneName(LabelZone) + ")";
                    // The header gets the zone name unless NinjaTrader time is chosen, and " S&P"
                    // when S&P records are shown.
                    if (ShowTrendStats && RecordsIndex == TCEventsIndex.SP500) hdrZone += " S&P";
                    if (upcoming.Count > 0) DrawPinnedRow(upcoming, pinY, "NEXT" + hdrZone, true, placed);
                    // The earnings row sits at bottom-38, directly above the release row, when
                    // both exist. Otherwise it takes the bottom row and carries the zone header.
                    // Only the release row can show the credit text.
                    if (upcomingE.Count > 0) DrawPinnedRow(upcomingE, upcoming.Count > 0 ? bottom - 38 : pinY, "EARNINGS" + (upcoming.Count > 0 ? "" : hdrZone), false, placed);

                    foreach (Ev e in events)
                    {
                        // every event decision keys on FEED data (e.Macro, e.CapB); only rendering uses Bars
                        if (e.Macro ? (e.Imp == 'M' ? !ShowMedium : !ShowMacro) : !ShowEarnings) continue;
                        if (!e.Macro && e.CapB < MinEarningsCapB) continue;

                        // UTC -> platform tz only, never the chart one
                        DateTime t;
                        // An event whose time cannot be converted is skipped.
                        try { t = TimeZoneInfo.ConvertTimeFromUtc(e.Utc, platformTz); } catch { continue; }

                        float x;
                        bool future = false;
                        // A past event must fall inside the visible time span and map to a visible
                        // bar index. Its x is that bar's position.
                        if (t <= dataEnd)
                        {
                            if (t < rangeStart || t > rangeEnd) continue;
                            int idx = bars.GetBar(t);
                            if (idx < firstBar || idx > lastBar) continue;
                            x = chartControl.GetXByBarIndex(ChartBars, idx);
                        }
                        else
                        {
                            // Without a fixed bar length (span 0), future events are skipped
                            // entirely.
                            if (!ShowUpcoming || span <= 0) continue;
                            // Projects the time gap in bar lengths. For example, on 5-minute bars
                            // (3,000,000,000 ticks) an event 12 minutes after the last bar is 2.4
                            // bars away, or 19.2 px at barW 8.
                            x = xNew + (float)((t - dataEnd).Ticks / (double)span) * barW;
                            // Rows are filled from the first qualifying events in file order, so
                            // they hold the nearest ones only when the file is sorted by time.
                            if (x > right - 4)
                            {
                                // off screen: collect the NEXT ones for the pinned row at the bottom - up to the set count, kept apart PER TYPE
                                // (earnings and macro each hold their own next few), else a dense week makes no room for earnings
                                if (pass == 1) continue; // the pinned row is coloured and drawn once, in the second pass
                                var row = e.Macro ? upcoming : upcomingE;
                                int cap = e.Macro ? UpcomingCount : UpcomingEarningsCount;
                                if (row.Count < Math.Max(0, cap)) row.Add(new KeyValuePair<Ev, DateTime>(e, t));
                                // and the single next high-impact release after them
                                else if (e.Macro && e.Imp != 'M' && beyond == null) beyond = new KeyValuePair<Ev, DateTime>(e, t);
                                continue;
                            }
                            // On screen but later than the newest bar: dashed line and outlined
                            // tag.
                            future = true;
                        }

                        // lines and tags are drawn in the second pass only
                        if (pass == 0) continue;
                        // Medium releases keep the medium colour past or upcoming. High-impact
                        // ones switch to the upcoming colour when future. Earnings always use the
                        // earnings colour.
                        SolidColorBrush br = e.Macro ? (e.Imp == 'M' ? medDx : (future ? upcomingDx : macroDx)) : earnDx;
                        string txt = string.IsNullOrEmpty(e.Sub) ? e.Label : e.Label + " " + e.Sub;

                        // A width estimate of 6.6 px per character plus 10 px of padding, centred
                        // on the line. For example, "CPI" gives 29.8 px.
                        float w = 6.6f * txt.Length + 10;
                        var box = new RectangleF(x - w / 2f, pinY, w, 16);
                        // nudge the tag up rather than letting it sit over another
                        for (int k = 0; k < 9; k++)
                        {
                            bool clash = false;
                            // Needs 2 px of horizontal clearance; vertically, boxes only have to
                            // not overlap.
                            foreach (RectangleF r in placed) if (box.Left < r.Right + 2 && box.Right > r.Left - 2 && box.Top < r.Bottom && box.Bottom > r.Top) { clash = true; break; }
                            if (!clash) break;
                            box.Y -= 18;
                        }
                        // Recorded so later tags and the remaining events step around it.
                        placed.Add(box);

                        // The brush is shared by every event of its colour, so its opacity is
                        // restored at the end of this iteration.
                        float oldOp = br.Opacity;
                        br.Opacity = Math.Max(5, Math.Min(100, LineOpacity)) / 100f * (future ? 0.7f : 1f);
                        float lw = Math.Max(1, Math.Min(6, LineWidth));
                        if (future)
                        {
                            // dashed into the empty space right of the last bar
                            for (float y = top; y < box.Top - 1; y += 7)
                                RenderTarget.DrawLine(new Vector2(x, y), new Vector2(x, Math.Min(box.Top - 1, y + 4)), br, lw);
                        }
                        else
                        {
                            RenderTarget.DrawLine(new Vector2(x, top), new Vector2(x, box.Top - 1), br, lw);
                        }

                        // the trend/reversal record, in a small box near the top of the line
                        string stat = StatText(e);
                        if (stat.Length > 0)
                        {
                            float sw = 6.3f * stat.Length + 8;
                            var statBox = new RectangleF(x + 3, top + 20, sw, 15);
                            for (int k = 0; k < 4; k++)
                            {
                                bool clash = false;
                                foreach (RectangleF r in statBoxes) if (statBox.Left < r.Right + 2 && statBox.Right > r.Left - 2 && statBox.Top < r.Bottom && statBox.Bottom > r.Top) { clash = true; break; }
                                if (!clash) break;
                                statBox.Y += 17;
                            }
                            statBoxes.Add(statBox);
                            var statRr = new RoundedRectangle { Rect = statBox, RadiusX = 3, RadiusY = 3 };
                            float bgO = darkDx.Opacity;
                            // The stat background is drawn at 0.8 opacity, then darkDx gets its
                            // own opacity back for the tag text.
                            darkDx.Opacity = 0.8f;
                            RenderTarget.FillRoundedRectangle(statRr, darkDx);
                            darkDx.Opacity = bgO;
                            br.Opacity = 1f;
                            RenderTarget.DrawText(stat, fmt, new RectangleF(statBox.X, statBox.Y + 1, statBox.Width, 14), br);
                        }

                        var rr = new RoundedRectangle { Rect = box, RadiusX = 3, RadiusY = 3 };
                        // Upcoming tags get a faint fill, an outline and coloured text. Past tags
                        // get a near-solid fill with text in the tag text colour.
                        if (future)
                        {
                            br.Opacity = 0.22f;
                            RenderTarget.FillRoundedRectangle(rr, br);
                            br.Opacity = 1f;
                            RenderTarget.DrawRoundedRectangle(rr, br, 1f);
                            RenderTarget.DrawText(txt, fmt, new RectangleF(box.X, box.Y + 1, box.Width, 14), br);
                        }
                        else
                        {
                            br.Opacity = 0.95f;
                            RenderTarget.FillRoundedRectangle(rr, br);
                            RenderTarget.DrawText(txt, fmt, new RectangleF(box.X, box.Y + 1, box.Width, 14), darkDx);
                        }
                        // Opacity was changed several times above, and this puts back the value
                        // saved at the start of the iteration.
                        br.Opacity = oldOp;
                    }
                }
            }
            finally { RenderTarget.PopAxisAlignedClip(); RenderTarget.AntialiasMode = mode; }
        }

        /// <summary>
        /// Built together by EnsureDx against the current render target and released together by
        /// DisposeDx.
        /// </summary>
        private SolidColorBrush macroDx, upcomingDx, medDx, earnDx, darkDx, mutedDx;
        private TextFormat fmt, fmtHeader;

        // ---------------------------------------------------------------- pinned upcoming row

        // A header plus the pinned tags on ONE bottom row, all inside the panel. Each tag carries its own time in the chosen
        // zone, and each tag's box hugs its own text, so the row takes the space it uses.
        private float DrawPinnedRow(List<KeyValuePair<Ev, DateTime>> list, float y, string head, bool credit, List<RectangleF> placed)
        {
            float xr = ChartPanel.X + ChartPanel.W - 6; // right edge, packed leftwards
            var pieces = new List<KeyValuePair<int, KeyValuePair<string, RectangleF>>>(); // index into list -> (text, right-most box)
            for (int i = list.Count - 1; i >= 0; i--)
            {
                var ev = list[i].Key;
                DateTime shown = list[i].Value;
                // The printed time uses the label zone. If conversion fails, the platform-zone
                // time passed in stays.
                try { shown = TimeZoneInfo.ConvertTimeFromUtc(ev.Utc, labelTz ?? platformTz); } catch { }
                // The invariant culture keeps day names and formatting the same on any machine,
                // for example "ddd dd/MM HH:mm".
                string text = (string.IsNullOrEmpty(ev.Sub) ? ev.Label : ev.Label + " " + ev.Sub) + "  " + shown.ToString("ddd dd/MM HH:mm", CultureInfo.InvariantCulture);
                string stat = StatText(ev);
                if (stat.Length > 0) text += "  " + stat;
                // Estimated at 6.3 px per character plus 12 px of padding, so each box hugs its
                // own text. Boxes are 6 px apart.
                float w = 6.3f * text.Length + 12;
                var box = new RectangleF(xr - w, y, w, 16);
                pieces.Add(new KeyValuePair<int, KeyValuePair<string, RectangleF>>(i, new KeyValuePair<string, RectangleF>(text, box)));
                xr = box.Left - 6;
            }
            float headW = 6.2f * head.Length + 6;
            // The credit text takes 104 px left of the header, only in the release row and only
            // when ShowCredit is on.
            float headBoxW = headW + (credit && ShowCredit ? 104 : 0);
            var headBox = new RectangleF(xr - headBoxW, y, headBoxW, 16);
            // Nudge the whole row up, a row at a time, while it hits anything already placed, but not past the top of the panel.
            float adj = 0;
            for(int k = 0; k < 14; k++)
            {
                bool clash = false;
                foreach(RectangleF r in placed)
                {
                    // Tags need 2 px of horizontal clearance. The header is tested with no margin.
                    foreach(var g in pieces) { RectangleF b = g.Value.Value; if(b.Left < r.Right + 2 && b.Right > r.Left - 2 && b.Top + adj < r.Bottom && b.Bottom + adj > r.Top) { clash = true; break; } }
                    if(!clash && headBox.Left < r.Right && headBox.Right > r.Left && headBox.Top + adj < r.Bottom && headBox.Bottom + adj > r.Top) clash = true;
                    if(clash) break;
                }
                // The row rises 18 px per clash for up to 14 steps, and stops before a step would
                // lift it above the panel top.
                if(!clash || y + adj - 18 < ChartPanel.Y) break;
                adj -= 18;
            }
            foreach (var g in pieces)
            {
                var ev = list[g.Key].Key;
                // Pinned high-impact releases always use the upcoming colour.
                SolidColorBrush br = ev.Macro ? (ev.Imp == 'M' ? medDx : upcomingDx) : earnDx;
                RectangleF box = g.Value.Value; box.Y += adj;
                var rr = new RoundedRectangle { Rect = box, RadiusX = 3, RadiusY = 3 };
                float bo = br.Opacity;
                br.Opacity = 0.22f;
                RenderTarget.FillRoundedRectangle(rr, br);
                br.Opacity = 1f;
                RenderTarget.DrawRoundedRectangle(rr, br, 1f);
                RenderTarget.DrawText(g.Value.Key, fmt, new RectangleF(box.X, box.Y + 1, box.Width, 14), br);
                br.Opacity = bo;
                placed.Add(box);
            }
            headBox.Y += adj;
            placed.Add(headBox);
            RenderTarget.DrawText(head, fmtHeader, new RectangleF(xr - headW, y + adj + 2, headW, 14), mutedDx);
            // The credit text is drawn in the 100 px just left of the header text.
            if (credit && ShowCredit) RenderTarget.DrawText("briletro.example", fmtHeader, new RectangleF(xr - headW - 104, y + adj + 2, 100, 14), mutedDx);
            return y + adj;
        }

        // The record shown for a release, from the chosen index's field. Either ";trend;total" counts, shown as
        // "trend 3/5" or "rev 2/5", or a percent (0-100) of how often the first move held, shown as "trend 60%" or "rev 40%".
        private string StatText(Ev e)
        {
            string stat = RecordsIndex == TCEventsIndex.SP500 ? e.StatSpx : e.Stat;
            if (!ShowTrendStats || !e.Macro || string.IsNullOrEmpty(stat)) return "";
            string[] p = stat.Split(';');
            // ";s;o"  ->  s = times the first move held, o = times measured
            if (p.Length >= 3 && p[0].Length == 0)
            {
                int s, o;
                if (!int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out s)) return "";
                if (!int.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out o)) return "";
                // Rejects zero or negative totals and hold counts outside 0..total.
                if (o <= 0 || s < 0 || s > o) return "";
                if (2 * s < o) return "rev " + (o - s).ToString() + "/" + o.ToString();
                return "trend " + s.ToString() + "/" + o.ToString();
            }
            int pct;
            // Percent form: the first field must be an integer from 0 to 100.
            if (p.Length < 1 || !int.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out pct) || pct < 0 || pct > 100) return "";
            if (pct < 50) return "rev " + (100 - pct).ToString() + "%"; // reversed more often: fade it
            return "trend " + pct.ToString() + "%";
        }

        // ---------------------------------------------------------------- time zones

        // The zone the pinned tags show their times in; NinjaTrader time is the platform's own zone.
        private static TimeZoneInfo ResolveZone(TCEventsTimeZone z, TimeZoneInfo platform)
        {
            // Windows zone IDs; the platform zone is the fallback when one is missing on this machine
            string winTz = null;
            switch (z)
            {
                case TCEventsTimeZone.NewYork:   winTz = "Eastern Standard Time"; break;
                case TCEventsTimeZone.Chicago:   winTz = "Central Standard Time"; break;
                case TCEventsTimeZone.London:    winTz = "GMT Standard Time"; break;
                case TCEventsTimeZone.Frankfurt: winTz = "W. Europe Standard Time"; break;
                case TCEventsTimeZone.Israel:    winTz = "Israel Standard Time"; break;
                case TCEventsTimeZone.Dubai:     winTz = "Arabian Standard Time"; break;
                case TCEventsTimeZone.Singapore: winTz = "Singapore Standard Time"; break;
                case TCEventsTimeZone.Tokyo:     winTz = "Tokyo Standard Time"; break;
                case TCEventsTimeZone.Sydney:    winTz = "AUS Eastern Standard Time"; break;
                case TCEventsTimeZone.UTC:       return TimeZoneInfo.Utc;
                default:                         return platform; // NinjaTrader time
            }
            try { return TimeZoneInfo.FindSystemTimeZoneById(winTz); }
            catch { return platform; }
        }
        /// <summary>
        /// Used only in the pinned row header. NinjaTrader time gets no suffix there.
        /// </summary>
        private static string ZoneName(TCEventsTimeZone z)
        {
            switch (z)
            {
                case TCEventsTimeZone.NewYork: return "New York";
                case TCEventsTimeZone.Chicago: return "Chicago";
                case TCEventsTimeZone.London: return "London";
                case TCEventsTimeZone.Frankfurt: return "Frankfurt";
                case TCEventsTimeZone.Israel: return "Israel";
                case TCEventsTimeZone.Dubai: return "Dubai";
                case TCEventsTimeZone.Singapore: return "Singapore";
                case TCEventsTimeZone.Tokyo: return "Tokyo";
                case TCEventsTimeZone.Sydney: return "Sydney";
                case TCEventsTimeZone.UTC: return "UTC";
                default: return "";
            }
        }

        // Duration of one bar in ticks; 0 when it can't be worked out (tick, volume, range, weekly and up)
        private static long BarSpanTicks(Bars bars)
        {
            if (bars == null || bars.BarsPeriod == null) return 0;
            switch (bars.BarsPeriod.BarsPeriodType)
            {
                case BarsPeriodType.Second: return bars.BarsPeriod.Value * TimeSpan.TicksPerSecond;
                case BarsPeriodType.Minute: return bars.BarsPeriod.Value * TimeSpan.TicksPerMinute;
                case BarsPeriodType.Day: return bars.BarsPeriod.Value * TimeSpan.TicksPerDay;
                default: return 0; // keep future events off the line
            }
        }

        private SolidColorBrush Solid(float r, float g, float b, float a) { return new SolidColorBrush(RenderTarget, new Color4(r, g, b, a)); }

        /// <summary>
        /// Only solid WPF brushes carry a colour through. Any other kind gets the fallback RGB.
        /// Alpha is fixed at 1 because opacity is set on each draw.
        /// </summary>
        private SolidColorBrush FromWpf(System.Windows.Media.Brush b, float r, float g, float bl)
        {
            var s = b as System.Windows.Media.SolidColorBrush;
            if (s == null) return Solid(r, g, bl, 1f);
            var c = s.Color;
            return Solid(c.R / 255f, c.G / 255f, c.B / 255f, 1f);
        }

        // ALL the render resources, indicator-owned and disposed in OnRenderTargetChanged / State.Terminated.
        private void EnsureDx()
        {
            if (fmt != null) return;
            macroDx = FromWpf(EventBrush, 1.0f, 0.30f, 0.37f);
            upcomingDx = FromWpf(UpcomingBrush, 1.0f, 0.30f, 0.37f);
            earnDx = FromWpf(EarningsBrush, 0.71f, 0.55f, 1.0f);
            medDx = FromWpf(MediumBrush, 0.96f, 0.62f, 0.04f);
            darkDx = FromWpf(TagTextBrush, 0.04f, 0.04f, 0.06f);
            // A fixed light grey for notices and headers, not taken from any setting.
            mutedDx = Solid(0.80f, 0.82f, 0.88f, 0.85f);
            // Arial 10: bold and centred for the tags, regular for the row headers
            fmt = new TextFormat(NinjaTrader.Core.Globals.DirectWriteFactory, "Arial", SharpDX.DirectWrite.FontWeight.Bold, SharpDX.DirectWrite.FontStyle.Normal, 10) { WordWrapping = SharpDX.DirectWrite.WordWrapping.NoWrap, TextAlignment = TextAlignment.Center };
            fmtHeader = new TextFormat(NinjaTrader.Core.Globals.DirectWriteFactory, "Arial", 10) { WordWrapping = SharpDX.DirectWrite.WordWrapping.NoWrap };
        }

        /// <summary>
        /// Fields are nulled after disposal so EnsureDx rebuilds everything on the next render.
        /// </summary>
        private void DisposeDx()
        {
            foreach (var b in new[] { macroDx, upcomingDx, medDx, earnDx, darkDx, mutedDx })
                if (b != null) b.Dispose();
            macroDx = upcomingDx = medDx = earnDx = darkDx = null; mutedDx = null;
            if (fmt != null) fmt.Dispose();
            if (fmtHeader != null) fmtHeader.Dispose();
            fmt = fmtHeader = null;
        }

        /// <summary>
        /// Direct2D resources belong to the render target that made them, so they are dropped here
        /// and rebuilt against the new target on the next render.
        /// </summary>
        public override void OnRenderTargetChanged() { DisposeDx(); }
    }
}
