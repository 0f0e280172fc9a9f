/*
 * Reads two positive counts from the command line and recreates an output folder named after them.
 * Two tasks then run side by side: each picks up to its count of random files from input/Good or
 * input/Bad, re-encodes each one as JPEG numbered from 0, and appends one line per image to its
 * own .dat file. Only Good lines add the image width and height. A third task polls the shared
 * progress and lacking counters and prints progress until the processed and lacking images
 * together reach the requested total. goodCount and badCount are set before any task starts.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing;
using System.Drawing.Imaging;

namespace ImagesInfo
{
    class Program
    {
        /// <summary>
        /// volatile so the polling task sees increments made by the folder tasks.
        /// </summary>
        static volatile int progress = 0;
        static volatile int lacking = 0;
        static int goodCount;
        static int badCount;
        static void Main(string[] args)
        {
            // Unparseable arguments become -1 and are dropped along with zero and negatives, so "5
            // x 3" yields [5, 3] and passes the check; the first positive is the good count and
            // the last is the bad count.
            var counts = args.Select(
                        x =>
                        {
                            int n;
                            return int.TryParse(x, out n) ? n : -1;
                        }).Where(x => x > 0).ToArray();
            if (counts.Length!=2)
            {
                Console.WriteLine("Нужно два параметра больше 0, количество хороших и плохих изображений");
                return;
            }
            goodCount = counts.First();
            badCount = counts.Last();
            
            var program = new Program();
            var subPath = $@"output_g{goodCount}_b{badCount}/";
                Clear(subPath);
                Directory.CreateDirectory(subPath);
            Directory.CreateDirectory(subPath + "Cascade");
            File.WriteAllText(subPath + @"Cascade/help.txt", "служебный файл");

            // Main returns only after all three tasks finish; an exception in any of them surfaces
            // from WaitAll.
            var work = new[]
            {
                Task.Run(() => program.ProcessFolder(@"input/Good", subPath + @"Good", subPath + @"Good.dat", "Good", true, goodCount)),
                Task.Run(() => program.ProcessFolder(@"input/Bad", subPath + @"Bad", subPath + @"Bad.dat", "Bad", false, badCount)),
                Task.Run(() => OutPutProgress()),
            };

            Task.WaitAll(work);
        }

        private static void Delete(string @file)
        {
            if (!File.Exists(file))
            {
                return;
            }
            File.Delete(file);
        }

        /// <summary>
        /// Deleting recursively clears old JPEGs and .dat files, which would otherwise keep earlier
        /// lines because the info files are only appended to.
        /// </summary>
        private static void Clear(String folder)
        {

            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
            Directory.CreateDirectory(folder);
        }

        private static void OutPutProgress()
        {
            Console.WriteLine("START");
            int prevProgress=0;
            // Polling stops once the counter reaches the combined requested total, less the images
            // that the folders lack or could not give.
            while (progress < goodCount + badCount - lacking)
            {
                // A line is printed only when the counter has moved; the shown total stays the
                // full requested count even when images are lacking.
                if (prevProgress != progress)
                {
                    prevProgress = progress;
                    Console.WriteLine("{0}/{1}", prevProgress, goodCount + badCount);
                }
                Task.Delay(100).Wait();
            }
            if (prevProgress!= progress)
            {
                Console.WriteLine("{0}/{1}", progress, goodCount + badCount);
            }
            Console.WriteLine("END");
        }

        private static readonly Random rnd = new Random();
        private static string[] GetPartOfFiles(int count, string[] files)
        {
            // Sorting by a random key shuffles the files. Take returns every file when there are
            // fewer than count.
            // Both folder tasks shuffle at once, and Random is not thread-safe.
            lock (rnd)
            {
                return files.OrderBy(x => rnd.Next()).Take(count).ToArray();
            }
        }

        void ProcessFolder(string sourceFolder, string targetFolder, string infoFilePath, string infoFilePrefix, bool withSize, int count)
        {
            Directory.CreateDirectory(targetFolder);
            var number = 0;
            try
            {
                // GetFiles throws if the folder is missing; the finally block then adds the whole
                // count to lacking, because number is still 0.
                var files = Directory.GetFiles(sourceFolder);
                foreach (var sourcePath in GetPartOfFiles(count, files))
                {
                    ProcessImage(sourcePath, targetFolder, number, infoFilePath, infoFilePrefix, withSize);
                    number++;
                }
            }
            finally
            {
                // What the folder lacks, or what was left when an image or the folder could not be
                // read, ends the progress polling all the same.
#pragma warning disable 420
                Interlocked.Add(ref lacking, count - number);
#pragma warning restore 420
            }
        }

        void ProcessImage(string sourcePath, string targetFolder, int number, string infoFilePath, string infoFilePrefix, bool withSize)
        {
            int width;
            int height;
            // Image.FromStream accepts any format GDI+ can decode, not only PNG; a file it cannot
            // read throws and stops the rest of this folder.
            var data = ConvertPngToJpg(File.ReadAllBytes(sourcePath),out width, out height);

            File.WriteAllBytes(string.Format(@"{0}/{1}.jpg", targetFolder, number), data);

            // The file number here matches the JPEG name written above.
            string info = string.Format(@"{0}\{1}", infoFilePrefix, number);
            string infoLine = withSize
                ? info + string.Format(".jpg  1  0 0 {0} {1}", width, height)
                : info + ".jpg";
            
#pragma warning disable 420
            // Progress counts the image before its info line is appended, so polling may end
            // first; Main still waits for this task.
            Interlocked.Increment(ref progress);
#pragma warning restore 420
            // Each folder task appends only to its own .dat file, so the two tasks never write the
            // same file.
            File.AppendAllLines(infoFilePath, new[]
            {
                infoLine,
            });
        }

        byte[] ConvertPngToJpg(byte[] pngByteArray, out int width, out int height)
        {
            using (MemoryStream pngStream = new MemoryStream(pngByteArray))
            {
                using (MemoryStream jpgStream = new MemoryStream())
                {
                    using (Image image = Image.FromStream(pngStream))
                    {
                        // Size is read before saving, while the decoded image is still open.
                        width = image.Width;
                        height = image.Height;
                        image.Save(jpgStream, ImageFormat.Jpeg);
                    }

                    return jpgStream.ToArray();
                }
            }
        }


    }
}
