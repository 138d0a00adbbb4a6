/*
 * Receives the text that was read from a serial port.
 */
namespace HyperFlasherCli.Common.Callback
{
    internal interface ISerialDataReceivedCallback
    {
        void OnSerialDataReceived(string data);
    }
}
