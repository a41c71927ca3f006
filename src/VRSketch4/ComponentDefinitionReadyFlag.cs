/*
 * Defines a struct holding one internal object, plus an interface requiring Start.
 */
using UnityEngine;

namespace VRSketch4 {
  public struct ComponentDefinitionReadyFlag {
    internal object cookie;
  }

  public interface IResourceWithStart {
    void Start();
  }

}
