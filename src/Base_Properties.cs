/*
 * Loads the tool's settings from the appSettings section of the application configuration file
 * into string properties, and turns several relative paths into full paths based on the working
 * directory. It also supplies the file-system steps a run uses: deleting build leftovers from
 * sample folders, clearing local output, copying data files into the applications folder,
 * rewriting .resx files, and running the batch scripts that refresh assemblies. The mail sender
 * and the program entry inherit from this class and read the same properties, which the
 * constructor fills before any method runs. Most cleaning methods print or swallow errors rather
 * than throw.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Configuration;
namespace OneStep
{
    /// <summary>
    /// Base class whose constructor reads all configuration, so every derived object starts with
    /// the same resolved settings.
    /// </summary>
    class Base_Properties
    {
        #region Private Members
        /// <summary>
        /// Backing fields for the properties below; each stays null when its appSettings key is
        /// absent.
        /// </summary>
        private string assemblyPath=null;
        private string projectName=null;
        private string resx_Samples = null;
        private string samplesPath=null;
        private string scriptPath=null; 
        private string suiteName=null;
        private string suitePath=null;
        private string testStudioPath = null;
        private string version = null; 
        private string data=null; 
        private string testedApp=null;
        private string host = null; 
        private string sender = null; 
        private string receiver = null; 
        private string password = null; 
        private string serverIP = null;
        private string logo = null;
        private string appPath = null;
        /// <summary>
        /// Reads every key once at construction; later changes to the configuration file are not
        /// seen by an existing instance.
        /// </summary>
        public Base_Properties()
        {
            Logo = System.Configuration.ConfigurationSettings.AppSettings["Logo.Path"];
            //Mail Settings
            Host = System.Configuration.ConfigurationSettings.AppSettings["Host"];
            // Sender, receiver, password and host are left null when missing, and the mail sender
            // checks for that before sending.
            Sender = System.Configuration.ConfigurationSettings.AppSettings["Sender"];
            Receiver = System.Configuration.ConfigurationSettings.AppSettings["Receiver"];
            Password = System.Configuration.ConfigurationSettings.AppSettings["Password"];
            ServerIP = System.Configuration.ConfigurationSettings.AppSettings["ServerIP"];
            //App Settings
            LatestAssembliesPath = System.Configuration.ConfigurationSettings.AppSettings["Assembly.Path"];
            ProjectName = System.Configuration.ConfigurationSettings.AppSettings["Project.Name"];
            SamplesPath = System.Configuration.ConfigurationSettings.AppSettings["Samples.Path"];
            ScriptPath = System.Configuration.ConfigurationSettings.AppSettings["Script.Path"];
            SuitePath = System.Configuration.ConfigurationSettings.AppSettings["Suite.Path"];
            SuiteName = System.Configuration.ConfigurationSettings.AppSettings["Suite.Name"];
            SyncfusionTestStudioPath = System.Configuration.ConfigurationSettings.AppSettings["TestStudio.Path"];
            ResxSamplesList = System.Configuration.ConfigurationSettings.AppSettings["RESX.Samples"];
            version = System.Configuration.ConfigurationSettings.AppSettings["Version"];
            Data = System.Configuration.ConfigurationSettings.AppSettings["Data.Path"];
            TestedApp = System.Configuration.ConfigurationSettings.AppSettings["TestedApps.Path"];
            ApplicationPath = System.Configuration.ConfigurationSettings.AppSettings["Application.Path"];
            
            // Base folder for relative settings: a working directory of C:\Build\Tools becomes
            // C:\Build, since the six characters removed are "Tools" and the separator before it.
            string path = Environment.CurrentDirectory;
            if (path.EndsWith("Tools"))
            {
                path = path.Substring(0, path.Length - 6);
            }
            // Every "..\" in the setting is removed and the rest is joined to the base, so
            // ..\Applications becomes C:\Build\Applications; these four keys must be present,
            // because StartsWith on a null value throws.
            if (ApplicationPath.StartsWith("..\\"))
            {
                ApplicationPath = Path.Combine(path, ApplicationPath.Replace("..\\", string.Empty));
            }
            if (SamplesPath.StartsWith(".."))
            {
                SamplesPath = Path.Combine(path, SamplesPath.Replace("..\\", string.Empty));
            }
            if (ScriptPath.StartsWith(".."))
            {
                ScriptPath = Path.Combine(path, ScriptPath.Replace("..\\", string.Empty));
            }
            if (SyncfusionTestStudioPath.StartsWith(".."))
            {
                SyncfusionTestStudioPath = Path.Combine(path, SyncfusionTestStudioPath.Replace("..\\", string.Empty));
            } 
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Copies the top-level files of the Data folder into ApplicationPath, overwriting files
        /// with the same name; subfolders are not copied, and nothing happens when Data.Path is not
        /// configured.
        /// </summary>
        public void CopySDFFile()
        {
            if (Data != null)
            {
                // The Data folder must exist, or GetFiles throws out of this method, since there
                // is no handler here.
                DirectoryInfo directory = new DirectoryInfo(Data);
                FileInfo[] Files = directory.GetFiles();
                foreach (FileInfo file in Files)
                {
                    file.CopyTo(Path.Combine(ApplicationPath, file.Name), true);
                }
            }
        }

        /// <summary>
        /// Deletes files with the listed build and log extensions in this one folder, not in its
        /// subfolders.
        /// </summary>
        private void CleanFiles(string path)
        {
            // One try covers the whole loop, so the first failed delete stops all remaining
            // patterns and is only printed.
            try
            {

                DirectoryInfo directory = new DirectoryInfo(path);
                var fileFormats = new string[] { "*.log", "*.suo", "*.exe", "*.bak", "*.dll", "*.user", "*.txt" };

                foreach (var fileFormat in fileFormats)
                {
                    foreach (FileInfo file in directory.GetFiles(fileFormat.Trim()))
                    {
                        Console.WriteLine(string.Format("Deleting {0} file", file.FullName));
                        file.Delete();
                    }

                }
            }
            catch (Exception exp)
            {
                Console.WriteLine(exp.Message + "\n\n" + exp.StackTrace);
            }
        }

        /// <summary>
        /// Deletes the immediate subfolders named bin or obj, with their contents.
        /// </summary>
        private void CleanFolders(string path)
        {
            try
            {
                DirectoryInfo directory = new DirectoryInfo(path);

                foreach (DirectoryInfo dir in directory.GetDirectories())
                {
                    var folderFormats = new string[] { "bin", "obj" };
                    foreach (var folderFormat in folderFormats)
                    {
                        // A failed delete of one folder is ignored here so the other folders are
                        // still tried; only a failure to list the folder reaches the outer
                        // handler.
                        try
                        {
                            // The comparison ignores case, so Bin and OBJ also match.
                            if (dir.Name.ToLower().Equals(folderFormat.ToLower().Trim().TrimEnd(',')))
                            {
                                Console.WriteLine(string.Format("Deleting {0} folder", dir.FullName));
                                dir.Delete(true);
                            }
                        }
                        catch
                        { }
                    }
                }
            }
            catch (Exception exp)
            {
                Console.WriteLine(exp.Message + "\n\n" + exp.StackTrace);
            }
        }

        /// <summary>
        /// Clears the txt, log and zip files from the Output folder under the working directory and
        /// removes the whole Assemblies folder there.
        /// </summary>
        public void CleanLocalFiles()
        {
            try
            {
                // Any error is swallowed silently, so a locked file leaves the rest of this
                // cleanup undone with no message.
                if (Directory.Exists(Path.Combine(CurrentDirPath, "Output")))
                {
                    DirectoryInfo directory = new DirectoryInfo(Path.Combine(CurrentDirPath, "Output"));
                    var fileFormats = new string[] { "*.txt", "*.log", "*.zip" };

                    foreach (string fileFormat in fileFormats)
                    {
                        foreach (FileInfo file in directory.GetFiles(fileFormat))
                        {
                            file.Delete();
                        }
                    }
                }

                if (Directory.Exists(Path.Combine(CurrentDirPath, "Assemblies")))
                {
                    Directory.Delete(Path.Combine(CurrentDirPath, "Assemblies"), true);
                }
            }
            catch (Exception)
            {
            }
        }
 
        /// <summary>
        /// Walks the tree depth first, cleaning the files and the bin/obj subfolders of each folder
        /// it reaches.
        /// </summary>
        public void CleanRecursive(string path)
        {
            try
            {
                DirectoryInfo directory = new DirectoryInfo(path);

                CleanFiles(path);
                CleanFolders(path);
                // Subfolders are listed only after CleanFolders has run, so bin and obj folders
                // are already gone and are never descended into.
                foreach (DirectoryInfo dir in directory.GetDirectories())
                {
                    CleanFiles(dir.FullName);
                    CleanFolders(dir.FullName);
                    // An error deeper in the tree is caught inside that recursive call, so sibling
                    // folders are still processed.
                    CleanRecursive(dir.FullName);
                }
            }
            catch (Exception exp)
            {
                Console.WriteLine(exp.Message + "\n\n" + exp.StackTrace);
            }
        }

        /// <summary>
        /// Reads ResxSamplesList as comma-separated folder names under SamplesPath and rewrites the
        /// .resx files found in each immediate subfolder of those folders; files in the sample
        /// folder itself or deeper down are not touched.
        /// </summary>
        public void ConvertResxSamples()
        {
            if (ResxSamplesList == null)
            {
                return;
            }
            // Names are trimmed, so "Grid, Chart" gives the folders Grid and Chart.
            foreach (string sample in ResxSamplesList.Split(','))
            {
                DirectoryInfo directory = new DirectoryInfo(
                    Path.Combine(SamplesPath, sample.Trim()));

                // A missing sample folder makes GetDirectories throw out of the method, because
                // only the per-file work is inside try.
                foreach (DirectoryInfo subDirectory in directory.GetDirectories())
                {
                    foreach (FileInfo file in subDirectory.GetFiles("*.resx"))
                    {
                        try
                        {
                            Console.WriteLine("Current File : " + file.FullName);
                            // Converts into a side file first, so the original stays intact if the
                            // conversion fails.
                            Syncfusion.Testing.ConvertResX.Run(new string[] { file.FullName, file.FullName + ".new" });
                            // The old backup is removed first because File.Move throws when its
                            // target already exists; the original then becomes the .bak and the
                            // new file takes its name.
                            File.Delete(file.FullName + ".bak");
                            File.Move(file.FullName, file.FullName + ".bak");
                            File.Move(file.FullName + ".new", file.FullName);
                        }
                        catch (Exception exp)
                        {
                            Console.WriteLine(exp.Message + "\n\n" + exp.StackTrace);
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Recreates an empty Assemblies folder in the working directory, then runs
        /// clean_assemblies.bat and onestep.bat one after the other, waiting for each to finish.
        /// </summary>
        public void CopyAssembliesLocal()
        {
            if (Directory.Exists("Assemblies"))
            {
                Directory.Delete("Assemblies",true);
            }
            Directory.CreateDirectory("Assemblies");

            Process updateAssembliesProcess = new System.Diagnostics.Process();
            updateAssembliesProcess.StartInfo.FileName = "clean_assemblies.bat";
            updateAssembliesProcess.StartInfo.Arguments = @"";
            // Trunk is looked for one level up, then two levels up; if neither exists, the working
            // directory is left unset.
            if (Directory.Exists(@"..\Trunk"))
            {
                updateAssembliesProcess.StartInfo.WorkingDirectory = CurrentDirPath + @"\..\Trunk";
            }
            else if (Directory.Exists(@"..\..\Trunk"))
            {
                updateAssembliesProcess.StartInfo.WorkingDirectory = CurrentDirPath + @"\..\..\Trunk";
            }
            updateAssembliesProcess.Start();
            updateAssembliesProcess.WaitForExit();
            updateAssembliesProcess.Close();
            Thread.Sleep(500);
            updateAssembliesProcess = new System.Diagnostics.Process();
            updateAssembliesProcess.StartInfo.FileName = "onestep.bat";
            // The argument is Version, then ".0.", then the day and month without padding: Version
            // 12.4 on day 5 of month 3 gives 12.4.0.53.
            updateAssembliesProcess.StartInfo.Arguments = string.Format(@"{0}.0.{1}{2}", Version, DateTime.Now.Day, DateTime.Now.Month);
            if (Directory.Exists(@"..\Trunk"))
            {
                updateAssembliesProcess.StartInfo.WorkingDirectory = string.Format(@"{0}\..\Trunk", CurrentDirPath);
            }
            else if (Directory.Exists(@"..\..\Trunk"))
            {
                updateAssembliesProcess.StartInfo.WorkingDirectory = string.Format(@"{0}\..\..\Trunk", CurrentDirPath);
            }
            updateAssembliesProcess.Start();
            updateAssembliesProcess.WaitForExit();
            updateAssembliesProcess.Close();
        }
        #endregion

        #region Properties
        /// <summary>
        /// Read on every call, so it follows any change to the process working directory made after
        /// construction.
        /// </summary>
        public string CurrentDirPath
        {
            get { return Environment.CurrentDirectory; }
        }

        public string LatestAssembliesPath
        {
            get { return assemblyPath; }
            set { assemblyPath = value; }
        } 

        public string ProjectName
        {
            get { return projectName; }
            set { projectName = value; }
        } 

        public string ResxSamplesList
        {
            get { return resx_Samples; }
            set { resx_Samples = value; }
        } 

        public string SamplesPath
        {
            get { return samplesPath; }
            set { samplesPath = value; }
        } 

        public string ScriptPath
        {
            get { return scriptPath; }
            set { scriptPath = value; }
        } 
      
        public string ApplicationPath
        {
            get { return appPath; }
            set { appPath = value; }
        } 

        public string SuiteName
        {
            get { return suiteName; }
            set { suiteName = value; }
        } 

        public string SuitePath
        {
            get { return suitePath; }
            set { suitePath = value; }
        } 

        public string SyncfusionTestStudioPath
        {
            get { return testStudioPath; }
            set { testStudioPath = value; }
        } 

        public string Version
        {
            get { return version; }
            set { version = value; }
        } 

        public string Data
        {
            get { return data; }
            set { data = value; }
        }

        public string TestedApp
        {
            get { return testedApp; }
            set { testedApp = value; }
        }


        public string Logo
        {
            get { return logo; }
            set { logo = value; }
        }
        public string Host
        {
            get { return host; }
            set { host = value; }
        }
        public string Sender
        {
            get { return sender; }
            set { sender = value; }
        }
        public string Receiver
        {
            get { return receiver; }
            set { receiver = value; }
        }
        public string Password
        {
            get { return password; }
            set { password = value; }
        }

        public string ServerIP
        {
            get { return serverIP; }
            set { serverIP = value; }
        }

        #endregion
    }
}
