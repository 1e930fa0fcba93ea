/*
 * Checks the service's control operations through a running process: Ping, Quit, and
 * SetLogLocation moving error logs. ActivityWatch is built directly with extreme arguments, so its
 * inactivity timeout and its virtual-memory limit fire at once.
 */
using System.Windows.Media;
using Rendario.PyramidService.Service;
using Xunit;

namespace ImagePyramidService.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void PingAnswersTrue()
        {
            using var client = new ServiceClient();
            Assert.True(client.Service.Ping());
        }

        [Fact]
        public void QuitEndsTheProcess()
        {
            using var client = new ServiceClient();
            client.Service.Quit();
            Assert.True(client.Process.WaitForExit(30000));
        }

        [Fact]
        public void SetLogLocationWritesLaterErrorsToTheNewFolder()
        {
            using var client = new ServiceClient();
            var logFolder = Path.Combine(client.Folder, "newLogs");
            client.Service.SetLogLocation(logFolder);

            // Drawing a file that does not exist fails. The failure comes back as a
            // FileNotFoundException in the results and is logged in the new folder, which must
            // then hold exactly one file.
            var results = client.Draw(client.Parameters(PixelFormats.Gray8, 4, 4), new System.Drawing.Rectangle(0, 0, 4, 4), Path.Combine(client.Folder, "missing.tif"));

            Assert.IsType<FileNotFoundException>(results.Exception);
            Assert.Contains("missing.tif", File.ReadAllText(Directory.GetFiles(logFolder).Single()));
        }

        [Fact]
        public void InactivityTimeoutFiresWhenIdleAndLaterOperationsAreRefused()
        {
            // With a first argument of 1 the timeout is expected within the 10 seconds waited
            // after Init, while long.MaxValue keeps the byte limit out of reach.
            using var watch = new ActivityWatch(1, long.MaxValue);
            using var timedOut = new ManualResetEventSlim();
            watch.InactivityTimeout += (sender, e) => timedOut.Set();
            watch.Init();

            Assert.True(timedOut.Wait(TimeSpan.FromSeconds(10)));
            // Once the watch has timed out, starting an operation is refused.
            Assert.False(watch.OperationStarted());
        }

        [Fact]
        public void CheckVirtualBytesRaisesPastTheLimit()
        {
            // With a second argument of 1, a single check is expected to pass the limit and raise
            // the event before CheckVirtualBytes returns, as raised is read right after.
            using var watch = new ActivityWatch(60, 1);
            bool raised = false;
            watch.VirtualBytesLimitReached += (sender, e) => raised = true;

            watch.CheckVirtualBytes();

            Assert.True(raised);
        }
    }
}
