using UnityEngine;
using Xunit;

namespace WardMeBruh.Tests
{
    public class WardCoreTests : WorldTest
    {
        [Fact]
        public void PlacingAWardRegistersIt()
        {
            var ward = PlaceWard(new Vector3(3, 0, 0));
            Assert.NotNull(ward);
            Assert.True(global::WardMeBruh.API.WardMeBruhAPI.IsInsideWard(new Vector3(4, 0, 0)));
        }
    }
}
