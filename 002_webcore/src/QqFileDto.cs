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
        /// Path.GetFileName strips any directory part from Uuid and Name, so both stay one level
        /// under the uploads root.
        /// </summary>
        public string GetFullName()
        {
            return Path.GetFullPath(Path.Combine(PathProvider.GetCommonPhysicalToUploads() , Path.GetFileName(Uuid), Path.GetFileName(Name)));
        }
    }
}
