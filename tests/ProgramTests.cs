using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace ImagesInfo.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Climbs from the test build folder to the folder that holds both src and tests.
        /// </summary>
        static readonly string root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));

        // Starts the built program with mono in a new folder holding a copy of tests/input.
        static string[] Run(string folder, string arguments, int exitCode = 0)
        {
            var start = new ProcessStartInfo("mono", Path.Combine(root, "src/bin/Debug/net48/ImagesInfo.exe") + " " + arguments)
            {
                WorkingDirectory = folder,
                RedirectStandardOutput = true,
            };
            using (var process = Process.Start(start))
            {
                // Reading starts before the wait so the program can't block on a full output pipe
                // while the test waits for it to exit.
                var output = process.StandardOutput.ReadToEndAsync();
                if (!process.WaitForExit(30000))
                {
                    // Kills the whole process tree, not just mono, so a hung run can't outlive the
                    // test.
                    process.Kill(true);
                    Assert.Fail("ImagesInfo did not end within 30 s");
                }
                Assert.Equal(exitCode, process.ExitCode);
                return output.Result.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            }
        }

        static string NewFolder()
        {
            var folder = Directory.CreateTempSubdirectory("imagesinfo").FullName;
            foreach (var file in Directory.GetFiles(Path.Combine(root, "tests/input"), "*.png", SearchOption.AllDirectories))
            {
                // Paths are taken relative to tests, so the copies land under folder/input, where
                // the program looks.
                var target = Path.Combine(folder, Path.GetRelativePath(Path.Combine(root, "tests"), file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            return folder;
        }

        [Fact]
        public void WritesChosenImagesListsAndProgress()
        {
            var folder = NewFolder();
            var output = Run(folder, "2 1");
            Assert.Equal("START", output.First());
            Assert.Equal(new[] { "3/3", "END" }, output.Skip(output.Length - 2));
            var result = Path.Combine(folder, "output_g2_b1");
            foreach (var image in new[] { "Good/0.jpg", "Good/1.jpg", "Bad/0.jpg" })
            {
                // FF D8 is the JPEG start marker, so each output must be a JPEG even though the
                // inputs are PNG.
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(Path.Combine(result, image)).Take(2));
            }
            Assert.False(File.Exists(Path.Combine(result, "Good/2.jpg")));
            var good = File.ReadAllLines(Path.Combine(result, "Good.dat")).OrderBy(x => x).ToArray();
            Assert.Equal(2, good.Length);
            var sizes = new[] { "3 2", "5 4", "7 1" };
            Assert.Contains(sizes, size => good[0] == @"Good\0.jpg  1  0 0 " + size);
            Assert.Contains(sizes, size => good[1] == @"Good\1.jpg  1  0 0 " + size);
            // Skipping the first 10 characters ("Good\0.jpg") compares only the numbers, so the
            // two good images must differ.
            Assert.NotEqual(good[0].Substring(10), good[1].Substring(10));
            Assert.Equal(new[] { @"Bad\0.jpg" }, File.ReadAllLines(Path.Combine(result, "Bad.dat")));
            Assert.True(File.Exists(Path.Combine(result, "Cascade/help.txt")));
        }

        [Fact]
        public void WrongArgumentsPrintUsageAndWriteNothing()
        {
            var folder = NewFolder();
            Assert.Equal(new[] { "Нужно два параметра больше 0, количество хороших и плохих изображений" }, Run(folder, "0 x"));
            Assert.Empty(Directory.GetDirectories(folder, "output*"));
        }

        [Fact]
        public void SecondRunReplacesEarlierOutput()
        {
            var folder = NewFolder();
            Run(folder, "1 x 1");
            Run(folder, "1 x 1");
            // A single line after two runs shows the second run replaced the lists instead of
            // appending to them.
            Assert.Single(File.ReadAllLines(Path.Combine(folder, "output_g1_b1/Good.dat")));
            Assert.Single(File.ReadAllLines(Path.Combine(folder, "output_g1_b1/Bad.dat")));
        }

        [Fact]
        public void EndsWhenAFolderHoldsFewerImagesThanAsked()
        {
            var folder = NewFolder();
            Assert.Equal("END", Run(folder, "5 1").Last());
            // Only 3 good images exist, so asking for 5 lists just those 3.
            Assert.Equal(3, File.ReadAllLines(Path.Combine(folder, "output_g5_b1/Good.dat")).Length);
            // An image that can't be read fails the run, which still ends.
            File.WriteAllText(Path.Combine(folder, "input/Bad/notes.txt"), "not an image");
            Assert.Equal("END", Run(folder, "1 5", 1).Last());
        }
    }
}
