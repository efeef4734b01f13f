using System;
using Xunit;

namespace DotaLink.Tests
{
    public class RoomLinkTests
    {
        [Fact]
        public void ParsesBothForms()
        {
            var a = RoomLink.Parse(" DLP2-" + new string('a', 32) + "-" + new string('b', 64) + " ");
            Assert.Equal(new string('a', 32), a.Id);
            Assert.Throws<FormatException>(() => RoomLink.Parse("x"));
        }
    }
}
