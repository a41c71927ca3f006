/*
 * Enumerates two message kinds: Text is zero and Binary is one.
 */
namespace WebSocketSharp
{
  public enum Opcode
  {
    Text   = 0,
    Binary = 1,
  }

}
