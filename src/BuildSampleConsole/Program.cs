/*
 * Builds each C# project found under a samples folder with the dotnet CLI, one at a time, and
 * records how each build went. Every project, built or not, adds its name and an SVN link to a
 * list. The link is its folder relative to the samples root, joined onto the SVN path. The list is
 * serialized as SampleDetails.xml in the applications folder, which is created if absent. Projects
 * whose build exits nonzero are collected, and only when there is at least one are they written to
 * BuildFailed.txt and passed to the mail sender.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml.Serialization;
namespace BuildSampleConsole
{
    class Program
    {
        /// <summary>
        /// args: the samples folder, the build configuration, the applications folder, the NuGet
        /// feed (a URL or a folder) and the SVN path (may be null). Every *.csproj under the
        /// samples folder is built into applications\name; SampleDetails.xml lists them all, and
        /// BuildFailed.txt in the working directory lists those that failed and is mailed.
        /// </summary>
        public static void Main(string[] args)
        {
            string samplesPath = args[0];
            string applicationPath = args[2];
            string failedFile = Path.Combine(Environment.CurrentDirectory, "BuildFailed.txt");
            // File.Delete does not throw for a missing file, and clearing it first means a run
            // without failures leaves no list behind from an earlier run.
            File.Delete(failedFile);
            List<SampleInfo> lstSampleInfo = new List<SampleInfo>();
            List<string> failedSamples = new List<string>();
            if (Directory.Exists(samplesPath))
            {
                foreach (string project in Directory.GetFiles(samplesPath, "*.csproj", SearchOption.AllDirectories))
                {
                    string sampleName = Path.GetFileNameWithoutExtension(project);
                    Console.WriteLine("Building sample " + project);
                    // For Samples/Grid/GridDemo/GridDemo.csproj and an applications folder Apps,
                    // the output goes to Apps/GridDemo. The feed in args[3] is added as an extra
                    // restore source.
                    ProcessStartInfo procStartInfo = new ProcessStartInfo("dotnet", string.Format(
                        "build \"{0}\" -c {1} -o \"{2}\" \"-p:RestoreAdditionalProjectSources={3}\" --disable-build-servers",
                        project, args[1], Path.Combine(applicationPath, sampleName), args[3]));
                    procStartInfo.UseShellExecute = false;
                    Process process = Process.Start(procStartInfo);
                    // Waiting makes the builds run one after another and lets ExitCode be read.
                    process.WaitForExit();
                    bool built = process.ExitCode == 0;
                    Console.WriteLine(string.Format("{0} {1}", sampleName, built ? "built" : "failed to build"));
                    if (!built)
                    {
                        failedSamples.Add(project);
                    }
                    // With samples path /s and project /s/Grid/GridDemo/GridDemo.csproj this
                    // yields "Grid/GridDemo", so the link is args[4] + "/Grid/GridDemo". A null
                    // args[4] concatenates as empty, giving "/Grid/GridDemo".
                    string folder = Path.GetDirectoryName(project).Substring(samplesPath.Length).Trim('\\', '/');
                    lstSampleInfo.Add(new SampleInfo()
                    {
                        SampleName = sampleName,
                        SampleLink = args[4] + "/" + folder.Replace('\\', '/'),
                    });
                }
            }
            // Created even when the samples folder is missing, so SampleDetails.xml is still
            // written, holding an empty Samples root.
            Directory.CreateDirectory(applicationPath);
            using (StreamWriter writer = new StreamWriter(Path.Combine(applicationPath, "SampleDetails.xml")))
            {
                new XmlSerializer(typeof(List<SampleInfo>), new XmlRootAttribute("Samples")).Serialize(writer, lstSampleInfo);
            }
            // No mail is sent when every project built.
            if (failedSamples.Count > 0)
            {
                File.WriteAllLines(failedFile, failedSamples);
                new OneStep.FailedSampleDetails_Mail().SendFailedSamplesMail(failedFile);
            }
        }
    }
}
