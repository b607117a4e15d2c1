/*
 * Stream callbacks: received data comes with buffer, offset and size; sent data with buffer and
 * size.
 */
namespace TView
{
    public delegate void TViewStreamDataReceivedEventHandler(object sender, byte[] data, int offset, int size);
    public delegate void TViewStreamDataSentEventHandler(object sender, byte[] data, int size);
}
