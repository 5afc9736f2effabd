/*
 * Resolves a requested EOD download name and optional session folder to a physical path, a
 * download name and a MIME type, which the caller checks with IsValid before serving. The
 * initializers run only when a file is given; otherwise all three public properties stay null and
 * IsValid returns false.
 */
using System.IO;
using System.Web;
using Allabex.Core.Web;

namespace web_core.Models.EOD;

public class EODDownloadModel
{
    private string SessionFolder { get; }
    private string DownloadFile { get; }
    public string FilePath { get; set; }
    public string FileName { get; set; }
    public string MimeType { get; set; }

    public EODDownloadModel(string file, string session)
    {
        DownloadFile = file;
        SessionFolder = session;
        if (DownloadFile != null)
        {
            InitFilePath();
            InitMimeType();
            InitFileName();
        }
    }
        
    /// <summary>
    /// валидация пути на корректность
    /// включает в себя проверку на вхождение каталога выгрузки EOD
    /// и проверку существования файла
    /// </summary>          
    /// <returns>
    /// true - почти валиден
    /// false - точно не валиден
    /// </returns>
    public bool IsValid()
    {
        return FilePath != null && FilePath.Contains(PathProvider.EodUnloadFilesPath) && File.Exists(FilePath);
    }
        
    private void InitFilePath()
    {
        // Both parts are URL-decoded before ReplaceInvalidCharacters runs, so an encoded name like
        // a%20b.csv is cleaned as a b.csv.
        var decodeFileName = HttpUtility.UrlDecode(DownloadFile);
        decodeFileName = UtilsFile.ReplaceInvalidCharacters(decodeFileName);

        // A null or empty session becomes an empty string here.
        var decodeSessionName = "";
        if (!string.IsNullOrEmpty(SessionFolder))
        {
            decodeSessionName = HttpUtility.UrlDecode(SessionFolder);
            decodeSessionName = UtilsFile.ReplaceInvalidCharacters(decodeSessionName);
        }

        FilePath = PathProvider.EodFilePhisByDownloadFileName(
            decodeSessionName,
            decodeFileName);
    }

    private void InitMimeType()
    {
        // MIME type and file name are taken from the raw, undecoded DownloadFile, not the cleaned
        // name used for FilePath.
        var extension = Path.GetExtension(DownloadFile);
        MimeType = MimeTypes.GetMimeType2(extension);
    }

    private void InitFileName()
    {
        FileName = Path.GetFileName(DownloadFile);
    }
}
