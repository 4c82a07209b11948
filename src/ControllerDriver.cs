using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace ChipStudio
{
    /// <summary>
    /// Talks to the controller board through USB_device in 64-byte reports:
    /// - info request: [0] = 0x01; the answer is the board's info packet (byte 3 core id, 4-7
    ///   firmware version, 8-9 memory size and unit, 11 memory found).
    /// - data: [0] = 0x02, [1] = count (at most 62), [2..] the bytes, added to the board's page
    ///   buffer.
    /// - write page: [0] = 0x03, [1-2] page number, [3-4] page size, high byte first; the board
    ///   writes its page buffer there and answers [0] = 0x03, [1] = 0 when it did.
    /// </summary>
    public static class ControllerDriver
    {
        private const int REPORT_SIZE = 64;
        private const int DATA_CHUNK_SIZE = REPORT_SIZE - 2;
        private const byte CMD_INFO = 0x01;
        private const byte CMD_DATA = 0x02;
        private const byte CMD_WRITE_PAGE = 0x03;
        private const byte PAGE_PADDING = 0xFF;

        private static Action<double> ProgressAction;
        private static Action FinishedAction;

        public static void SetDownLoadActions(Action<double> Progress, Action Finished)
        {
            ProgressAction = Progress;
            FinishedAction = Finished;
        }

        /// <summary>
        /// Always REPORT_SIZE bytes; all zero when the board does not answer.
        /// </summary>
        public static byte[] GetDeviceInfo()
        {
            byte[] Request = new byte[REPORT_SIZE];
            Request[0] = CMD_INFO;
            byte[] Answer;
            if (USB_device.Write(Request) && USB_device.Read(out Answer) && Answer.Length == REPORT_SIZE && Answer[0] == CMD_INFO)
            {
                return Answer;
            }
            return new byte[REPORT_SIZE];
        }

        /// <summary>
        /// Sends the image page by page in the background. The last page is padded with 0xFF to
        /// the full PageSize, as erased memory reads. Progress (0-100) follows each page, and the
        /// finished action comes once at the end, also when the board stops answering; both run
        /// on the thread that called this method, through its synchronisation context.
        /// </summary>
        public static void DownloadStart(ref List<byte> Image, ushort PageSize)
        {
            byte[] Data = Image.ToArray();
            BackgroundWorker Worker = new BackgroundWorker();
            Worker.WorkerReportsProgress = true;

            Worker.DoWork += (sender, e) =>
            {
                int PagesCount = (Data.Length + PageSize - 1) / PageSize;
                for (int Page = 0; Page < PagesCount; Page++)
                {
                    if (!SendPage(Data, Page, PageSize))
                    {
                        return;
                    }
                    double Progress = 100.0 * (Page + 1) / PagesCount;
                    Worker.ReportProgress((int)Progress, Progress);
                }
            };
            Worker.ProgressChanged += (sender, e) => ProgressAction?.Invoke((double)e.UserState);
            Worker.RunWorkerCompleted += (sender, e) => FinishedAction?.Invoke();
            Worker.RunWorkerAsync();
        }

        private static bool SendPage(byte[] Data, int Page, ushort PageSize)
        {
            byte[] PageData = new byte[PageSize];
            for (int Index = 0; Index < PageSize; Index++)
            {
                int Position = Page * PageSize + Index;
                PageData[Index] = (Position < Data.Length) ? Data[Position] : PAGE_PADDING;
            }

            for (int Offset = 0; Offset < PageSize; Offset += DATA_CHUNK_SIZE)
            {
                byte[] Report = new byte[REPORT_SIZE];
                int Count = Math.Min(DATA_CHUNK_SIZE, PageSize - Offset);
                Report[0] = CMD_DATA;
                Report[1] = (byte)Count;
                Array.Copy(PageData, Offset, Report, 2, Count);
                if (!USB_device.Write(Report))
                {
                    return false;
                }
            }

            byte[] Command = new byte[REPORT_SIZE];
            Command[0] = CMD_WRITE_PAGE;
            Command[1] = (byte)(Page >> 8);
            Command[2] = (byte)Page;
            Command[3] = (byte)(PageSize >> 8);
            Command[4] = (byte)PageSize;
            byte[] Answer;
            return USB_device.Write(Command) && USB_device.Read(out Answer) && Answer[0] == CMD_WRITE_PAGE && Answer[1] == 0;
        }
    }
}
