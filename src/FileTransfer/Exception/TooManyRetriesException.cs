/*
 * Caught around serial command retries to end a transfer with an error.
 */
namespace HyperFlasherCli.FileTransfer.Exception
{
    public class TooManyRetriesException : System.Exception
    {
        public TooManyRetriesException()
        {
        }
    }
}
