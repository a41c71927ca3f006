/*
 * Declares one read-only long SizeEstimate property for implementing types to expose.
 */
namespace VRSketch4
{
  public interface IBoundedSizeQueueMeasurable
  {
    long SizeEstimate { get;  }
  }
}
