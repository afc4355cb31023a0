/*
 * Lays out a fresh run root in the temp folder and copies the repository's Tools files into it. It
 * then edits the copied OneStep.exe.config and runs OneStep.exe under mono once, keeping its
 * stdout and exit code for the tests. The parameterless constructor seeds one buildable and one
 * uncompilable sample, junk files, resx files, scripts, data, old outputs and images. Around the
 * run it starts a Python SMTP listener that stores mail under Root/Mail, and kills it afterwards.
 * The protected constructor changes only the test studio path and makes empty image and report
 * folders. Prepare must come first because it sets Root and loads the config that SetConfig and
 * Write rely on.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml;

namespace OneStep.Tests
{
    /// <summary>
    /// Lays out a run's root in a temporary folder, starts the mail stand-in, runs
    /// `mono OneStep.exe` once from its Tools folder and keeps what it printed.
    /// </summary>
    public class RunFixture
    {
        /// <summary>
        /// A resx in the older header format with two data entries; tests compare the .bak file to
        /// this exact text and check both entries survive conversion.
        /// </summary>
        public const string OldResx = "<?xml version=\"1.0\" encoding=\"utf-8\"?><root>"
            + "<resheader name=\"resmimetype\"><value>text/microsoft-resx</value></resheader>"
            + "<resheader name=\"version\"><value>1.3</value></resheader>"
            + "<resheader name=\"reader\"><value>System.Resources.ResXResourceReader, System.Windows.Forms, Version=1.0.5000.0, Culture=neutral, PublicKeyToken=b77a5c561934e089</value></resheader>"
            + "<resheader name=\"writer\"><value>System.Resources.ResXResourceWriter, System.Windows.Forms, Version=1.0.5000.0, Culture=neutral, PublicKeyToken=b77a5c561934e089</value></resheader>"
            + "<data name=\"Title\"><value>Grid demo</value></data><data name=\"Greeting\"><value>Hello</value></data></root>";
        public const string Svn = "https://svn.example/samples";

        public string Root { get; private set; }
        public string Output { get; private set; }
        public int ExitCode { get; private set; }
        /// <summary>
        /// Loaded from the copied file in Prepare, edited through SetConfig, and saved back before
        /// Run.
        /// </summary>
        private readonly XmlDocument config = new XmlDocument();

        public RunFixture()
        {
            string repo = Prepare();
            string tools = Path.Combine(Root, "Tools");
            SetConfig("Project.Name", "Grid.sts");
            SetConfig("RESX.Samples", "ResxSample");
            SetConfig("Data.Path", "../Data");
            // Saving must follow every SetConfig call and precede Run, because OneStep.exe reads
            // the file from disk.
            config.Save(Path.Combine(tools, "OneStep.exe.config"));

            Write(@"stubs/test-studio.sh", File.ReadAllText(Path.Combine(repo, "stubs", "test-studio.sh")));
            // Sets the execute bit so the copied script can be started as a program.
            Start("chmod", "+x stubs/test-studio.sh", Root).WaitForExit();
            string project = "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><OutputType>Exe</OutputType><TargetFramework>net48</TargetFramework></PropertyGroup></Project>";
            Write("Samples/Grid/GridDemo/GridDemo.csproj", project);
            Write("Samples/Grid/GridDemo/Program.cs", "class Program { static void Main() { } }");
            Write("Samples/Broken/BrokenDemo/BrokenDemo.csproj", project);
            Write("Samples/Broken/BrokenDemo/Program.cs", "class Program { static void Main() { missing } }");
            // One junk file per extension; the clean test expects every one of them gone.
            foreach (string type in new[] { "log", "suo", "exe", "bak", "dll", "user", "txt" })
            {
                Write("Samples/Grid/GridDemo/old." + type, "old");
            }
            Write("Samples/Grid/bin/stale.dll", "old");
            Write("Samples/Grid/GridDemo/obj/stale.json", "old");
            Write("Samples/ResxSample/Forms/Old.resx", OldResx);
            Write("Samples/ResxSample/Forms/Broken.resx", "not xml");
            Write("Scripts/Linked.xml", @"<Test><ApplicationFilePath>Apps\GridDemo\GridDemo.exe</ApplicationFilePath><Steps /></Test>");
            Write("Scripts/Relinked.xml", @"<Test><ApplicationFilePath>Apps\GridDemo\GridDemo.exe</ApplicationFilePath><SampleLink>kept</SampleLink></Test>");
            Write("Scripts/Other.xml", @"<Test><ApplicationFilePath>Apps\Chart\ChartDemo.exe</ApplicationFilePath></Test>");
            Write("Data/customers.sdf", "customers");
            Write("Applications/stale.txt", "old");
            Write("Applications/Old/Old.exe", "old");
            Write("Observed Images/Match.png", "observed");
            Write("Observed Images/Unmatched.png", "observed");
            Write("Report/Match.png", "expected");
            Write("Report/report.html", "report");
            Write("Grid.sts", "project");
            Write("Tools/Output/old.log", "old");
            Write("Tools/Assemblies/old.dll", "old");
            // Backslash and colon are ordinary characters in a single folder name here. An earlier
            // run folder is seeded so the artifacts test can check that only this run's folder
            // remains.
            Write(@"Tools/D:\AutomationReports/Old-run/report.html", "old");
            Directory.CreateDirectory(Path.Combine(Root, "Feed"));

            // The listener gets the mail folder plus the sender and password read from the copied
            // config.
            Process smtp = Start("/usr/bin/python3", string.Format("{0} {1} {2} {3}",
                Path.Combine(repo, "stubs", "smtp_server.py"), Path.Combine(Root, "Mail"), GetConfig("Sender"), GetConfig("Password")), Root);
            // Reading one line blocks until the listener prints, so Run starts only after that.
            smtp.StandardOutput.ReadLine();
            try
            {
                Run();
            }
            finally
            {
                // The finally block stops the listener even if Run throws, and WaitForExit makes
                // sure it is gone before the constructor returns.
                smtp.Kill();
                smtp.WaitForExit();
            }
        }

        /// <summary>
        /// A run with no samples whose test studio is the given program.
        /// </summary>
        protected RunFixture(string testStudioPath)
        {
            // The repository path is not needed here, and no samples or other seed files are
            // written.
            Prepare();
            SetConfig("TestStudio.Path", testStudioPath);
            config.Save(Path.Combine(Root, "Tools", "OneStep.exe.config"));
            Directory.CreateDirectory(Path.Combine(Root, "Observed Images"));
            Directory.CreateDirectory(Path.Combine(Root, "Report"));
            Run();
        }

        private string Prepare()
        {
            string repo = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs from the test binary folder to the first ancestor holding stubs. If none has
            // one, GetDirectoryName reaches null and Path.Combine throws.
            while (!Directory.Exists(Path.Combine(repo, "stubs")))
            {
                repo = Path.GetDirectoryName(repo);
            }
            // The "N" format gives 32 hex digits with no dashes, so each fixture gets its own
            // root.
            Root = Path.Combine(Path.GetTempPath(), "onestep-" + Guid.NewGuid().ToString("N"));
            string tools = Path.Combine(Root, "Tools");
            Directory.CreateDirectory(tools);
            // Only the top-level files of Tools are copied, not its subfolders.
            foreach (string file in Directory.GetFiles(Path.Combine(repo, "Tools")))
            {
                File.Copy(file, Path.Combine(tools, Path.GetFileName(file)));
            }
            config.Load(Path.Combine(tools, "OneStep.exe.config"));
            return repo;
        }

        private void Run()
        {
            // Tools is the working directory, so relative settings such as ../Data resolve from
            // there; the arguments are the Feed folder and Svn.
            Process run = Start("mono", string.Format("OneStep.exe {0} {1}", Path.Combine(Root, "Feed"), Svn), Path.Combine(Root, "Tools"));
            // Reading all output before WaitForExit keeps a full redirected pipe from stalling the
            // child.
            Output = run.StandardOutput.ReadToEnd();
            run.WaitForExit();
            ExitCode = run.ExitCode;
        }

        public string GetConfig(string key)
        {
            // The key must exist. A missing one leaves the cast null, and the call to GetAttribute
            // then throws.
            return ((XmlElement)config.SelectSingleNode("//add[@key='" + key + "']")).GetAttribute("value");
        }

        private void SetConfig(string key, string value)
        {
            // Reuses an existing entry or creates one. AppendChild on a node already in
            // appSettings moves it to the end, so a key is never duplicated.
            XmlElement setting = (XmlElement)config.SelectSingleNode("//add[@key='" + key + "']") ?? config.CreateElement("add");
            setting.SetAttribute("key", key);
            setting.SetAttribute("value", value);
            config.SelectSingleNode("//appSettings").AppendChild(setting);
        }

        private void Write(string relativePath, string text)
        {
            string path = Path.Combine(Root, relativePath);
            // Creates any missing parent folders first, so seeds can name nested paths directly.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /// <summary>
        /// Stdout is redirected, so each caller reads it, as Run and the listener start do.
        /// </summary>
        private static Process Start(string fileName, string arguments, string workingDirectory)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(fileName, arguments);
            startInfo.WorkingDirectory = workingDirectory;
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            return Process.Start(startInfo);
        }
    }
}
