using System;
using CallaTec.Commons;
using Xunit;

namespace CallaTec.Filter.Tests
{
    public class CommonsTests
    {
        [Fact]
        public void PortableSerializerRoundTrip()
        {
            // Amount is a string, so the decimal comma must come back unchanged.
            var masa = new PortableMasa { MasaNo = 7, Amount = "12,50", Status = MasaStatus.MISAFIR, TimeLimit = TimeSpan.FromMinutes(90) };
            var back = masa.Serialize().DeSerialize<PortableMasa>();
            Assert.Equal(7, back.MasaNo);
            Assert.Equal("12,50", back.Amount);
            Assert.Equal(MasaStatus.MISAFIR, back.Status);
            Assert.Equal(TimeSpan.FromMinutes(90), back.TimeLimit);
            // A member never set stays null after the round trip.
            Assert.Null(back.RemainingTime);
        }

        [Fact]
        public void ElapsedFormatRoundsAndSigns()
        {
            // By default a part minute counts as a whole one (90.4 gives 01:31); with false it is
            // dropped (01:30). Days show as a prefix, a negative value keeps its sign, and null
            // gives 00:00.
            Assert.Equal("01:31", TimeSpan.FromMinutes(90.4).ElapsedFormat());
            Assert.Equal("01:30", TimeSpan.FromMinutes(90.4).ElapsedFormat(false));
            Assert.Equal("1.02:00", TimeSpan.FromHours(26).ElapsedFormat());
            Assert.Equal("-00:30", TimeSpan.FromMinutes(-30).ElapsedFormat());
            Assert.Equal("00:00", ((TimeSpan?)null).ElapsedFormat());
        }

        [Fact]
        public void LimitPercentOfUsedTime()
        {
            // The receiver is the limit: 30 of 120 minutes is 25, 90 of 60 is 150 (not capped),
            // and a null limit gives 0.
            Assert.Equal(25, TimeSpan.FromMinutes(120).LimitPercent(TimeSpan.FromMinutes(30)));
            Assert.Equal(150, TimeSpan.FromMinutes(60).LimitPercent(TimeSpan.FromMinutes(90)));
            Assert.Equal(0, ((TimeSpan?)null).LimitPercent(TimeSpan.FromMinutes(30)));
        }
    }
}
