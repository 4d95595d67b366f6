/*
 * Checks that a resource string and a bitmap load from the assembly's resources with the expected
 * values.
 */
using torneTec.Visualization.Layouter.Properties;
using Xunit;

namespace Layouter.Tests
{
    public class ResourcesTests
    {
        [Fact]
        public void StringsAndBitmapsLoadFromTheResx()
        {
            Assert.Equal("Bring To Front", Resources.CommandBringToFront);
            Assert.Equal(16, Resources.CopyImage.Width);
        }
    }
}
