/*
 * Enumerates six stages of the direct flash transfer, from clear to completion.
 */
namespace HyperFlasherCli.FlashTransfer.Model
{
    internal enum FlashTransferState
    {
        WaitingForClear,
        WaitingForSize,
        WaitingForPageIndex,
        WaitingForPage,
        WaitingCompletion,
        FlashComplete
    }
}
