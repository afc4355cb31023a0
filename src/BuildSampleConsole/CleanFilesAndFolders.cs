using System;
using System.IO;
namespace BuildSampleConsole
{
    class CleanFilesAndFolders
    {
        /// <summary>
        /// Deletes every file and subfolder of the given folder, the previous run's output. A
        /// folder that does not exist is left alone.
        /// </summary>
        public void Main(string path)
        {
            try
            {
                DirectoryInfo directory = new DirectoryInfo(path);
                if (!directory.Exists)
                {
                    return;
                }
                foreach (FileInfo file in directory.GetFiles())
                {
                    Console.WriteLine(string.Format("Deleting {0} file", file.FullName));
                    file.Delete();
                }
                foreach (DirectoryInfo dir in directory.GetDirectories())
                {
                    Console.WriteLine(string.Format("Deleting {0} folder", dir.FullName));
                    dir.Delete(true);
                }
            }
            catch (Exception exp)
            {
                Console.WriteLine(exp.Message + "\n\n" + exp.StackTrace);
            }
        }
    }
}
