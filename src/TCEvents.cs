namespace NinjaTrader.NinjaScript.Indicators
{
    // The zone the pinned tags show their times in; NinjaTrader (the platform's own zone) must stay first, as 0.
    public enum TCEventsTimeZone { NinjaTrader, NewYork, Chicago, London, Frankfurt, Israel, Dubai, Singapore, Tokyo, Sydney, UTC }

    // The index whose trend/reversal record is shown.
    public enum TCEventsIndex { Nasdaq100, SP500 }
}
