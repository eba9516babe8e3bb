/*
 * Each device page that DeviceWindow loads must be embedded in Norvavan.exe under the name
 * Norvavan.Devices.{id}.{page}.html. It must hold both stylesheet links exactly as written, and
 * the device's Styles.css and the shared GlobalStyles.css must be embedded too.
 */
using System.IO;
using Xunit;

namespace Norvavan.Tests
{
    /// <summary>
    /// DeviceWindow builds every device window from these resources of Norvavan.exe, by these names.
    /// </summary>
    public class PageTests
    {
        [Theory]
        [InlineData("FuelBowser", "Config")]
        [InlineData("FuelRigServer", "Config")]
        [InlineData("FuelRigServer", "FillScreen")]
        [InlineData("SimpleTimer", "Config")]
        [InlineData("SimpleTimer", "FillScreen")]
        public void EachDevicePageIsEmbeddedWithTheStyleLinksThatDeviceWindowReplaces(string id, string page)
        {
            var assembly = typeof(Helper).Assembly;
            // A missing resource gives a null stream, and StreamReader throws on null, so a
            // missing page fails the test.
            using (var reader = new StreamReader(assembly.GetManifestResourceStream($"Norvavan.Devices.{id}.{page}.html")))
            {
                string html = reader.ReadToEnd();

                // Contains compares literal text, so spacing, quotes and the closing " />" must
                // match exactly.
                Assert.Contains("<link href=\"../globalstyles.css\" rel=\"stylesheet\" />", html);
                Assert.Contains("<link href=\"styles.css\" rel=\"stylesheet\" />", html);
            }
            Assert.NotNull(assembly.GetManifestResourceStream($"Norvavan.Devices.{id}.Styles.css"));
            Assert.NotNull(assembly.GetManifestResourceStream("Norvavan.Devices.GlobalStyles.css"));
        }
    }
}
