namespace NinjaTrader.NinjaScript.Indicators
{
    // The zone the pinned tags show their times in; NinjaTrader is the platform's own zone.
    public enum TCEventsTimeZone { NinjaTrader, NewYork, Chicago, London, Frankfurt, Israel, Dubai, Singapore, Tokyo, Sydney, UTC }

    // The index whose trend/reversal record is shown.
    public enum TCEventsIndex { Nasdaq100, SP500 }
}
