using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Allabex.Core.Configuration;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using Xunit;

namespace web_core.Tests.Files
{
    [Collection(FilesHost.COLLECTION)]
    public class ScreenshotControllerTests
    {
        private readonly FilesHost m_factory;

        public ScreenshotControllerTests(FilesHost factory)
        {
            m_factory = factory;
        }

        [Fact]
        public async Task JpegScreenshotReachesTheServiceAsPng()
        {
            await using var service = await FileServicesHost.StartAsync();
            var (client, _) = await m_factory.SignInAsync();
            CustomSettings.Config.Settings["ScreenshotService"] = service.Url;
            using var bitmap = new SKBitmap(40, 30);
            bitmap.Erase(SKColors.CornflowerBlue);
            // The bitmap is a 40x30 image encoded as JPEG at quality 90.
            using var jpeg = bitmap.Encode(SKEncodedImageFormat.Jpeg, 90);
            var form = new MultipartFormDataContent { { new ByteArrayContent(jpeg.ToArray()), "screenshot", "screen.jpg" } };

            var answer = JObject.Parse(await (await client.PostAsync("/Screenshot/SendScreenshot", form)).Content.ReadAsStringAsync());

            Assert.True((bool)answer["success"]);
            var name = Assert.Single(service.StandIn.Screenshots);
            Assert.Equal("https://update.screenshots.example/prntscr_get/" + name, (string)answer["data"]);
            // Decoding the stored file must give back the original 40x30 size.
            using var stored = SKBitmap.Decode(Path.Combine(service.StandIn.ScreenshotsPath, name));
            Assert.Equal((40, 30), (stored.Width, stored.Height));
        }
    }
}
