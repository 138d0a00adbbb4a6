/*
 * Holds a file's bytes and paging state for writing to the device's flash, in 1024-byte pages
 * where only the last page may be shorter. FlashTransferService advances CurrentPage after each
 * accepted page and drives State, reading each page's bytes from here.
 */
using System;
using System.IO;
using System.Linq;

namespace HyperFlasherCli.FlashTransfer.Model
{
    internal class FlashTransferFile
    {
        public int PageSize { get; set; }
        public string FilePath { get; }
        public string NameWithoutExtension { get; set; }
        public byte[] FileBytes { get; }
        public int Size => FileBytes.Length;
        public FlashTransferState State { get; set; }
        public int CurrentPage { get; set; }

        /// <summary>
        /// Index of the last page, or -1 for an empty file; 2500 bytes give ceil(2.44) - 1 = 2.
        /// </summary>
        public int MaxPage
        {
            get { return (int) Math.Ceiling(Size / (double) PageSize) - 1; }
        }

        public string NameExtension => Path.GetExtension(FilePath);

        public FlashTransferFile(string filePath, byte[] fileBytes, string name)
        {
            FilePath = filePath;
            SetName(name);
            FileBytes = fileBytes;
            State = FlashTransferState.WaitingForClear;
            // Starts at page 0; the service increments only after the device accepts a page.
            CurrentPage = 0;
            PageSize = 1024;
        }
        
        private void SetName(string name)
        {
            if (name == null)
            {
                NameWithoutExtension = Path.GetFileNameWithoutExtension(FilePath);
            }
            else
            {
                NameWithoutExtension = name;   
            }
        }

        public byte[] GetCurrentPageBytes()
        {
            return GetPageBytes(CurrentPage, FileBytes);
        }

        private byte[] GetPageBytes(int page, byte[] sourceBytes)
        {
            var pageSize = GetPageSize(page);
            var currentPageBytes = new byte[pageSize];
            var startIndex = page * PageSize;
            Array.Copy(sourceBytes, startIndex, currentPageBytes, 0, pageSize);
            return currentPageBytes;
        }

        /// <summary>
        /// Copies the same page range out of both arrays and compares them byte by byte.
        /// </summary>
        public bool IsDataInPageEqual(byte[] transferredFile, int page)
        {
            var sourceBytes = GetPageBytes(page, FileBytes);
            var transferredBytes = GetPageBytes(page, transferredFile);

            return sourceBytes.SequenceEqual(transferredBytes);
        }

        /// <summary>
        /// The last page holds the remainder: 2500 bytes give pages of 1024, 1024 and 452.
        /// </summary>
        private int GetPageSize(int page)
        {
            if (page == MaxPage)
            {
                return Size - (page * PageSize);
            }
            return PageSize;
        }
    }
}
