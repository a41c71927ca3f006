/*
 * Declares a byte connection: Receive into an array range, SendAll a whole array, and Shutdown.
 */
namespace VRSketch4
{
  public interface IBinaryConnection
  {
    int Receive(byte[] input, int start, int stop);
    void SendAll(byte[] rawdata);
    void Shutdown();
  }

}
