/*
 * Each test sets BOARD_CORE_ID, opens USB_device and drives ControllerDriver, whose progress and
 * finished callbacks the constructor records. Dispose clears the variable and closes the device,
 * so the next test starts with nothing plugged in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ChipStudio;
using Xunit;

namespace ChipStudio.Tests
{
    /// <summary>
    /// Through ControllerDriver and the board stand-in, plugged in by BOARD_CORE_ID. The stand-in
    /// is static, so these tests share one class and run one after another.
    /// </summary>
    public class ControllerDriverTests : IDisposable
    {
        /// <summary>
        /// Locked on each access, since the progress callbacks arrive from other threads.
        /// </summary>
        private readonly List<double> Progress = new List<double>();
        private readonly ManualResetEventSlim Finished = new ManualResetEventSlim();
        /// <summary>
        /// Counts the finished calls so a test can check that a download ended exactly once;
        /// Finished only lets Download wait.
        /// </summary>
        private int FinishedCount;

        public ControllerDriverTests()
        {
            ControllerDriver.SetDownLoadActions(p => { lock (Progress) Progress.Add(p); },
                                               () => { Interlocked.Increment(ref FinishedCount); Finished.Set(); });
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("BOARD_CORE_ID", null);
            USB_device.Close();
        }

        private void Download(List<byte> image, ushort pageSize)
        {
            ControllerDriver.DownloadStart(ref image, pageSize);
            Assert.True(Finished.Wait(TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public void DeviceInfo_CarriesTheBoardsCoreIdWhereControllersReadIt()
        {
            Environment.SetEnvironmentVariable("BOARD_CORE_ID", "17");
            Assert.True(USB_device.Open());

            byte[] info = ControllerDriver.GetDeviceInfo();

            Assert.Equal(64, info.Length);
            Assert.Equal(17, info[3]);
            Assert.Equal(1, info[11]);
        }

        [Fact]
        public void Download_SendsTheImageWholeAndInOrderPageByPage()
        {
            Environment.SetEnvironmentVariable("BOARD_CORE_ID", "16");
            Assert.True(USB_device.Open());
            // 448 bytes in pages of 128 make three full pages and a half page, so there are four
            // progress steps of 25 each. The 64 bytes after the image, the rest of the last page,
            // are expected to be 0xFF.
            List<byte> image = Enumerable.Range(0, 448).Select(i => (byte)(i * 7)).ToList();

            Download(image, 128);

            Assert.Equal(image, USB_device.Memory.Take(image.Count));
            Assert.All(USB_device.Memory.Skip(image.Count).Take(64), b => Assert.Equal(0xFF, b));
            // Without a UI thread the progress calls come from the thread pool, in any order.
            Assert.True(SpinWait.SpinUntil(() => { lock (Progress) return Progress.Count == 4; }, 5000));
            Assert.Equal(new double[] { 25, 50, 75, 100 }, Progress.OrderBy(p => p));
            Assert.Equal(1, FinishedCount);
        }

        [Fact]
        public void Download_WithNoBoardEndsWithTheFinishedCall()
        {
            // No core id is set, so Open fails. The download must still end with one finished call
            // and no progress, and the device info comes back as 64 zero bytes.
            USB_device.Open();

            Download(new List<byte> { 1, 2, 3 }, 256);

            Assert.Empty(Progress);
            Assert.Equal(1, FinishedCount);
            Assert.Equal(new byte[64], ControllerDriver.GetDeviceInfo());
        }
    }
}
