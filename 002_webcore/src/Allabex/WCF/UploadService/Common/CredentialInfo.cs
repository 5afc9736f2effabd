namespace Allabex.WCF.UploadService.Common
{
    /// <summary>
    /// От чьего имени файлы кладутся в хранилище: имя задаёт папку пользователя в хранилище.
    /// </summary>
    public class CredentialInfo
    {
        public string UserName { get; set; }
    }
}
