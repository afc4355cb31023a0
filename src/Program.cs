/*
 * Runs one full automation pass in a fixed order: local cleanup, sample tree cleanup, applications
 * folder cleanup, data file copy, .resx conversion, building the samples, adding sample links to
 * the test scripts, running the test studio on the project, and collecting results into a new
 * reports folder. Most stages are preceded by a fifteen-second pause and a console message.
 * Command-line arguments change only the package repository address and the source path passed to
 * the build step; everything else comes from the inherited configuration properties. If the test
 * studio launch fails, the run ends before any results are copied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using System.Threading;
using BuildSampleConsole;
using Syncfusion.Testing;
using System.Diagnostics;
namespace OneStep
{
    class Program : Base_Properties
    {
        /// <summary>
        /// Used when no first argument is given.
        /// </summary>
        private static string nexusPath = "https://nexus.example/repository/nuget-hosted/";
        /// <summary>
        /// Stays null unless a second argument is given, and is passed to the build step as it is.
        /// </summary>
        private static string svnPath;
        /// <summary>
        /// args[0], if present, replaces the repository address and args[1] sets svnPath; any
        /// further arguments are ignored.
        /// </summary>
        static void Main(string[] args)
        {
            if(args.Count()> 0)
            {
                nexusPath = args[0];
            }
            if (args.Count() > 1) 
            {
                svnPath = args[1];
            }
            // An instance is needed because SubMain and the inherited settings are instance
            // members, and constructing it loads the configuration.
            Program program = new Program();
            program.SubMain();
        }

        private void SubMain()
        {
            CleanFilesAndFolders cleanFilesAndFolders = new CleanFilesAndFolders();
            CleanLocalFiles();
            Console.WriteLine("Cleanning unwanted files and folders." + System.Environment.NewLine + "Please wait...");
            Thread.Sleep(new TimeSpan(0, 0, 15));
            CleanRecursive(SamplesPath);
            Console.WriteLine("Cleanning old verion Exe files from \"Applications\" folder." + System.Environment.NewLine + "Please wait...");
            Thread.Sleep(new TimeSpan(0, 0, 15));
            cleanFilesAndFolders.Main(ApplicationPath);
            Console.WriteLine("Cleanning observed images from \"ObservedImages\" folder." + System.Environment.NewLine + "Please wait...");
            Thread.Sleep(new TimeSpan(0, 0, 15));
            CopySDFFile();
            Console.WriteLine(".sdf files was coping into Applications folder from Data." + System.Environment.NewLine + "Please wait...");
            Thread.Sleep(new TimeSpan(0, 0, 15));
            Console.WriteLine("Fixing the RESX problem samples");
            ConvertResxSamples();
            Console.WriteLine("Creating Exe filed using latest assemblies and place the Exe files into \"Applications\" folder." + System.Environment.NewLine + "Please wait...");
            Thread.Sleep(new TimeSpan(0, 0, 15));
            // Builds every sample under SamplesPath in debug mode into ApplicationPath, where
            // SampleDetails.xml is read from next.
            BuildSampleConsole.Program.Main(new string[] { SamplesPath, "debug", ApplicationPath, nexusPath, svnPath });
            // Same base folder as in the constructor: a trailing Tools folder is dropped.
            string path = Environment.CurrentDirectory;
            if (path.EndsWith("Tools"))
            {
                path = path.Substring(0, path.Length - 6);
            }
            // SampleDetails.xml holds Sample elements with SampleName and SampleLink children; a
            // Sample missing either child makes InnerText throw on null.
            List<SampleInfo> lstSampleInfo = new List<SampleInfo>();
            if (File.Exists(ApplicationPath + "/SampleDetails.xml"))
            {
                string xmlPath = ApplicationPath + "/SampleDetails.xml";
                string sampleName = string.Empty;
                string sampleLink = string.Empty;
                XmlDocument doc = new XmlDocument();
                doc.Load(xmlPath);
                XmlNodeList nodes = doc.DocumentElement.SelectNodes("Sample");
                foreach (XmlNode node in nodes)
                {
                    sampleName = node.SelectSingleNode("SampleName").InnerText;
                    sampleLink = node.SelectSingleNode("SampleLink").InnerText;
                    lstSampleInfo.Add(new SampleInfo()
                    {
                        SampleName = sampleName,
                        SampleLink = sampleLink,
                    });
                }
            }
            if (Directory.Exists(ScriptPath))
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(ScriptPath);
                FileInfo[] files = directoryInfo.GetFiles("*.xml");
                if (files.Count() > 0)
                {
                    foreach (FileInfo file in files)
                    {
                        XmlDocument document = new XmlDocument();
                        document.Load(file.FullName);
                        XmlNode appDetailsNode = document.DocumentElement;
                        XmlNode fileNode = appDetailsNode.SelectSingleNode("descendant::ApplicationFilePath");
                        string sampleName = string.Empty;
                        // The sample name comes from the last path segment that contains .exe:
                        // Apps\GridDemo.exe gives GridDemo.
                        string[] fileName = fileNode.InnerText.Split('\\');
                        foreach (string name in fileName)
                        {
                            if (name.Contains(".exe")) 
                            {
                                sampleName = name.Replace(".exe", "");
                            }
                        }
                        if (lstSampleInfo.Count() > 0)
                        {
                            foreach (SampleInfo sampleInfo in lstSampleInfo)
                            {
                                // On a name match, a SampleLink is inserted right after
                                // ApplicationFilePath unless the root already has one, so reruns
                                // add no duplicates; InsertAfter needs ApplicationFilePath to be a
                                // direct child of the root.
                                if(sampleName.Equals(sampleInfo.SampleName))
                                {
                                    XmlNode link = appDetailsNode.SelectSingleNode("SampleLink");
                                    if (link == null)
                                    {
                                  
                                        XmlElement linkElement = document.CreateElement("SampleLink");
                                        linkElement.InnerText = sampleInfo.SampleLink;
                                        appDetailsNode.InsertAfter(linkElement, fileNode);
                                    }                                    
                                }
                            }
                        }
                         // Every script is saved back, whether it changed or not.
                         document.Save(file.FullName);

                    }
                }
            }

            Console.WriteLine("Running SyncfusionTestStudio application to ensure the OnTime issues." + System.Environment.NewLine + "It will take several minutes. Please wait...");
            Thread.Sleep(new TimeSpan(0, 0, 15));
            try
            {
                Process testStudioProcess = new Process();
                testStudioProcess.StartInfo.FileName = SyncfusionTestStudioPath;
                // Passes the project file under the base folder, followed by /run /exit.
                testStudioProcess.StartInfo.Arguments = string.Format("{0} /run /exit", Path.Combine(path, ProjectName));
                testStudioProcess.Start();
                testStudioProcess.WaitForExit();
                testStudioProcess.Close();
                Thread.Sleep(new TimeSpan(0, 0, 15));
            }
            catch (Exception exp)
            {
                // A failed launch or run is printed and ends SubMain, so no reports are collected.
                Console.WriteLine(exp.Message + "\n\n" + exp.StackTrace);
                return;
            }
            Console.WriteLine("Preparing files for uploading in Artifacts...");
            
            // The folder name is the project name without .sts, then "-test-studio-", then a stamp
            // of month, day, year, hour, minute and AM/PM.
            string folderName = ProjectName.Replace(".sts", string.Empty);
            folderName = folderName+ "-test-studio-" + DateTime.Now.ToString("MM-dd-yyyy-HH-mm-tt");

            // The whole reports root is deleted and recreated on every run, so only the current
            // run's folder is left in it.
            string destination = @"D:\AutomationReports";
            if (Directory.Exists(destination)) {
                var directory = new DirectoryInfo(destination);
                directory.Delete(true);
            }

            Directory.CreateDirectory(destination);
            

            destination = Path.Combine(@"D:\AutomationReports", folderName);
            Directory.CreateDirectory(destination);
            
            CopyFolder(new DirectoryInfo(Path.Combine(path, "Observed Images")), new DirectoryInfo(destination), "Observed Images", path);
            CopyFolder(new DirectoryInfo(Path.Combine(path, "Report")), new DirectoryInfo(destination), "Report", path);
            var dir = new DirectoryInfo(Environment.CurrentDirectory);

            FileInfo[] Files = dir.GetFiles();
            foreach (FileInfo file in Files)
            {
                // Only a file named exactly "BuildFailed.txt" matches.
                if (file.Name == "BuildFailed.txt")
                {
                    // The destination folder is new, so copying without overwrite cannot collide.
                    File.Copy(file.FullName, Path.Combine(destination, "BuildFailed.txt"));

                }
            }

                Console.WriteLine("Preparing files for uploading to Artifacts...");
        }

        /// <summary>
        /// Turns a path of exactly two segments into folder\name\file: Apps\GridDemo.exe becomes
        /// Apps\GridDemo\GridDemo.exe. Paths with any other number of segments come back unchanged,
        /// and null or empty input gives an empty string.
        /// </summary>
        private static string GetApplicationExePath(string applicationFilePath)
        {
            string sampleExePath = string.Empty;
            string sampleName = string.Empty;
            if (!string.IsNullOrEmpty(applicationFilePath))
            {
                string[] applicationPath = applicationFilePath.Split('\\');
                if (applicationPath.Count() == 2)
                {
                    foreach (string name in applicationPath)
                    {
                        if (name.Contains(".exe"))
                        {
                            sampleName = name.Replace(".exe", string.Empty);
                        }
                    }
                    sampleExePath = applicationPath[0] + "\\" + sampleName + "\\" + applicationPath[1];
                }
                else
                {
                    sampleExePath = applicationFilePath;
                }
            }
            return sampleExePath;
        }

        /// <summary>
        /// Copies source into target\newDirectoryName after deleting any existing copy there, and
        /// skips .gitkeep files.
        /// </summary>
        public static void CopyFolder(DirectoryInfo source, DirectoryInfo target, string newDirectoryName, string currentpath)
        {
            string full_dirName = Path.Combine(target.ToString(), newDirectoryName);
            DirectoryInfo source_Report = new DirectoryInfo(Path.Combine(currentpath, "Report"));
            if (Directory.Exists(full_dirName))
            {
                var directory = new DirectoryInfo(full_dirName);
                directory.Delete(true);
            }
            Directory.CreateDirectory(full_dirName);
            foreach (FileInfo fi in source.GetFiles())
            {
                if(fi.Name == ".gitkeep")
                {
                    continue;
                }
                string fileExtension = Path.GetExtension(fi.FullName);
                // For Observed Images, a .png is copied only when a file of the same name exists
                // in currentpath\Report; every other file is always copied.
                if (newDirectoryName == "Observed Images" && fileExtension == ".png")
                {
                    string full_name = Path.Combine(source_Report.ToString(), fi.Name);
                    if (File.Exists(full_name))
                    {
                        fi.CopyTo(Path.Combine(full_dirName, fi.Name));
                    }
                }
                else
                {
                    fi.CopyTo(Path.Combine(full_dirName, fi.Name));
                }
            }
            // Only one level of subfolders is copied, and their files are taken without the png
            // filter; deeper folders are skipped.
            foreach (DirectoryInfo source_subDir in source.GetDirectories())
            {
                string target_subDir = Path.Combine(full_dirName, source_subDir.Name);
                if (!File.Exists(target_subDir))
                {
                    Directory.CreateDirectory(target_subDir);
                }
                foreach (FileInfo fi in source_subDir.GetFiles())
                {
                    fi.CopyTo(Path.Combine(target_subDir, fi.Name));
                }
            }
        }

        /// <summary>
        /// Runs cmd.exe with the given arguments in the given folder and waits for it; output is
        /// redirected and read asynchronously, which drains the pipe, and the text is discarded
        /// because no handler is attached.
        /// </summary>
        void SourceBuildingProcess(string arguments, string Buildframeworkversion, string sourceName)
        {
            System.Diagnostics.ProcessStartInfo procStartInfo = new System.Diagnostics.ProcessStartInfo("cmd.exe", arguments);
            procStartInfo.WorkingDirectory = Buildframeworkversion;
            procStartInfo.UseShellExecute = false;
            procStartInfo.RedirectStandardOutput = true;
            Process process = System.Diagnostics.Process.Start(procStartInfo);
            process.BeginOutputReadLine();
            process.WaitForExit();
        }
    }
}
