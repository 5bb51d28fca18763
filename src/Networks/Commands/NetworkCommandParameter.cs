/*
 * Serializable pair of a parameter kind, public or session key, and its value.
 */
using System;

namespace EVVOLOR.Networks.Commands
{
  [Serializable]
  public class NetworkCommandParameter
  {
    public NetworkCommandParameterType Type { get; set; }

    public object Value { get; set; }
  }
}
