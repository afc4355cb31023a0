/*
 * xUnit checks on the single OneStep run that the RunFixture class fixture performs. They cover a
 * clean exit, removal of junk and old outputs, data copying, resx conversion with backups, built
 * samples and the failure list, the failure mail, script links, the test studio start and the
 * artifact folder. A second fixture runs again with a test studio path that does not exist, and
 * checks the failure is reported and no artifacts are made. The last test calls
 * CleanFilesAndFolders directly on a missing folder. The tests only read files and output, so they
 * can share one run in any order.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Xunit;

namespace OneStep.Tests
{
    /// <summary>
    /// xUnit creates one RunFixture for all tests in this class and passes it to the constructor,
    /// so OneStep runs once.
    /// </summary>
    public class RunTests : IClassFixture<RunFixture>
    {
        private readonly RunFixture run;

        public RunTests(RunFixture run)
        {
            this.run = run;
        }

        private string PathOf(string relativePath)
        {
            return Path.Combine(run.Root, relativePath);
        }

        private XmlDocument Load(string relativePath)
        {
            XmlDocument document = new XmlDocument();
            document.Load(PathOf(relativePath));
            return document;
        }

        [Fact]
        public void StartRunsThroughToItsLastLine()
        {
            Assert.Equal(0, run.ExitCode);
            // Splitting on '\n' and trimming drops trailing '\r' and blanks; any output after this
            // line would fail the check.
            Assert.Equal("Preparing files for uploading to Artifacts...", run.Output.Trim().Split('\n').Last().Trim());
        }

        [Fact]
        public void CleanRemovesUnwantedFilesAndThePreviousOutput()
        {
            foreach (string type in new[] { "log", "suo", "exe", "bak", "dll", "user", "txt" })
            {
                // Passing the extension as the message shows which junk file survived.
                Assert.False(File.Exists(PathOf("Samples/Grid/GridDemo/old." + type)), type);
            }
            Assert.False(File.Exists(PathOf("Samples/Grid/bin/stale.dll")));
            Assert.False(File.Exists(PathOf("Samples/Grid/GridDemo/obj/stale.json")));
            // Source files of the sample must survive the clean.
            Assert.True(File.Exists(PathOf("Samples/Grid/GridDemo/GridDemo.csproj")));
            Assert.True(File.Exists(PathOf("Samples/Grid/GridDemo/Program.cs")));
            Assert.False(File.Exists(PathOf("Applications/stale.txt")));
            Assert.False(Directory.Exists(PathOf("Applications/Old")));
            Assert.False(File.Exists(PathOf("Tools/Output/old.log")));
            // The Assemblies folder goes entirely, while in Output only the old file must be gone.
            Assert.False(Directory.Exists(PathOf("Tools/Assemblies")));
        }

        [Fact]
        public void CopyDataPutsTheDataFilesInTheApplicationsFolder()
        {
            Assert.Equal("customers", File.ReadAllText(PathOf("Applications/customers.sdf")));
        }

        [Fact]
        public void ResxSamplesAreConvertedAndUnreadableOnesReported()
        {
            XmlDocument converted = Load("Samples/ResxSample/Forms/Old.resx");
            Assert.Contains("System.Windows.Forms, Version=4.0.0.0", converted.SelectSingleNode("//resheader[@name='reader']/value").InnerText);
            // Both entries keep their names, values and source order after conversion.
            Assert.Equal(new[] { "Title=Grid demo", "Greeting=Hello" },
                converted.SelectNodes("//data").Cast<XmlElement>().Select(d => d.GetAttribute("name") + "=" + d.InnerText.Trim()));
            // The .bak keeps the original byte for byte, and no intermediate .new file may remain.
            Assert.Equal(RunFixture.OldResx, File.ReadAllText(PathOf("Samples/ResxSample/Forms/Old.resx.bak")));
            Assert.False(File.Exists(PathOf("Samples/ResxSample/Forms/Old.resx.new")));
            // The unreadable file's path and the error are printed on consecutive lines; the file
            // itself must stay untouched.
            Assert.Contains("Current File : " + PathOf("Samples/ResxSample/Forms/Broken.resx") + "\nInvalid ResX input.", run.Output);
            Assert.Equal("not xml", File.ReadAllText(PathOf("Samples/ResxSample/Forms/Broken.resx")));
        }

        [Fact]
        public void BuildMakesEachSampleExeAndListsTheFailedOnes()
        {
            Assert.True(File.Exists(PathOf("Applications/GridDemo/GridDemo.exe")));
            XmlNode sample = Load("Applications/SampleDetails.xml").SelectSingleNode("/*/Sample[SampleName='GridDemo']");
            Assert.Equal(RunFixture.Svn + "/Grid/GridDemo", sample.SelectSingleNode("SampleLink").InnerText);
            Assert.False(File.Exists(PathOf("Applications/BrokenDemo/BrokenDemo.exe")));
            // BuildFailed.txt lands in Tools, the run's working directory, and lists only the
            // uncompilable project's full path.
            Assert.Equal(new[] { PathOf("Samples/Broken/BrokenDemo/BrokenDemo.csproj") }, File.ReadAllLines(PathOf("Tools/BuildFailed.txt")));
        }

        [Fact]
        public void MailOfTheFailedSamplesReachesTheReceiver()
        {
            string[] messages = Directory.GetFiles(PathOf("Mail"));
            Assert.Single(messages);
            // Removing "=\r\n" undoes quoted-printable soft line breaks, so long lines can be
            // matched whole.
            string message = File.ReadAllText(messages[0]).Replace("=\r\n", string.Empty);
            Assert.Contains("To: " + run.GetConfig("Receiver") + "\r\n", message);
            Assert.Contains("Subject: Sample failed in this project Grid.sts\r\n", message);
            // Captures the base64 body of the attachment up to the first character outside that
            // set, such as the dash of the next boundary.
            string attachment = Regex.Match(message, "filename=BuildFailed.txt\r\n\r\n([A-Za-z0-9+/=\r\n]+)").Groups[1].Value;
            Assert.Contains("Samples/Broken/BrokenDemo/BrokenDemo.csproj", Encoding.UTF8.GetString(Convert.FromBase64String(attachment)));
            // The body refers to an inline image by cid, and a part with that content ID must be
            // declared as base64 JPEG.
            string contentId = Regex.Match(message, "cid:([^']+)'").Groups[1].Value;
            Assert.Contains("content-type: image/jpeg\r\ncontent-transfer-encoding: base64\r\ncontent-ID: <" + contentId + ">", message);
        }

        [Fact]
        public void ScriptsOfBuiltSamplesGetOneSampleLink()
        {
            XmlElement linked = Load("Scripts/Linked.xml").DocumentElement;
            // SampleLink is inserted right after ApplicationFilePath and before the existing Steps
            // child.
            Assert.Equal(new[] { "ApplicationFilePath", "SampleLink", "Steps" }, linked.ChildNodes.Cast<XmlNode>().Select(n => n.Name));
            Assert.Equal(RunFixture.Svn + "/Grid/GridDemo", linked["SampleLink"].InnerText);
            // An existing SampleLink keeps its text and is not duplicated, and a script for an app
            // that was not built gets none.
            Assert.Equal("kept", Load("Scripts/Relinked.xml").DocumentElement.SelectSingleNode("SampleLink").InnerText);
            Assert.Single(Load("Scripts/Relinked.xml").DocumentElement.SelectNodes("SampleLink"));
            Assert.Null(Load("Scripts/Other.xml").DocumentElement["SampleLink"]);
        }

        [Fact]
        public void TestStudioIsStartedWithTheProjectAndSwitches()
        {
            Assert.Contains("Test studio stand-in: project " + PathOf("Grid.sts") + ", switches /run /exit", run.Output);
        }

        [Fact]
        public void ArtifactsHoldThisRunsReportOnly()
        {
            // The folder name is taken literally, relative to Tools.
            string[] runs = Directory.GetDirectories(PathOf(@"Tools/D:\AutomationReports"));
            Assert.Single(runs);
            // Only this run's folder remains; the seeded Old-run is gone.
            Assert.StartsWith("Grid-test-studio-", Path.GetFileName(runs[0]));
            Assert.True(File.Exists(Path.Combine(runs[0], "Report", "report.html")));
            Assert.True(File.Exists(Path.Combine(runs[0], "Observed Images", "Match.png")));
            // Match.png has a same-named file in Report and is copied; Unmatched.png has none and
            // is left out.
            Assert.False(File.Exists(Path.Combine(runs[0], "Observed Images", "Unmatched.png")));
            Assert.True(File.Exists(Path.Combine(runs[0], "BuildFailed.txt")));
        }
    }

    public class MissingTestStudioRun : RunFixture
    {
        /// <summary>
        /// A path relative to Tools naming a script that is never seeded.
        /// </summary>
        public MissingTestStudioRun() : base(@"..\stubs/missing.sh")
        {
        }
    }

    public class MissingTestStudioTests : IClassFixture<MissingTestStudioRun>
    {
        private readonly RunFixture run;

        public MissingTestStudioTests(MissingTestStudioRun run)
        {
            this.run = run;
        }

        [Fact]
        public void FailedStartIsReportedAndNoArtifactsArePrepared()
        {
            // The error text is printed, and the run stops before its artifact step.
            Assert.Contains("Cannot find the specified file", run.Output);
            Assert.DoesNotContain("Preparing files for uploading to Artifacts...", run.Output);
            Assert.False(Directory.Exists(Path.Combine(run.Root, @"Tools/D:\AutomationReports")));
        }
    }

    public class CleanFilesAndFoldersTests
    {
        [Fact]
        public void MissingFolderIsLeftAlone()
        {
            // A random name under temp that is never created; Main must return without creating
            // it.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            new BuildSampleConsole.CleanFilesAndFolders().Main(folder);
            Assert.False(Directory.Exists(folder));
        }
    }
}
