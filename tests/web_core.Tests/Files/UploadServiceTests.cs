using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Allabex.WCF.UploadService.Client;
using Allabex.WCF.UploadService.Common;
using Xunit;

namespace web_core.Tests.Files
{
    /// <summary>
    /// The platform's client of the file-storage upload service against its stand-in.
    /// </summary>
    public class UploadServiceTests
    {
        [Fact]
        public async Task FileGoesToTheStorageInPartsAndComesBack()
        {
            await using var storage = await FileServicesHost.StartAsync();
            var bytes = new byte[200000];
            new Random(3).NextBytes(bytes);
            var source = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".bin");
            var target = source + ".back";
            await File.WriteAllBytesAsync(source, bytes);
            using var service = new UploadService(ServiceUtils.GetServiceConnectionParams(storage.Url + "/UploadService"), 65536) { Credentials = new CredentialInfo { UserName = "web_core" } };

            var relPath = await service.UploadFileAsync(source, true, true, true);

            Assert.False(File.Exists(source));
            Assert.EndsWith("_" + Path.GetFileName(source), relPath);
            Assert.Equal(bytes.Length, (await service.GetFileInfoAsync(relPath)).Size);
            Assert.True(await service.DownloadFileAsync(relPath, target, true, true));
            Assert.Equal(bytes, await File.ReadAllBytesAsync(target));
            Assert.Equal(Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), await service.GetFileHashAsync(relPath, "2.16.840.1.101.3.4.2.1"));
            File.Delete(target);
        }

        [Fact]
        public async Task UnknownFileHasNoInfo()
        {
            await using var storage = await FileServicesHost.StartAsync();
            using var service = new UploadService(ServiceUtils.GetServiceConnectionParams(storage.Url + "/UploadService"), 65536);

            Assert.Null(await service.GetFileInfoAsync("web_core/none.bin"));
            Assert.Null(service.DownloadFileStream("web_core/none.bin"));
        }
    }
}
