using System.IO;

namespace web_core
{
    public class QqFileDto
    {
        public string Uuid { get; set; }
        public string Name { get; set; }
        public int Id { get; set; }
        public string Status { get; set; }
        public int Size { get; set; }

        /// <summary>
        /// Path.GetFileName strips any directory part from Uuid and Name, and the upload folder's
        /// name loses "..", as the upload's own does, so both stay under the uploads root.
        /// </summary>
        public string GetFullName()
        {
            return Path.GetFullPath(Path.Combine(PathProvider.GetCommonPhysicalToUploads() , UtilsFile.ReplaceInvalidCharacters(Path.GetFileName(Uuid)), Path.GetFileName(Name)));
        }
    }
}
