/*
 * Checks the axis swap for each of the four rotations, and checks that XY compares by value and
 * prints as columns by rows.
 */
using EyefinityPro;
using Xunit;

namespace Program.Tests
{
    public class DisplayTests
    {
        [Fact]
        public void RotatedResolutionSwapsForPortraitOnly()
        {
            // A landscape resolution of 1920 by 1080 makes the swap plain to see.
            DisplayViewModel display = new DisplayViewModel { Resolution = new XY(1920, 1080) };

            display.Rotation = Angle.P;
            Assert.Equal(new XY(1080, 1920), display.RotatedResolution);
            display.Rotation = Angle.PF;
            Assert.Equal(new XY(1080, 1920), display.RotatedResolution);
            display.Rotation = Angle.L;
            Assert.Equal(new XY(1920, 1080), display.RotatedResolution);
            display.Rotation = Angle.LF;
            Assert.Equal(new XY(1920, 1080), display.RotatedResolution);
        }

        [Fact]
        public void LayoutsCompareByValueAndShowAsColumnsByRows()
        {
            // The object overload of Equals is used on purpose, so a boxed XY with the same values
            // counts as equal.
            Assert.True(new XY(3, 1).Equals((object)new XY(3, 1)));
            Assert.False(new XY(3, 1).Equals(new XY(1, 3)));
            // Comparing with a string that reads the same is still false, since only another XY
            // can be equal.
            Assert.False(new XY(3, 1).Equals("3 x 1"));
            Assert.Equal("3 x 1", new XY(3, 1).ToString());
        }
    }
}
