/*
 * Enumerates eight stages of the transfer to the SD card, from reset to flash complete.
 */
namespace HyperFlasherCli.FileTransfer.Model
{
    internal enum FileTransferState
    {
        WaitingForReset,
        WaitingForFileName,
        WaitingForFileExtension,
        WaitingForFilePrepare,
        WaitingForPageIndex,
        WaitingForPage,
        AllPagesTransmitted,
        FlashComplete
    }
}
