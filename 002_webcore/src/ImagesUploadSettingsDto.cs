/*
 * Upload limits: a maximum size, an extensions string and a sign-on-upload flag.
 */
namespace web_core
{
    public class ImagesUploadSettingsDto
    {
        public int FileMaxSize;

        public string FileExtensions;

        public bool SignOnUpload;
    }
}
