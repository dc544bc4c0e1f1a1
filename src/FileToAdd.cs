/*
 * Holds a file's short name, full path and size, set through the constructor and changeable
 * through the setters.
 */
namespace UploadApp
{
    public class FileToAdd
    {
        public FileToAdd(string name, string fullName, long size)
        {
            Name = name;
            FullName = fullName;
            Size = size;
        }

        private string name;
        public string Name
        {
            get { return name; }
            set { name = value; }
        }
        private string fullName;
        public string FullName
        {
            get { return fullName; }
            set { fullName = value; }
        }
        private long size;
        public long Size
        {
            get { return size; }
            set { size = value; }
        }
        /// <summary>
        /// Gives the raw Size number as text with no unit or digit grouping, for example 1048576
        /// rather than 1 MB.
        /// </summary>
        public string SizeString
        {
            get { return size.ToString(); }
        }
    }
}
